/*
 * Binds the ChronometricCube ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardChronometricCube : GrimdarkCard
{
    internal override Ability Ability => Ability.ChronometricCube;
}
