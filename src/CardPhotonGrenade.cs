/*
 * Binds the PhotonGrenade ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardPhotonGrenade : GrimdarkCard
{
    internal override Ability Ability => Ability.PhotonGrenade;
}
