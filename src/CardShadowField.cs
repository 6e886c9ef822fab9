/*
 * Binds the ShadowField ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardShadowField : GrimdarkCard
{
    internal override Ability Ability => Ability.ShadowField;
}
