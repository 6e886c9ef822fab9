/*
 * Binds the StarBolas ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardStarBolas : GrimdarkCard
{
    internal override Ability Ability => Ability.StarBolas;
}
