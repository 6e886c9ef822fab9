/*
 * Runs after each Block.blocked call and makes the blocker's CombatState catch scrap when
 * Combat.Enemy treats the blocked projectile's owner as an enemy.
 */
using HarmonyLib;
using UnityEngine;

namespace CyroTix;

[HarmonyPatch(typeof(Block), nameof(Block.blocked))]
internal static class ProjectileBlockHook
{
    private static void Postfix(Block __instance, GameObject projectile)
    {
        if (!projectile || ((Component)__instance).GetComponent<CombatState>() is not { } combat) return;
        // Searches parents first, then children, so the ProjectileHit is found on either side of
        // the blocked object.
        var hit = projectile.GetComponentInParent<ProjectileHit>() ?? projectile.GetComponentInChildren<ProjectileHit>();
        if (hit && Combat.Enemy(combat.Player, hit.ownPlayer)) combat.CatchScrap();
    }
}
