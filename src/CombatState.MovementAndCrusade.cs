/*
 * Adjusts a fighter's movement each physics step, adds extra hero projectiles after a successful
 * shot, picks targets and wall-checked landing points, and heals up to maximum health. It also
 * recomputes faction counts, faction levels and synergy bonds from the deck, and keeps a cooldown
 * timestamp for each bond. A single temporary damage ward can be bound to a hero or a bond.
 * Training progress per hero is counted at most once every 1.4 seconds and sent as Photon event
 * 181; receivers merge it by keeping the larger count. Notices are short-lived text that the HUD
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CyroTix
{
    public sealed partial class CombatState : MonoBehaviour
    {
        /// <summary>
        /// Changes the velocity passed by reference and does nothing unless Acting. Frozen returns
        /// early, so the slow multipliers below never apply to a frozen fighter.
        /// </summary>
        internal void Drive(ref Vector2 velocity)
        {
            if (!Acting) return;
            if (Frozen)
            {
                // The freeze point is captured only on the first frozen step. While locked stays
                // set, later steps pin the fighter to that same point.
                if (!locked)
                {
                    frozenAt = transform.position;
                    locked = true;
                }
                Player.data.playerVel.position = frozenAt;
                velocity = Vector2.zero;
                return;
            }
            if (Flying && Player.data.input)
            {
                Vector2 wish = Player.data.input.direction;
                // Holding jump forces at least .95 upward input, which overrides a downward stick.
                if (Player.data.input.jumpIsPressed) wish.y = Mathf.Max(wish.y, .95f);
                // Input is clamped to length 1 and scaled to 9.5. For example, a full diagonal
                // (1,1) becomes about (6.72, 6.72).
                var flight = Vector2.ClampMagnitude(wish, 1) * 9.5f;
                Vector2 origin = transform.position;
                var stepX = origin + Vector2.right * flight.x * Time.fixedDeltaTime;
                var stepY = origin + Vector2.up * flight.y * Time.fixedDeltaTime;
                // Each axis is probed on its own, one fixed step ahead plus a margin (.38
                // sideways, .46 vertically). A wall therefore zeroes only that axis, and the
                // fighter can slide along it.
                if (flight.x != 0 && Combat.FindWall(origin, stepX + Vector2.right * Mathf.Sign(flight.x) * .38f).collider)
                    flight.x = 0;
                if (flight.y != 0 && Combat.FindWall(origin, stepY + Vector2.up * Mathf.Sign(flight.y) * .46f).collider)
                    flight.y = 0;
                // Flight replaces the incoming velocity entirely, scaled by FormationMove.
                velocity = flight * FormationMove;
            }
            // Slows multiply together: slow plus temporal fault leaves .62 × .73 ≈ .45 of the
            // speed. Gravity instability cuts only the horizontal part.
            if (Now < slowed || Afflicted(Affliction.Slow)) velocity *= .62f;
            if (Afflicted(Affliction.TemporalFault)) velocity *= .73f;
            if (Afflicted(Affliction.GravityInstability)) velocity.x *= .84f;
        }

        /// <summary>
        /// Fires one fragment from the first living Yarrick-summoned ally found in the firing line.
        /// It then sets the 1.4 second cooldown that SuccessfulShot checks.
        /// </summary>
        private void RelayGuardShot()
        {
            Vector2 origin = transform.position;
            var aim = Aim;
            foreach (var ally in BattleAlly.Inspect(Player))
            {
                if (ally.Summoner != Ability.Yarrick || !Combat.Alive(ally.NativePlayer)) continue;
                Vector2 guard = ally.NativePlayer.transform.position;
                var offset = guard - origin;
                float along = Vector2.Dot(offset, aim);
                // The ally must be .4 to 8 units ahead along the aim and within 1 unit of the aim
                // line. For example, offset (3, .8) with aim (1, 0) gives along 3 and a squared
                // side distance of .64, so it is accepted.
                if (along < .4f || along > 8 || (offset - aim * along).sqrMagnitude > 1) continue;
                // Needs a clear line to the ally and .4 units of open space ahead of it, so the
                // fragment does not start inside a wall.
                if (Combat.FindWall(origin, guard).collider || Combat.FindWall(guard, guard + aim * .4f).collider) continue;
                guardRelayAt = Now + 1.4f;
                HeroMissile.LaunchFragment(Player, Ability.Yarrick, guard, aim, null, 10, false);
                return;
            }
        }

        /// <summary>
        /// Fires at most one hero-specific mode shot and sets modeShotUsed when it does.
        /// SuccessfulShot skips this call while that flag stays set.
        /// </summary>
        private void TacticalShot(Ability id)
        {
            Vector2 origin = transform.position;
            var aim = Aim;
            if (id == Ability.Cegorach || id == Ability.Corax)
            {
                // The shot starts from the own summon of this hero that lies farthest sideways
                // from the aim line, beyond .6, and has a clear line to a point up to 6 units
                // ahead. The offset variable holds the best sideways distance found so far.
                var target = ForwardPoint(origin, aim, 6);
                float offset = .6f;
                var source = origin;
                foreach (var actor in summons)
                {
                    if (!actor || !actor.Live || actor.Hero != id) continue;
                    float side = Mathf.Abs(Vector2.Dot(actor.Position - origin, Vector2.Perpendicular(aim)));
                    if (side <= offset || Combat.FindWall(actor.Position, target).collider) continue;
                    source = actor.Position;
                    offset = side;
                }
                // Nothing fires if no summon beat .6, or if the chosen source is within .5 units
                // of the target.
                if (offset <= .6f || (target - source).sqrMagnitude < .25f) return;
                modeShotUsed = true;
                HeroMissile.LaunchFragment(Player, id, source, target - source, null, 13, false);
                return;
            }
            // Requires flight, a height of at least 1.2 above anchor, and an aim pointing clearly
            // downward (y below -.2).
            if (id == Ability.Dante && Flying && origin.y - anchor.y >= 1.2f && aim.y < -.2f)
            {
                var side = Vector2.Perpendicular(aim);
                // Two fragments start 1.35 units to either side and converge on the point 5 units
                // along the aim. A side blocked within .4 units is skipped while the other side
                // still fires.
                for (int s = -1; s <= 1; s += 2)
                {
                    var start = ForwardPoint(origin, side * s, 1.35f);
                    var heading = (origin + aim * 5 - start).normalized;
                    if (Combat.FindWall(start, start + heading * .4f).collider) continue;
                    modeShotUsed = true;
                    HeroMissile.LaunchFragment(Player, id, start, heading, null, 9, false);
                }
                return;
            }
            // Fires only once counter mode has no charges left.
            if (id == Ability.Sigismund && charges == 0 && activeRule.Power == Power.Counter)
            {
                if (Combat.FindWall(origin, origin + aim * .4f).collider) return;
                modeShotUsed = true;
                HeroMissile.LaunchFragment(Player, id, origin, aim, null, 16, false);
            }
        }

        /// <summary>
        /// Runs the war shot, the follow-up attack and the Yarrick relay first. Mode effects follow
        /// only if a mode is active, and charges are spent last.
        /// </summary>
        internal void SuccessfulShot()
        {
            if (!Acting) return;
            if (WarHero(Selected)) WarShot();
            if (followShots > 0) FollowAttack(false);
            if (Selected == Ability.Yarrick && Now >= guardRelayAt) RelayGuardShot();
            if (!Active(out var rule)) return;
            var hero = active;
            if (!modeShotUsed && hero == Selected) TacticalShot(hero);
            EternalShot(rule);
            AgeShot(rule);
            FinalWarShot(hero, rule);
            // A hidden mode ends on the first successful shot. In hunt mode, for any hero but
            // Curze, the nearest target within rule.Range then takes bonus damage and stasis.
            if (IsHidden(rule.Power))
            {
                EndMode(false);
                if (rule.Power == Power.Hunt && hero != Ability.Curze)
                {
                    var prey = Nearest(transform.position, rule.Range);
                    if (prey)
                    {
                        Combat.Bonus(Player, prey, rule.Damage, hero, 7, false, true);
                        Combat.ApplyStasis(Player, prey, hero, 1, 0);
                    }
                }
            }
            // Combo, Rush and Tactics each spend one charge per successful shot. Rush spends its
            // charge even when Move refuses the dash.
            if (charges <= 0) return;
            if (rule.Power == Power.Combo)
            {
                charges--;
                Beam(hero, transform.position, Aim, rule.Range, .9f, rule.Damage, 6, null, 0, 0, 0);
            }
            if (rule.Power == Power.Rush)
            {
                charges--;
                // The dash is 1.2 units along the aim, plus the development bonus for Fulgrim
                // only.
                Move((Vector2)transform.position + Aim * (1.2f + (hero == Ability.Fulgrim ? DevelopmentBonus(hero) : 0)));
            }
            if (rule.Power == Power.Tactics) charges--;
        }

        /// <summary>
        /// Without an active mode the result is 1. Veil gives 1.5, Tactics with charges left gives
        /// 1.22, and any other active mode uses GunDamage.
        /// </summary>
        internal float ShotMultiplier()
        {
            if (!Active(out var rule)) return 1;
            if (rule.Power == Power.Veil) return 1.5f;
            if (rule.Power == Power.Tactics && charges > 0) return 1.22f;
            return GunDamage;
        }

        private void Reload()
        {
            var gun = Player.data.weaponHandler?.gun;
            if (gun) gun.GetComponentInChildren<GunAmmo>()?.ReloadAmmo(true);
        }

        /// <summary>
        /// Healing is capped at the missing health. For example, with Max 100, health 85 and amount
        /// 30, it heals 15. An overhealed fighter gets 0.
        /// </summary>
        private void Heal(float amount)
        {
            if (amount > 0 && Acting)
                Player.data.healthHandler.Heal(Mathf.Min(amount, Mathf.Max(0, Max - Player.data.health)));
        }

        /// <summary>
        /// Returns null when nobody is within the radius.
        /// </summary>
        private Player Nearest(Vector2 position, float radius)
            => Combat.Nearby(Player, position, radius)
                .OrderBy(p => (p.transform.position - (Vector3)position).sqrMagnitude)
                .FirstOrDefault();

        /// <summary>
        /// Keeps the candidate closest along the direction, within width of the line and not behind
        /// the origin. Nearest shrinks with each pick, so a later candidate must be closer to
        /// replace the current one.
        /// </summary>
        private Player AimTarget(Vector2 origin, Vector2 direction, float distance, float width = 1.18f)
        {
            Player best = null;
            float nearest = distance;
            foreach (var candidate in Combat.Nearby(Player, origin, distance))
            {
                var offset = (Vector2)candidate.transform.position - origin;
                float along = Vector2.Dot(offset, direction);
                if (along < 0 || along > nearest ||
                    Mathf.Abs(Vector2.Dot(offset, Vector2.Perpendicular(direction))) > width) continue;
                best = candidate;
                nearest = along;
            }
            return best;
        }

        /// <summary>
        /// On a wall hit the point stops .55 short of it; otherwise it is the full distance. For
        /// example, a wall at 4 with distance 6 gives a point 3.45 out.
        /// </summary>
        private Vector2 ForwardPoint(Vector2 origin, Vector2 axis, float distance)
        {
            var hit = Combat.FindWall(origin, origin + axis * distance);
            return hit.collider ? hit.point - axis * .55f : origin + axis * distance;
        }

        /// <summary>
        /// The mouse is used only for the local player with no input device, meaning keyboard and
        /// mouse. A cursor within .2 units is ignored. With lockMouse the aim direction stays, but
        /// the distance still follows the cursor.
        /// </summary>
        private Vector2 AimPoint(Vector2 origin, float maxDistance)
        {
            var axis = Aim;
            float distance = maxDistance;
            if (Combat.Owns(Player) && Player.data.input && Player.data.input.enabled &&
                Player.data.playerActions != null && Player.data.playerActions.Device == null &&
                MainCam.instance && MainCam.instance.cam)
            {
                var offset = (Vector2)MainCam.instance.cam.ScreenToWorldPoint(Input.mousePosition) - origin;
                if (offset.sqrMagnitude > .04f)
                {
                    if (!Optionshandler.lockMouse) axis = offset.normalized;
                    distance = Mathf.Min(maxDistance, offset.magnitude);
                }
            }
            return TravelPoint(origin, axis, distance);
        }

        /// <summary>
        /// The point must lie within ±35 by ±19.4, and no wall may cross the .8-unit horizontal or
        /// vertical segment centred on it.
        /// </summary>
        private bool SafeLanding(Vector2 position)
        {
            return Mathf.Abs(position.x) <= 35 && Mathf.Abs(position.y) <= 19.4f &&
                !Combat.FindWall(position - Vector2.right * .4f, position + Vector2.right * .4f).collider &&
                !Combat.FindWall(position - Vector2.up * .4f, position + Vector2.up * .4f).collider;
        }

        /// <summary>
        /// Casts three parallel rays .35 apart and cuts reach to .6 before the nearest hit. It then
        /// steps back in .45 steps until SafeLanding accepts a point. For example, range 5 with a
        /// hit at 3.1 gives reach 2.5, then tries 2.5, 2.05, 1.6, 1.15 and .7.
        /// </summary>
        private Vector2 TravelPoint(Vector2 origin, Vector2 axis, float range)
        {
            axis.Normalize();
            // A zero axis stays zero after Normalize, so the origin is returned.
            if (axis == Vector2.zero) return origin;
            float reach = range;
            for (int lane = -1; lane <= 1; lane++)
            {
                var start = origin + Vector2.Perpendicular(axis) * (lane * .35f);
                var hit = Combat.FindWall(start, start + axis * (range + .6f));
                if (hit.collider) reach = Mathf.Min(reach, hit.distance - .6f);
            }
            for (float step = reach; step > .25f; step -= .45f)
            {
                var landing = origin + axis * step;
                if (SafeLanding(landing)) return landing;
            }
            // The origin comes back when no tested point passes.
            return origin;
        }

        /// <summary>
        /// Rejects a zero direction or a destination SafeLanding refuses. Each of three lanes must
        /// be clear to .36 beyond the destination before the position is set directly; on failure
        /// it returns false without moving.
        /// </summary>
        private bool Move(Vector2 destination)
        {
            Vector2 origin = transform.position;
            var axis = (destination - origin).normalized;
            if (axis == Vector2.zero || !SafeLanding(destination)) return false;
            for (int lane = -1; lane <= 1; lane++)
            {
                var offset = Vector2.Perpendicular(axis) * lane * .35f;
                if (Combat.FindWall(origin + offset, destination + offset + .36f * axis).collider) return false;
            }
            Player.data.playerVel.position = destination;
            return true;
        }

        /// <summary>
        /// Records a pick only for the owned player, outside admin card application, and only while
        /// natural selection holds. These picks gate secret bond reveals.
        /// </summary>
        internal void RecordCrusadePick(Ability id)
        {
            if (Combat.Owns(Player) && !AdminTerminal.ApplyingCard && DivineDraft.NaturalSelection)
                naturalCrusadePicks.Add(id);
        }

        internal bool HasCrusadeBond(CrusadeBond id) => crusadeBonds[(int)id];

        /// <summary>
        /// Rebuilds every bond flag from the deck, using the same index for rules and flags.
        /// Notices go only to the owner. A secret bond is announced only if natural picks also
        /// match, every required hero can be revealed, and Reveal succeeds. A non-secret bond shows
        /// its name only when newly owned.
        /// </summary>
        private void ReadCrusadeBonds()
        {
            bool identity = CrusadeSettings.Has(CrusadeFeature.Bonds);
            for (int i = 0; i < crusadeBonds.Length; i++)
            {
                var rule = CrusadeBonds.Rules[i];
                bool owned = identity && rule.Matches(deck);
                if (owned && Combat.Owns(Player))
                {
                    if (rule.Secret && rule.Matches(naturalCrusadePicks) &&
                        System.Linq.Enumerable.All(rule.Required, DivineDraft.CanReveal) &&
                        CrusadeBonds.Reveal(i))
                        CrusadeNotice("Открыта секретная синергия");
                    else if (!rule.Secret && !crusadeBonds[i])
                        CrusadeNotice(rule.Name);
                }
                // The flag is written after the notice check, so that check still sees the
                // previous state.
                crusadeBonds[i] = owned;
            }
        }

        /// <summary>
        /// Checks and starts the bond cooldown in one call. For example, an interval of 4 at time
        /// 10 blocks use until 14.
        /// </summary>
        private bool UseBond(CrusadeBond bond, float interval)
        {
            int id = (int)bond;
            if (!crusadeBonds[id] || Now < crusadeBondReady[id]) return false;
            crusadeBondReady[id] = Now + interval;
            return true;
        }

        /// <summary>
        /// Runs only for projectiles of the selected hero. A null target means the projectile hit
        /// terrain.
        /// </summary>
        internal void CrusadeImpact(Ability id, Player target, Vector2 position, Vector2 velocity)
        {
            if (!Acting || Selected != id) return;
            // Falls back to the aim when the projectile speed is below .1.
            var axis = velocity.sqrMagnitude > .01f ? velocity.normalized : Aim;
            if (!target)
            {
                RecordDevelopment(id, DevelopmentTrigger.Terrain);
                if (id == Ability.Orikan && UseBond(CrusadeBond.Chronology, 4))
                    StasisCrystal(position - axis * .5f, -axis);
                // Fate sends a fragment back opposite the travel direction, starting .45 before
                // the impact point.
                if (id == Ability.Tzeentch || id == Ability.Magnus)
                    if (UseBond(CrusadeBond.Fate, 3))
                        HeroMissile.LaunchFragment(Player, id, position - axis * .45f, -axis, null, 12, true);
                return;
            }

            // Development counts only living, enemy, non-blocking targets. The bond effects below
            // do not depend on this check.
            if (Combat.Alive(target) && Combat.Enemy(Player, target) && !target.data.block.IsBlocking())
                RecordDevelopment(id, DevelopmentTrigger.Hit);

            switch (id)
            {
                case Ability.Sanguinius:
                case Ability.Dante:
                    // Two fragments fan out at ±23 degrees around the travel direction.
                    if (Flying && UseBond(CrusadeBond.Baal, 3))
                        for (int s = -1; s <= 1; s += 2)
                            HeroMissile.LaunchFragment(Player, id, position - axis * .4f,
                                (Vector2)(Quaternion.Euler(0, 0, s * 23) * axis), target, 10, false);
                    break;
                case Ability.Angron:
                case Ability.Khorne:
                    // Moves the hero's ready time .8 seconds earlier, but never before now. For
                    // example, ready 5 at now 4.5 becomes 4.5.
                    if (UseBond(CrusadeBond.Blood, 4)) ready[(int)id] = Mathf.Max(Now, ready[(int)id] - .8f);
                    break;
                case Ability.Lucius:
                    if (UseBond(CrusadeBond.Pain, .5f)) CrusadeBladeResonance(target);
                    break;
                case Ability.Orikan:
                    // A developed Orikan applies temporal fault at most once every 4 seconds.
                    if (Developed(id) && Now >= orikanChronologyNext)
                    {
                        orikanChronologyNext = Now + 4;
                        BattleSystems.Inflict(Player, target, id, Affliction.TemporalFault, DevelopmentBonus(id), 0);
                    }
                    break;
                case Ability.Eldrad:
                    // Eldrad slows burning targets with no bond cooldown. Khaine burns slowed
                    // targets, and its 1.5 second cooldown starts before the slow check.
                    if (HasCrusadeBond(CrusadeBond.War) && Combat.Attach(target).Afflicted(Affliction.Burn))
                        BattleSystems.Inflict(Player, target, id, Affliction.Slow, 2.4f, 0);
                    break;
                case Ability.Khaine:
                    if (UseBond(CrusadeBond.War, 1.5f) && Combat.Attach(target).Afflicted(Affliction.Slow))
                        BattleSystems.Inflict(Player, target, id, Affliction.Burn, 2.2f, 8);
                    break;
                case Ability.Cawl:
                case Ability.VoidDragon:
                    if (UseBond(CrusadeBond.Knowledge, 2.5f))
                        BattleSystems.Inflict(Player, target, id, Affliction.GravityInstability, 1.4f, 0);
                    break;
                case Ability.DarkAgeHumanity:
                    // Raises the technology armour fraction by .08, capped at .36.
                    if (UseBond(CrusadeBond.Heritage, 5)) ArmTechnologyShield(Mathf.Min(.36f, TechnologyArmorFraction + .08f), 3);
                    break;
            }
        }

        /// <summary>
        /// Counts Lucius hits on one target within 3-second windows. The third hit resets the count
        /// to 0 and applies bonus damage and shock.
        /// </summary>
        private void CrusadeBladeResonance(Player target)
        {
            if (!Combat.Alive(target) || target.data.block.IsBlocking()) return;
            resonance.TryGetValue(target, out var stored);
            int next = (Now < stored.Item2 ? stored.Item1 : 0) + 1;
            // The map holds at most MaxFields entries. A new target evicts whichever entry
            // enumerates first.
            if (resonance.Count >= MaxFields && !resonance.ContainsKey(target))
                resonance.Remove(System.Linq.Enumerable.First(resonance).Key);
            resonance[target] = (next == 3 ? 0 : next, Now + 3, Now + .12f);
            if (next != 3) return;
            Combat.Bonus(Player, target, 12, Ability.Lucius, 0, false, true);
            BattleSystems.Inflict(Player, target, Ability.Lucius, Affliction.Shock, 1.1f, 0);
        }

        /// <summary>
        /// Training is counted before the combo is armed. Dorn and Perturabo with Siege get a ward
        /// of 8% of Max, capped at 30.
        /// </summary>
        private void CrusadeCast(Ability id)
        {
            TrainingCast(id);
            ArmPrimarchCombo(id);

            if (id == Ability.Dorn || id == Ability.Perturabo)
                if (HasCrusadeBond(CrusadeBond.Siege))
                    CrusadeWard(Mathf.Min(30, Max * .08f), 3, id, CrusadeBond.Siege);
        }

        /// <summary>
        /// A live ward stronger than the new amount is kept. Otherwise health, expiry, hero and
        /// bond are all replaced, and Ability.Count means no hero binding.
        /// </summary>
        private void CrusadeWard(float amount, float seconds, Ability hero = Ability.Count,
            CrusadeBond? bond = null)
        {
            if (WardAvailable() && crusadeWardHealth > amount) return;
            crusadeWardHealth = amount;
            crusadeWardUntil = Now + seconds;
            crusadeWardHero = hero;
            crusadeWardBond = bond;
        }

        /// <summary>
        /// The ward stops counting once it expires or runs empty, once its bound hero is deselected
        /// or lost, or once its bond is no longer held.
        /// </summary>
        private bool WardAvailable()
        {
            if (Now >= crusadeWardUntil || crusadeWardHealth <= 0) return false;
            if (crusadeWardHero != Ability.Count && (Selected != crusadeWardHero || !Has(crusadeWardHero)))
                return false;
            return !crusadeWardBond.HasValue || HasCrusadeBond(crusadeWardBond.Value);
        }

        /// <summary>
        /// Subtracts from the damage length but keeps its direction. For example, damage of length
        /// 50 against a ward of 30 leaves a ward of 0 and damage of 20.
        /// </summary>
        private Vector2 AbsorbCrusadeWard(Vector2 damage)
        {
            if (!WardAvailable()) return damage;
            float absorbed = Mathf.Min(damage.magnitude, crusadeWardHealth);
            crusadeWardHealth -= absorbed;
            return damage.normalized * (damage.magnitude - absorbed);
        }

        private void ClearCrusadeWard()
        {
            crusadeWardHealth = crusadeWardUntil = 0;
            crusadeWardHero = Ability.Count;
            crusadeWardBond = null;
        }

        /// <summary>
        /// Switching between DarkKing and DarkAgeHumanity with Contradiction, or into Imperator or
        /// DarkKing with Renunciation, grants a 2-second ward bound to the new hero. A shared
        /// 12-second cooldown applies, and Contradiction wins the bond tag.
        /// </summary>
        private void CrusadeChangedHero(Ability from, Ability to)
        {
            if (Now < crusadeSwitchReady) return;
            bool contradiction = from != to &&
                (to == Ability.DarkKing || to == Ability.DarkAgeHumanity) &&
                (from == Ability.DarkKing || from == Ability.DarkAgeHumanity) &&
                HasCrusadeBond(CrusadeBond.Contradiction);
            bool renunciation = HasCrusadeBond(CrusadeBond.Renunciation) &&
                (to == Ability.Imperator || to == Ability.DarkKing);
            if (!contradiction && !renunciation) return;
            crusadeSwitchReady = Now + 12;
            CrusadeWard(Mathf.Min(38, Max * .05f), 2, to,
                contradiction ? CrusadeBond.Contradiction : CrusadeBond.Renunciation);
            HeroVisuals.Emit(to, transform.position, (Vector2)transform.position + Aim, 6, .6f);
            if (contradiction)
                HeroVisuals.Emit(from, transform.position, (Vector2)transform.position - Aim, 6, .6f);
        }

        /// <summary>
        /// Clears picks, development, bond flags, bond cooldowns and faction levels, so the next
        /// read announces everything again.
        /// </summary>
        internal void ResetCrusadeMatch()
        {
            naturalCrusadePicks.Clear();
            ResetDevelopment();
            System.Array.Clear(crusadeBondReady, 0, crusadeBondReady.Length);
            System.Array.Clear(crusadeBonds, 0, crusadeBonds.Length);
            System.Array.Clear(crusadeLevels, 0, crusadeLevels.Length);
            crusadeSwitchReady = 0;
            crusadeBlockShotUntil = 0;
        }

        /// <summary>
        /// Returns an empty string when indicators are off or nothing applies. Parts are joined by
        /// " · ".
        /// </summary>
        internal string CrusadeHudLine()
        {
            if (!CrusadeSettings.Indicators) return "";
            var parts = new List<string>(4);
            if (Selected != Ability.Count && !DivineDraft.IsAbsolute(Selected))
            {
                // The faction part appears only at level 1 or higher, and absolute heroes show no
                // faction or development part.
                int f = CrusadeFactions.Primary(Selected);
                if (CrusadeLevel(f) > 0)
                    parts.Add($"{CrusadeFactions.Name(f)} {CrusadeCount(f)}");
                if (CrusadeSettings.Has(CrusadeFeature.Development) &&
                    CrusadeDevelopment.TryGet(Selected, out var path))
                    parts.Add($"Развитие {DevelopmentProgress(Selected)}/{path.Goal}");
            }
            int active = 0;
            for (int i = 0; i < crusadeBonds.Length; i++)
                if (crusadeBonds[i] && CrusadeBonds.Visible(i)) active++;
            if (active > 0) parts.Add($"Синергии {active}");
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Requires a development path, the feature enabled, the goal reached, and the hero still
        /// owned.
        /// </summary>
        internal bool Developed(Ability id)
        {
            return CrusadeDevelopment.TryGet(id, out var path) &&
                CrusadeSettings.Has(CrusadeFeature.Development) &&
                developmentCasts[(int)id] >= path.Goal && Has(id);
        }

        internal float DevelopmentBonus(Ability id)
        {
            return Developed(id) && CrusadeDevelopment.TryGet(id, out var path) ? path.Bonus : 0;
        }

        internal int DevelopmentProgress(Ability id) => developmentCasts[(int)id];

        private void Train(Ability id) => RecordDevelopment(id, DevelopmentTrigger.Cast);

        /// <summary>
        /// Counts only when the trigger flag matches the path, the hero is selected and owned, and
        /// the player is not a native companion. Counts are spaced 1.4 seconds apart and stop at
        /// the goal.
        /// </summary>
        internal void RecordDevelopment(Ability id, DevelopmentTrigger trigger)
        {
            if (!CrusadeSettings.Has(CrusadeFeature.Development) ||
                !CrusadeDevelopment.TryGet(id, out var path) ||
                (path.Trigger & trigger) == 0 || !Acting || Selected != id ||
                BattleAlly.IsNativeCompanion(Player) || !Has(id)) return;
            int i = (int)id;
            if (developmentCasts[i] >= path.Goal || Now < developmentNext[i]) return;
            developmentNext[i] = Now + 1.4f;
            int count = ++developmentCasts[i];
            if (Plugin.Online)
                PhotonNetwork.RaiseEvent(181, new[] { Plugin.Point, Player.data.view.ViewID, i, count },
                    new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            // Because the count stops at the goal, the notice fires once.
            if (count == path.Goal)
                CrusadeNotice("Развитие · " + Progression.Title(id));
        }

        /// <summary>
        /// Rejects wrong codes, other points, counts outside 1 to the goal, and senders that do not
        /// own the view. Merging with max means a late, lower count never lowers progress.
        /// </summary>
        internal static void ReceiveDevelopment(ExitGames.Client.Photon.EventData evt)
        {
            if (!Plugin.Online || !CrusadeSettings.Has(CrusadeFeature.Development) || evt.Code != 181 ||
                evt.CustomData is not int[] data || data.Length != 4 || data[0] != Plugin.Point ||
                data[3] < 1 || !CrusadeDevelopment.TryGet((Ability)data[2], out var path) ||
                data[3] > path.Goal) return;
            var player = Combat.Find(data[1]);
            if (!player || player.data.view.OwnerActorNr != evt.Sender || BattleAlly.IsNativeCompanion(player)) return;
            var owned = Combat.Attach(player);
            if (owned.Has(path.Hero))
                owned.developmentCasts[(int)path.Hero] = (byte)Mathf.Max(owned.developmentCasts[(int)path.Hero], data[3]);
        }

        /// <summary>
        /// The cast is counted first, so the cast that reaches the goal already gets the reward.
        /// </summary>
        private void TrainingCast(Ability id)
        {
            Train(id);
            if (!Developed(id)) return;
            switch (id)
            {
                case Ability.Yarrick: CrusadeWard(DevelopmentBonus(id), 3, id); break;
                case Ability.Cawl: Heal(DevelopmentBonus(id)); break;
                case Ability.Eldrad: CrusadeWard(DevelopmentBonus(id), 2.5f, id); break;
                case Ability.Yvraine: Heal(DevelopmentBonus(id)); break;
            }
        }

        private void ResetDevelopment()
        {
            Array.Clear(developmentCasts, 0, developmentCasts.Length);
            Array.Clear(developmentNext, 0, developmentNext.Length);
            orikanChronologyNext = 0;
        }

        internal int CrusadeCount(int faction) => crusadeCounts[faction];
        internal int CrusadeLevel(int faction) => crusadeLevels[faction];

        /// <summary>
        /// Recounts each faction from the deck and sends a notice to the owner when a level rises.
        /// buildDamage is zeroed, and the other build totals come from the levels.
        /// </summary>
        private void ReadCrusadeFormation()
        {
            bool factions = CrusadeSettings.Has(CrusadeFeature.Factions);
            for (int i = 0; i < crusadeCounts.Length; i++)
            {
                int count = CrusadeFormation.CountCards(deck, i);
                crusadeCounts[i] = count;
                int level = factions ? CrusadeFormation.Level(i, count) : 0;
                if (level > crusadeLevels[i] && Combat.Owns(Player))
                    CrusadeNotice("Фракционная синергия активирована · " + CrusadeFactions.Name(i));
                crusadeLevels[i] = level;
            }
            crusadeGuard = 0;
            if (!factions) return;

            buildDamage = 0;
            (buildHp, buildRate, buildMove, buildHeal, buildJump, crusadeGuard) =
                CrusadeFormation.Totals(crusadeLevels);
        }

        /// <summary>
        /// Arms the faction 0 block bonus for 3 seconds, tagged with the current point.
        /// </summary>
        internal void CrusadeFactionBlock()
        {
            if (!Acting || crusadeLevels[0] == 0) return;
            crusadeBlockShotPoint = Plugin.Point;
            crusadeBlockShotUntil = Now + 3;
        }

        /// <summary>
        /// Multiplies projectile velocity by 1 plus the faction speed. A pending block bonus adds
        /// .08 once, so .1 becomes ×1.18.
        /// </summary>
        internal void CrusadeFactionShot(MoveTransform movement)
        {
            if (!Acting || !movement) return;
            float speed = CrusadeFormation.ShotSpeed(crusadeLevels);
            if (crusadeBlockShotPoint == Plugin.Point && Now < crusadeBlockShotUntil && crusadeLevels[0] > 0)
            {
                speed += .08f;
                crusadeBlockShotUntil = 0;
            }
            if (speed > 0) movement.velocity *= 1 + speed;
        }

        /// <summary>
        /// Returns 0 for absolute heroes and for factions outside the level array.
        /// </summary>
        private float CrusadeProfile(Ability id, bool ammo)
        {
            if (DivineDraft.IsAbsolute(id)) return 0;
            int faction = CrusadeFactions.Primary(id);
            if (faction >= crusadeLevels.Length) return 0;
            return ammo ? CrusadeFormation.AmmoBonus(faction, crusadeLevels[faction])
                : CrusadeFormation.AbilityBonus(faction, crusadeLevels[faction]);
        }

        /// <summary>
        /// Uses unscaled time, so a notice lasts 4 real seconds. A newer notice replaces the old
        /// one.
        /// </summary>
        private void CrusadeNotice(string title)
        {
            crusadeNotice = title;
            crusadeNoticeUntil = Time.unscaledTime + 4;
        }

        internal string CrusadeNoticeText
            => Time.unscaledTime < crusadeNoticeUntil ? crusadeNotice : null;

        /// <summary>
        /// Keyboard players aim at the cursor's world point; others aim at range along the aim.
        /// TryLanding picks the final position.
        /// </summary>
        internal bool CursorLanding(float range, out Vector2 position)
        {
            var origin = (Vector2)Player.data.playerVel.position;
            var destination = origin + Aim * range;
            if (AbilityControls.UsesKeyboard(Player) && Player.data.input &&
                Player.data.input.enabled && MainCam.instance && MainCam.instance.cam)
                destination = MainCam.instance.cam.ScreenToWorldPoint(Input.mousePosition);
            return TryLanding(Player, origin, destination, range, out position);
        }
    }
}
