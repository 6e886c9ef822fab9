/*
 * Binds the FlipBelt ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardFlipBelt : GrimdarkCard
{
    internal override Ability Ability => Ability.FlipBelt;
}
