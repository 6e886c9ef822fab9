/*
 * Sealed GrimdarkCard subclass that overrides Ability to return Ability.PhaseBlade.
 */
namespace CyroTix
{
    public sealed class CardPhaseBlade : GrimdarkCard
    {
        internal override Ability Ability => Ability.PhaseBlade;
    }
}
