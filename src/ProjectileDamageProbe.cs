/*
 * Wraps ProjectileHit.RPCA_DoHit so other code can ask which hit is applying damage right now,
 * with nested hits stacked.
 */
using HarmonyLib;

namespace CyroTix;

[HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
internal static class ProjectileDamageProbe
{
    private static int depth;
    internal static bool Active => depth > 0;
    internal static ProjectileHit Current { get; private set; }

    private static void Prefix(ProjectileHit __instance, out ProjectileHit __state)
    {
        __state = Current;
        Current = __instance;
        depth++;
    }

    /// <summary>
    /// The finalizer runs even when the hit throws, so depth and Current always unwind.
    /// </summary>
    private static void Finalizer(ProjectileHit __state)
    {
        depth--;
        Current = __state;
    }
}
