/*
 * Lets companions stop their owner's own bullets. A Harmony prefix on RayCastTrail.Update tests
 * each round that Combat.Owns accepts along its path from the previous position to the current
 * one. On a companion hit, it destroys the round and skips the original Update.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnityEngine;

namespace CyroTix;

[HarmonyPatch(typeof(RayCastTrail), "Update")]
internal static class AllyBulletInterceptor {
    internal static bool RemoveRound(ProjectileHit round) {
        if (!round || !Combat.Owns(round.ownPlayer))
            return false;
        DestroyRound(round);
        return true;
    }

    private static bool Prefix(RayCastTrail __instance, Vector3 ___lastPos) {
        if (!Combat.Active || !BattleAlly.HasCompanions)
            return true;
        var round = __instance.GetComponent<ProjectileHit>();
        // The || chain stops at the first true term, so RemoveRound only runs after TryIntercept
        // reports a hit. A successful removal turns the result false, which skips Update for the
        // destroyed round; every other case returns true and Update runs normally.
        return !round ||
            !Combat.Owns(round.ownPlayer) ||
            !BattleAlly.TryIntercept(round.ownPlayer, ___lastPos, __instance.transform.position) ||
            !RemoveRound(round);
    }

    /// <summary>
    /// Bound once at type initialisation to the non-public ProjectileHit.DestroyMe, so each removal
    /// is a direct delegate call.
    /// </summary>
    private static readonly Action<ProjectileHit> DestroyRound =
        AccessTools.MethodDelegate<Action<ProjectileHit>>(
            AccessTools.Method(typeof(ProjectileHit), "DestroyMe"));
}
