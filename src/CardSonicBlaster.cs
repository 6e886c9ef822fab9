/*
 * Binds the SonicBlaster ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardSonicBlaster : GrimdarkCard
{
    internal override Ability Ability => Ability.SonicBlaster;
}
