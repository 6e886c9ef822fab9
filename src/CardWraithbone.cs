/*
 * Sealed GrimdarkCard subclass that overrides Ability to return Ability.Wraithbone.
 */
namespace CyroTix
{
    public sealed class CardWraithbone : GrimdarkCard
    {
        internal override Ability Ability => Ability.Wraithbone;
    }
}
