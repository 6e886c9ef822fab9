/*
 * Sealed GrimdarkCard subclass that overrides Ability to return Ability.PulseCarbine.
 */
namespace CyroTix
{
    public sealed class CardPulseCarbine : GrimdarkCard
    {
        internal override Ability Ability => Ability.PulseCarbine;
    }
}
