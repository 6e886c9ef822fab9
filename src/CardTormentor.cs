/*
 * Binds the Tormentor ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardTormentor : GrimdarkCard
{
    internal override Ability Ability => Ability.Tormentor;
}
