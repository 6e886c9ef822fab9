/*
 * Binds the TzeentchEye ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardTzeentchEye : GrimdarkCard
{
    internal override Ability Ability => Ability.TzeentchEye;
}
