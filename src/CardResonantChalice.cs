/*
 * Binds the ResonantChalice ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardResonantChalice : GrimdarkCard
{
    internal override Ability Ability => Ability.ResonantChalice;
}
