/*
 * Summoned companions are tracked in one static roster, and each entry is bound to an AI minion
 * body created through ModdingUtils' AIMinionHandler. On the summoner's client, Create checks the
 * request and registers an entry, then SpawnNative waits its turn and builds the body with
 * per-kind stat modifiers. The BindNative callback links that body and sends RegisterNativeReplica
 * to other clients, where LinkNativeReplica polls until it can link the same body. Each frame
 * UpdateNative follows the body, draws armour plates and refills shields, and on the client that
 * owns the body ThinkNative runs targeting, melee, leaps, grenades and drone flight. Retire,
 * called from Clear, EndNativePoint, a failed spawn or a lost body, takes the body out of every
 * registry and destroys it over Photon where this client owns it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using ModdingUtils.AIMinion;
using ModdingUtils.Extensions;
using static ModdingUtils.AIMinion.AIMinionHandler;

namespace CyroTix {
    public sealed class BattleAlly : MonoBehaviour {
        /// <summary>
        /// Every registered companion of every owner. An entry leaves only in OnDestroy, so a
        /// retired entry can stay listed until Unity destroys its object.
        /// </summary>
        static readonly List<BattleAlly> roster = new List<BattleAlly>();
        /// <summary>
        /// Base health indexed by (int)AllyKind, so the order must match the enum. A kind whose
        /// value is 11 or higher would throw in MaxHealth.
        /// </summary>
        static readonly float[] health = {35, 50, 25, 60, 80, 100, 70, 30, 40, 120, 45};
        /// <summary>
        /// The companion whose SpawnNative last took the spawn turn. Other spawns wait until this
        /// one links, dies or is destroyed.
        /// </summary>
        static BattleAlly spawning;
        Player owner;
        Ability hero;
        AllyKind kind;
        /// <summary>
        /// Value of Plugin.Point at registration. Once Plugin.Point changes, Live turns false and
        /// UpdateNative retires the companion.
        /// </summary>
        int point;
        /// <summary>
        /// Its parity picks the spawn location, and it also offsets the bobbing phase of drone
        /// plates.
        /// </summary>
        int slot;
        /// <summary>
        /// Starting health handed to CreateAIWithStats, and the value HitPoints reports until a
        /// body exists.
        /// </summary>
        float hp;
        bool dead;
        /// <summary>
        /// The four fields below are Time.time deadlines for the next think tick, next special
        /// attack, end of the current leap and next flight impulse.
        /// </summary>
        float thinkAt;
        float specialAt;
        float strikeUntil;
        float flightAt;
        /// <summary>
        /// Time at which a spent shield refills to full, pushed back 4.5 s by every spend.
        /// </summary>
        float shieldRefreshAt;
        bool armoured;
        bool reanimated;
        bool meleeProtocol;
        Vector2 strikeOrigin;
        /// <summary>
        /// Set once an Immortal's body has been seen respawning; reanimation is allowed only after
        /// that.
        /// </summary>
        bool wasRespawning;
        Transform accessories;
        int gearLayer;
        /// <summary>
        /// False until a body is bound. After that, losing the body retires the companion.
        /// </summary>
        bool linked;
        Player bot;
        /// <summary>
        /// Infinite until SpawnNative starts, then 8 s of unscaled time; a companion still unlinked
        /// past it is retired.
        /// </summary>
        float spawnDeadline;
        /// <summary>
        /// Before linking, a registered companion counts as live without a body, so pending spawns
        /// count toward Count's cap. After linking, the body must exist and be alive.
        /// </summary>
        internal bool Live => this && !dead && Combat.Active && point == Plugin.Point && owner && (!linked || bot && Combat.Alive(bot));
        internal float HitPoints => bot ? bot.data.health : hp;
        internal static float MaxHealth(AllyKind kind) { return health[(int)kind]; }
        internal Player Owner => owner;
        internal AllyKind Kind => kind;
        internal Ability Summoner => hero;
        internal int FormationSlot => slot;
        internal Player Target { get; private set; }
        /// <summary>
        /// Gives the waiting label while unlinked, the out-of-combat label when linked but not
        /// Live, and otherwise SpecialState or the default combat label.
        /// </summary>
        internal string AiState => linked ? Live ? SpecialState ?? "В бою" : "Выведен из боя" : "Ожидает появления";

        internal static bool IsNativeCompanion(Player player) {
            // Checks every roster entry whether or not it is Live.
            return player && roster.Any(ally => ally.bot == player);
        }

        internal static BattleAlly[] Inspect(Player player) { return roster.Where(a => a.Live && a.owner == player).ToArray(); }
        internal static int Count(Player player) { return roster.Count(a => a.Live && a.owner == player); }
        internal static int Count(Player player, Ability id) { return roster.Count(a => a.Live && a.owner == player && a.hero == id); }
        /// <summary>
        /// The default Ability.Count means any summoner, so a call with only the player retires all
        /// of that player's companions.
        /// </summary>
        internal static void Clear(Player player, Ability id = Ability.Count) {
            for (int index = roster.Count - 1; index >= 0; index--) if (roster[index].owner == player && (id == Ability.Count || roster[index].hero == id)) roster[index].Retire();
        }
        /// <summary>
        /// Decides which summoner may create which kind. The Trazyn case relies on the numeric enum
        /// values 3 through 6 plus Warrior.
        /// </summary>
        static bool Compatible(Ability id, AllyKind type) {
            switch (id) {
            case Ability.Yarrick: return type == AllyKind.Cadian || type == AllyKind.Krieg;
            case Ability.Swarmlord: return type == AllyKind.Gaunt;
            case Ability.Trazyn: return (int)type >= 3 && (int)type <= 6 || type == AllyKind.Warrior;
            case Ability.Shadowsun: return type == AllyKind.GunDrone || type == AllyKind.ShieldDrone;
            case Ability.Cawl: return type == AllyKind.Kastelan;
            default: return false;
            }
        }
        internal void ExchangePosition(Vector2 position) {
            // Only the client that owns the body moves it; on other clients the call does nothing.
            if (bot && Combat.Owns(bot)) bot.data.playerVel.position = position;
        }
        internal void CancelSpawn() { Retire(); }
        /// <summary>
        /// The dead flag makes repeated calls harmless, so the body is removed and the object
        /// destroyed only once.
        /// </summary>
        void Retire() {
            if (dead) return;
            dead = true;
            RetireNative();
        }
        void Update() { UpdateNative(); }
        void OnDestroy() { roster.Remove(this); }
        internal static bool HasCompanions => roster.Count != 0;

        /// <summary>
        /// The checks run in priority order: Kastelan protocol first, then shield charges, then an
        /// active leap, then an Immortal's reanimation.
        /// </summary>
        string SpecialState {
            get {
                if (kind == AllyKind.Kastelan) return meleeProtocol ? "Ближний бой" : "Огневая поддержка";
                if (HasShield) return "Щит " + shield + "/3";
                if (strikeUntil > Time.time) return "Рывок";
                if (kind == AllyKind.Immortal && reanimated) return "Реанимирован";
                return null;
            }
        }
        bool HasShield => kind == AllyKind.ShieldDrone || kind == AllyKind.Lychguard;
        /// <summary>
        /// Charges out of 3. TryIntercept and ShieldUsed spend them, and UpdateNative restores all
        /// 3 at once when shieldRefreshAt passes.
        /// </summary>
        int shield = 3;


        /// <summary>
        /// Runs only where this client owns a living body, throttled to one pass every 0.1 s. The
        /// special-attack cooldown specialAt is shared by every kind's attack.
        /// </summary>
        void ThinkNative() {
            if (!bot || !Combat.Owns(bot) || !Combat.Alive(bot)) return;
            float now = Time.time;
            if (now < thinkAt) return;
            thinkAt = now + 0.1f;
            Vector2 here = bot.transform.position;
            // The armoured flag applies the reduction only once. Without it the multiplier would
            // shrink on every tick, for example 0.75, then 0.5625.
            if (!armoured && (kind == AllyKind.Marine || kind == AllyKind.Kastelan)) {
                bot.GetComponent<ForceMultiplier>().multiplier *=
                    kind == AllyKind.Kastelan ? 0.6f : 0.75f;
                armoured = true;
            }
            // Fires once, after the Immortal's extra respawn has been used: health is capped at
            // 30% of max, so with max 100 it drops to 30 at most.
            if (kind == AllyKind.Immortal && !reanimated && bot.data.stats.remainingRespawns == 0 && bot.data.health > 0 && now >= specialAt && wasRespawning) {
                reanimated = true;
                bot.data.health = Mathf.Min(bot.data.health, bot.data.maxHealth * 0.3f);
                HeroVisuals.Emit(hero, here, here + Vector2.up * 1.3f, 6, .75f);
            }
            // The nearest player that Combat.Nearby returns within 10 units, or null when there is
            // none.
            Target = Combat.Nearby(bot, here, 10).OrderBy(target => ((Vector2)target.transform.position - here).sqrMagnitude).FirstOrDefault();
            if (kind == AllyKind.GunDrone || kind == AllyKind.ShieldDrone) Flight(here, now);
            if (kind == AllyKind.Kastelan) meleeProtocol = Target && Vector2.Distance(here, Target.transform.position) < 2.5f;
            if (!Target) return;
            Vector2 enemy = Target.transform.position;
            float gap = Vector2.Distance(here, enemy);
            // A leap lands when the target is within 1.45 and the body has moved more than 0.18
            // from where the leap began. Clearing strikeUntil allows only one hit per leap; Krieg
            // deals 13 and Gaunt 15.
            if (strikeUntil > now && gap < 1.45f && Vector2.Distance(here, strikeOrigin) > .18f) {
                strikeUntil = 0;
                MeleeNative(Target, kind == AllyKind.Krieg ? 13 : 15, 7);
                return;
            }
            // Runs on every tick before the cooldown check: a Gaunt with a clear line to a target
            // beyond 6 units keeps getting nudged toward it.
            if (kind == AllyKind.Gaunt && gap > 6f && !Combat.FindWall(here, enemy).collider) Impulse((enemy - here).normalized * .7f);
            if (now < specialAt) return;
            switch (kind) {
            case AllyKind.Cadian:
                // Grenades are thrown only at 3 to 8 units, with a 5.2 s cooldown.
                if (gap >= 3 && gap <= 8) { specialAt = now + 5.2f; StartCoroutine(Grenade(here, enemy)); }
                break;
            case AllyKind.Krieg:
                // A Krieg leaps only in the band between melee reach and 3.3 units, with a flatter
                // arc than the Gaunt's.
                if (gap > 1.45f && gap < 3.3f) {
                    specialAt = now + 4.3f; strikeOrigin = here; strikeUntil = now + .48f;
                    Impulse((enemy - here).normalized * 11 + Vector2.up * 1.25f);
                    HeroVisuals.Emit(hero, here, enemy, 1, .21f);
                }
                break;
            case AllyKind.Gaunt:
                // Within reach a Gaunt bites every 0.85 s; under 6 units it leaps instead, on a 4
                // s cooldown.
                if (gap <= 1.45f) { specialAt = now + .85f; MeleeNative(Target, 8, 4); }
                else if (gap < 6) {
                    specialAt = now + 4f; strikeOrigin = here; strikeUntil = now + .48f;
                    Impulse((enemy - here).normalized * 11 + Vector2.up * 5);
                    HeroVisuals.Emit(hero, here, enemy, 1, .21f);
                }
                break;
            case AllyKind.Nob:
                if (gap <= 1.85f) { specialAt = now + 2.2f; MeleeNative(Target, 16, 11); }
                break;
            case AllyKind.Lychguard:
                if (gap <= 1.75f) { specialAt = now + 1.1f; MeleeNative(Target, 11, 5); }
                break;
            case AllyKind.Kastelan:
                if (meleeProtocol) {
                    specialAt = now + 3.6f;
                    // Sweeps up to 4 players within 2.5 units, 19 damage each.
                    foreach (Player closeTarget in Combat.Nearby(bot, here, 2.5f).Take(4)) MeleeNative(closeTarget, 19, 10);
                    HeroVisuals.Emit(hero, here, here + Vector2.right * 2.5f, 6, .35f);
                }
                break;
            }
        }
        void TrackNativeRespawn() {
            if (kind == AllyKind.Immortal && bot && bot.data.healthHandler.isRespawning) wasRespawning = true;
        }
        /// <summary>
        /// Flies to a point 1.25 above the owner, offset right for a GunDrone and left for a
        /// ShieldDrone. Impulses are limited to one every 0.22 s and stop while the owner is dead.
        /// </summary>
        void Flight(Vector2 here, float now) {
            if (now < flightAt || !Combat.Alive(owner)) return;
            flightAt = now + .22f;
            Vector2 hover = (Vector2)owner.transform.position + new Vector2(kind == AllyKind.ShieldDrone ? -.9f : 1.25f, 1.25f);
            if (kind == AllyKind.GunDrone && Target) {
                float side = here.x - Target.transform.position.x;
                // Keeps about 4.5 units of horizontal distance from the target. At side = 2 the
                // step is +2, moving away; at side = 6 it is clamp(-1.5), moving 1.5 closer.
                hover.x = here.x + Mathf.Sign(side) * Mathf.Clamp(4.5f - Mathf.Abs(side), -1.5f, 2);
                hover.x = Mathf.Clamp(hover.x, owner.transform.position.x - 6, owner.transform.position.x + 6);
            }
            // No impulse is given when the body is more than 18 units from y = 0 or a wall lies
            // between it and the hover point.
            if (Mathf.Abs(here.y) > 18 || Combat.FindWall(here, hover).collider) return;
            Vector2 step = hover - here;
            // The push is proportional to the offset, with a constant 0.3 added upward, and capped
            // at length 1.8. For example, step (2, 1) gives (0.64, 0.73).
            Impulse(Vector2.ClampMagnitude(new Vector2(step.x * .32f, step.y * .43f + .3f), 1.8f));
        }
        void Impulse(Vector2 force) {
            // Every self-propulsion (leaps, drifts, flight) goes through the body's own force
            // handling.
            bot.data.healthHandler.CallTakeForce(force, ForceMode2D.Impulse, true, false, .01f);
        }
        void MeleeNative(Player target, float damage, float push) {
            // The damage goes through Combat.Bonus, credited to the summoning hero, with the given
            // knockback.
            Combat.Bonus(bot, target, damage, hero, push, false, false);
            HeroVisuals.Emit(hero, bot.transform.position, target.transform.position, 1, .27f);
        }
        /// <summary>
        /// Moves along a lerp from thrower to target plus an arc of height 6.8·s·(1−s), which peaks
        /// at 1.7 when s = 0.5. It steps every 0.055 s over 0.64 s and detonates early at a wall.
        /// It stops without exploding if the companion stops being Live.
        /// </summary>
        IEnumerator Grenade(Vector2 here, Vector2 target) {
            Vector2 previous = here;
            float start = Time.time;
            while (Live) {
                float stage = Mathf.Clamp01((Time.time - start) / .64f);
                Vector2 next = Vector2.Lerp(here, target, stage) + Vector2.up * (6.8f * stage * (1 - stage));
                RaycastHit2D wall = Combat.FindWall(previous, next);
                if (wall.collider) next = wall.point;
                HeroVisuals.Emit(hero, previous, next, 1, .1f);
                previous = next;
                if (wall.collider || stage >= 1) break;
                yield return new WaitForSeconds(.055f);
            }
            if (Live) Detonate(bot, hero, previous, null, 14, 2.25f);
        }
        /// <summary>
        /// Hits at most 4 players in the radius with knockback 6, skipping the one already struck
        /// directly.
        /// </summary>
        static void Detonate(Player source, Ability summoner, Vector2 at, Player direct, float damage, float radius) {
            foreach (Player hit in Combat.Nearby(source, at, radius).Where(p => p != direct).Take(4)) Combat.Bonus(source, hit, damage, summoner, 6, false, false);
            HeroVisuals.Emit(summoner, at, at + Vector2.right * radius, 2, .34f);
        }
        /// <summary>
        /// Lets a live shielded enemy companion block a shot from source that passes from `from` to
        /// `to`. Returns true after spending one charge from the first ally that qualifies.
        /// </summary>
        internal static bool TryIntercept(Player source, Vector2 from, Vector2 to) {
            Vector2 path = to - from;
            if (!source || path.sqrMagnitude < .0001f) return false;
            foreach (BattleAlly ally in roster) {
                if (!ally.Live || !ally.bot || !ally.HasShield || ally.shield <= 0 || !Combat.Enemy(source, ally.bot)) continue;
                Vector2 body = ally.bot.transform.position;
                float radius = ally.kind == AllyKind.ShieldDrone ? 1.55f : 1.05f;
                // Projects the body onto the shot segment and clamps to its ends. For from (0,0),
                // to (4,0) and body (2,1), along = 0.5, the closest point is (2,0), and the
                // squared distance 1 is within 1.05².
                float along = Mathf.Clamp01(Vector2.Dot(body - from, path) / path.sqrMagnitude);
                if ((from + path * along - body).sqrMagnitude > radius * radius || Combat.FindWall(from, body).collider) continue;
                // The shooter's client spends the charge with a visual, and the other clients
                // mirror it through ShieldUsed without one.
                ally.SpendShield(true);
                if (Plugin.Online) NetworkingManager.RPC_Others(typeof(BattleAlly), nameof(ShieldUsed), Plugin.Point, ally.bot.data.view.ViewID);
                return true;
            }
            return false;
        }
        void SpendShield(bool visual) {
            shield = Mathf.Max(0, shield - 1);
            shieldRefreshAt = Time.time + 4.5f;
            Vector2 body = bot.transform.position;
            if (visual) HeroVisuals.Emit(hero, body, body + Vector2.right * 1.45f, 6, .3f);
        }
        /// <summary>
        /// Matches the companion by the body's view ID and ignores messages from a different point.
        /// </summary>
        [UnboundRPC] static void ShieldUsed(int point, int view) {
            if (point != Plugin.Point) return;
            BattleAlly ally = roster.FirstOrDefault(a => a.Live && a.bot && a.bot.data.view.ViewID == view && a.HasShield);
            if (ally) ally.SpendShield(false);
        }
        /// <summary>
        /// Each plate is a scaled, rotated child sprite. The sorting order rises with the child
        /// count, so plates added later draw over earlier ones.
        /// </summary>
        void Plate(string name, Color color, float x, float y, float width, float height, float angle = 0) {
            SpriteRenderer plate = new GameObject(name).AddComponent<SpriteRenderer>();
            plate.transform.SetParent(accessories, false);
            plate.transform.localPosition = new Vector3(x, y, 0);
            plate.transform.localRotation = Quaternion.Euler(0, 0, angle);
            plate.transform.localScale = new Vector3(width, height, 1);
            plate.sprite = Visuals.AccessoryPlate();
            plate.color = color;
            plate.sortingLayerID = gearLayer;
            plate.sortingOrder = 100 + accessories.childCount;
        }
        void LateUpdate() {
            // Follows the body after other updates while the plates are shown.
            if (bot && accessories && accessories.gameObject.activeSelf) transform.position = bot.transform.position;
        }
        void UpdateAccessories() {
            // Plates are hidden rather than destroyed, so they reappear when effects are turned
            // back on.
            if (!Live || !Plugin.FxEnabled) {
                if (accessories && accessories.gameObject.activeSelf) accessories.gameObject.SetActive(false);
                return;
            }
            if (!accessories) {
                accessories = new GameObject("Companion accessories").transform;
                accessories.SetParent(transform, false);
                // Uses the highest sorting layer among the body's renderers so the plates draw
                // above the body.
                foreach (SpriteRenderer renderer in bot.GetComponentsInChildren<SpriteRenderer>())
                    if (SortingLayer.GetLayerValueFromID(renderer.sortingLayerID) > SortingLayer.GetLayerValueFromID(gearLayer)) gearLayer = renderer.sortingLayerID;
                FitAccessories();
            }
            if (!accessories.gameObject.activeSelf) accessories.gameObject.SetActive(true);
            // Drones bob 0.045 units on a sine wave, and the slot offsets the phase so neighbours
            // don't move in step.
            float bob = kind == AllyKind.GunDrone || kind == AllyKind.ShieldDrone ? .045f * Mathf.Sin(Time.time * 5 + slot) : 0;
            accessories.localPosition = new Vector3(0, bob, -1.1f);
        }
        /// <summary>
        /// The outer switch gives each kind its plates. Kinds in the default branch share a seal
        /// and core, and any kind with no inner case gets only those two.
        /// </summary>
        void FitAccessories() {
            Color dark = new Color(.22f, .26f, .29f), light = new Color(.92f, .66f, .25f);
            switch (kind) {
            case AllyKind.Cadian:
            case AllyKind.Krieg:
                Color armour = kind == AllyKind.Cadian ? new Color(.31f, .39f, .19f) : dark;
                Plate("Helmet", armour, 0, .59f, .76f, .25f);
                Plate("Brim", armour, 0, .48f, .95f, .09f);
                Plate("Badge", light, 0, .61f, .16f, .16f, 45);
                if (kind == AllyKind.Krieg) Plate("Filter", dark, 0, -.26f, .23f, .15f);
                break;
            case AllyKind.GunDrone:
            case AllyKind.ShieldDrone:
                Plate("Sensor rail", dark, 0, .53f, .84f, .075f);
                Plate("Sensor lens", kind == AllyKind.GunDrone ? Color.yellow : Color.cyan, 0, .53f, .17f, .12f);
                Plate("Antenna", Color.white, -.29f, .65f, .045f, .25f, 22);
                break;
            case AllyKind.Gaunt:
                for (int spike = -1; spike <= 1; spike++)
                    Plate("Chitin crest", new Color(.56f, .21f, .62f), spike * .24f, .43f, .16f, .37f, -spike * 34);
                break;
            case AllyKind.Kastelan:
                Plate("Visor rim", dark, 0, .61f, .88f, .22f);
                Plate("Optic", new Color(1, .32f, .07f), 0, .62f, .65f, .09f);
                for (int side = -1; side <= 1; side += 2) Plate("Pauldron", new Color(.66f, .15f, .09f), side * .63f, -.09f, .36f, .41f, side * 16);
                break;
            default:
                Plate("Collection seal", dark, 0, .66f, .32f, .32f, 45);
                Plate("Core", Color.green, 0, .66f, .16f, .16f, 45);
                switch (kind) {
                case AllyKind.Marine:
                    for (int side = -1; side <= 1; side += 2) {
                        Plate("Armoured rim", light, side * .52f, .09f, .32f, .38f, side * 24);
                        Plate("Shoulder", new Color(.15f, .31f, .62f), side * .52f, .1f, .25f, .29f, side * 24);
                    }
                    break;
                case AllyKind.Immortal:
                    for (int peg = -1; peg <= 1; peg++) Plate("Spinal vane", dark, -.57f, peg * .22f, .29f, .1f, 20);
                    Plate("Power spine", Color.green, -.68f, 0, .055f, .54f);
                    break;
                case AllyKind.Nob:
                    Plate("Jaw", dark, 0, -.47f, .74f, .18f);
                    for (int side = -1; side <= 1; side += 2) Plate("Tusk", Color.white, side * .4f, -.31f, .13f, .38f, -side * 22);
                    break;
                case AllyKind.Lychguard:
                    Plate("Crest", light, 0, .53f, 1.03f, .095f);
                    for (int side = -1; side <= 1; side += 2) Plate("Crest tip", light, side * .51f, .66f, .09f, .34f, -side * 18);
                    break;
                }
                break;
            }
        }

        /// <summary>
        /// Non-null only during the CreateAIWithStats call in SpawnNative; the finally block there
        /// resets it.
        /// </summary>
        internal static Player NativeIdOwner { get; private set; }
        internal Player NativePlayer => bot;

        /// <summary>
        /// Returns null unless this client owns a living summoner in a Photon room with fewer than
        /// 4 live or pending companions, the kind suits the summoner, and the summoner is not
        /// itself a minion. The returned entry has no body until BindNative runs.
        /// </summary>
        internal static BattleAlly Create(Player player, Ability summoner, AllyKind type, int slot) {
            if (!Combat.Owns(player) || !Combat.Alive(player) || !PhotonNetwork.InRoom || Count(player) >= 4 ||
                !Compatible(summoner, type) || ModdingUtils.AIMinion.Extensions.CharacterDataExtension.GetAdditionalData(player.data).isAIMinion) return null;
            BattleAlly ally = RegisterNative(player, summoner, type, slot, Plugin.Point);
            Unbound.Instance.StartCoroutine(ally.SpawnNative());
            return ally;
        }

        /// <summary>
        /// Adds the entry to the roster with an infinite spawn deadline. On other clients it is
        /// called only once the replica body is found.
        /// </summary>
        static BattleAlly RegisterNative(Player player, Ability summoner, AllyKind kind, int slot, int point) {
            BattleAlly ally = new GameObject("Grimdark native companion registration").AddComponent<BattleAlly>();
            ally.owner = player; ally.kind = kind; ally.hero = summoner; ally.slot = slot; ally.point = point;
            ally.hp = MaxHealth(kind);
            ally.spawnDeadline = float.PositiveInfinity;
            roster.Add(ally);
            return ally;
        }

        /// <summary>
        /// AIMinionHandler calls this with the new body. If the entry was retired or the round
        /// changed during spawning, the body is removed at once instead of linked.
        /// </summary>
        void BindNative(int minionId, int actorId) {
            Player created = ModdingUtils.Utils.FindPlayer.GetPlayerWithActorAndPlayerIDs(actorId, minionId);
            if (!created) return;
            if (!this || dead || !Combat.Active || point != Plugin.Point) {
                RemoveNativePlayer(owner, created);
                return;
            }
            bot = created;
            linked = true;
            ActivateRegisteredBody(created);
            // Others receive the owner and body view IDs plus hero, kind and slot so they can
            // rebuild the same entry.
            if (Plugin.Online) NetworkingManager.RPC_Others(typeof(BattleAlly), nameof(RegisterNativeReplica), point, owner.data.view.ViewID, created.data.view.ViewID, (int)hero, (int)kind, slot);
            Plugin.TraceSummon("штатный AI " + kind + ": player " + created.playerID + ", view " + created.data.view.ViewID);
        }

        /// <summary>
        /// Rejects stale points, incompatible kinds, out-of-range slots and an owner equal to the
        /// body. The pending set caps lookups at 48 and drops duplicate (point, view) pairs.
        /// </summary>
        [UnboundRPC] static void RegisterNativeReplica(int point, int ownerView, int botView, int id, int type, int slot) {
            if (!Combat.Active || point != Plugin.Point || !Compatible((Ability)id, (AllyKind)type) ||
                slot < 0 || slot >= CombatState.AllyCapacity((Ability)id)) return;
            if (ownerView == botView || pendingReplicas.Count >= 48 || !pendingReplicas.Add((point, botView))) return;
            Unbound.Instance.StartCoroutine(LinkNativeReplica(point, ownerView, botView, (Ability)id, (AllyKind)type, slot));
        }

        static readonly AccessTools.FieldRef<PlayerAssigner, List<CharacterData>>
            assignedPlayers = AccessTools.FieldRefAccess<PlayerAssigner, List<CharacterData>>("players");
        static readonly HashSet<(int point, int view)> pendingReplicas = new HashSet<(int, int)>();
        /// <summary>
        /// Polls every frame for up to 4 s of unscaled time. It exits early if the owner is this
        /// client's player, which already linked the body, or if the body is already in the roster.
        /// It links only a same-team minion whose spawner is the owner.
        /// </summary>
        static IEnumerator LinkNativeReplica(int point, int ownerView, int botView, Ability id, AllyKind kind, int slot) {
            float deadline = Time.unscaledTime + 4;
            try {
                while (Combat.Active && point == Plugin.Point && Time.unscaledTime < deadline) {
                    Player owner = Combat.Find(ownerView);
                    Player botPlayer = Combat.Find(botView);
                    if (owner && Combat.Owns(owner)) yield break;
                    if (botPlayer && roster.Exists(entry => entry.bot == botPlayer)) yield break;
                    if (owner && botPlayer && botPlayer.data && owner.teamID == botPlayer.teamID) {
                        var data = ModdingUtils.AIMinion.Extensions.CharacterDataExtension.GetAdditionalData(botPlayer.data);
                        if (data.isAIMinion && data.spawner == owner) {
                            BattleAlly ally = RegisterNative(owner, id, kind, slot, point);
                            ally.bot = botPlayer; ally.linked = true;
                            ActivateRegisteredBody(botPlayer);
                            Plugin.TraceSummon("реплика AI " + kind + ": view " + botView);
                            yield break;
                        }
                    }
                    yield return null;
                }
                // Reached only on timeout or when the round or point ends. Logs what was found to
                // show which condition failed.
                Player expectedOwner = Combat.Find(ownerView);
                Player replica = Combat.Find(botView);
                var replicaData = replica && replica.data ? ModdingUtils.AIMinion.Extensions.CharacterDataExtension.GetAdditionalData(replica.data) : null;
                Plugin.TraceSummon("реплика AI не подтверждена: view " + botView + ", owner " + ownerView + ", " +
                    "body=" + (bool)replica + ", ownerExists=" + (bool)expectedOwner + ", " +
                    "team=" + replica?.teamID + "/" + expectedOwner?.teamID + ", minion=" + replicaData?.isAIMinion + ", " +
                    "spawner=" + replicaData?.spawner?.data?.view?.ViewID + ", registered=" + PlayerManager.instance.players.Contains(replica));
            } finally {
                // Runs on every exit path, so a later RPC for the same body can start a new
                // attempt.
                pendingReplicas.Remove((point, botView));
            }
        }

        /// <summary>
        /// Marks the body as playing, caps its health at max, and makes sure it is listed exactly
        /// once in both player registries.
        /// </summary>
        static void ActivateRegisteredBody(Player player) {
            player.data.isPlaying = true;
            player.data.health = Mathf.Min(player.data.health, player.data.maxHealth);
            KeepSingleRegistration(PlayerManager.instance.players, player);
            KeepSingleRegistration(assignedPlayers(PlayerAssigner.instance), player.data);
        }

        /// <summary>
        /// Appends the item when it is absent, otherwise removes later duplicates. For example, [A,
        /// B, A] with A becomes [A, B].
        /// </summary>
        static void KeepSingleRegistration<T>(List<T> entries, T body) {
            int first = entries.IndexOf(body);
            if (first < 0) { entries.Add(body); return; }
            for (int index = entries.Count - 1; index > first; index--)
                if ((object)entries[index] == (object)body) entries.RemoveAt(index);
        }

        /// <summary>
        /// Retires on a round or point change, a lost owner, a lost body after linking, or a passed
        /// spawn deadline while unlinked.
        /// </summary>
        void UpdateNative() {
            if (!Combat.Active || point != Plugin.Point || !owner || (linked && !bot) ||
                !linked && Time.unscaledTime >= spawnDeadline) { Retire(); return; }
            if (!bot) return;
            transform.position = bot.transform.position;
            UpdateAccessories();
            TrackNativeRespawn();
            // Refills every charge at once, not one at a time.
            if (HasShield && shield < 3 && Time.time >= shieldRefreshAt) shield = 3;
            ThinkNative();
        }
        /// <summary>
        /// Iterates every entry, including ones already dead, which Retire ignores.
        /// </summary>
        internal static void EndNativePoint() {
            for (int index = roster.Count - 1; index >= 0; index--) roster[index].Retire();
        }
        void RetireNative() {
            RemoveNativePlayer(owner, bot);
            Destroy(gameObject);
        }
        /// <summary>
        /// Clears the body from the summoner's minion lists, both player registries and any held
        /// object, then network-destroys it where this client owns its view.
        /// </summary>
        static void RemoveNativePlayer(Player summoner, Player player) {
            if (!player || !player.data) return;
            if (summoner && summoner.data) {
                var data = ModdingUtils.AIMinion.Extensions.CharacterDataExtension.GetAdditionalData(summoner.data);
                data.minions.RemoveAll(candidate => candidate == player);
                data.oldMinions.RemoveAll(candidate => candidate == player);
            }
            var outOfBounds = player.data.GetAdditionalData().outOfBoundsHandler;
            // An out-of-bounds handler parented under the body is left to go with it; only a
            // detached one is destroyed here.
            if (outOfBounds && !outOfBounds.transform.IsChildOf(player.transform))
                Destroy(outOfBounds.gameObject);
            if (PlayerManager.instance) PlayerManager.instance.players.RemoveAll(candidate => candidate == player);
            if (PlayerAssigner.instance)
                assignedPlayers(PlayerAssigner.instance).RemoveAll(candidate => candidate == player.data);
            Holding held = player.GetComponent<Holding>();
            if (held && held.holdable)
                foreach (HoldingObject holding in held.holdable.GetComponentsInChildren<HoldingObject>(true))
                    holding.enabled = false;
            if (player.data.view && player.data.view.IsMine && PhotonNetwork.InRoom)
                PhotonNetwork.Destroy(player.gameObject);
        }

        [HarmonyPatch(typeof(Gun), nameof(Gun.BulletInit))]
        static class NativeRound {
            /// <summary>
            /// Adds a trail to each bullet fired by a live companion body. Marine and Kastelan get
            /// larger arguments than the others.
            /// </summary>
            static void Postfix(Gun __instance, GameObject bullet) {
                if (!Combat.Active || !__instance.player || !bullet) return;
                BattleAlly ally = roster.FirstOrDefault(a => a.Live && a.bot == __instance.player);
                MoveTransform move = bullet.GetComponentInChildren<MoveTransform>();
                if (!ally || !move) return;
                AllyKind kind = ally.kind;
                if (Plugin.FxEnabled) RoundVisual.Create(move.transform, ally.hero, kind == AllyKind.Marine ? 5 : kind == AllyKind.Kastelan ? 8 : kind == AllyKind.Immortal ? 4 : 2, kind == AllyKind.Marine || kind == AllyKind.Kastelan ? .28f : .15f);
            }
        }
        [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
        static class NativeImpact {
            /// <summary>
            /// Only on the client owning the shooter, and only for unblocked Marine and Immortal
            /// shots. The marker component keeps each projectile from triggering twice.
            /// </summary>
            static void Postfix(ProjectileHit __instance, Vector2 hitPoint, Vector2 vel, int viewID, bool wasBlocked) {
                Player source = __instance.ownPlayer;
                if (wasBlocked || !Combat.Owns(source) || !Combat.Active) return;
                BattleAlly ally = roster.FirstOrDefault(a => a.Live && a.bot == source);
                if (!ally || (ally.kind != AllyKind.Marine && ally.kind != AllyKind.Immortal) ||
                    __instance.GetComponent<CompanionImpactMarker>()) return;
                Player direct = Combat.Find(viewID);
                if (direct && !Combat.Enemy(source, direct)) return;
                __instance.gameObject.AddComponent<CompanionImpactMarker>();
                if (ally.kind == AllyKind.Marine) {
                    // Marine: 3 extra damage to the direct target, plus a 1.8-radius blast of 6
                    // that skips that target.
                    if (direct) Combat.Bonus(source, direct, 3, ally.hero, 0, false, false);
                    Detonate(source, ally.hero, hitPoint, direct, 6, 1.8f);
                    return;
                }
                Vector2 direction = vel.normalized;
                // Immortal: the nearest other player within 4.5 units ahead of the shot and within
                // 0.65 of its line.
                Player second = Combat.Nearby(source, hitPoint, 4.5f).Where(p => p != direct &&
                    Vector2.Dot((Vector2)p.transform.position - hitPoint, direction) > 0 &&
                    Mathf.Abs(Vector2.Dot((Vector2)p.transform.position - hitPoint, Vector2.Perpendicular(direction))) < .65f)
                    .OrderBy(p => ((Vector2)p.transform.position - hitPoint).sqrMagnitude).FirstOrDefault();
                // The pierce happens only after a direct hit on an enemy player.
                if (!direct || !second) return;
                Combat.Bonus(source, second, 5, ally.hero, 0, false, false);
                HeroVisuals.Emit(ally.hero, hitPoint, second.transform.position, 1, .3f);
            }
        }

        /// <summary>
        /// Waits while another companion still holds the spawn turn unlinked and alive, then
        /// rechecks that this entry is still valid before claiming the turn.
        /// </summary>
        IEnumerator SpawnNative() {
            while (spawning && spawning != this && !spawning.linked && !spawning.dead) yield return null;
            if (!this || dead || !owner || !Combat.Active || point != Plugin.Point) yield break;
            spawning = this;
            spawnDeadline = Time.unscaledTime + 8;
            try {
                Player summoner = owner;
                AllyKind type = kind;
                // Online play fixes the skill value, while offline play takes it from
                // Plugin.AllyDifficulty.
                AISkill skill = (AISkill)((Plugin.Online ? 1 : Plugin.AllyDifficulty) + 1);
                // Three aggression groups: Krieg, Nob and Gaunt; Cadian, ShieldDrone and
                // Lychguard; then every other kind.
                AIAggression style = type == AllyKind.Krieg || type == AllyKind.Nob || type == AllyKind.Gaunt ? (AIAggression)3 :
                    type == AllyKind.Cadian || type == AllyKind.ShieldDrone || type == AllyKind.Lychguard ? (AIAggression)1 : (AIAggression)2;
                // Kastelan and Marine keep more gun damage than other kinds. Guard and drone kinds
                // gain bursts, and heavy kinds gain knockback.
                GunStatModifier gunModifier = new GunStatModifier {
                    damage_mult = type == AllyKind.Kastelan ? .48f :
                        type == AllyKind.Marine ? .4f : .27f,
                    projectileSpeed_mult = type == AllyKind.Krieg || type == AllyKind.Cadian ? 1.25f : 1f,
                    bursts_add = type == AllyKind.Cadian || type == AllyKind.Marine || type == AllyKind.GunDrone ? 2 : 0,
                    knockback_mult = type == AllyKind.Kastelan || type == AllyKind.Nob ? 1.35f : 1f,
                    slow_add = type == AllyKind.Immortal || type == AllyKind.Warrior ? .12f : 0
                };
                CharacterStatModifiersModifier characterModifier = new CharacterStatModifiersModifier {
                    respawns_add = type == AllyKind.Immortal ? 1 : 0,
                    movementSpeed_mult = type == AllyKind.Gaunt ? 1.25f :
                        type == AllyKind.Kastelan ? .7f : 1f
                };
                // Only drones get reduced gravity, and only shield kinds get the block modifier;
                // other kinds pass null.
                GravityModifier gravity = type == AllyKind.GunDrone || type == AllyKind.ShieldDrone ?
                    new GravityModifier { gravityForce_mult = .4f } : null;
                BlockModifier block = type == AllyKind.ShieldDrone || type == AllyKind.Lychguard ?
                    new BlockModifier { cdMultiplier_mult = .68f, additionalBlocks_add = 1 } : null;
                NativeIdOwner = summoner;
                // The body spawns on the summoner's team under their actor, at a location chosen
                // by slot parity. BindNative receives the result.
                CreateAIWithStats(true, summoner.playerID, summoner.teamID, summoner.data.view.ControllerActorNr, skill, style,
                    (AI)3, hp, block, null, gunModifier, characterModifier, gravity, null, null,
                    false, (SpawnLocation)(slot % 2 == 0 ? 7 : 6), 0, default, 0, default, 0, default, 0, default,
                    true, null, BindNative);
            } catch (Exception error) {
                Plugin.TraceSummon(error.ToString());
                Retire();
            } finally {
                NativeIdOwner = null;
            }
        }
    }
}
