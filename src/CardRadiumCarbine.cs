/*
 * Sealed GrimdarkCard subclass that overrides Ability to return Ability.RadiumCarbine.
 */
namespace CyroTix
{
    public sealed class CardRadiumCarbine : GrimdarkCard
    {
        internal override Ability Ability => Ability.RadiumCarbine;
    }
}
