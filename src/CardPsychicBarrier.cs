/*
 * Sealed GrimdarkCard subclass that overrides Ability to return Ability.PsychicBarrier.
 */
namespace CyroTix
{
    public sealed class CardPsychicBarrier : GrimdarkCard
    {
        internal override Ability Ability => Ability.PsychicBarrier;
    }
}
