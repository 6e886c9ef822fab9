/*
 * Binds the PhoenixBlade ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardPhoenixBlade : GrimdarkCard
{
    internal override Ability Ability => Ability.PhoenixBlade;
}
