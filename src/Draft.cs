/*
 * Draws god-card ornaments around players, patches two game and mod hooks that can fail during
 * object teardown or card offers, samples cards by weighted rarity, and runs networked illusion
 * copies of a player. DivineVisuals is attached through UpdatePlayer and redraws its geometry on
 * every LateUpdate. The Empower patches store owners in weak tables when Start runs and read them
 * back in OnDestroy, so Start must run before OnDestroy. DraftSampler holds pure arithmetic that
 * takes caller-supplied samples. EternalActor spawns an illusion locally, mirrors it to other
 * clients through an RPC, and only the owning client fires from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace CyroTix
{
    /// <summary>
    /// Added at most once per player, by UpdatePlayer. It re-reads the active hero every 0.4 s and
    /// rebuilds all ornament points every frame, so the shapes animate without any stored animation
    /// state.
    /// </summary>
    public sealed class DivineVisuals : MonoBehaviour
    {
        /// <summary>
        /// Indexed by (int)id - 150, so ability values 150 to 159 map in order to these ten
        /// colours.
        /// </summary>
        private static readonly Color[] hues =
        {
            new(1f, .79f, .23f), new(1f, .12f, .16f), new(.64f, .83f, .25f),
            new(.46f, .47f, 1f), new(1f, .32f, .75f), new(.35f, 1f, .6f),
            new(.48f, .64f, .84f), new(.87f, .72f, .4f), new(1f, .4f, .16f), new(.82f, .71f, 1f)
        };
        /// <summary>
        /// Four line renderers, created the first time a god hero is active, then reused and only
        /// enabled or disabled.
        /// </summary>
        private LineRenderer[] strokes;
        private BattleWingMesh wings;
        private BattleWingMesh technologyModules;
        private Player player;
        /// <summary>
        /// Cached active hero. Ability.Count is the "no god hero" value, and it hides every visual.
        /// </summary>
        private Ability id;
        /// <summary>
        /// Time at which the hero is next re-read. Refresh sets it to zero to force an immediate
        /// re-read.
        /// </summary>
        private float refresh;

        /// <summary>
        /// Five abilities get fixed colours. Every other ability is looked up by offset, so id 153
        /// gives hues[3], a blue of (.46, .47, 1).
        /// </summary>
        internal static Color Tint(Ability id) => id switch
        {
            Ability.Crookeye => new Color(.6f, 1f, .22f),
            Ability.Thunderfang => new Color(1f, .45f, .13f),
            Ability.HorusAscended => new Color(.86f, .32f, .25f),
            Ability.DarkAgeHumanity => new Color(.52f, .9f, 1f),
            Ability.DarkKing => new Color(1f, .72f, .22f),
            _ => hues[(int)id - 150],
        };

        /// <summary>
        /// Adds the component only when effects are on, the player has none yet, and some current
        /// card carries a GrimdarkCard whose ability is a god. Nothing here removes it later.
        /// </summary>
        internal static void UpdatePlayer(Player p)
        {
            if (!p || !Plugin.FxEnabled || p.GetComponent<DivineVisuals>()) return;
            if (p.data.currentCards.Any(c => c && c.GetComponent<GrimdarkCard>() is { } g && DivineDraft.IsGod(g.Ability)))
                p.gameObject.AddComponent<DivineVisuals>().player = p;
        }

        /// <summary>
        /// Zeroing refresh and calling LateUpdate straight away makes a hero change show in this
        /// frame instead of up to 0.4 s later.
        /// </summary>
        internal static void Refresh(Player p)
        {
            DivineVisuals visuals = p.GetComponent<DivineVisuals>();
            if (!visuals) return;
            visuals.refresh = 0;
            visuals.LateUpdate();
        }

        private void LateUpdate()
        {
            // Dead or missing players, disabled effects, and an effect strength at or below .01
            // all hide the visuals without destroying them.
            if (!player || !Combat.Alive(player) || !Plugin.FxEnabled || DivineDraft.Effects <= .01f)
            {
                SetVisible(false); return;
            }
            if (Time.time >= refresh)
            {
                refresh = Time.time + .4f;
                CombatState state = player.GetComponent<CombatState>();
                // Any hero that is not a god, or a missing CombatState, stores the Count value.
                id = state && DivineDraft.IsGod(state.ActiveHero) ? state.ActiveHero : Ability.Count;
            }
            if (id == Ability.Count) { SetVisible(false); return; }
            if (strokes == null)
            {
                strokes = new LineRenderer[4];
                for (int i = 0; i < strokes.Length; i++)
                {
                    GameObject stroke = new("Grimdark divine ornament");
                    stroke.transform.SetParent(transform, false);
                    LineRenderer line = stroke.AddComponent<LineRenderer>();
                    line.sharedMaterial = HeroVisuals.Material;
                    // Points 0 to 20 give t values from 0 to 1 inclusive, so ring shapes end at
                    // angle 2π and close on their first point.
                    line.useWorldSpace = false; line.positionCount = 21;
                    line.sortingOrder = 17; strokes[i] = line;
                }
            }
            CombatState combat = player.GetComponent<CombatState>();
            // DarkKing takes its form from DarkVisualPhase and DarkAgeHumanity from
            // TechnologyForm. Every other hero, and any player without a CombatState, uses form 1.
            int visualForm = combat == null ? 1 : id == Ability.DarkKing ? combat.DarkVisualPhase :
                id == Ability.DarkAgeHumanity ? combat.TechnologyForm : 1;
            float intensity = Mathf.Clamp01(DivineDraft.Effects);
            // Wings appear only for DarkKing at form 2 or higher. Otherwise an existing wing mesh
            // is hidden rather than destroyed.
            if (id == Ability.DarkKing && visualForm > 1)
            {
                if (!wings) wings = BattleWingMesh.Create(transform, id, Tint(id));
                wings.Pose(Time.time, 1f, intensity, .22f, visualForm);
            }
            else if (wings) wings.Hide();
            if (id == Ability.DarkAgeHumanity)
            {
                if (!technologyModules) technologyModules = BattleWingMesh.Create(transform, id, Tint(id));
                technologyModules.Pose(Time.time, 1f, intensity, 0f, visualForm);
            }
            else if (technologyModules) technologyModules.Hide();
            // Same offset as hues. Only the generic branch below reads it.
            int slot = (int)id - 150;
            // Alpha follows the unclamped effect strength, so an Effects value of 1 gives an alpha
            // of .9.
            Color color = Tint(id); color.a = DivineDraft.Effects * .9f;
            for (int stroke = 0; stroke < strokes.Length; stroke++)
            {
                LineRenderer line = strokes[stroke];
                // For DarkKing, stroke 0 is always on and stroke 3 turns on at form 3. For
                // DarkAgeHumanity, only stroke 0 is drawn, and only at form 3. Every other hero
                // draws all four strokes.
                line.enabled = id == Ability.DarkKing
                    ? stroke == 0 || visualForm == 3 && stroke == 3
                    : id != Ability.DarkAgeHumanity || visualForm == 3 && stroke == 0;
                line.startWidth = line.endWidth = stroke == 0 ? .12f : .075f;
                line.startColor = color;
                line.endColor = Color.Lerp(color, Color.white, .3f);
                for (int p = 0; p < 21; p++)
                {
                    float t = p / 20f, angle = t * Mathf.PI * 2f;
                    Vector2 position;
                    if (id == Ability.DarkKing)
                    {
                        // Even strokes turn forward at .8 rad/s and odd strokes turn backward at
                        // .65 rad/s.
                        float phase = angle + Time.time * (stroke % 2 == 0 ? .8f : -.65f);
                        // The radius factor swings between .74 and .95, with six bumps per
                        // revolution because of the absolute value of sin(3·phase).
                        float threat = .74f + .21f * Mathf.Abs(Mathf.Sin(phase * 3f));
                        // The ellipse is flattened to .48 of its width, and each later stroke is
                        // .21 wider. Stroke 0 is then lifted to 1.2 as a crown.
                        position = new Vector2(Mathf.Cos(phase), Mathf.Sin(phase) * .48f) * (threat + stroke * .21f);
                        position.y += stroke == 0 ? 1.2f : .12f;
                        if (visualForm >= 2 && stroke == 0)
                        {
                            // From form 2, the crown stretches 2.2 times wider and settles at a
                            // height of .8 plus .92 of its previous height.
                            position = new Vector2(position.x * 2.2f, .8f + position.y * .92f);
                        }
                        if (visualForm >= 2)
                        {
                            if (stroke == 1 || stroke == 2)
                            {
                                float side = stroke == 1 ? -1f : 1f, ripple =
                                    .34f * Mathf.Sin(Time.time * 6f);
                                // Strokes 1 and 2 become left and right wing lines with a span of
                                // 2.9 + .44·form, which is 3.78 at form 2 and 4.22 at form 3. The
                                // ripple flaps them by ±.34, and the sin(t·23) term notches the
                                // edge.
                                position = new Vector2(side * t * (2.9f + .44f * visualForm),
                                    Mathf.Sin(t * 2.8f) * (1.3f + ripple) + t * .36f
                                        - .28f * Mathf.Abs(Mathf.Sin(t * 23f)));
                            }
                        }
                        if (visualForm == 3 && stroke == 3)
                        {
                            // Five rings, with the radius stepping from 1.1 to 1.75 as t runs
                            // through each fifth. Start colour and width are overwritten at every
                            // point, so these values replace the per-stroke setup above.
                            float propagation = Mathf.Repeat(t * 5f, 1f), radius = 1.1f + propagation * .65f;
                            position = new Vector2(Mathf.Cos(phase), Mathf.Sin(phase)) * radius;
                            line.startColor = Color.white; line.startWidth = .16f;
                        }
                        // Stroke 1 gets a near-black colour that keeps the shared alpha.
                        if (stroke == 1) line.endColor = line.startColor =
                            new Color(.08f, .04f, .11f, color.a);
                    }
                    else if (id == Ability.DarkAgeHumanity)
                    {
                        // Rotation comes from time alone, because the facet angle is taken from t
                        // further down.
                        float phase = Time.time * (stroke % 2 == 0 ? .7f : -.62f);
                        if (visualForm == 1)
                        {
                            // Form 1 draws vertical stepped bars, with strokes 0 and 1 on the left
                            // and strokes 2 and 3 on the right. At t = .5 the step is
                            // floor(2.5)·.17 = .34, so x = ±.76.
                            float side = stroke < 2 ? -1f : 1f, step = Mathf.Floor(t * 5f) * .17f;
                            position = new Vector2(side * (.42f + step), (t - .5f) * (1.3f + .18f * stroke));
                        }
                        else
                        {
                            // Four facets give a square at form 2 and six give a hexagon at form
                            // 3. The whole part of `part` picks the edge, and its fraction
                            // interpolates between that edge's two vertices.
                            int facets = visualForm == 2 ? 4 : 6;
                            float part = t * facets;
                            float first = Mathf.Floor(part) * Mathf.PI * 2f / facets + phase;
                            float second = first + Mathf.PI * 2f / facets;
                            position = Vector2.Lerp(new Vector2(Mathf.Cos(first), Mathf.Sin(first)),
                                new Vector2(Mathf.Cos(second), Mathf.Sin(second)), part % 1f);
                            position *= .9f + stroke * (visualForm == 2 ? .34f : .52f);
                            // At form 3, odd strokes are squashed vertically by a factor that
                            // moves between .29 and .69.
                            if (visualForm == 3 && stroke % 2 == 1)
                            {
                                position.y *= .49f + .2f * Mathf.Cos(phase);
                            }
                            position.y += stroke == 0 ? .8f : .12f;
                        }
                    }
                    else
                    {
                        // Slots 1 and 8 draw rising side flourishes for strokes 1 to 3, with even
                        // strokes on the right and odd strokes on the left.
                        if ((slot == 1 || slot == 8) && stroke > 0)
                        {
                            float side = stroke % 2 == 0 ? 1 : -1;
                            position = new Vector2(side * (.42f + t * .64f), .27f + t * (1.15f + .24f * stroke) +
                                Mathf.Sin(angle) * .13f);
                        }
                        else if (slot == 0 && stroke == 0)
                        {
                            // Slot 0 keeps stroke 0 as a fixed halo ellipse centred at a height of
                            // 1.19.
                            position = new Vector2(Mathf.Cos(angle) * .69f, 1.19f + Mathf.Sin(angle) * .27f);
                        }
                        else
                        {
                            // The ring has slot % 4 + 2 lobes and an amplitude of .045 +
                            // slot·.008, so slot 5 wobbles by .085. Each later stroke is .16
                            // wider.
                            float radius = .62f + stroke * .16f +
                                Mathf.Sin(angle * (slot % 4 + 2) + Time.time * 4 + stroke) * (.045f + slot * .008f);
                            angle += Time.time * (stroke % 2 == 0 ? .44f : -.58f);
                            position = new Vector2(Mathf.Cos(angle) * radius,
                                Mathf.Sin(angle) * radius * (slot % 2 == 0 ? 1 : .72f));
                        }
                    }
                    line.SetPosition(p, position);
                }
            }
        }

        /// <summary>
        /// Passing true only re-enables the strokes. The meshes are only hidden here and are never
        /// shown.
        /// </summary>
        private void SetVisible(bool visible)
        {
            if (strokes != null)
                foreach (LineRenderer stroke in strokes) if (stroke) stroke.enabled = visible;
            if (wings && !visible) wings.Hide();
            if (technologyModules && !visible) technologyModules.Hide();
        }
    }

    /// <summary>
    /// Stores each Empower and EmpowerStopBlockObjectFollow instance's subscription owners when
    /// Start runs. OnDestroy then runs its original code only if those owners are still its
    /// parents; otherwise the recorded subscriptions are removed by hand. ConditionalWeakTable
    /// entries do not keep the instances alive.
    /// </summary>
    internal static class EmpowerFollowCleanup
    {
        private sealed class Owners { internal HealthHandler health; internal Gun gun; internal Block block; }
        private static readonly ConditionalWeakTable<Empower, Owners> owners = new();
        private static readonly ConditionalWeakTable<EmpowerStopBlockObjectFollow, Block> subscriptions = new();

        [HarmonyPatch(typeof(Empower), "Start")]
        private static class RecordOwners
        {
            private static void Postfix(Empower __instance)
            {
                Player player = ((Component)__instance).GetComponentInParent<Player>();
                CharacterData data = ((Component)__instance).GetComponentInParent<CharacterData>();
                // GetValue adds an entry only if none exists, so a repeated Start keeps the first
                // snapshot.
                owners.GetValue(__instance, _ => new Owners
                {
                    health = player.data.healthHandler, gun = data.weaponHandler.gun,
                    block = ((Component)__instance).GetComponentInParent<Block>()
                });
            }
        }

        [HarmonyPatch(typeof(Empower), "OnDestroy")]
        private static class ReleaseOwners
        {
            /// <summary>
            /// Returning false skips the original OnDestroy. An instance with no record is skipped
            /// entirely, and the original runs only when all three recorded owners are alive and
            /// still match the current parents.
            /// </summary>
            private static bool Prefix(Empower __instance)
            {
                if (!owners.TryGetValue(__instance, out Owners recorded)) return false;
                // The entry is removed first, so a second OnDestroy finds no record and does
                // nothing.
                owners.Remove(__instance);
                Player owner = ((Component)__instance).GetComponentInParent<Player>();
                CharacterData data = ((Component)__instance).GetComponentInParent<CharacterData>();
                if (owner && owner.data && data && data.weaponHandler && recorded.health && recorded.gun &&
                    recorded.block && owner.data.healthHandler == recorded.health &&
                    data.weaponHandler.gun == recorded.gun &&
                    ((Component)__instance).GetComponentInParent<Block>() == recorded.block) return true;
                // A fresh delegate over the same method and target compares equal to the
                // subscribed one, so subtracting it removes the original subscription.
                if (recorded.health) recorded.health.reviveAction -=
                    AccessTools.MethodDelegate<Action>(AccessTools.Method(typeof(Empower), "ResetEmpower"), __instance);
                if (recorded.gun) recorded.gun.ShootPojectileAction -=
                    AccessTools.MethodDelegate<Action<GameObject>>(AccessTools.Method(typeof(Empower), "Attack"), __instance);
                if (recorded.block) recorded.block.BlockAction -=
                    AccessTools.MethodDelegate<Action<BlockTrigger.BlockTriggerType>>(AccessTools.Method(typeof(Empower), "Block"), __instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(EmpowerStopBlockObjectFollow), "Start")]
        private static class Remember
        {
            /// <summary>
            /// With no parent Block, the original Start is skipped and nothing is recorded.
            /// </summary>
            private static bool Prefix(EmpowerStopBlockObjectFollow __instance)
            {
                Block block = ((Component)__instance).GetComponentInParent<Block>();
                if (!block) return false;
                subscriptions.GetValue(__instance, _ => block);
                return true;
            }
        }

        [HarmonyPatch(typeof(EmpowerStopBlockObjectFollow), "OnDestroy")]
        private static class Detach
        {
            private static bool Prefix(EmpowerStopBlockObjectFollow __instance)
            {
                // For an instance that was never recorded, the original runs only when a parent
                // Block exists, because Unity objects convert to bool by being alive.
                Block parent = ((Component)__instance).GetComponentInParent<Block>();
                if (!subscriptions.TryGetValue(__instance, out Block recorded))
                    return parent;
                subscriptions.Remove(__instance);
                if (!recorded) return false;
                // A dead recorded block skips the original. A matching parent lets the original
                // unsubscribe itself. Otherwise the recorded block is unsubscribed here.
                if (recorded == parent) return true;
                Action<BlockTrigger.BlockTriggerType> block = AccessTools.MethodDelegate<
                    Action<BlockTrigger.BlockTriggerType>>(AccessTools.Method(
                    typeof(EmpowerStopBlockObjectFollow), "Block"), __instance);
                recorded.BlockAction -= block;
                return false;
            }
        }
    }

    internal static class DraftCompatibility
    {
        /// <summary>
        /// Looks up a nested predicate in another mod's assembly by reflection. It patches nothing
        /// if the assembly, type or method is missing, or if the return type is not bool.
        /// </summary>
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            Type state = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(candidate => candidate.GetName().Name == "CardChoiceSpawnUniqueCardPatch")
                ?.GetType("CardChoiceSpawnUniqueCardPatch.CardChoicePatchSpawnUniqueCard+<>c__DisplayClass3_1");
            if (state == null) return;
            System.Reflection.MethodInfo method = AccessTools.DeclaredMethod(state,
                "<ModifiedBaseCondition>b__1", new[] { typeof(GameObject) });
            if (method == null || method.ReturnType != typeof(bool)) return;
            harmony.Patch(method, prefix: new HarmonyMethod(typeof(DraftCompatibility),
                nameof(SkipDestroyedOffer)));
        }

        /// <summary>
        /// __0 is the predicate's GameObject argument. Unity's == treats a destroyed object as
        /// null, so destroyed card offers are answered false and the original body is skipped.
        /// </summary>
        private static bool SkipDestroyedOffer(GameObject __0, ref bool __result)
        {
            if (__0 != null) return true;
            __result = false;
            return false;
        }
    }

    internal static class DraftSampler
    {
        /// <summary>
        /// Each row holds seven rarity weights that add up to 10000.
        /// </summary>
        internal static readonly int[][] Presets =
        {
            new[] { 3500, 2500, 1800, 1200, 800, 190, 10 },
            new[] { 3000, 2500, 2000, 1300, 900, 250, 50 },
            new[] { 1500, 1500, 2000, 2000, 1800, 1000, 200 }
        };

        /// <summary>
        /// Weights only rarities that still have cards. If every such weight is zero or negative,
        /// it weights by card count instead. Returns -1 when no cards remain. Example with preset
        /// 0, cards only in rarities 0 and 6, and a sample of .999: the total is 3510, so remaining
        /// starts at 3506.49; minus 3500 leaves 6.49, and minus 10 goes negative, so rarity 6 is
        /// returned.
        /// </summary>
        internal static int Category(int[] weights, int[] counts, double sample)
        {
            int positive = 0, available = 0;
            for (int rarity = 0; rarity < 7; rarity++)
            {
                available += counts[rarity];
                if (counts[rarity] > 0) positive += Math.Max(0, weights[rarity]);
            }
            if (available == 0) return -1;
            // Clamping keeps the sample in [0, 1), so remaining stays below the total and some
            // available rarity is always reached.
            double remaining = Math.Min(.9999999999, Math.Max(0, sample)) *
                (positive > 0 ? positive : available);
            for (int rarity = 0; rarity < 7; rarity++)
            {
                if (counts[rarity] == 0) continue;
                remaining -= positive > 0 ? Math.Max(0, weights[rarity]) : counts[rarity];
                if (remaining < 0) return rarity;
            }
            return -1;
        }

        /// <summary>
        /// Floors sample·count and caps it at the last index. With count 4, a sample of .99 gives 3
        /// and a sample of 1.0 also gives 3. A count of 0 gives -1.
        /// </summary>
        internal static int CardIndex(int count, double sample) =>
            Math.Min(count - 1, (int)(Math.Max(0, sample) * count));

        /// <summary>
        /// Reads seven values, treats NaN and infinity as 0, clamps each to 0..100, and scales them
        /// to integers that add up to exactly 10000.
        /// </summary>
        internal static int[] Normalize(double[] values)
        {
            double total = 0; double[] clean = new double[7];
            for (int rarity = 0; rarity < 7; rarity++)
            {
                double value = double.IsNaN(values[rarity]) || double.IsInfinity(values[rarity]) ? 0 : values[rarity];
                clean[rarity] = Math.Min(100, Math.Max(0, value)); total += clean[rarity];
            }
            // An all-zero input returns a copy of preset 0, so the caller cannot change the shared
            // array.
            if (total <= 0) return (int[])Presets[0].Clone();
            int remaining = 10000; int[] normalized = new int[7];
            for (int rarity = 0; rarity < 7; rarity++)
            {
                clean[rarity] = clean[rarity] / total * 10000;
                normalized[rarity] = (int)clean[rarity];
                remaining -= normalized[rarity];
            }
            // Leftover units go one at a time to the rarity with the largest fractional remainder,
            // and ties go to the lowest index. For input 1,1,1,0,0,0,0, each share is 3333.33 and
            // floors to 3333; the one leftover unit gives rarity 0 the total 3334.
            while (remaining-- > 0)
            {
                int index = 0;
                for (int rarity = 1; rarity < 7; rarity++)
                {
                    if (clean[rarity] - normalized[rarity] > clean[index] - normalized[index])
                        index = rarity;
                }
                normalized[index]++;
            }
            return normalized;
        }
    }

    /// <summary>
    /// An illusion sprite that orbits a player for a fixed lifetime. It expires when the round
    /// point changes, combat ends or the source dies. On the owning client only, it also fires
    /// while the source still has the hero.
    /// </summary>
    public sealed class EternalActor : MonoBehaviour
    {
        private Player source;
        private Ability hero;
        private int point, index;
        private float start, end, next;
        private Vector2 spawn;
        private SpriteRenderer image;

        /// <summary>
        /// The `this` check makes a destroyed component read as not live.
        /// </summary>
        internal bool Live => this && Time.time < end;
        internal Vector2 Position => transform.position;
        internal Ability Hero => hero;

        /// <summary>
        /// Spawns locally and then sends the same parameters to other clients, who rebuild the
        /// illusion in Receive.
        /// </summary>
        internal static EternalActor Create(Player source, Ability id, ActorRole role, Vector2 center,
            int index, float life)
        {
            EternalActor actor = Spawn(source, id, center, index, life);
            if (Plugin.Online) NetworkingManager.RPC_Others(typeof(EternalActor), nameof(Receive),
                Plugin.Point, source.data.view.ViewID, (int)id, center, index, life);
            return actor;
        }

        [UnboundRPC]
        private static void Receive(int point, int view, int ability, Vector2 center, int index, float life)
        {
            // Drops messages from another point, messages outside combat, and those with an index
            // outside 0 to 2 or a life outside (0, 12]. Only seven illusion abilities are
            // accepted.
            if (point != Plugin.Point || !Combat.Active || index is < 0 or > 2 || life <= 0 || life > 12 ||
                ability is not ((int)Ability.Solitaire or (int)Ability.DeathJester or (int)Ability.Cegorach or
                (int)Ability.Shadowseer or (int)Ability.Holofield or (int)Ability.HarlequinKiss or
                (int)Ability.ThousandFaces)) return;
            Player source = Combat.Find(view);
            // The owning client has already spawned its copy in Create, so a copy is made here
            // only for a living source owned elsewhere.
            if (Combat.Alive(source) && !Combat.Owns(source)) Spawn(source, (Ability)ability, center, index, life);
        }

        private static EternalActor Spawn(Player source, Ability id, Vector2 center, int index, float life)
        {
            GameObject actor = new("Grimdark Harlequin illusion");
            actor.transform.position = center;
            EternalActor visual = actor.AddComponent<EternalActor>();
            visual.source = source; visual.hero = id; visual.point = Plugin.Point;
            visual.index = index; visual.spawn = center; visual.start = Time.time;
            visual.end = Time.time + life;
            visual.image = actor.AddComponent<SpriteRenderer>(); visual.image.sortingOrder = 16;
            // Copies the largest-area enabled child sprite wider than .4 units, along with its
            // world scale, so the illusion looks like the player. Without such a sprite it falls
            // back to EchoSprite.
            SpriteRenderer body = source.GetComponentsInChildren<SpriteRenderer>()
                .Where(s => s.enabled && s.sprite && s.bounds.size.x > .4f)
                .OrderByDescending(s => s.bounds.size.x * s.bounds.size.y).FirstOrDefault();
            if (body)
            {
                visual.image.sprite = body.sprite;
                actor.transform.localScale = body.transform.lossyScale;
            }
            else visual.image.sprite = Visuals.EchoSprite(id);
            return visual;
        }

        private void Update()
        {
            if (!Live || !Combat.Active || point != Plugin.Point || !Combat.Alive(source))
            {
                Expire(); return;
            }
            float age = Time.time - start;
            Vector2 current = transform.position;
            // The anchor switches about every 1.43 s between the live player and the spawn point.
            Vector2 anchor = age * .7f % 2 < 1 ? (Vector2)source.transform.position : spawn;
            // The orbit radius is 1.5 + .38·index (1.5, 1.88 or 2.26), and each index is offset by
            // 2.1 rad.
            Vector2 target = anchor + new Vector2(Mathf.Cos(age * 2.25f + index * 2.1f),
                Mathf.Sin(age * 2.25f + index * 2.1f)) * (1.5f + .38f * index);
            Vector2 step = Vector2.MoveTowards(current, target, Time.deltaTime * 6f);
            // Moves at up to 6 units/s. A step that crosses a wall is dropped, so the illusion
            // waits.
            if (!Combat.FindWall(current, step).collider) transform.position = step;
            Color tint = Color.Lerp(Color.HSVToRGB(Mathf.Repeat(age * .3f + index * .2f, 1), .55f, 1), Color.white, .35f);
            // Alpha pulses between .34 and .82.
            tint.a = .58f + .24f * Mathf.Sin(age * 6 + index);
            image.color = tint;
            if (!Combat.Owns(source)) return;
            CombatState state = source.GetComponent<CombatState>();
            if (!state || !state.Has(hero)) { Expire(); return; }
            // Fires one effect every .67 s from the illusion toward the source's aim, reaching 3.4
            // units.
            if (Time.time < next) return; next = Time.time + .67f;
            HeroVisuals.Emit(hero, Position, Position + state.Aim * 3.4f, 1, .12f);
        }

        internal void Expire()
        {
            // Destroy is deferred to the end of the frame, so zeroing end makes Live false at once
            // for code that still holds this actor.
            end = 0; Destroy(gameObject);
        }
    }
}
