/*
 * Binds the DoomSiren ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardDoomSiren : GrimdarkCard
{
    internal override Ability Ability => Ability.DoomSiren;
}
