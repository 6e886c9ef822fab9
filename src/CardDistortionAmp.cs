/*
 * Binds the DistortionAmp ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardDistortionAmp : GrimdarkCard
{
    internal override Ability Ability => Ability.DistortionAmp;
}
