/*
 * Declares two sealed cards whose only member picks their Ability for the shared GrimdarkCard
 * base.
 */
using UnityEngine;

namespace CyroTix
{
    public sealed class CardActsOfFaith : GrimdarkCard
    { internal override Ability Ability => Ability.ActsOfFaith; }

    public sealed class CardRosarius : GrimdarkCard
    { internal override Ability Ability => Ability.Rosarius; }
}
