/*
 * Sealed GrimdarkCard subclass that overrides Ability to return Ability.MarkTzeentch.
 */
namespace CyroTix
{
    public sealed class CardMarkTzeentch : GrimdarkCard
    {
        internal override Ability Ability => Ability.MarkTzeentch;
    }
}
