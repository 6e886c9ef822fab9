/*
 * Plays particle-only copies of two effects from the other card pack at a given position: the
 * SunBurst prefab from its asset bundle, and the first effect of its The Devil gun. Each prefab is
 * looked up on first use and cached. PlayParticles strips each copy down to inert particle systems
 * before playing it.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace CyroTix;

internal static class ArcanaVisuals {
    private const string PluginId = "com.sample.rounds.arcana";
    private static bool lookedUp, lookedUpDevil;
    private static GameObject sunBurst, devilStrike;

    internal static bool PlaySunBurst(Vector2 position) {
        if (!Plugin.FxEnabled)
            return false;
        if (!lookedUp) {
            // The flag is set before any check, so the lookup is tried once. If the plugin is
            // missing or loading throws on that first call, later calls play nothing and return
            // false. The Devil lookup below works the same way.
            lookedUp = true;
            if (!Chainloader.PluginInfos.TryGetValue(PluginId, out var info) || !info.Instance)
                return false;
            try {
                var type = info.Instance.GetType().Assembly.GetType("Assets");
                var bundle = type == null ? null : AccessTools.Field(type, "Bundle")?.GetValue(null) as AssetBundle;
                if (bundle) {
                    var path = bundle.GetAllAssetNames()
                        .FirstOrDefault(name => name.EndsWith("/sunburst.prefab", System.StringComparison.OrdinalIgnoreCase));
                    // When no asset name ends in /sunburst.prefab, the bare name SunBurst is tried
                    // instead.
                    sunBurst = bundle.LoadAsset<GameObject>(path ?? "SunBurst");
                }
            }
            catch (System.Exception loadError) {
                Plugin.TraceSummon($"Arcana SunBurst: {loadError.GetType().Name}");
            }
        }

        return PlayParticles(sunBurst, position, "Grimdark Arcana SunBurst");
    }

    internal static bool PlayDevilStrike(Vector2 position) {
        if (!Plugin.FxEnabled)
            return false;
        if (!lookedUpDevil) {
            lookedUpDevil = true;
            if (!Chainloader.PluginInfos.TryGetValue(PluginId, out var info) || !info.Instance)
                return false;
            var card = Resources.FindObjectsOfTypeAll<CardInfo>().FirstOrDefault(candidate =>
                candidate.cardName == "The Devil");
            var gun = card ? card.GetComponent<Gun>() : null;
            // Takes the first non-null effect from The Devil's spawn list.
            if (gun && gun.objectsToSpawn != null)
                devilStrike = gun.objectsToSpawn.Select(entry => entry.effect).FirstOrDefault(prefab => prefab);
        }

        return PlayParticles(devilStrike, position, "Grimdark Arcana Devil");
    }

    private static bool PlayParticles(GameObject prefab, Vector2 position, string name) {
        if (!prefab)
            return false;
        // The root stays inactive while the copy is built, so the copy's scripts are destroyed
        // before Awake or OnEnable can run. Its colliders and the particles' collision and trigger
        // modules are switched off, so it only shows.
        var root = new GameObject(name); root.SetActive(false); root.transform.position = position;
        var instance = Object.Instantiate(prefab, root.transform, false);
        instance.transform.localPosition = Vector3.zero;
        foreach (var behaviour in instance.GetComponentsInChildren<MonoBehaviour>(true))
            if (behaviour) Object.DestroyImmediate(behaviour);
        foreach (var collider in instance.GetComponentsInChildren<Collider2D>(true)) collider.enabled = false;
        foreach (var collider in instance.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        var particles = instance.GetComponentsInChildren<ParticleSystem>(true);
        foreach (var particle in particles) {
            var collision = particle.collision; collision.enabled = false;
            var trigger = particle.trigger; trigger.enabled = false;
        }

        root.SetActive(true);
        // Play(false) starts each system on its own, and systems under an inactive child stay
        // stopped. It returns true if the copy has any particle system, even one that did not
        // play.
        foreach (var particle in particles)
            if (particle.gameObject.activeInHierarchy)
                particle.Play(false);
        // Destroying the root 1.15 seconds later also removes the copy.
        Object.Destroy(root, 1.15f);
        return particles.Length > 0;
    }
}
