/*
 * Binds the CommorraghStims ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardCommorraghStims : GrimdarkCard
{
    internal override Ability Ability => Ability.CommorraghStims;
}
