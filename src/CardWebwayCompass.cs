/*
 * Binds the WebwayCompass ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardWebwayCompass : GrimdarkCard
{
    internal override Ability Ability => Ability.WebwayCompass;
}
