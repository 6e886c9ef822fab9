/*
 * Patches HealthHandler.Revive: the prefix tests the flags before the revive runs and passes the
 * result through __state to the postfix, which then notifies the player's CombatState.
 */
using HarmonyLib;

namespace CyroTix
{
    [HarmonyPatch(typeof(HealthHandler), "Revive")]
    internal static class AscensionPhoenix
    {
        private static void Prefix(HealthHandler __instance, bool isFullRevive, out bool __state)
        {
            // isRespawning is read here, before Revive runs, so the postfix acts on its pre-revive
            // value.
            __state = !isFullRevive && __instance.isRespawning && Combat.Active;
        }

        private static void Postfix(HealthHandler __instance, bool __state)
        {
            if (!__state) return;
            CombatState s = __instance.GetComponent<CombatState>();
            if (s != null) s.CelestineAfterRevive();
        }
    }
}
