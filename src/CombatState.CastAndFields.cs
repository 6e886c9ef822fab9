/*
 * Casts hero abilities and runs the timed area fields they leave behind. Cast gives CastFinalWar
 * the first claim on an ability, then handles a set of named abilities directly, then switches on
 * the rule's Power, and finally falls back to CastAge and then CastEternal. Many casts call Zone,
 * which appends a HeroField to the shared fields list, dropping the oldest entry once MaxFields is
 * reached. TickFields later walks that list, counts down each field's pulses and passes each due
 * field to FieldTick, which damages, afflicts, pulls or heals according to the field's Power. Beam
 * is the line hit test shared by casts and field pulses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using InControl;
using UnboundLib;
using UnityEngine;

namespace CyroTix
{
    public sealed partial class CombatState : MonoBehaviour
    {
        /// <summary>
        /// Returns true when the ability took effect and false when it could not, for example when
        /// a required move fails or Rewind finds no usable past state.
        /// </summary>
        private bool Cast(Ability id, HeroRule rule)
        {
            Vector2 start = transform.position, aim = Aim;
            // Artillery rules look up their target point at 20 units, and every other rule at 14;
            // named abilities below that need other reaches call AimPoint again.
            Vector2 target = AimPoint(start, rule.Power == Power.Artillery ? 20f : 14f);
            // A null result means CastFinalWar did not handle this ability and casting continues
            // below; any non-null value is passed straight back as the cast result.
            bool? crusadeCast = CastFinalWar(id, rule, start, aim, target);
            if (crusadeCast.HasValue) return crusadeCast.GetValueOrDefault();

            if (id == Ability.Imotekh)
            {
                // Plants a node at the caster, then 1 to 3 more evenly spaced toward the end
                // point. For example, at distance 16 with no development bonus, ceil(16 / 6) = 3
                // nodes go at one third, two thirds and the full way; at distance 8 only 2 are
                // placed. A bonus lengthens the spacing, so fewer nodes are placed.
                Vector2 end = AimPoint(start, 16f);
                PlantNode(start);
                float distance = Vector2.Distance(start, end);
                if (distance > 1f)
                {
                    int anchorCount = Mathf.Clamp(
                        Mathf.CeilToInt(distance / (6f + DevelopmentBonus(id))), 1, 3);
                    for (int i = 1; i <= anchorCount; ++i)
                        PlantNode(Vector2.Lerp(start, end, i / (float)anchorCount));
                }
                // The zone at the caster pulses once per second, 4 times.
                Zone(id, rule, start, aim, 1f, 4);
                return true;
            }
            if (id == Ability.Malcador)
            {
                // Opens the god-prison field at the target and fires a Warp beam at the same
                // moment, so foes in the beam's line get a 2.4 s Warp as the field appears.
                Mode(id, rule, 0f, 0, 1f, 1f);
                Field(id, Power.GodPrison, target, rule.Duration, rule.Range, rule.Damage, true);
                Beam(id, start, aim, 14f, 1.1f, 18f, 3f, Affliction.Warp, 2.4f);
                return true;
            }
            if (id == Ability.Lelith)
            {
                // The whole cast fails and nothing is scheduled when the caster cannot move to the
                // lane point.
                Vector2 lane = AimPoint(start, 9f + rule.Range);
                if (!Move(lane)) return false;
                Vector2 side = Vector2.Perpendicular(aim);
                // Three strikes sit side by side across the aim line at offsets -1, 0 and +1 times
                // (1.65 + bonus). Their delays run 0.12, 0.29 and 0.46 s, and each one points back
                // toward the original start.
                for (int i = -1; i <= 1; ++i)
                {
                    Vector2 spot = lane + side * i * (1.65f + DevelopmentBonus(id));
                    Vector2 axis = (start - spot).normalized;
                    Schedule(id, 0.12f + (i + 1) * 0.17f, spot, axis,
                        rule.Range + 1.5f, rule.Damage, true);
                    HeroVisuals.Emit(id, spot, ForwardPoint(spot, axis, rule.Range + 1.5f),
                        16, 0.34f);
                }
                return true;
            }
            if (id == Ability.Dorn)
            {
                Mode(id, rule, 0.24f, 0, 1f, 1f);
                Field(id, Power.GodPurge, start, rule.Duration, rule.Range, 0f, true);
                return true;
            }
            if (id == Ability.Eldrad)
            {
                Field(id, Power.GodGravity, target, rule.Duration, rule.Range, rule.Damage, true);
                return true;
            }
            if (id == Ability.DeathJester)
            {
                // Fires one beam straight away, then two more after 0.42 s, turned by -(14 -
                // bonus) and +(14 - bonus) degrees. With no bonus they fan out at ±14°.
                Beam(id, start, aim, rule.Range, 0.65f, rule.Damage, 0f);
                for (int side = -1; side <= 1; side += 2)
                    Schedule(id, 0.42f, start,
                        Quaternion.Euler(0f, 0f, side * (14f - DevelopmentBonus(id))) * aim,
                        rule.Range, rule.Damage, true);
                return true;
            }
            if (id == Ability.Farsight)
            {
                Vector2 lane = AimPoint(start, 9f + rule.Range);
                if (!Move(lane)) return false;
                // The beam covers the distance from start to the lane point. The caster heals 12%
                // of Max only when at least one enemy was hit.
                if (Beam(id, start, aim, Vector2.Distance(start, lane), 1.35f, rule.Damage, 9f) > 0)
                    Heal(Max * 0.12f);
                // Read after the move, so the return strike travels back along -aim over the
                // distance actually covered, plus the development bonus, at 65% damage.
                Vector2 from = transform.position;
                Schedule(id, 0.28f, from, -aim,
                    Vector2.Distance(start, from) + DevelopmentBonus(id),
                    rule.Damage * 0.65f, true);
                return true;
            }
            if (id == Ability.Magnus)
            {
                Field(id, Power.GodGravity, target, 2.8f, 4.3f, 32f, true);
                return true;
            }
            if (id == Ability.Mortarion)
            {
                // Opens the breath window and sets the next breath to now, so the call below fires
                // the first breath at once. Later breaths happen only when TickMortarionBreath is
                // called again while the window is open.
                mortarionBreathUntil = Now + rule.Duration;
                mortarionBreathNext = Now;
                TickMortarionBreath();
                return true;
            }
            if (id == Ability.Lucius)
            {
                // Uses a fixed Dance rule built here instead of the rule passed in.
                Mode(id, new HeroRule { Power = Power.Dance, Duration = 5f, Range = 4.2f,
                    Damage = 20f }, 0f, 3, 1f, 1f);
                return true;
            }

            switch (rule.Power)
            {
                case Power.Beam:
                    Beam(id, start, aim, rule.Range, 0.75f, rule.Damage, 13f);
                    break;
                case Power.Slash:
                    Beam(id, start, aim, rule.Range, 1.6f, rule.Damage, 12f);
                    break;
                case Power.Trap:
                    Zone(id, rule, target, aim, 0.12f, 48);
                    break;
                case Power.Rewind:
                    // Looks for a recorded state from 1.7 to 3.5 s ago, trying the one closest to
                    // 3 s ago first, and takes the first with a safe landing. Item1 is the time,
                    // Item2 the position and Item3 the health.
                    var old = history.Where(x => Now - x.Item1 >= 1.7f && Now - x.Item1 <= 3.5f)
                        .OrderBy(x => Mathf.Abs(Now - x.Item1 - 3f))
                        .FirstOrDefault(x => SafeLanding(x.Item2));
                    // No match yields the default tuple, whose time is 0, so the rewind fails.
                    if (old.Item1 == 0f) return false;
                    bool moved = Move(old.Item2);
                    // Restores lost health up to 30% of Max. For example, with Max 100, a past
                    // health of 80 and a current health of 40, saved = min(30, 40) = 30.
                    float saved = Mathf.Min(Max * 0.3f, old.Item3 - Player.data.health);
                    Heal(saved);
                    // Fails only when the caster neither moved nor had any health to restore.
                    if (!moved && saved <= 0f) return false;
                    HeroVisuals.Emit(id, start, transform.position, 1, 0.45f);
                    if (id == Ability.Orikan)
                        Zone(id, new HeroRule { Power = Power.Mist, Duration = 2.1f, Range = 2.4f },
                            start, aim, 0.3f, 6);
                    break;
                case Power.Roar:
                    Mode(id, rule, 0f, 0, 1.1f, 1.24f);
                    Burst(id, start, rule.Range, rule.Damage, 14f, false);
                    break;
                case Power.Tactics:
                    Mode(id, rule, 0.22f, 3, 1f, 1f);
                    Reload();
                    break;
                case Power.Veil:
                    if (!BlinkToCursor(id, 15f, out _)) return false;
                    Mode(id, rule, 0f, 0, 1.15f, 1f);
                    break;
                case Power.Flight:
                case Power.ShadowFlight:
                case Power.Dive:
                    Mode(id, rule, 0f, 0, 1f, 1f);
                    break;
                case Power.Ascend:
                    Mode(id, rule, 0.15f, 0, 1f, 1f);
                    break;
                case Power.Orb:
                case Power.Infect:
                    HeroMissile.Launch(Player, id, rule, start, aim);
                    break;
                case Power.Berserk:
                    Mode(id, rule, 0f, 0, 1.32f, 1.31f);
                    break;
                case Power.Gas:
                    Zone(id, rule, start, aim, 0.7f, 10);
                    break;
                case Power.Hunt:
                    Mode(id, rule, 0f, 0, 1.24f, 1f);
                    break;
                case Power.Flame:
                    Zone(id, rule, target, aim, 0.75f, 6);
                    break;
                case Power.Twin:
                    Beam(id, start, aim, rule.Range, 0.65f, rule.Damage, 11f);
                    Zone(id, rule, start, aim, 0.42f, 1);
                    break;
                case Power.Escape:
                    // Dashes backward, against the aim, by 12 + Range; a failed move cancels the
                    // cast.
                    if (!Move(TravelPoint(start, -aim, 12f + rule.Range))) return false;
                    if (id == Ability.Cain)
                    {
                        // Cain leaves a short delayed strike at the old spot and a longer forward
                        // strike from the new position.
                        Schedule(id, 0.45f, start, aim, 2.5f, 32f, false);
                        Schedule(id, 0.34f, transform.position, aim, 10f, 27f, true);
                    }
                    Mode(id, rule, 0.25f, 0, 1.18f, 1f);
                    HeroVisuals.Emit(id, start, start + Vector2.up * 0.1f, 2, 1.8f);
                    break;
                case Power.Forge:
                    Mode(id, rule, 0.16f, 1, 1f, 1f);
                    Reload();
                    break;
                case Power.Storm:
                    Zone(id, rule, start, aim, 1f, 4);
                    break;
                case Power.Lattice:
                    Mode(id, rule, 0.22f, 0, 1f, 1f);
                    Zone(id, rule, target, aim, 1.3f, 3);
                    break;
                case Power.Duel:
                    Vector2 goal = ForwardPoint(start, aim, rule.Range);
                    Move(goal);
                    if (Beam(id, start, aim, rule.Range, 1.35f, rule.Damage, 9f) > 0)
                        Heal(Max * 0.12f);
                    break;
                case Power.Anchor:
                    Mode(id, rule, 0.12f, 0, 1f, 1f);
                    Zone(id, rule, start, aim, 1.1f, 4);
                    break;
                case Power.Counter:
                    // The development bonus is cut to a whole number before it is added to the
                    // base count of 1.
                    Mode(id, rule, 0.27f, 1 + (int)DevelopmentBonus(id), 1f, 1f);
                    break;
                case Power.Barrier:
                    Mode(id, rule, 0.24f, 0, 1f, 1f);
                    Zone(id, rule, start, aim, 0.45f, MaxFields);
                    break;
                case Power.Cone:
                    Zone(id, rule, start, aim, 0.75f, 4);
                    break;
                case Power.Charge:
                    // The move result is ignored here, so the beam and stasis still happen from
                    // wherever the caster ends up.
                    Move(TravelPoint(start, aim, 10f + rule.Range));
                    Beam(id, start, aim, rule.Range, 1.22f, rule.Damage, 13f);
                    // Only the single nearest enemy within 2.9 of the caster's new position is put
                    // in stasis.
                    Player hurt = Nearest(transform.position, 2.9f);
                    if (hurt) Combat.ApplyStasis(Player, hurt, id, 0.85f, 0.28f);
                    break;
                case Power.Artillery:
                    Zone(id, rule, target, aim, 0.95f, 3);
                    break;
                case Power.Rush:
                    Mode(id, rule, 0f, 3, 1.33f, 1f);
                    break;
                case Power.Rift:
                    Zone(id, rule, target, aim, 0.65f, 8);
                    break;
                case Power.Fan:
                    // Three missiles at -13°, 0° and +13° from the aim.
                    for (int n = -1; n <= 1; ++n)
                        HeroMissile.Launch(Player, id, rule, start,
                            Quaternion.Euler(0f, 0f, n * 13f) * aim);
                    break;
                case Power.Return:
                    Mode(id, rule, 0f, 1, 1f, 1f);
                    Beam(id, start, aim, 6.3f, 0.96f, rule.Damage, 7f);
                    break;
                case Power.Grace:
                    Mode(id, rule, 0f, 1, 1f, 1f);
                    break;
                case Power.Combo:
                    Mode(id, rule, 0f, 4, 1f, 1f);
                    break;
                case Power.Vortex:
                    Zone(id, rule, target, aim, 0.9f, 4);
                    break;
                case Power.MindWard:
                    Mode(id, rule, 0f, 2, 1f, 1f);
                    break;
                case Power.Fate:
                    Mode(id, rule, 0f, 0, 1f, 1f);
                    break;
                case Power.Surgery:
                    Zone(id, rule, start, aim, 0.8f, 5);
                    break;
                case Power.Implants:
                    Mode(id, rule, 0f, 0, 1.15f, 1f);
                    break;
                case Power.Ambush:
                    Mode(id, rule, 0f, 0, 1.25f, 1f);
                    break;
                case Power.Drones:
                    Mode(id, rule, 0.16f, 0, 1f, 1f);
                    Zone(id, rule, start, aim, 1.1f, 5);
                    break;
                case Power.Hive:
                    Zone(id, rule, start, aim, 1.45f, 3);
                    break;
                default:
                    // CastEternal is tried only when CastAge returns false.
                    return CastAge(id, rule, start, aim, target) ||
                        CastEternal(id, rule, start, aim, target);
            }
            return true;
        }

        /// <summary>
        /// Does nothing once the window has ended, before the next breath is due, or when Mortarion
        /// is no longer the selected ability.
        /// </summary>
        private void TickMortarionBreath()
        {
            if (Now >= mortarionBreathUntil || Now < mortarionBreathNext ||
                Selected != Ability.Mortarion)
                return;
            // Spaces breaths 0.55 s apart.
            mortarionBreathNext = Now + 0.55f;
            Vector2 start = transform.position, aim = Aim;
            Vector2 spot = ForwardPoint(start, aim, 6.5f);
            // The beam reaches only as far as the point the poison lands on, so it never extends
            // past the cloud.
            Beam(Ability.Mortarion, start, aim, Vector2.Distance(start, spot),
                0.35f, 18f, 0f);
            PoisonZone(Ability.Mortarion, spot, 8f, 2.6f, 2.1f);
        }

        /// <summary>
        /// Only Gas fields change size. They grow from 28% to full radius over the first 1/2.7
        /// (about 37%) of their lifetime. For example, a 2.6-radius, 2.1 s cloud at 0.39 s has age
        /// 0.186; 0.186 × 2.7 = 0.50, so the scale is 0.28 + 0.72 × 0.50 = 0.64 and the radius is
        /// about 1.67.
        /// </summary>
        private static float FieldRadiusAt(HeroField field, float now)
        {
            if (field.Power != Power.Gas) return field.Radius;
            float age = Mathf.Clamp01(
                (now - field.Born) / (field.Expires - field.Born));
            return field.Radius * Mathf.Lerp(0.28f, 1f, Mathf.Clamp01(age * 2.7f));
        }

        /// <summary>
        /// Compares squared distances against the squared current radius, counting only unexpired
        /// Nurgle gas fields.
        /// </summary>
        private bool InSporeField(Vector2 position) => fields.Any(field =>
            field.Ability == Ability.Nurgle && field.Power == Power.Gas &&
            field.Expires > Now && (position - field.Position).sqrMagnitude <=
            Mathf.Pow(FieldRadiusAt(field, Now), 2f));

        /// <summary>
        /// Each Nurgle gas field gains 12 damage, capped at 44 (20 → 32 → 44 → 44), and 1.25
        /// radius. Its next pulse is due at once.
        /// </summary>
        private void EmpowerSporeFields()
        {
            for (int i = 0; i < fields.Count; ++i)
            {
                HeroField field = fields[i];
                if (field.Ability != Ability.Nurgle || field.Power != Power.Gas)
                    continue;
                field.Damage = Mathf.Min(44f, field.Damage + 12f);
                field.Radius += 1.25f;
                field.Next = Now;
                // Writes the changed field back to the same slot of the list.
                fields[i] = field;
                HeroVisuals.Emit(field.Ability, field.Position,
                    field.Position + Vector2.right * field.Radius, 5,
                    Mathf.Max(.25f, field.Expires - Now));
            }
        }

        internal void LayMortarionTrail(Vector2 spot)
        {
            // A developed trail lives longer and gets one more pulse. At the 0.23 s interval, 7
            // pulses take 1.61 s, inside 1.65 s, and 8 take 1.84 s, inside 1.95 s.
            bool deep = Developed(Ability.Mortarion);
            HeroRule rule = new HeroRule {
                Duration = deep ? 1.95f : 1.65f,
                Range = 1.85f * (1f + DevelopmentBonus(Ability.Mortarion)),
                Damage = 5f, Power = Power.Gas
            };
            HeroField field = Zone(Ability.Mortarion, rule, spot,
                Vector2.right, 0.23f, deep ? 8 : 7);
            // Pulses on the next field tick instead of after the first 0.23 s interval. The
            // write-back targets the last slot because Zone just appended the field there.
            field.Next = Now;
            fields[fields.Count - 1] = field;
        }

        internal void PoisonZone(Ability id, Vector2 spot, float damage, float radius,
            float duration, float delay = 0f)
        {
            // With the Garden bond, Mortarion and Nurgle clouds get 16% more radius and 0.65 s
            // more duration.
            if ((id == Ability.Mortarion || id == Ability.Nurgle) &&
                HasCrusadeBond(CrusadeBond.Garden))
            {
                radius *= 1.16f;
                duration += 0.65f;
            }
            if (id == Ability.Typhus || id == Ability.Swarmlord) duration += DevelopmentBonus(id);
            // The delay is added to the lifetime so the field still lasts its full duration after
            // waiting.
            HeroRule rule = new HeroRule {
                Duration = duration + delay, Range = radius, Damage = damage,
                Power = Power.Gas
            };
            // The pulse count comes from the duration without the delay, at one pulse per 0.65 s.
            // For example, 2.1 s gives ceil(3.23) = 4 pulses, and with the Garden bond 2.75 s
            // gives 5.
            HeroField field = Zone(id, rule, spot, Vector2.right, 0.65f,
                Mathf.CeilToInt(duration / 0.65f));
            if (id == Ability.Nurgle)
            {
                // Nurgle clouds pulse as soon as any delay ends, with no first interval. Other
                // clouds keep their 0.65 s first interval and push it back by the delay.
                field.Next = Now + delay;
                fields[fields.Count - 1] = field;
            }
            else if (delay > 0f)
            {
                field.Next += delay;
                fields[fields.Count - 1] = field;
            }
        }

        internal void MissileImpact(Ability id, HeroRule rule, Vector2 spot, Player hit)
        {
            // A Trazyn trap missile only freezes the struck enemy and shows a visual; it deals no
            // burst.
            if (id == Ability.Trazyn && rule.Power == Power.Trap)
            {
                if (hit) Combat.ApplyStasis(Player, hit, id, 2.1f, 0.85f);
                HeroVisuals.Emit(id, spot, spot + Vector2.up * 1.15f, 6, 0.82f);
                return;
            }
            if (rule.Power == Power.Infect && hit)
            {
                // An Infect hit creates a field bound to the struck player, so FieldTick centers
                // it on that player for 8 pulses.
                HeroField field = Zone(id, rule, spot, Vector2.right, 0.66f, 8);
                field.Target = hit;
                fields[fields.Count - 1] = field;
                return;
            }

            // Orb bursts push with 14 and other missiles with 5. Orbs also leave a small poison
            // cloud, and Fan missiles pull nearby enemies toward the impact point.
            Burst(id, spot, rule.Range, rule.Damage,
                rule.Power == Power.Orb ? 14f : 5f, false);
            if (rule.Power == Power.Orb) PoisonZone(id, spot, 5f, 2.4f, 3f);
            if (rule.Power == Power.Fan)
                foreach (Player victim in Combat.Nearby(Player, spot, rule.Range))
                    Combat.Pull(Player, victim, spot, 9f);
        }

        /// <summary>
        /// Appends a new field whose first pulse is due one interval from now and returns it.
        /// Callers that change the returned field must write it back to the list's last slot.
        /// </summary>
        private HeroField Zone(Ability id, HeroRule rule, Vector2 where, Vector2 aim,
            float interval, int pulses)
        {
            // When the list is full, the oldest field at index 0 is dropped to make room.
            if (fields.Count == MaxFields) fields.RemoveAt(0);
            HeroField field = new HeroField {
                Ability = id, Power = rule.Power, Position = where, Axis = aim,
                Born = Now, Expires = Now + rule.Duration, Next = Now + interval,
                Radius = rule.Range, Damage = rule.Damage, Interval = interval,
                Pulses = pulses
            };
            fields.Add(field);
            // Twin fields show no visual. Plague-god gas uses effect 46, other gas and mist use 5,
            // and everything else uses 2; each visual lasts the rule's duration.
            if (rule.Power != Power.Twin)
                HeroVisuals.Emit(id, where, where + Vector2.right * rule.Range,
                    rule.Power == Power.Gas && (id == Ability.Nurgle ||
                    id == Ability.Mortarion || id == Ability.Typhus) ? 46 :
                    rule.Power == Power.Gas || rule.Power == Power.Mist ? 5 : 2,
                    rule.Duration);
            return field;
        }

        /// <summary>
        /// Walks the list backward so RemoveAt(i) never shifts an entry that has not been visited
        /// yet.
        /// </summary>
        private void TickFields()
        {
            for (int i = fields.Count - 1; i >= 0; --i)
            {
                HeroField field = fields[i];
                // Removes a field once it has expired, once the player no longer has its ability,
                // or once it has no pulses left.
                if (Now > field.Expires || !Has(field.Ability) || field.Pulses <= 0)
                {
                    fields.RemoveAt(i);
                    continue;
                }
                if (Now < field.Next) continue;
                field.Next = Now + field.Interval;
                // Pulses is reduced before FieldTick runs, so the last pulse sees 0. Vortex
                // finishers and the Artillery offset rely on this.
                field.Pulses--;
                // A field is removed when FieldTick reports it spent or its pulses run out;
                // otherwise the updated copy is stored back.
                if (FieldTick(field) || field.Pulses == 0) fields.RemoveAt(i);
                else fields[i] = field;
            }
        }

        /// <summary>
        /// Applies one pulse of a field. It returns true only when the field is used up early,
        /// which happens to a Trap that catches someone and to a Twin.
        /// </summary>
        private bool FieldTick(HeroField f)
        {
            Ability id = f.Ability;
            // A field bound to a target follows that player, and Drones and Storm fields follow
            // the caster. All other fields stay where they were laid.
            Vector2 center = f.Target ? (Vector2)f.Target.transform.position :
                f.Power == Power.Drones || f.Power == Power.Storm ?
                (Vector2)transform.position : f.Position;
            // The fraction of the field's lifetime that has passed, from 0 to 1; only Lattice uses
            // it.
            float t = Mathf.Clamp01((Now - f.Born) / (f.Expires - f.Born));
            float r = FieldRadiusAt(f, Now);
            switch (f.Power)
            {
                case Power.Gas:
                    if (id == Ability.DarkKing)
                    {
                        // Dark King gas pulls victims in with strength 3, damages them and slows
                        // them, and applies no poison.
                        foreach (Player victim in Combat.Nearby(Player, center, r))
                        {
                            Combat.Pull(Player, victim, center, 3f);
                            Combat.Bonus(Player, victim, f.Damage, id, 0f, true, true);
                            BattleSystems.Inflict(Player, victim, id, Affliction.Slow, 0.7f, 0f);
                        }
                    }
                    else
                    {
                        foreach (Player victim in Combat.Nearby(Player, center, r))
                        {
                            // Poison lasts 1.4 s, with the field's damage as its tick. Plague-god
                            // clouds also slow.
                            BattleSystems.Inflict(Player, victim, id,
                                Affliction.Poison, 1.4f, f.Damage);
                            if (id == Ability.Nurgle || id == Ability.Mortarion ||
                                id == Ability.Typhus)
                                BattleSystems.Inflict(Player, victim, id,
                                    Affliction.Slow, 0.85f, 0f);
                        }
                        // The caster heals 2.5% of Max while standing in a Nurgle cloud.
                        // nextSporeHeal is shared by all fields, so overlapping clouds still heal
                        // at most once every 0.65 s.
                        if (id == Ability.Nurgle &&
                            Vector2.Distance(transform.position, center) <= r &&
                            Now >= nextSporeHeal)
                        {
                            Heal(Max * 0.025f);
                            nextSporeHeal = Now + 0.65f;
                        }
                    }
                    break;
                case Power.Mist:
                    foreach (Player victim in Combat.Nearby(Player, center, r).Take(6))
                    {
                        BattleSystems.Inflict(Player, victim, id, Affliction.Slow, 0.85f, 0f);
                        if (id == Ability.Shadowseer)
                            BattleSystems.Inflict(Player, victim, id, Affliction.Warp,
                                1.2f + DevelopmentBonus(id), 0f);
                    }
                    break;
                case Power.Trap:
                    // With no one in range the trap stays armed. Otherwise it freezes the nearest
                    // enemy for Damage + 0.8 and ends.
                    Player trapped = Nearest(center, r);
                    if (!trapped) return false;
                    Combat.ApplyStasis(Player, trapped, id, f.Damage + 0.8f, f.Damage);
                    return true;
                case Power.Twin:
                    // One delayed beam from the field along its stored axis, after which the field
                    // ends.
                    Beam(id, center, f.Axis, r, 0.78f, f.Damage, 11f);
                    return true;
                case Power.Cone:
                    // Vulkan cones also burn for 1.25 s with a tick of 5.
                    Beam(id, center, f.Axis, r, 1.9f, f.Damage, 4f,
                        id == Ability.Vulkan ? Affliction.Burn : default(Affliction?),
                        1.25f, 5f);
                    break;
                case Power.Flame:
                    // The flame beam starts 3 units behind the field center along its axis.
                    Beam(id, center - f.Axis * 3f, f.Axis, r, 1.15f, f.Damage, 4f);
                    break;
                case Power.Lattice:
                    // The reach grows from 50% to 115% of the radius over the field's life; with r
                    // = 4 it goes from 2 to 4.6. At most 4 victims are struck per pulse.
                    float lr = r * (.5f + t * .65f);
                    foreach (Player victim in Combat.Nearby(Player, center, lr).Take(4))
                    {
                        Combat.Bonus(Player, victim, f.Damage, id, 7f, false, true);
                        BattleSystems.Inflict(Player, victim, id, Affliction.Decay, 1.25f, 3f);
                        if (Developed(id))
                            BattleSystems.Inflict(Player, victim, id, Affliction.Shock,
                                DevelopmentBonus(id), 0f);
                        Visuals.Lightning(id, center, victim.transform.position);
                    }
                    break;
                case Power.Artillery:
                    // Each shell lands beside the center, across the axis, by (remaining pulses -
                    // 1) × 1.1. With 3 pulses the offsets are 1.1, 0 and -1.1, so the shells walk
                    // across the target.
                    Burst(id, center + Vector2.Perpendicular(f.Axis) * ((f.Pulses - 1) * 1.1f),
                        r, f.Damage, 10f, false);
                    break;
                case Power.Storm:
                    // Strikes the three lowest-health enemies in range.
                    foreach (Player victim in Combat.Nearby(Player, center, r)
                        .OrderBy(v => v.data.health).Take(3))
                    {
                        Combat.Bonus(Player, victim, f.Damage, id, 0f, false, true);
                        Visuals.Lightning(id, center, victim.transform.position);
                    }
                    break;
                case Power.Drones:
                    Player drone = Nearest(center, r);
                    if (drone)
                    {
                        Combat.Bonus(Player, drone, f.Damage, id, 0f, false, true);
                        HeroVisuals.Emit(id, center + Vector2.up, drone.transform.position,
                            1, .2f);
                    }
                    break;
                case Power.Hive:
                    Player swarm = Nearest(center, r);
                    HeroRule swarmRule;
                    // Launches the ability's own missile rule from the field toward the nearest
                    // enemy. The direction is measured from the caster, not from the field, and
                    // nothing launches when the ability has no rule.
                    if (swarm && HeroRules.TryGet(id, out swarmRule))
                        HeroMissile.Launch(Player, id, swarmRule, center,
                            swarm.transform.position - transform.position, swarm);
                    break;
                case Power.Rift:
                case Power.Vortex:
                    foreach (Player victim in Combat.Nearby(Player, center, r))
                    {
                        // Pulls everything in range toward the center with strength 11 on every
                        // pulse.
                        Combat.Pull(Player, victim, center, 11f);
                        if (id == Ability.Abaddon && Developed(id))
                            BattleSystems.Inflict(Player, victim, id, Affliction.Slow,
                                DevelopmentBonus(id), 0f);
                    }
                    // On Mephiston's last pulse, up to 4 victims at or below 66% of the caster's
                    // Max take Decay. The caster heals 4.5% of Max for each, so 3 victims give
                    // 13.5%.
                    if (id == Ability.Mephiston && f.Pulses == 0)
                    {
                        Player[] lowHealth = Combat.Nearby(Player, center, r)
                            .Where(p => p.data.health <= Max * 0.66f)
                            .Take(4).ToArray();
                        foreach (Player victim in lowHealth)
                            BattleSystems.Inflict(Player, victim, id,
                                Affliction.Decay, 2f, 4f);
                        Heal(Max * 0.045f * lowHealth.Length);
                    }
                    // A Rift bursts on every pulse with no push. A Vortex bursts only on its last
                    // pulse, pushing with 11.
                    if (f.Power == Power.Rift || f.Pulses == 0)
                        Burst(id, center, r, f.Damage, f.Power == Power.Rift ? 0 : 11, false);
                    break;
                case Power.Barrier:
                    foreach (Player victim in Combat.Nearby(Player, center, r))
                        Combat.Pull(Player, victim, center, -7f);
                    break;
                case Power.Mutant:
                case Power.Turret:
                    // Mutant fields search from the caster within a fixed 3.3, while Turret fields
                    // search from the field within its radius.
                    Vector2 origin = f.Power == Power.Mutant ?
                        (Vector2)transform.position : center;
                    Player select = Nearest(origin,
                        f.Power == Power.Mutant ? 3.3f : r);
                    if (select)
                    {
                        Combat.Bonus(Player, select, f.Damage, id, 3f, false, true);
                        HeroVisuals.Emit(id, origin + Vector2.up * .48f,
                            select.transform.position, 1, .24f);
                    }
                    break;
                case Power.Surgery:
                    // The caster heals 4.5% of Max only while standing inside the radius; the
                    // burst hits regardless.
                    if (((Vector2)transform.position - center).sqrMagnitude <= r * r)
                        Heal(Max * .045f);
                    Burst(id, center, r, f.Damage);
                    break;
                case Power.Infect:
                    // Typhus spreads poison to up to 6 enemies. Other Infect fields burst when
                    // they have a radius, and otherwise damage only their bound target while it is
                    // alive.
                    if (id == Ability.Typhus)
                        foreach (Player victim in Combat.Nearby(Player, center, r).Take(6))
                            BattleSystems.Inflict(Player, victim, id, Affliction.Poison,
                                1.3f, f.Damage);
                    else if (r > 0f) Burst(id, center, r, f.Damage);
                    else if (Combat.Alive(f.Target)) Combat.Bonus(Player, f.Target, f.Damage, id,
                        0f, true, true);
                    break;
                default:
                    Burst(id, center, r, f.Damage);
                    break;
            }
            return false;
        }

        /// <summary>
        /// Returns how many enemies matched the line. That count can exceed the 8 that are actually
        /// damaged.
        /// </summary>
        private int Beam(Ability id, Vector2 start, Vector2 aim, float range, float width,
            float damage = 0f, float push = 0f, Affliction? status = null, float duration = 0f,
            float tick = 0f, int effect = 0)
        {
            // ForwardPoint can end short of the full range. The hit test uses that shorter length,
            // and the impact flash below relies on the difference.
            Vector2 end = ForwardPoint(start, aim, range);
            float length = Vector2.Distance(start, end);
            var hit = new List<Player>();
            if (PlayerManager.instance)
                foreach (Player p in PlayerManager.instance.players)
                {
                    if (!Combat.Enemy(Player, p) || !Combat.Alive(p)) continue;
                    Vector2 to = (Vector2)p.transform.position - start;
                    // Projects each enemy onto the aim line, which treats aim as a unit vector.
                    // For example, with width 0.75, a player 5 along and 0.5 off the line has a
                    // squared offset of 0.25, which is within 0.5625, so they are hit if 5 is
                    // within the length.
                    float along = Vector2.Dot(to, aim);
                    if (along < 0f || along > length) continue;
                    if ((to - along * aim).sqrMagnitude <= width * width &&
                        Combat.Visible(start, p)) hit.Add(p);
                }
            // Only the first 8 matches, in player list order, take damage or a status.
            foreach (Player victim in hit.Take(8))
            {
                // Development progress is recorded only for victims who are not blocking.
                if (!victim.data.block.IsBlocking()) RecordDevelopment(id, DevelopmentTrigger.Melee);
                Combat.Bonus(Player, victim, damage, id, push, false, true);
                if (status != null)
                    BattleSystems.Inflict(Player, victim, id, status.Value, duration, tick);
            }
            // Each ability has its own beam visual, with 1 as the default; a non-zero effect
            // argument replaces it.
            int look = id == Ability.Belakor || id == Ability.Tzeentch ? 38 :
                id == Ability.VoidDragon || id == Ability.Slaanesh ? 17 :
                id == Ability.Khorne || id == Ability.Farsight ? 16 :
                id == Ability.Ynnead || id == Ability.Imotekh || id == Ability.DeathJester ? 18 :
                id == Ability.Nightbringer ? 32 : id == Ability.Khaine || id == Ability.Angron ? 36 :
                id == Ability.Mortarion ? 45 : id == Ability.Imperator ? 43 :
                id == Ability.DarkAgeHumanity ? 37 : id == Ability.DarkKing ? 19 : 1;
            int shown = effect == 0 ? look : effect;
            HeroVisuals.Emit(id, start, end, shown, .32f);
            Player block = hit.FirstOrDefault();
            // A flash appears at the first victim, or at the end point when the beam stopped more
            // than 0.15 short of its range.
            if (block || length < range - .15f)
            {
                Vector2 hitPoint = block ? (Vector2)block.transform.position : end;
                HeroVisuals.Emit(id, hitPoint, hitPoint + aim * .6f, 39, .24f);
            }
            return hit.Count;
        }
    }
}
