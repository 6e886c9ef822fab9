/*
 * Sealed GrimdarkCard subclass that overrides Ability to return Ability.ActsOfFaith.
 */
namespace CyroTix
{
    public sealed class CardActsOfFaith : GrimdarkCard
    {
        internal override Ability Ability => Ability.ActsOfFaith;
    }
}
