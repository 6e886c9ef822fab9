/*
 * Sealed GrimdarkCard subclass that overrides Ability to return Ability.Markerlight.
 */
namespace CyroTix
{
    public sealed class CardMarkerlight : GrimdarkCard
    {
        internal override Ability Ability => Ability.Markerlight;
    }
}
