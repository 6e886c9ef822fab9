/*
 * Binds the RubricArmour ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardRubricArmour : GrimdarkCard
{
    internal override Ability Ability => Ability.RubricArmour;
}
