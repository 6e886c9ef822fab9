/*
 * Hooks the game's gun and block code through Harmony and draws per-player hero emblems. The shot
 * prefix cancels attacks for a frozen CombatState and scales damage while it is acting; the
 * postfix reports attacks that returned true. The cooldown postfix rescales the fire interval, and
 * the block postfix fires hero bonus hooks. CombatHeraldry is driven from outside through
 * UpdatePlayer, which creates or hides a child object per player. Render swaps in a mesh that
 * MeshFor builds once per hero from the Profiles outlines via Blazon and caches in a static
 * dictionary until Dispose clears it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using InControl;
using Photon.Pun;
using Sonigon;
using ExitGames.Client.Photon;
using RarityLib.Utils;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTix
{
    [HarmonyPatch(typeof(Gun), "Attack")]
    internal static class HeroShotHook
    {
        /// <summary>
        /// Returning false skips the original Attack, and damageM is the argument Attack then
        /// receives. Example: ShotMultiplier 1.5, FormationDamage 1.2 and WarpDamage 1 turn a
        /// damageM of 1 into 1.8.
        /// </summary>
        private static bool Prefix(Gun __instance, ref float damageM)
        {
            // Players without a CombatState fall through unchanged; the pattern match both tests
            // and binds heroState.
            if (!__instance.player ||
                !(__instance.player.GetComponent<CombatState>() is CombatState heroState))
                return true;
            // Attack is skipped entirely, so __result keeps its default of false and the postfix
            // does not count the shot.
            if (heroState.Frozen)
                return false;
            if (heroState.Acting)
                damageM *= heroState.ShotMultiplier() * heroState.FormationDamage * heroState.WarpDamage;
            return true;
        }

        /// <summary>
        /// __result is Attack's own return value, so only attacks that reported success reach
        /// SuccessfulShot.
        /// </summary>
        private static void Postfix(Gun __instance, bool __result)
        {
            if (!__instance.player)
                return;
            if (__result && __instance.player.GetComponent<CombatState>() is CombatState hero)
                hero.SuccessfulShot();
        }
    }

    /// <summary>
    /// Patches the getter of the usedCooldown property, so every read of the cooldown gets the
    /// rescaled value.
    /// </summary>
    [HarmonyPatch(typeof(Gun), "get_usedCooldown")]
    internal static class HeroRateHook
    {
        private static void Postfix(Gun __instance, ref float __result)
        {
            if (__instance.player)
            {
                CombatState state = __instance.player.GetComponent<CombatState>();
                // The cast to object makes this a plain reference check rather than Unity's
                // overloaded null comparison.
                if ((object)state != null && state.Acting)
                    __result *= (state.Boosting ? 0.75f : 1f) / state.FormationRate * state.ShockRate;
            }
        }
    }

    [HarmonyPatch(typeof(Block), "RPCA_DoBlock")]
    internal static class CombatBlockBonuses
    {
        private static void Postfix(Block __instance, bool firstBlock, BlockTrigger.BlockTriggerType triggerType, bool onlyBlockEffects)
        {
            // Only the first, default-triggered block that is not an effects-only call earns
            // bonuses, so one block pays out once.
            if (!firstBlock || onlyBlockEffects || triggerType != BlockTrigger.BlockTriggerType.Default)
                return;
            CombatState state = __instance.GetComponent<CombatState>();
            if ((object)state != null)
            {
                // The six hooks run in this fixed order on every qualifying block, with the
                // currently selected hero recorded under the Block trigger first.
                state.RecordDevelopment(state.Selected, DevelopmentTrigger.Block);
                state.CrusadeFactionBlock();
                state.PrimarchBlock();
                state.ModeBlockReply();
                state.WarBlock();
                state.FollowAttack(true);
            }
        }
    }

    /// <summary>
    /// One instance lives on a child object of each player and renders that player's active hero
    /// emblem.
    /// </summary>
    internal sealed class CombatHeraldry : MonoBehaviour
    {
        private MeshFilter filter;
        private MeshRenderer surface;
        private BattleWingMesh demonWings;
        private CombatState owner;
        /// <summary>
        /// Starts at Ability.Count, which has no entry in Designs, so the first Render call never
        /// matches and always assigns a mesh.
        /// </summary>
        private Ability id = Ability.Count;
        /// <summary>
        /// The numeric value of each mount also sets the bob speed in LateUpdate: Crest 1,
        /// Shoulders 2, Flanks 3 and Mantle 4.
        /// </summary>
        private enum Mount { Crest, Shoulders, Flanks, Mantle }
        /// <summary>
        /// The order here is the index into Profiles, so both lists must stay aligned; each has
        /// eighteen entries.
        /// </summary>
        private enum Device { Blade, Wing, Claw, Crown, Eye, Spark, Shield, Gear, Rune, Fang, Halo, Spore, Throne, Comet, Ultramar, Wolf, Iron, Scythe }
        private readonly struct Design
        {
            internal readonly Device Main;
            internal readonly Device Accent;
            internal readonly Mount Position;
            internal Design(Device main, Device accent, Mount position)
            {
                Main = main;
                Accent = accent;
                Position = position;
            }
        }
        /// <summary>
        /// Heroes missing from this table get no heraldry, because HasDesign gates UpdatePlayer.
        /// MeshFor and LateUpdate then index the table directly.
        /// </summary>
        private static readonly Dictionary<Ability, Design> Designs = new Dictionary<Ability, Design>
        {
            [Ability.Yarrick] = new Design(Device.Eye, Device.Gear, Mount.Crest), [Ability.Trazyn] = new Design(Device.Throne, Device.Rune, Mount.Flanks),
            [Ability.Orikan] = new Design(Device.Halo, Device.Spark, Mount.Crest), [Ability.Ghazghkull] = new Design(Device.Fang, Device.Gear, Mount.Shoulders),
            [Ability.Guilliman] = new Design(Device.Ultramar, Device.Blade, Mount.Crest), [Ability.Lion] = new Design(Device.Fang, Device.Blade, Mount.Shoulders),
            [Ability.Sanguinius] = new Design(Device.Wing, Device.Halo, Mount.Crest), [Ability.Abaddon] = new Design(Device.Claw, Device.Eye, Mount.Shoulders),
            [Ability.Magnus] = new Design(Device.Rune, Device.Eye, Mount.Crest), [Ability.Angron] = new Design(Device.Fang, Device.Spark, Mount.Crest),
            [Ability.Mortarion] = new Design(Device.Spore, Device.Scythe, Mount.Mantle), [Ability.Curze] = new Design(Device.Fang, Device.Eye, Mount.Mantle),
            [Ability.Cain] = new Design(Device.Blade, Device.Shield, Mount.Flanks), [Ability.Cawl] = new Design(Device.Gear, Device.Claw, Mount.Mantle),
            [Ability.Celestine] = new Design(Device.Halo, Device.Wing, Mount.Crest), [Ability.Imotekh] = new Design(Device.Spark, Device.Rune, Mount.Flanks),
            [Ability.SilentKing] = new Design(Device.Throne, Device.Crown, Mount.Mantle), [Ability.Farsight] = new Design(Device.Blade, Device.Comet, Mount.Shoulders),
            [Ability.Sigismund] = new Design(Device.Blade, Device.Shield, Mount.Shoulders), [Ability.Dorn] = new Design(Device.Shield, Device.Throne, Mount.Shoulders),
            [Ability.Vulkan] = new Design(Device.Gear, Device.Spark, Mount.Shoulders), [Ability.Russ] = new Design(Device.Wolf, Device.Claw, Mount.Flanks),
            [Ability.Corax] = new Design(Device.Wing, Device.Claw, Mount.Mantle), [Ability.Perturabo] = new Design(Device.Iron, Device.Gear, Mount.Flanks),
            [Ability.Fulgrim] = new Design(Device.Comet, Device.Blade, Mount.Mantle), [Ability.Ahriman] = new Design(Device.Rune, Device.Comet, Mount.Crest),
            [Ability.Lucius] = new Design(Device.Claw, Device.Blade, Mount.Flanks), [Ability.Kharn] = new Design(Device.Claw, Device.Fang, Mount.Shoulders),
            [Ability.Typhus] = new Design(Device.Spore, Device.Fang, Mount.Shoulders), [Ability.Dante] = new Design(Device.Crown, Device.Wing, Mount.Crest),
            [Ability.Mephiston] = new Design(Device.Eye, Device.Blade, Mount.Mantle), [Ability.Eldrad] = new Design(Device.Rune, Device.Halo, Mount.Flanks),
            [Ability.Yvraine] = new Design(Device.Comet, Device.Halo, Mount.Crest), [Ability.Snikrot] = new Design(Device.Claw, Device.Eye, Mount.Flanks),
            [Ability.Shadowsun] = new Design(Device.Gear, Device.Comet, Mount.Shoulders), [Ability.Swarmlord] = new Design(Device.Claw, Device.Spore, Mount.Mantle),
            [Ability.Cegorach] = new Design(Device.Eye, Device.Comet, Mount.Crest), [Ability.Solitaire] = new Design(Device.Comet, Device.Eye, Mount.Flanks),
            [Ability.Shadowseer] = new Design(Device.Halo, Device.Eye, Mount.Mantle), [Ability.DeathJester] = new Design(Device.Fang, Device.Comet, Mount.Shoulders),
            [Ability.Lelith] = new Design(Device.Blade, Device.Claw, Mount.Flanks), [Ability.Vect] = new Design(Device.Throne, Device.Fang, Mount.Mantle),
            [Ability.Drazhar] = new Design(Device.Blade, Device.Fang, Mount.Shoulders), [Ability.Malcador] = new Design(Device.Blade, Device.Rune, Mount.Crest),
            [Ability.Draigo] = new Design(Device.Shield, Device.Rune, Mount.Shoulders), [Ability.Imperator] = new Design(Device.Halo, Device.Crown, Mount.Crest),
            [Ability.Khorne] = new Design(Device.Fang, Device.Crown, Mount.Mantle), [Ability.Nurgle] = new Design(Device.Spore, Device.Throne, Mount.Mantle),
            [Ability.Tzeentch] = new Design(Device.Eye, Device.Rune, Mount.Crest), [Ability.Slaanesh] = new Design(Device.Comet, Device.Claw, Mount.Crest),
            [Ability.VoidDragon] = new Design(Device.Gear, Device.Spark, Mount.Mantle), [Ability.Nightbringer] = new Design(Device.Wing, Device.Fang, Mount.Flanks),
            [Ability.Deceiver] = new Design(Device.Eye, Device.Halo, Mount.Flanks), [Ability.Khaine] = new Design(Device.Blade, Device.Spark, Mount.Mantle),
            [Ability.Ynnead] = new Design(Device.Spore, Device.Halo, Mount.Crest), [Ability.DarkKing] = new Design(Device.Crown, Device.Comet, Mount.Mantle),
            [Ability.DarkAgeHumanity] = new Design(Device.Gear, Device.Shield, Mount.Flanks), [Ability.Karamazov] = new Design(Device.Throne, Device.Shield, Mount.Mantle),
            [Ability.Tiberos] = new Design(Device.Claw, Device.Fang, Mount.Flanks), [Ability.Belakor] = new Design(Device.Fang, Device.Wing, Mount.Shoulders),
            [Ability.Thunderfang] = new Design(Device.Fang, Device.Spark, Mount.Shoulders), [Ability.Crookeye] = new Design(Device.Eye, Device.Rune, Mount.Crest),
            [Ability.HorusAscended] = new Design(Device.Eye, Device.Crown, Mount.Shoulders)
        };

        internal static bool HasDesign(Ability hero) { return Designs.ContainsKey(hero); }

        internal static void UpdatePlayer(CombatState state)
        {
            Player player = state.Player;
            if (!player)
                return;
            // Passing true finds an inactive instance too, so a hidden emblem is reused instead of
            // a second one being created.
            CombatHeraldry heraldry = player.GetComponentInChildren<CombatHeraldry>(true);
            // When any condition fails, an existing emblem is only deactivated, keeping its object
            // and its last mesh for reuse.
            if (!Combat.Active || !Combat.Alive(player) || !Plugin.FxEnabled || !Plugin.ShowHeraldry || !HasDesign(state.ActiveHero))
            {
                if (heraldry)
                    heraldry.gameObject.SetActive(false);
                return;
            }
            if (!heraldry)
            {
                GameObject shield = new GameObject("Grimdark combat heraldry");
                // worldPositionStays false puts the emblem at the player's local origin, so the
                // anchors in MeshFor are relative to the player.
                shield.transform.SetParent(player.transform, false);
                heraldry = shield.AddComponent<CombatHeraldry>();
                heraldry.owner = state;
                heraldry.filter = shield.AddComponent<MeshFilter>();
                heraldry.surface = shield.AddComponent<MeshRenderer>();
                heraldry.surface.sharedMaterial = HeroVisuals.Material;
                heraldry.surface.sortingOrder = 20;
            }
            heraldry.Render(state.ActiveHero);
        }

        /// <summary>
        /// Reactivates the object on every call but swaps the mesh only when the hero changes,
        /// because mesh lookup and wing handling are skipped when hero equals id.
        /// </summary>
        private void Render(Ability hero)
        {
            gameObject.SetActive(true);
            if (hero == id)
                return;
            id = hero;
            filter.sharedMesh = MeshFor(hero);
            // The wing object is created at most once, the first time Belakor is shown. Later hero
            // changes only toggle it on or off.
            if (hero == Ability.Belakor && !demonWings)
                demonWings = BattleWingMesh.Create(transform, hero, HeroVisuals.Tint(hero));
            if (demonWings)
                demonWings.gameObject.SetActive(hero == Ability.Belakor);
        }

        /// <summary>
        /// Hides itself once any condition no longer holds, including a hero change that Render has
        /// not yet applied. Only UpdatePlayer turns it back on.
        /// </summary>
        private void LateUpdate()
        {
            if (!Combat.Active || !owner || !Combat.Alive(owner.Player) || owner.ActiveHero != id || !Plugin.FxEnabled || !Plugin.ShowHeraldry)
            {
                gameObject.SetActive(false);
                return;
            }
            // Reached only when id equals the owner's active hero, which passed HasDesign in
            // UpdatePlayer, so the lookup finds an entry.
            float tempo = (int)Designs[id].Position + 1;
            // Bobs vertically by up to 0.045 local units. The hero's enum value offsets the phase
            // so different heroes move out of step; a Crest design cycles at tempo 1.
            transform.localPosition = Vector2.up * Mathf.Sin(Time.time * tempo + (int)id) * 0.045f;
            if (id == Ability.Belakor && demonWings)
                demonWings.Pose(Time.time, 0.7f, 0.76f * Plugin.EffectLevel, -0.1f, 1);
        }

        private static Mesh MeshFor(Ability hero)
        {
            // The second test rebuilds a cached mesh that Unity has already destroyed, not just a
            // missing entry.
            if (Meshes.TryGetValue(hero, out Mesh mesh) && mesh)
                return mesh;
            Design design = Designs[hero];
            MeshParts value = new MeshParts
            {
                vertices = new List<Vector3>(),
                colors = new List<Color>(),
                triangles = new List<int>()
            };
            Color tint = HeroVisuals.Tint(hero);
            // Crest and Mantle sit on the centre line (above the head and below the body).
            // Shoulders and Flanks sit off to one side and are mirrored.
            Vector2 anchor = design.Position == Mount.Crest ? new Vector2(0, 1.24f) : design.Position == Mount.Shoulders ? new Vector2(0.76f, 0.26f) : design.Position == Mount.Flanks ? new Vector2(0.83f, -0.2f) : new Vector2(0, -0.47f);
            float size = design.Position == Mount.Mantle ? 0.75f : 0.45f;
            // Visits side -1 then 1. Centred anchors skip -1, so they are drawn once without
            // mirroring, while offset mounts get a mirrored pair.
            for (int side = -1; side <= 1; side += 2)
            {
                if (side == -1 && anchor.x == 0)
                    continue;
                Vector2 emblem = new Vector2(anchor.x * side, anchor.y);
                // The main device gets a dark body (the tint moved 66% toward black) with a rim in
                // the plain tint, 0.035 units wide.
                Blazon(design.Main, emblem, size, side, Color.Lerp(tint, Color.black, 0.66f), tint, 0.035f, ref value);
                // The accent sits up and outward from the main device at 45% of its size. Example
                // for a Crest: main at (0, 1.24) and accent at (0.36, 1.51) with size 0.2025.
                Vector2 worn = emblem + new Vector2(0.36f * side, 0.27f);
                // With zero inset, the outer and inner rings coincide and the rim band has no
                // area, so the accent shows as a flat tinted fill.
                Blazon(design.Accent, worn, size * 0.45f, side, tint, Color.Lerp(tint, Color.white, 0.6f), 0f, ref value);
            }
            Mesh made = new Mesh { name = "Heraldry " + hero };
            made.SetVertices(value.vertices);
            made.SetColors(value.colors);
            // All devices for both sides share one vertex list and a single submesh, so one draw
            // covers the whole emblem.
            made.SetTriangles(value.triangles, 0);
            Meshes[hero] = made;
            return made;
        }

        /// <summary>
        /// Pairs consecutive values into points; integer division drops a trailing unpaired value.
        /// </summary>
        private static Vector2[] Points(params float[] values)
        {
            Vector2[] result = new Vector2[values.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = new Vector2(values[i * 2], values[i * 2 + 1]);
            return result;
        }

        /// <summary>
        /// Each row is a closed outline around the origin, roughly within -1..1, listed in drawing
        /// order. Blazon fans triangles from the centre, so the order of points defines the
        /// polygon.
        /// </summary>
        private static readonly Vector2[][] Profiles = new Vector2[][]
        {
            Points(0,1,.17f,.22f,.42f,.05f,.19f,-.1f,.11f,-.52f,0,-.68f,-.11f,-.52f,-.19f,-.1f,-.42f,.05f,-.17f,.22f),
            Points(-.85f,.72f,.05f,.44f,.68f,.1f,.78f,-.28f,.31f,-.18f,.05f,-.48f,-.16f,-.17f,-.51f,-.21f),
            Points(-.51f,.66f,.37f,.53f,.65f,.05f,.52f,-.53f,.11f,-.75f,.25f,-.19f,.05f,.08f,-.44f,.03f),
            Points(-.86f,.38f,-.43f,.2f,-.28f,.58f,0,.85f,.28f,.58f,.43f,.2f,.86f,.38f,.67f,-.4f,-.67f,-.4f),
            Points(-.86f,0,-.44f,.32f,0,.48f,.44f,.32f,.86f,0,.44f,-.32f,0,-.48f,-.44f,-.32f),
            Points(.23f,.93f,-.48f,-.04f,-.06f,-.1f,-.28f,-.86f,.6f,.28f,.14f,.25f),
            Points(0,.6f,.73f,.32f,.61f,-.26f,0,-.79f,-.61f,-.26f,-.73f,.32f),
            Points(-.59f,.64f,-.22f,.63f,0,.85f,.22f,.63f,.59f,.64f,.53f,.2f,.77f,0,.53f,-.2f,.59f,-.64f,-.59f,-.64f,-.53f,-.2f,-.77f,0,-.53f,.2f),
            Points(0,.89f,.52f,.3f,.36f,-.56f,0,-.88f,-.36f,-.56f,-.52f,.3f),
            Points(-.58f,.75f,-.22f,.39f,.28f,.36f,.55f,.72f,.48f,-.12f,.04f,-.78f,-.12f,-.17f,-.5f,.18f),
            Points(-.91f,.03f,-.65f,.36f,0,.58f,.65f,.36f,.91f,.03f,.64f,-.24f,0,-.4f,-.64f,-.24f),
            Points(0,.78f,.52f,.31f,.65f,-.23f,.26f,-.67f,-.3f,-.71f,-.64f,-.2f,-.48f,.33f),
            Points(-.88f,.72f,-.57f,.72f,-.48f,.2f,.48f,.2f,.57f,.72f,.88f,.72f,.78f,-.61f,.28f,-.51f,0,-.76f,-.28f,-.51f,-.78f,-.61f),
            Points(-.87f,-.4f,-.3f,.38f,.59f,.64f,.85f,.28f,.53f,-.12f,-.08f,-.26f),
            Points(-.85f,.68f,-.35f,.68f,-.48f,.38f,-.41f,-.13f,-.24f,-.33f,.24f,-.33f,.41f,-.13f,.48f,.38f,.35f,.68f,.85f,.68f,.71f,.35f,.73f,-.24f,.48f,-.63f,0,-.77f,-.48f,-.63f,-.73f,-.24f,-.71f,.35f),
            Points(-.73f,-.57f,-.64f,.48f,-.4f,.82f,-.18f,.4f,.06f,.77f,.23f,.33f,.86f,.14f,.8f,-.11f,.48f,-.12f,.72f,-.32f,.28f,-.48f,-.07f,-.36f,-.34f,-.78f),
            Points(-.76f,.33f,-.5f,.68f,.49f,.68f,.77f,.33f,.65f,-.09f,.36f,-.23f,.39f,-.64f,.12f,-.78f,-.12f,-.78f,-.39f,-.64f,-.36f,-.23f,-.65f,-.09f),
            Points(-.64f,.61f,-.16f,.79f,.55f,.65f,.86f,.33f,.38f,.47f,.04f,.33f,-.08f,-.65f,-.31f,-.7f,-.19f,.3f,-.44f,.42f,-.75f,.35f)
        };

        /// <summary>
        /// Shared by every player, so all emblems for the same hero use one mesh.
        /// </summary>
        private static readonly Dictionary<Ability, Mesh> Meshes = new Dictionary<Ability, Mesh>();

        /// <summary>
        /// Appends one device to the shared lists: a centre vertex, then for each outline point an
        /// outer vertex and an inner vertex. It fills a fan from the centre to the inner ring and
        /// bridges the outer and inner rings with two triangles per edge. A six-point profile adds
        /// 13 vertices and 18 triangles.
        /// </summary>
        private static void Blazon(Device device, Vector2 center, float scale, float mirror, Color shade, Color trim, float inset, ref MeshParts value)
        {
            Vector2[] profile = Profiles[(int)device];
            // Records where this device's vertices begin, so the indices stay correct after
            // earlier devices in the same mesh.
            int rim = value.vertices.Count;
            value.vertices.Add(center);
            value.colors.Add(shade);
            foreach (Vector2 point in profile)
            {
                // A negative mirror flips x to draw the opposite side's copy.
                value.vertices.Add(center + Vector2.Scale(point, new Vector2(scale * mirror, scale)));
                value.colors.Add(trim);
                // The inner ring is scaled down by inset, so the rim width grows with each point's
                // distance from the centre.
                value.vertices.Add(center + Vector2.Scale(point, new Vector2((scale - inset) * mirror, scale - inset)));
                value.colors.Add(shade);
            }
            for (int i = 0; i < profile.Length; i++)
            {
                int outer = rim + 1 + i * 2;
                // The modulo wraps the last point back to the first, closing the outline.
                int next = rim + 1 + ((i + 1) % profile.Length) * 2;
                value.triangles.Add(rim);
                value.triangles.Add(outer + 1);
                value.triangles.Add(next + 1);
                value.triangles.Add(outer);
                value.triangles.Add(next);
                value.triangles.Add(outer + 1);
                value.triangles.Add(next);
                value.triangles.Add(next + 1);
                value.triangles.Add(outer + 1);
            }
        }

        /// <summary>
        /// Destroys every cached mesh and empties the cache, so the next MeshFor call for any hero
        /// builds a new mesh.
        /// </summary>
        internal static void Dispose()
        {
            foreach (Mesh mesh in Meshes.Values)
                UnityEngine.Object.Destroy(mesh);
            Meshes.Clear();
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        private struct MeshParts
        {
            public List<Vector3> vertices;
            public List<Color> colors;
            public List<int> triangles;
        }
    }
}
