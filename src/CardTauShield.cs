/*
 * Binds the TauShield ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardTauShield : GrimdarkCard
{
    internal override Ability Ability => Ability.TauShield;
}
