/*
 * Binds the IncubusArmour ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardIncubusArmour : GrimdarkCard
{
    internal override Ability Ability => Ability.IncubusArmour;
}
