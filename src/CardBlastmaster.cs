/*
 * Binds the Blastmaster ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardBlastmaster : GrimdarkCard
{
    internal override Ability Ability => Ability.Blastmaster;
}
