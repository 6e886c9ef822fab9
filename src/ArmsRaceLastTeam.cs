/*
 * Harmony prefix on GM_ArmsRace.PlayerDied. The original runs unchanged whenever PlayerManager
 * reports a last player alive, and is replaced only when nobody is left.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CyroTix;

// When a death leaves no player alive, the master client awards the round to
// the team of the player who died.
[HarmonyPatch(typeof(GM_ArmsRace), "PlayerDied")]
internal static class ArmsRaceLastTeam {
    private static bool Prefix(
        Player killedPlayer, bool ___isTransitioning, PhotonView ___view,
        int ___p1Points, int ___p2Points, int ___p1Rounds, int ___p2Rounds) {
        var manager = PlayerManager.instance;
        if (!manager || manager.GetLastPlayerAlive())
            return true;
        // Returning false skips the original on every client. So on a client that is not the
        // master, during a transition, or without a view, the death does nothing.
        if (___isTransitioning || !PhotonNetwork.IsMasterClient || !___view ||
            !killedPlayer)
            return false;

        var winningTeam = killedPlayer.teamID;
        // Teams other than 0 and 1 award nothing.
        if (winningTeam is not 0 and not 1)
            return false;

        TimeHandler.instance.DoSlowDown();
        // Example: the last death is on team 1, so the call is RPCA_NextRound(1, 0, …) with the
        // current points and rounds passed through unchanged.
        ___view.RPC(
            "RPCA_NextRound",
            RpcTarget.All,
            winningTeam, 1 - winningTeam, ___p1Points, ___p2Points, ___p1Rounds,
            ___p2Rounds);
        return false;
    }
}
