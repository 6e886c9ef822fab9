/*
 * Binds the XV22 ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardXV22 : GrimdarkCard
{
    internal override Ability Ability => Ability.XV22;
}
