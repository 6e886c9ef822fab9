/*
 * Harmony patches around ModdingUtils' AI minion handling and the sandbox game mode. One patch
 * stores each out-of-bounds handler in ModdingUtils' per-character data when the handler starts.
 * Three patches guard delayed minion callbacks so that each one does nothing once its player is
 * gone or back in play. One patch keeps the sandbox's death handling away from native companions.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using InControl;
using ModdingUtils;
using ModdingUtils.Extensions;
using UnboundLib;
using UnityEngine;
using Random = UnityEngine.Random;
namespace CyroTix;

public sealed class CompanionImpactMarker : MonoBehaviour {
}

// Hands each bounds handler to ModdingUtils' per-character data as soon as it starts.
[HarmonyPatch(typeof(OutOfBoundsHandler), "Start")]
static class CompanionBoundsRegistration {
    /// <summary>
    /// Priority First and HarmonyBefore place this postfix ahead of ModdingUtils' own patches on
    /// Start.
    /// </summary>
    [HarmonyPriority(Priority.First), HarmonyBefore("pykess.rounds.plugins.moddingutils")]
    static void Postfix(OutOfBoundsHandler __instance, CharacterData ___data) {
        // Handlers without character data are left alone.
        if (!___data) return;
        ___data.GetAdditionalData().outOfBoundsHandler = __instance;
    }
}

////////////////////////
//// NATIVE AI FIX //////
////////////////////////
// Skips the delayed name removal once the minion player no longer exists.
[HarmonyPatch]
static class CompanionDelayedName {
    static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(typeof(ModdingUtils.AIMinion.AIMinionHandler), "RemovePlayerName");
    /// <summary>
    /// Returning false cancels the original, so the removal runs only while a player with these
    /// actor and minion IDs still exists.
    /// </summary>
    static bool Prefix(int minionID, int actorID) => ModdingUtils.Utils.FindPlayer.GetPlayerWithActorAndPlayerIDs(actorID, minionID) != null;
}

[HarmonyPatch]
static class CompanionDelayedFace {
    /// <summary>
    /// Targets the nested callback that SetFace schedules and reads its actorID and minionID
    /// fields; the callback is skipped once that player is gone.
    /// </summary>
    static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(AccessTools.Inner(typeof(ModdingUtils.AIMinion.AIMinionHandler), "<>c__DisplayClass52_0"), "<SetFace>b__0");
    static bool Prefix(int ___actorID, int ___minionID) => ModdingUtils.Utils.FindPlayer.GetPlayerWithActorAndPlayerIDs(___actorID, ___minionID) != null;
}

// Lets the delayed disable run only while the owning player is still out of play.
[HarmonyPatch]
static class CompanionDelayedDisable {
    static System.Reflection.MethodBase Callback() => AccessTools.Method(AccessTools.Inner(typeof(ModdingUtils.AIMinion.AIMinionHandler), "EnableDisablePlayer"), "<DisablePlayer>b__3_0");
    /// <summary>
    /// When the callback method cannot be found, Prepare returns false and Harmony skips this
    /// patch.
    /// </summary>
    static bool Prepare() => Callback() != null;
    static System.Reflection.MethodBase TargetMethod() => Callback();
    /// <summary>
    /// The instance's parent must carry a Player whose data reports it is not playing; in any other
    /// case, including a destroyed instance or a missing parent, the disable is skipped.
    /// </summary>
    static bool Prefix(MonoBehaviour __instance) => __instance && __instance.transform.parent &&
        __instance.transform.parent.GetComponent<Player>() is var player && player && player.data && !player.data.isPlaying;
}

////////////////////////
//// TEST FEATURES /////
////////////////////////
[HarmonyPatch(typeof(GM_Test), "PlayerDied")]
static class CompanionSandboxRespawn {
    // The sandbox's own death handling is skipped for native companions; every regular player still runs it.
    static bool Prefix(Player __0) => !BattleAlly.IsNativeCompanion(__0);
}
