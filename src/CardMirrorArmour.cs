/*
 * Binds the MirrorArmour ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardMirrorArmour : GrimdarkCard
{
    internal override Ability Ability => Ability.MirrorArmour;
}
