/*
 * Binds the ScarabRelic ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardScarabRelic : GrimdarkCard
{
    internal override Ability Ability => Ability.ScarabRelic;
}
