/*
 * Borrows combat prefabs from the other installed card pack identified by PluginId, in offline
 * play only. LaunchChariot pulls a chariot charge effect out of that pack's asset bundle once,
 * then spawns it at a player. For the Celestine and Abaddon heroes, a patch on
 * Gun.ApplyProjectileStats adds the spawn descriptors of the pack's The Sun or The Devil card to
 * the gun for one call and tags the fired object with what it added. ArcanaEffectLifecycle then
 * attaches RoundOwnedEffect to effects spawned from those tagged descriptors, so they are
 * destroyed when Plugin.Point changes or combat ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyroTix;

internal static class ArcanaProjectiles {
    private const string PluginId = "com.sample.rounds.arcana";
    private static ConfigEntry<bool> enabled;
    private static ObjectsToSpawn[] sun;
    private static ObjectsToSpawn[] devil;
    private static GameObject chariot;
    /// <summary>
    /// Recomputed on every read. It is false online, and false before Bind has created the config
    /// entry, because the null check yields false. It is also false when the plugin is absent or
    /// has no live instance, and for any version other than exactly 1.9.6.
    /// </summary>
    private static bool Available => !Plugin.Online && (enabled?.Value ?? false) &&
        Chainloader.PluginInfos.TryGetValue(PluginId, out var info) && info.Instance &&
        info.Metadata.Version == new Version(1, 9, 6);

    internal static bool LaunchChariot(Player owner) {
        if (!Available)
            return false;

        // The chariot prefab is searched for once and cached. Each failed step returns false and
        // leaves chariot unset, so the next call repeats the whole search. The indexer below finds
        // its entry because Available has just confirmed it.
        if (!chariot) {
            var type = Chainloader.PluginInfos[PluginId].Instance.GetType().Assembly.GetType("Assets");
            var bundle = type == null ? null : AccessTools.Field(type, "Bundle")?.GetValue(null) as AssetBundle;
            var path = bundle
                ? bundle.GetAllAssetNames().FirstOrDefault(asset =>
                    asset.EndsWith("/cards/chariotcard.prefab", StringComparison.OrdinalIgnoreCase))
                : null;
            if (path == null)
                return false;

            var card = bundle.LoadAsset<GameObject>(path);
            var gun = card ? card.GetComponent<Block>() : null;
            var burst = gun ? gun.objectsToSpawn.FirstOrDefault(prefab =>
                prefab && prefab.name == "Chariot Wave Burst") : null;
            if (!burst)
                return false;

            // The charge effect is not on the card itself. It is referenced through a field named
            // objectToSpawn on one of the burst's components, and is read by reflection. The first
            // such effect that carries a component whose type name is ChariotCharge is taken.
            foreach (var spawner in burst.GetComponents<MonoBehaviour>()) {
                if (!spawner)
                    continue;
                var effect = AccessTools.Field(spawner.GetType(), "objectToSpawn")?.GetValue(spawner) as GameObject;
                if (effect is not null && effect.GetComponents<MonoBehaviour>().Any(component =>
                    component && component.GetType().Name == "ChariotCharge")) {
                    chariot = effect;
                    break;
                }
            }

            if (!chariot)
                return false;
        }

        // If the owner's own block already spawns a Chariot Wave Burst, the call returns false and
        // creates no second charge.
        if (owner.data.block.objectsToSpawn.Any(prefab =>
            prefab && prefab.name == "Chariot Wave Burst"))
            return false;

        var instance = UnityEngine.Object.Instantiate(
            chariot, owner.transform.position, Quaternion.identity);
        var attack = instance.GetComponent<SpawnedAttack>();
        if (!attack)
            attack = instance.AddComponent<SpawnedAttack>();
        attack.spawner = owner;
        instance.AddComponent<RoundOwnedEffect>().Bind(owner, Ability.Tiberos);
        return true;
    }

    internal static void Bind(ConfigFile config) {
        enabled = config.Bind("Integrations", "ArcanaProjectilesLocal", true,
            "Использовать боевые префабы установленной Arcana 1.9.6 в локальных боях. " +
            "Селестина, Абаддон и Тиберос.");
    }

    private static ObjectsToSpawn[] FindAmmo(string name) {
        var card = Resources.FindObjectsOfTypeAll<CardInfo>().FirstOrDefault(candidate =>
            candidate && candidate.cardName == name && candidate.GetComponent<Gun>());
        // A missing card or gun list becomes an empty array. Only non-null entries that have an
        // effect or an AddToProjectile object are kept, so callers get an array rather than null.
        return ((card ? card.GetComponent<Gun>().objectsToSpawn : null) ?? Array.Empty<ObjectsToSpawn>())
            .Where(entry => entry != null && (entry.effect || entry.AddToProjectile)).ToArray();
    }

    private static bool Resolve(Ability id, out ObjectsToSpawn[] entries) {
        entries = null;
        if (!Available || (id != Ability.Celestine && id != Ability.Abaddon))
            return false;
        // ??= also caches an empty result, so a card missing on the first lookup is not searched
        // for again, and the Length check then reports false.
        if (id == Ability.Celestine)
            sun ??= FindAmmo("The Sun");
        else
            devil ??= FindAmmo("The Devil");
        entries = id == Ability.Celestine ? sun : devil;
        return entries.Length > 0;
    }

    internal static string Describe(Ability id) {
        return Resolve(id, out _) ? id == Ability.Celestine
            ? " Arcana: один дополнительный рикошет и оригинальный лучевой всплеск The Sun."
            : " Arcana: при попадании срабатывает оригинальный Soulfire Strike из The Devil." : "";
    }

    [HarmonyPatch(typeof(Gun), "ApplyProjectileStats")]
    private static class CopyNativeSpawnDescriptors {
        private struct Snapshot {
            internal bool Changed;
            internal ObjectsToSpawn[] Original;
            internal int Reflects;
            internal ObjectsToSpawn[] Added;
        }

        private static void Prefix(Gun __instance, out Snapshot __state) {
            __state = default;
            if (!Combat.Active || Plugin.Online || !__instance.player ||
                __instance.player.GetComponent<CombatState>() is not { } source ||
                !Resolve(source.WeaponHero, out var entries))
                return;
            var spawns = new List<ObjectsToSpawn>(__instance.objectsToSpawn ?? Array.Empty<ObjectsToSpawn>());
            var added = new List<ObjectsToSpawn>(entries.Length);
            foreach (var descriptor in entries) {
                // An entry is skipped when the gun already has one with the same effect and
                // AddToProjectile. Example: the gun spawns [X] and the entries are [X2, Y], with
                // X2 matching X. objectsToSpawn becomes [X, Y] for this call, and Added is [Y].
                if (spawns.Any(value => value != null && value.effect == descriptor.effect &&
                    value.AddToProjectile == descriptor.AddToProjectile))
                    continue;
                spawns.Add(descriptor);
                added.Add(descriptor);
            }

            if (added.Count == 0)
                return;
            __state = new Snapshot {
                Changed = true, Original = __instance.objectsToSpawn,
                Reflects = __instance.reflects, Added = added.ToArray()
            };
            __instance.objectsToSpawn = spawns.ToArray();
            // Celestine also gets one extra bounce for this call only, e.g. reflects 2 becomes 3,
            // and Finalizer puts it back to 2.
            if (source.WeaponHero == Ability.Celestine)
                __instance.reflects++;
        }

        private static void Postfix(GameObject obj, Snapshot __state) {
            if (__state.Changed && obj)
                obj.AddComponent<ArcanaOwnedShot>().Descriptors = __state.Added;
        }

        /// <summary>
        /// A Harmony finalizer runs even if the original throws. The gun's objectsToSpawn and
        /// reflects therefore get their pre-call values back, and the additions only apply to the
        /// projectile being configured.
        /// </summary>
        private static void Finalizer(Gun __instance, Snapshot __state) {
            if (!__state.Changed)
                return;
            __instance.objectsToSpawn = __state.Original;
            __instance.reflects = __state.Reflects;
        }
    }
}

public sealed class ArcanaOwnedShot : MonoBehaviour {
    internal ObjectsToSpawn[] Descriptors;
}

/// <summary>
/// Awake records Plugin.Point at creation, and Update destroys the object once that value changes
/// or combat stops. ability stays Ability.Count unless Bind is called. Only bound instances also
/// die when the source is gone, is not alive, or no longer Has the card.
/// </summary>
public sealed class RoundOwnedEffect : MonoBehaviour {
    private CombatState source;
    private Ability ability = Ability.Count;
    private int point;
    private void Awake() { point = Plugin.Point; }
    internal void Bind(Player player, Ability card) {
        source = player.GetComponent<CombatState>();
        ability = card;
    }
    private void Update() {
        if (point != Plugin.Point || !Combat.Active || (ability != Ability.Count &&
            (!source || !Combat.Alive(source.Player) || !source.Has(ability))))
            Destroy(gameObject);
    }
}

[HarmonyPatch(typeof(ObjectsToSpawn), nameof(ObjectsToSpawn.SpawnObject), typeof(Transform),
    typeof(HitInfo), typeof(ObjectsToSpawn), typeof(HealthHandler), typeof(PlayerSkin),
    typeof(float), typeof(SpawnedAttack), typeof(bool))]
internal static class ArcanaEffectLifecycle {
    /// <summary>
    /// An effect is marked only when an ArcanaOwnedShot sits on or above its spawner transform and
    /// its descriptor is one that shot recorded, so the gun's own spawns are left alone. An effect
    /// that already has RoundOwnedEffect does not get a second one.
    /// </summary>
    private static void Postfix(Transform spawnerTransform, ObjectsToSpawn objectToSpawn, GameObject[] __result) {
        var shot = spawnerTransform ? spawnerTransform.GetComponentInParent<ArcanaOwnedShot>() : null;
        if (!shot || Array.IndexOf(shot.Descriptors, objectToSpawn) < 0 || __result == null)
            return;
        foreach (var effect in __result)
            if (effect && !effect.GetComponent<RoundOwnedEffect>())
                effect.AddComponent<RoundOwnedEffect>();
    }
}
