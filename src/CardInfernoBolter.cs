/*
 * Binds the InfernoBolter ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardInfernoBolter : GrimdarkCard
{
    internal override Ability Ability => Ability.InfernoBolter;
}
