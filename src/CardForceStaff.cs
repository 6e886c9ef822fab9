/*
 * Binds the ForceStaff ability to a card through GrimdarkCard.
 */
namespace CyroTix;

public sealed class CardForceStaff : GrimdarkCard
{
    internal override Ability Ability => Ability.ForceStaff;
}
