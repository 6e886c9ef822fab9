/*
 * Casts the dark-fantasy hero powers, fires their delayed follow-up strikes and adjusts incoming
 * damage for a player's combat state. Most casts go through shared helpers (Field, Schedule, Beam,
 * Burst, Zone, Summon). Schedule queues strikes in `sequences` and TickEternal fires each one once
 * its time has passed. Decoys go into `summons`. Portal ends are set locally and sent to the other
 * clients, which check the values before applying them. Two damage filters shrink hits: a big-hit
 * reduction on a 4.5 second cooldown, and a lethal-hit save that works once until
 * ResetEternal(true) rearms it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using InControl;
using Photon.Pun;
using ModdingUtils.Utils;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace CyroTix {
    public sealed partial class CombatState : MonoBehaviour {
        /// <summary>
        /// Chooses the effect from the action and DarkPhase. Movement, Secondary and Special put a
        /// 9-second base cooldown on that action's slot. Any other action returns before the
        /// cooldown or worship gain.
        /// </summary>
        private void CastAscendedDark(AbilityAction action) {
            Vector2 origin = this.transform.position;
            Vector2 aim = Aim;
            Vector2 hand = AimPoint(origin, 16);
            if (action == AbilityAction.Primary) {
                if (DarkPhase == 2) {
                    // Releasing a stored decree returns early, so it starts no cooldown and feeds
                    // no worship.
                    if (decreeCount > 0) { ReleaseDecree(); return; }
                    else {
                        // Arms three decrees that last 4 seconds. Later Movement casts in phase 2
                        // spend them one at a time through ReleaseDecree.
                        decreeCount = 3; decreeNext = Now; decreeEnd = Now + 4f;
                        HeroVisuals.Attach(Ability.DarkKing, this.Player, 19, 4f);
                    }
                } else {
                    // Fires five delayed beams fanned at -22, -11, 0, 11 and 22 degrees, landing
                    // 1.2 to 1.92 seconds after the cast.
                    Field(Ability.DarkKing, Power.GodTime, origin, 2.4f, 12, 0, true); for (int i = 0; i < 5; i++) Schedule(Ability.DarkKing, 1.2f + i * 0.18f, origin, Quaternion.Euler(0, 0, (i - 2) * 11) * aim, 20, 45, true);
                }
            } else if (action == AbilityAction.Secondary) {
                if (DarkPhase == 2) {
                    // A second cast only pays out while this hero's purge field is still live and
                    // holds captures. It launches up to seven fragments starting at -30 degrees in
                    // 10-degree steps, then closes the field by zeroing fieldUntil.
                    if (captures > 0 && fieldId == Ability.DarkKing && fieldPower == Power.GodPurge && fieldUntil > Now) {
                        for (int i = 0; i < Mathf.Min(captures, 7); i++) HeroMissile.LaunchFragment(this.Player, Ability.DarkKing, origin, Quaternion.Euler(0, 0, (i - 3) * 10) * aim, null, 36, true);
                        fieldUntil = 0;
                    } else Field(Ability.DarkKing, Power.GodPurge, origin, 3.6f, 8, 0, true);
                } else for (int i = -2; i <= 2; i++) { Vector3 dir = Quaternion.Euler(0, 0, i * 23) * aim; Vector2 at = ForwardPoint(origin, dir, 5); Schedule(Ability.DarkKing, 0.12f + (i + 2) * 0.14f, at, dir, 16, 48, true); HeroVisuals.Emit(Ability.DarkKing, at, ForwardPoint(at, dir, 15), i % 2 == 0 ? 16 : 21, 0.5f); }
            } else if (action == AbilityAction.Special) Field(Ability.DarkKing, DarkPhase == 2 ? Power.LordFear : Power.LordScorn, hand, 6, 10, 31, true);
            else return;
            // The cooldown slot is the action's integer value, so each action has its own timer.
            darkReady[(int)action] = Now + PowerProfiles.Cooldown(9f); FeedWorship(.07f);
        }
        /// <summary>
        /// Stored shifts count only while the window is open, so leftover darkShifts are ignored
        /// after darkShiftUntil passes.
        /// </summary>
        internal int DarkRepeatCount { get { return darkShiftUntil <= Now ? 0 : darkShifts; } }
        internal float DarkRepeatTime { get { return DarkRepeatCount <= 0 ? 0f : darkShiftUntil - Now; } }
        private float DarkShiftRange { get { return DarkPhase == 1 ? 64f : 74f; } }
        private void CastDarkShift() {
            Vector2 origin = this.Player.data.playerVel.position;
            // A failed blink returns before any charge, window or cooldown is used.
            Vector2 aim = Aim; if (!BlinkToCursor(Ability.DarkKing, DarkShiftRange, out Vector2 target)) return;
            // The first shift of a window grants DarkPhase - 1 follow-ups (0 in phase 1, 2 in
            // phase 3) and starts the slot-5 cooldown. Follow-up shifts inside the window only
            // decrement the count.
            if (DarkRepeatCount > 0) darkShifts--; else { darkShifts = DarkPhase - 1; darkShiftUntil = Now + (DarkPhase == 2 ? 3.2f : 4.4f); darkReady[5] = Now + PowerProfiles.Cooldown(DarkPhase == 1 ? 8f : 9f); }
            // origin was read before the blink, so this direction points from the departure spot
            // to the arrival.
            Vector2 direction = (target - origin).normalized;
            if (DarkPhase == 1) Schedule(Ability.DarkKing, .2f, origin, direction, 15, 42, true);
            else {
                // Phases 2 and 3 leave a trace at the departure point, lasting 2.4 seconds in
                // phase 3 and 1.65 seconds otherwise.
                SpatialTrace.Leave(this.Player, origin, DarkPhase == 3 ? 2.4f : 1.65f);
                // P3 creates a delayed strike at the departure and a fragment at the arrival
                if (DarkPhase == 3) { Schedule(Ability.DarkKing, 0.25f, origin, direction, 12, 33, true); HeroMissile.LaunchFragment(this.Player, Ability.DarkKing, target, aim, null, 24, true); }
            }
            FeedWorship(.05f);
        }
        /// <summary>
        /// Returns the ammunition name for a form: 2 and 1 have their own names and every other
        /// value gets the third.
        /// </summary>
        internal static string DarkAmmunition(int form) { return form == 2 ? "Осколки Несуществующего Мира" : form == 1 ? "Копья Падшего Света" : "Вестники Конца"; }
        /// <summary>
        /// A mark set by DarkImpact holds for 4 seconds, but only while the marked player is alive
        /// and visible from origin. Otherwise the nearest player within 14 units is used.
        /// </summary>
        internal Player DarkMarkedTarget(Vector2 origin) { return darkMarkUntil > Now && Combat.Alive(darkMarked) && Combat.Visible(origin, darkMarked) ? darkMarked : Nearest(origin, 14); }
        internal void PulseDarkLink(Vector2 start, Vector2 end) {
            // Links shorter than about 0.32 units are skipped, which also avoids normalizing a
            // zero-length vector.
            var delta = end - start; if (delta.sqrMagnitude < 0.1f) return;
            Beam(Ability.DarkKing, start, delta.normalized, delta.magnitude, .62f);
            HeroVisuals.Emit(Ability.DarkKing, start, end, 19, 0.29f);
        }
        /// <summary>
        /// In phase 1, hits pierce along the flight line. In later phases, one effect fires per
        /// cooldown window, shared through darkImpactReady.
        /// </summary>
        internal void DarkImpact(Vector2 where, Vector2 velocity, Player direct) {
            FeedWorship(.022f);
            if (direct) { darkMarked = direct; darkMarkUntil = Now + 4; }
            if (DarkPhase == 1) {
                var direction = velocity.normalized;
                foreach (var nearby in Combat.Nearby(this.Player, where, 10).Where(target => target != direct)) {
                    var delta = (Vector2)nearby.transform.position - where;
                    // Hits enemies ahead of the impact and within 1 unit of the flight line. For
                    // example, with direction (1,0) an enemy offset (3,0.5) has forward 3 and side
                    // 0.5, so it takes the 14 bonus.
                    if (Vector2.Dot(delta, direction) > 0 && Mathf.Abs(Vector2.Dot(delta, Vector2.Perpendicular(direction))) < 1f) Combat.Bonus(this.Player, nearby, 14f, Ability.DarkKing);
                }
                // Only the link and gas are throttled to one per 0.22 seconds. The pierce bonus
                // above applies on every impact.
                if (Now >= darkImpactReady) {
                    darkImpactReady = Now + .22f; var side = Vector2.Perpendicular(direction); PulseDarkLink(where - side * 1.75f, where + side * 1.75f);
                    // Gas appears only when the projectile hit no player directly.
                    if (!direct) Zone(Ability.DarkKing, new HeroRule { Power = Power.Gas, Duration = 0.9f, Range = 1.7f, Damage = 11 }, where - direction * .5f, direction, .36f, 2);
                }
                return;
            }
            if (Now < darkImpactReady) return;
            if (DarkPhase == 2) { darkImpactReady = Now + .48f; Field(Ability.DarkKing, Power.GodGravity, where - velocity.normalized * .6f, 3.2f, 6.2f, 35, true); return; }
            // A zero velocity falls back to Aim. A direct hit centres the burst on the hit point,
            // and a miss steps it back 0.45 along the flight.
            darkImpactReady = Now + .32f; var forward = velocity.normalized; if (forward == Vector2.zero) forward = Aim; var source = direct ? where : where - forward * .45f;
            // Every enemy in range is pulled, but the direct target gets no bonus. The bonus grows
            // with worship, so worship 0.5 gives 25 + 8 = 33.
            foreach (var target in Combat.Nearby(this.Player, source, 5.5f)) { Combat.Pull(this.Player, target, source, 9f); if (target != direct) Combat.Bonus(this.Player, target, 25f + worship * 16f, Ability.DarkKing); }
            // Launches fragments at -28, 0 and 28 degrees. Only the centre one gets a false final
            // argument.
            for (int i = -1; i <= 1; i++) HeroMissile.LaunchFragment(this.Player, Ability.DarkKing, source, Quaternion.Euler(0, 0, i * 28) * forward, direct, 18, i != 0);
            Zone(Ability.DarkKing, new HeroRule { Power = Power.Gas, Duration = 2.7f, Range = 4.5f, Damage = 23 }, source, forward, .46f, 6); HeroVisuals.Emit(Ability.DarkKing, source, source + forward * 3, 19, .55f);
        }
        /// <summary>
        /// Each resonance entry holds the stack count, the time the stacks expire and the earliest
        /// time of the next hit.
        /// </summary>
        internal void Resonate(Player target) {
            if (!Acting || ActiveHero != Ability.Slaanesh || !Combat.Alive(target) || !Combat.Enemy(this.Player, target) || target.data.block.IsBlocking()) return; resonance.TryGetValue(target, out var state);
            // Hits within 0.12 seconds of the last one are ignored. Stacks fall back to 0 once the
            // 3-second expiry has passed.
            if (Now < state.Item3) return; var current = Now < state.Item2 ? state.Item1 : 0;
            // When the table is full, a new target evicts the entry that expires soonest.
            if (resonance.Count >= MaxFields && !resonance.ContainsKey(target)) resonance.Remove(resonance.OrderBy(pair => pair.Value.Item2).First().Key);
            resonance[target] = (Mathf.Min(3, current + 1), Now + 3f, Now + .12f);
            // Damage uses the stack count before this hit adds one, so successive hits deal 8, 10,
            // 12, 14 and then stay at 14 once capped at 3.
            Combat.Bonus(this.Player, target, 8 + current * 2, Ability.Slaanesh);
            BattleSystems.Inflict(this.Player, target, Ability.Slaanesh, Affliction.Shock, .85f);
            ChargeAge(10f + current * 4f);
        }
        /// <summary>
        /// Returns false when the special had nothing to act on. That covers Khorne with no enemies
        /// near, a Nightbringer beam that hits nobody, a failed Ynnead move, or an unhandled id.
        /// </summary>
        private bool CastDivineSpecial(Ability id, Vector2 origin) {
            var aim = Aim; var around = AimPoint(origin, 10);
            if (id == Ability.Khorne) {
                // Heals 12% of max per enemy in range, capped at 36% from three enemies on.
                int struck = Combat.Nearby(this.Player, origin, 5.5f).Count; if (struck == 0) return false; Burst(id, origin, 5.5f, 38, 13, false); Heal(Max * Mathf.Min(0.36f, struck * 0.12f));
            } else if (id == Ability.Tzeentch) { for (int i = -4; i <= 4; i++) Schedule(id, Mathf.Abs(i) * .11f, origin, Quaternion.Euler(0, 0, i * 14) * aim, 12, 25, true); }
            else if (id == Ability.Slaanesh) { for (sbyte i = -1; i <= 1; i++) Schedule(id, (i + 1) * .19f, ForwardPoint(origin, Vector2.Perpendicular(aim) * i, 2.2f), aim, 12, 31, true); }
            else if (id == Ability.VoidDragon) { foreach (var target in Combat.Nearby(this.Player, around, 4.5f)) Combat.Pull(this.Player, target, around, 12); Schedule(id, 0.36f, around, aim, 5.3f, 46, false); }
            else if (id == Ability.Nightbringer) { if (Beam(id, origin, aim, 11, 2.25f, 42, 8) == 0) return false; Heal(Max * .33f); }
            else if (id == Ability.Deceiver) { var behind = ForwardPoint(origin, -aim, 4.2f) ; HeroVisuals.Emit(id, behind, around, 17, .45f); Schedule(id, .46f, behind, aim, 15, 40, true); }
            else if (id == Ability.Khaine) Zone(id, new HeroRule { Power = Power.Artillery, Duration = 3.2f, Damage = 38, Range = 2.8f }, around, aim, .52f, 5);
            else if (id == Ability.Ynnead) { if (!Move(around)) return false; Beam(id, origin, aim, Vector2.Distance(origin, around), 1.75f, 35, 7); Heal(Max * .18f); }
            else return false;
            return true;
        }
        /// <summary>
        /// Slaanesh skips the per-god 0.85-second passive cooldown because Resonate has its own
        /// timing gate.
        /// </summary>
        internal void DivineContact(Ability id, Player target, Vector2 where) { if (id == Ability.Slaanesh) { Resonate(target); return; } if (!target || !DivineDraft.IsGod(id) || Now < divinePassiveReady[(int)id]) return; divinePassiveReady[(int)id] = Now + .85f;
            // Khorne heals 10% of max against a target at or below half health, and 4% otherwise.
            switch (id) { case Ability.Khorne: Heal(Max * (target.data.health <= target.data.maxHealth * .5f ? .1f : .04f)); break; case Ability.Tzeentch: Combat.ApplyStasis(this.Player, target, id, 1.3f, .24f); break; case Ability.VoidDragon: foreach (var beside in Combat.Nearby(this.Player, where, 3.7f)) Combat.Pull(this.Player, beside, where, 8); break; case Ability.Nightbringer: Heal(Max * .075f); break; case Ability.Deceiver: Schedule(id, .28f, where, Aim, 2.5f, 22, false); break; case Ability.Khaine: BattleSystems.Inflict(this.Player, target, id, Affliction.Burn, 2.6f, 12); break; case Ability.Ynnead: ChargeAge(60); Heal(Max * .035f); break; } }
        private Vector2 ImperialAnathema(Vector2 damage) {
            // Slot 150 holds this passive's 4.5-second cooldown. Hits under 1 unit of magnitude
            // pass through without using it.
            if (!Has(Ability.Imperator) || Now < divinePassiveReady[150] || damage.sqrMagnitude < 1) return damage; divinePassiveReady[150] = Now + 4.5f;
            // Removes 18% of Max from the hit but keeps at least a quarter of it. With Max 100, a
            // 40 hit becomes 22 and a 20 hit becomes 5.
            HeroVisuals.Attach(Ability.Imperator, this.Player, 6, .35f); return damage.normalized * Mathf.Max(damage.magnitude * .25f, damage.magnitude - Max * .18f);
        }
        /// <summary>
        /// A portal counts as open only while its timer runs, combat is active and the owner is
        /// alive.
        /// </summary>
        internal bool PortalOpen { get { return Now < portalUntil && Combat.Active && Combat.Alive(this.Player); } }
        internal Vector2 PortalEntrance { get { return portalA; } }
        internal Vector2 PortalExit { get { return portalB; } }
        /// <summary>
        /// Returns whether the power took effect. Unhandled powers, a failed portal blink and a
        /// Ghost dash with no free spot return false.
        /// </summary>
        private bool CastEternal(Ability id, HeroRule rule, Vector2 here, Vector2 aim, Vector2 ahead) {
            switch (rule.Power) {
                // Places three decoys 1.9 units out at -80, 0 and 80 degrees from the aim.
                case Power.Mirage: Mode(id, rule); HeroVisuals.Attach(id, this.Player, 14, 2); for (int i = 0; i < 3; i++) Summon(id, ActorRole.Decoy, ForwardPoint(here, Quaternion.Euler(0, 0, i * 80 - 80) * aim, 1.9f), i, rule.Duration); return true;
                case Power.Dance: Mode(id, rule, shots: 3); return true;
                case Power.Mist: Zone(id, rule, ahead, aim, .65f, 8); for (int i = 0; i < 3; i++) Summon(id, ActorRole.Decoy, ahead, i, rule.Duration); return true;
                case Power.Encore: for (int i = -1; i <= 1; i++) Beam(id, here, Quaternion.Euler(0, 0, i * 16) * aim, rule.Range, .43f, rule.Damage, 7); return true;
                case Power.Mutant: Mode(id, rule, .12f, movement: 1.22f); Zone(id, rule, here, aim, .85f, 7); return true;
                // The strikes read the transform after Move, so they land at the new position,
                // 0.16 seconds apart.
                case Power.Arena: Move(TravelPoint(here, aim, 10 + rule.Range)); for (int i = 0; i < 3; i++) Schedule(id, .16f * i, (Vector2)this.transform.position, aim, 2.45f, rule.Damage, false); return true;
                // Vect's portals last longer by its development bonus.
                case Power.Portal: if (!BlinkToCursor(id, rule.Range + 8, out Vector2 end)) return false; Mode(id, rule); OpenPortals(id, here, end, rule.Duration + (id == Ability.Vect ? DevelopmentBonus(id) : 0f)); return true;
                // The two beams start 1.25 units to each side and angle inward so their paths
                // cross.
                case Power.CrossCut: Vector2 side = Vector2.Perpendicular(aim); Beam(id, here + side * 1.25f, (aim * rule.Range - side * 2.5f).normalized, rule.Range, .52f, rule.Damage, 7); Beam(id, here - side * 1.25f, (aim * rule.Range + side * 2.5f).normalized, rule.Range, .52f, rule.Damage, 7); return true;
                case Power.Dome: Mode(id, rule, .38f); return true;
                case Power.Constructs: Mode(id, rule); return true;
                // Tries from full range back toward the player in 0.65 steps and dashes to the
                // first spot where Move succeeds. It gives up below 1 unit.
                case Power.Ghost: for (float t = rule.Range; t >= 1; t -= .65f) { Vector2 free = ForwardPoint(here, aim, t); if (!Move(free)) continue; HeroVisuals.Emit(id, here, free, 1, .38f); Burst(id, free, 3.1f, rule.Damage, 11); return true; } return false;
                case Power.Turret: Zone(id, rule, ahead, aim, .85f, 7); return true;
                case Power.Dread: Mode(id, rule, .18f, movement: 1.4f); return true;
                case Power.ShadowDrones: Mode(id, rule, .15f); HeroVisuals.Attach(id, this.Player, 14, rule.Duration); return true;
                case Power.BloodDance: for (int i = 0; i < 3; i++) Schedule(id, i * .32f, here, aim, rule.Range, rule.Damage, true); return true;
                default: return false;
            }
        }
        /// <summary>
        /// Decoy lifetime is capped at 11 seconds whatever the rule's duration.
        /// </summary>
        private void Summon(Ability id, ActorRole role, Vector2 here, int index, float life) { summons.Add(EternalActor.Create(this.Player, id, role, here, index, Mathf.Min(life, 11))); }
        /// <summary>
        /// When the queue already holds MaxFields entries, new strikes are dropped without notice.
        /// </summary>
        private void Schedule(Ability id, float delay, Vector2 here, Vector2 aim, float radius, float amount, bool beam = false) { if (sequences.Count < MaxFields) sequences.Add((Now + delay, id, here, aim, radius, amount, beam)); }
        private void TickEternal() {
            summons.RemoveAll(x => !x || !x.Live);
            // Walks backward so RemoveAt does not skip entries. A due strike is discarded if the
            // hero no longer has its ability. Nightbringer beams heal 4.4% of max when they hit
            // someone.
            for (int i = sequences.Count - 1; i >= 0; i--) { var item = sequences[i]; if (item.At > Now) continue; sequences.RemoveAt(i); if (!Has(item.Ability)) continue; if (item.Beam) { int struck = Beam(item.Ability, item.Origin, item.Aim, item.Radius, 1.35f, item.Amount, 13); if (item.Ability == Ability.Nightbringer && struck > 0) Heal(Max * 0.044f); } else Burst(item.Ability, item.Origin, item.Radius, item.Amount, 7); }
        }
        /// <summary>
        /// Returns true whenever the power is Dance, Mirage or Portal, even if nothing happened,
        /// and false for every other power.
        /// </summary>
        private bool RepeatEternal(HeroRule rule) {
            // Each successful dash uses one charge. On Solitaire's last charge, a delayed beam
            // runs from the end back to the start before the mode ends.
            if (rule.Power == Power.Dance) { if (charges <= 0) return true; Vector2 from = this.transform.position; Vector2 to = ForwardPoint(from, Aim, rule.Range + (active == Ability.Solitaire ? DevelopmentBonus(active) : 0f)); if (!Move(to)) return true; charges--; Beam(active, from, Aim, Vector2.Distance(from, to), 1.1f, rule.Damage, 7); if (active == Ability.Solitaire && charges == 0) { Schedule(active, .32f, to, (from - to).normalized, Vector2.Distance(from, to), 22, true); EndMode(false); } else if (charges == 0) EndMode(false); return true; }
            // Swaps with the live decoy at least 0.4 units away that lies most in the aim
            // direction. It then expires that decoy and ends the mode. Cegorach also records a
            // swap, leaves a strike where it stood and gains a ward once developed.
            if (rule.Power == Power.Mirage) { var decoy = summons.Where(s => s && s.Live && Vector2.Distance(s.Position, (Vector2)this.transform.position) >= .4f).OrderByDescending(s => Vector2.Dot((s.Position - (Vector2)this.transform.position).normalized, Aim)).FirstOrDefault(); Vector2 me = this.transform.position; if (decoy && Move(decoy.Position)) { HeroVisuals.Emit(active, anchor, (Vector2)this.transform.position, 1, .35f); if (active == Ability.Cegorach) { RecordDevelopment(active, DevelopmentTrigger.Swap); Schedule(active, .25f, me, Aim, 7, 24, true); if (Developed(active)) CrusadeWard(DevelopmentBonus(active), 2f, active, null); } decoy.Expire(); EndMode(false); } return true; }
            // Recasting reopens the portals from the current position for the mode's remaining
            // time, with a floor of 0.2 seconds.
            if (rule.Power == Power.Portal) { if (!PortalOpen) return true; Vector2 start = this.Player.data.playerVel.position; if (BlinkToCursor(active, rule.Range + 8, out Vector2 end)) { OpenPortals(active, start, end, Mathf.Max(.2f, ends - Now)); EndMode(false); } return true; }
            return false;
        }
        /// <summary>
        /// The portal state is sent to other clients only when connected to an online room.
        /// </summary>
        private void OpenPortals(Ability id, Vector2 start, Vector2 end, float duration) { SetPortals(start, end, duration); HeroVisuals.Emit(id, start, start + Vector2.up * 1.45f, 30, duration); HeroVisuals.Emit(id, end, end + Vector2.up * 1.45f, 30, duration); if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) NetworkingManager.RPC_Others(typeof(CombatState), nameof(ReceivePortals), new object[] { Plugin.Point, this.Player.data.view.ViewID, start, end, duration }); }
        private void SetPortals(Vector2 start, Vector2 end, float duration) { portalA = start; portalB = end; portalUntil = Now + duration; }
        /// <summary>
        /// Rejects a mismatched point, a duration that is not positive or is over 10, and ends more
        /// than 30 units apart. The negated comparisons also reject NaN. Only heroes not owned by
        /// this client take the update.
        /// </summary>
        [UnboundRPC] private static void ReceivePortals(int point, int source, Vector2 start, Vector2 end, float duration) { if (point != Plugin.Point || !(duration > 0) || duration > 10 || !((start - end).sqrMagnitude <= 30 * 30)) return; var hero = Combat.Find(source); if (Combat.Alive(hero) && !Combat.Owns(hero)) Combat.Attach(hero).SetPortals(start, end, duration); }
        private void EternalShot(HeroRule rule) {
            if (rule.Power == Power.ShadowDrones) { HeroVisuals.Detach(this.Player); return; }
            // Constructs and Dread fire twin beams 0.85 units to each side at most once every 0.53
            // seconds. Other powers do nothing here.
            if (Now < repeatShotAt || (rule.Power != Power.Constructs && rule.Power != Power.Dread)) return; repeatShotAt = Now + .53f; Vector2 from = this.transform.position; Vector2 side = Vector2.Perpendicular(Aim) * .85f; Beam(active, from + side, Aim, rule.Range, .5f, rule.Damage, 4); Beam(active, from - side, Aim, rule.Range, .5f, rule.Damage, 4);
        }
        // Lucius’ mask has one use per point: survive at thirty percent and punish the immediate attacker once.
        private Vector2 EternalIncoming(Vector2 damage, Player attacker, bool lethal) {
            // Only a lethal enemy hit at least as large as current health triggers the save, and
            // only once until the flag is reset.
            if (!lethal || eternalSurvived || !Acting || !Combat.Enemy(this.Player, attacker) || damage.magnitude < this.Player.data.health || !Has(Ability.Lucius)) return damage;
            // Health below 30% of max is raised to that floor before the hit is scaled.
            eternalSurvived = true; revivedThisPoint = true; float floor = Max * .3f; if (this.Player.data.health < floor) this.Player.data.health = floor;
            // The returned hit is reduced so health ends at the floor. With Max 100, health 50
            // takes 20, and health 20 is lifted to 30 and takes 0.
            Combat.Bonus(this.Player, attacker, 20, Ability.Lucius, 5); HeroVisuals.Emit(Ability.Lucius, this.transform.position, attacker.transform.position, 1, .45f); return damage.normalized * Mathf.Max(0, this.Player.data.health - floor);
        }
        /// <summary>
        /// Passing false clears summons, queued strikes, portals and the shot timer but keeps the
        /// lethal save used up.
        /// </summary>
        private void ResetEternal(bool resetPoint) { foreach (var item in summons) if (item) item.Expire(); summons.Clear(); sequences.Clear(); portalUntil = repeatShotAt = 0; if (resetPoint) eternalSurvived = false; }
    }
}
