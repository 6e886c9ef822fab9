/*
 * Replaces the target selection of a delayed stun through a Harmony prefix; returning false skips
 * the original Go entirely. The stun goes ahead only when its source player is eligible. It then
 * keeps an existing eligible target, falls back to the source for parent-targeted stuns, or picks
 * the closest eligible player on the other team.
 */
using HarmonyLib;
using UnityEngine;

namespace CyroTix;

/// <summary>
/// Keeps a delayed stun on a live target: the source's own player for
/// parent-targeted stuns, otherwise the nearest eligible opponent.
/// </summary>
[HarmonyPatch(typeof(StunPlayer), "Go")]
internal static class DelayedStunTarget
{
    private static bool Prefix(StunPlayer __instance, ref Player ___target)
    {
        PlayerManager players = PlayerManager.instance;
        if (!players || !__instance) return false;
        Player source = __instance.GetComponentInParent<Player>();
        if (!Eligible(players, source)) return false;
        // An existing target is never replaced; if it is no longer eligible, the stun is dropped.
        if (!ReferenceEquals(___target, null)) return Eligible(players, ___target);
        if (__instance.targetPlayer == StunPlayer.TargetPlayer.Parent)
        {
            ___target = source;
            return true;
        }

        int enemyTeam = players.GetOtherTeam(source.teamID);
        float distance = float.PositiveInfinity;
        foreach (Player candidate in players.players)
        {
            if (!Eligible(players, candidate) || candidate.teamID != enemyTeam) continue;
            // The search compares squared distances on the XY plane only. A tie keeps the earlier
            // candidate.
            float candidateDistance = ((Vector2)(candidate.transform.position
                - source.transform.position)).sqrMagnitude;
            if (candidateDistance >= distance) continue;
            ___target = candidate;
            distance = candidateDistance;
        }
        // The implicit Unity bool conversion returns false when no opponent qualified, so the
        // original method does not run.
        return ___target;
    }

    private static bool Eligible(PlayerManager manager, Player player)
        => player && player.data && player.data.stunHandler
            && player.data.isPlaying && !player.data.dead
            && manager.players.Contains(player);
}
