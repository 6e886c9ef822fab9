/*
 * Steers hero projectiles each physics step by rewriting their MoveTransform velocity, and
 * sometimes their position, according to which ability fired the round and how long it has flown.
 * Bind must run before the first FixedUpdate, because FixedUpdate destroys a component whose
 * owner, mover or hit is missing. Two static sets of gravity rounds and Khaine lances are shared
 * by all instances, so a round can react to enemy rounds. Most steering runs only on the client
 * that owns the player. A Harmony prefix lets a returning blade be caught when it touches its
 * owner, and FinalWarShapes fills LineRenderers with animated effect outlines.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace CyroTix
{
    // Internal flight controllers for instruments that deliberately depart from straight
    // ballistics: replay turns, gravitational jumps, counter-portal etc. The gun trail and
    // collision object remain the real projectile; these components only steer them on the
    // owner's authority so multiplayer clients see one shared round.
    public sealed class EternalRoundMotion : MonoBehaviour
    {
        /// <summary>
        /// Gravity rounds that other rounds are pulled by in FixedUpdate: every VoidDragon round,
        /// plus Cawl rounds whose owner had ForgePolarity set when Bind ran. OnDestroy removes
        /// entries.
        /// </summary>
        static readonly HashSet<EternalRoundMotion> gravitySpears = new HashSet<EternalRoundMotion>();
        /// <summary>
        /// Khaine lances that enemy rounds can glance off in DeflectCrossing; each lance deflects
        /// at most one round.
        /// </summary>
        static readonly HashSet<EternalRoundMotion> fireLances = new HashSet<EternalRoundMotion>();
        /// <summary>
        /// Writes RayCastTrail's private lastPos, so after a portal jump the trail's recorded point
        /// equals the teleported position.
        /// </summary>
        static readonly AccessTools.FieldRef<RayCastTrail, Vector3> LastRayPosition = AccessTools.FieldRefAccess<RayCastTrail, Vector3>("lastPos");
        /// <summary>
        /// parried marks a round already deflected once; spentLance marks a lance that has already
        /// deflected a round.
        /// </summary>
        private bool parried, spentLance;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so Lucius blades turn home after 0.36 s and
        /// Nightbringer blades after 0.52 s; other abilities never return.
        /// </summary>
        bool ReturningBlade { get { return id == Ability.Lucius && elapsed >= 0.36f || id == Ability.Nightbringer && elapsed >= 0.52f; } }
        CombatState source; MoveTransform movement; ProjectileHit hit; Ability id, hybrid;
        /// <summary>
        /// previous is the position at the end of the last step, and DistanceFromTrack uses it to
        /// test the segment swept this step. launchOrder snapshots the owner's CodexOrder for the
        /// Guilliman branch.
        /// </summary>
        Vector2 previous; float elapsed, retarget, trailTick; bool siegeTurned, redirected; int launchOrder;
        /// <summary>
        /// crossedBodies records players already struck by a Khorne or Slaanesh sweep; HashSet.Add
        /// returning false blocks repeat hits, and its count caps totals at 3 and 5.
        /// </summary>
        bool crossed, featherFan, caught; RayCastTrail ray; Player tracking; HashSet<Player> crossedBodies;
        /// <summary>
        /// bend is the corner waypoint chosen by RouteHome, nextBend the elapsed time before which
        /// no new route scan runs, and routed whether a detour is active.
        /// </summary>
        Vector2 bend; float nextBend; bool routed;

        internal void Bind(
            CombatState owner,
            MoveTransform body,
            ProjectileHit impact,
            Ability gunId,
            Ability combination
        ) {
            // CodexOrder is copied at launch; a later change to it is what triggers the Guilliman
            // turn.
            source = owner; movement = body; hit = impact; this.launchOrder = owner.CodexOrder;
            id = gunId; hybrid = combination; previous = body.transform.position;
            ray = body.GetComponentInChildren<RayCastTrail>();
            // Reads as VoidDragon, or Cawl with ForgePolarity, because && binds tighter than ||.
            if (id == Ability.VoidDragon || id == Ability.Cawl && source.ForgePolarity) gravitySpears.Add(this);
            if (id == Ability.Khaine) fireLances.Add(this);
            if (id == Ability.Khorne || id == Ability.Slaanesh) crossedBodies = new HashSet<Player>();
        }
        /// <summary>
        /// The else-if chain lets one ability branch act per step. It skips rounds slower than 0.1
        /// units/s or older than 1.5 s. Most branches keep the speed and change only the heading.
        /// </summary>
        private void ApplyFlightProfile(Vector2 current) {
            var velocity = (Vector2)movement.velocity;
            if (velocity.sqrMagnitude < .01f || elapsed > 1.5f) return;
            // Ahriman turns once: RuneRedirect is given the segment the round would cover next
            // step and supplies the new direction.
            if (id == Ability.Ahriman && !redirected && source.RuneRedirect(current, current + velocity * Time.fixedDeltaTime, out var runeDirection)) {
                movement.velocity = (Vector3)(runeDirection * velocity.magnitude); redirected = true;
            }
            else if (id == Ability.Lelith && !redirected) {
                // Lelith looks 1.35 steps ahead so a wall is found before the round reaches it.
                var wall = Combat.FindWall(current, current + velocity * Time.fixedDeltaTime * 1.35f);
                // The dot of the wall normal with the heading equals minus the sine of the
                // approach angle. Striking at 30° gives -0.5 and is reflected; a head-on hit gives
                // -1 and is not.
                var face = Vector2.Dot(wall.normal, velocity.normalized);
                if (wall.collider && face < 0 && face > -0.55f) {
                    movement.velocity = (Vector3)Vector2.Reflect(velocity, wall.normal); redirected = true;
                }
            }
            else if (id == Ability.Snikrot && !redirected && elapsed <= 1f && elapsed >= retarget) {
                // Scans every 0.035 s during the first second.
                retarget = elapsed + .035f;
                foreach (var enemy in PlayerManager.instance.players) if (Combat.Alive(enemy) && Combat.Enemy(source.Player, enemy)) {
                    var offset = (Vector2)enemy.transform.position - current;
                    var along = Vector2.Dot(offset, velocity.normalized);
                    // Takes an enemy within 4 units, 0.15 to 3.5 units behind along the path and
                    // at least 0.7 off it. Example: 2 behind and 1 aside gives along -2, lateral
                    // squared 1 and offset squared 5, so the round swings back at it.
                    if (offset.sqrMagnitude <= 16 && along <= -.15f && along >= -3.5f && (offset - velocity.normalized * along).sqrMagnitude >= .49f && Combat.Visible(current, enemy)) {
                        movement.velocity = (Vector3)(offset.normalized * velocity.magnitude); redirected = true; break;
                    }
                }
            }
            else if (id == Ability.Guilliman && !redirected && launchOrder != source.CodexOrder && source.CodexBearing.sqrMagnitude >= .9f) {
                movement.velocity = (Vector3)(source.CodexBearing * velocity.magnitude); redirected = true;
            }
            else if (id == Ability.Tiberos && elapsed - Time.fixedDeltaTime < .32f) {
                // Rotation derivative is angular velocity, so its integral leaves the round
                // displaced sideways rather than pivoting around the muzzle.
                var now = Mathf.Min(1, elapsed / .32f);
                var before = Mathf.Max(0, (elapsed - Time.fixedDeltaTime) / .32f);
                // Each step rotates by the change in 8·sin(4π·t) degrees. Over the 0.32 s these
                // steps sum to 8·(sin 4π − sin 0) = 0, so the heading ends where it began. The
                // clamp on now lets the step that crosses 0.32 s finish at t = 1.
                movement.velocity = Quaternion.Euler(0, 0, 8 * (Mathf.Sin(now * 4 * Mathf.PI) - Mathf.Sin(before * 4 * Mathf.PI))) * movement.velocity;
            }
            else if (id == Ability.Vulkan && elapsed < .55f) movement.velocity *= Mathf.Exp(.82f * Time.fixedDeltaTime);
            else if (id == Ability.Perturabo && !siegeTurned) {
                var wall = Combat.FindWall(current, current + velocity * Time.fixedDeltaTime * 1.6f);
                // Only glancing contacts (|dot| ≤ 0.85) turn; a near head-on approach is left to
                // hit the wall.
                if (wall.collider && Mathf.Abs(Vector2.Dot(velocity.normalized, wall.normal)) <= .85f) {
                    var reflected = velocity - wall.normal * Vector2.Dot(velocity, wall.normal);
                    // The normal component is removed so the round slides along the wall, and 6%
                    // of the normal is added to tilt it slightly off the surface. The original
                    // speed is kept.
                    movement.velocity = (Vector3)((reflected.normalized + wall.normal * .06f).normalized * velocity.magnitude);
                    siegeTurned = true;
                }
            }
            else if (id == Ability.Russ && !redirected && elapsed >= .085f) {
                // redirected is set before the search, so Russ gets a single attempt at 0.085 s
                // even if no target qualifies.
                redirected = true;
                // Picks an injured enemy within 7 units, within about 32° of the heading (cos
                // 0.85), with no wall in between.
                var target = Combat.Nearby(source.Player, current, 7).Find(enemy =>
                    enemy.data.health < enemy.data.maxHealth
                    && Vector2.Dot(velocity.normalized, ((Vector2)enemy.transform.position - current).normalized) > .85f
                    && !Combat.FindWall(current, enemy.transform.position).collider);
                if (target) movement.velocity = (Vector3)(((Vector2)target.transform.position - current).normalized * velocity.magnitude);
            }
            else if (id == Ability.Swarmlord && elapsed >= .16f && elapsed <= .8f) {
                // Prefer a looser target line: the curve then feels tactical rather than a
                // perfect missile lock against someone already centred in the barrel.
                if (elapsed >= retarget) {
                    retarget = elapsed + .12f;
                    // The 0.45 cone is roughly 63° either side, wider than Russ's.
                    tracking = Combat.Nearby(source.Player, current, 6).Find(enemy =>
                        Vector2.Dot(velocity.normalized, ((Vector2)enemy.transform.position - current).normalized) > .45f
                        && !Combat.FindWall(current, enemy.transform.position).collider);
                }
                if (Combat.Alive(tracking)) {
                    var angle = Vector2.SignedAngle(velocity, (Vector2)tracking.transform.position - current);
                    // Turning is capped at 185°/s; at a 0.02 s step that is 3.7° per step.
                    float turn = 185 * Time.fixedDeltaTime;
                    movement.velocity = Quaternion.Euler(0, 0, Mathf.Clamp(angle, -turn, turn)) * movement.velocity;
                }
            }
        }
        /// <summary>
        /// Keeps the static sets from holding destroyed components; the loops over them also check
        /// each entry.
        /// </summary>
        private void OnDestroy() { gravitySpears.Remove(this); fireLances.Remove(this); }
        private void DeflectCrossing(Vector2 here) {
            if (parried || fireLances.Count == 0 || movement.velocity.sqrMagnitude < .01f) return;
            var mine = (Vector2)movement.velocity;
            // Only live, unspent lances fired by an enemy whose hero is still Khaine can deflect
            // this round.
            foreach (var lance in fireLances) if (lance && !lance.spentLance && lance.movement && lance.hit && lance.source && lance.source.Acting && lance.source.ActiveHero == Ability.Khaine && lance.hit.ownPlayer == lance.source.Player && Combat.Enemy(source.Player, lance.source.Player)) {
                var between = here - (Vector2)lance.movement.transform.position;
                var theirs = (Vector2)lance.movement.velocity;
                // Needs the lance within 1.2 units, moving against this round (negative dot) and
                // with no wall between them.
                if (between.sqrMagnitude <= 1.44f && Vector2.Dot(mine, theirs) < 0 && !Combat.FindWall(here, here - between).collider) {
                    var normal = Vector2.Perpendicular(theirs).normalized;
                    // The normal is turned toward this round's side of the lance path, so the
                    // round is thrown sideways away from it at its own speed.
                    if (Vector2.Dot(between, normal) < 0) normal = -normal;
                    movement.velocity = (Vector3)(normal * mine.magnitude);
                    // Both flags are set, so each lance deflects one round and each round is
                    // deflected once.
                    parried = lance.spentLance = true;
                    // Draws the Khaine effect along the new heading, 1.5 units long.
                    HeroVisuals.Emit(Ability.Khaine, here, here + normal * 1.5f, 16, .18f);
                    break;
                }
            }
        }
        /// <summary>
        /// The order matters: flight profiles, trails, wall impacts, deflection and gravity run
        /// first; the returning-blade and portal branches return early, so the closing homing code
        /// runs only when neither acted.
        /// </summary>
        private void FixedUpdate() {
            // Rounds outlive their owner's death or the end of combat only until the next step.
            if (!source || !movement || !hit || !Combat.Active || !Combat.Alive(source.Player)) { Destroy(this); return; }
            elapsed += Time.fixedDeltaTime;
            var current = (Vector2)movement.transform.position;
            // Steering needs the firing hero still active, the round still owned by that player,
            // and this client owning the player.
            if (source.Acting && source.ActiveHero == id && hit.ownPlayer == source.Player && Combat.Owns(source.Player)) {
                ApplyFlightProfile(current);
                // Linear growth of 1 + 0.72·dt per step for the first 0.55 s.
                if (id == Ability.Thunderfang && elapsed < .55f) movement.velocity *= 1 + Time.fixedDeltaTime * .72f;
                // Turn rate is 235·cos(12·t) °/s, a weave that swings both ways.
                if (id == Ability.Crookeye && elapsed < .52f) movement.velocity = Quaternion.Euler(0, 0, Mathf.Cos(elapsed * 12) * Time.fixedDeltaTime * 235) * movement.velocity;
            }
            if (source.Acting && source.ActiveHero == id && hit.ownPlayer == source.Player && elapsed <= 1.35f && elapsed >= trailTick) {
                // A continuum of exact overlap sweeps provides complete melee coverage; coarser
                // ticks miss enemies that enter the arc between samples.
                trailTick = elapsed + (id == Ability.Slaanesh ? 0 : .18f);
                if (id == Ability.Mortarion) {
                    // The trail goes at the midpoint of the last step unless the round jumped far.
                    var mid = current - previous;
                    // Rounds that moved under 4 units lay the trail at the midpoint of the step; a
                    // longer jump, such as a portal exit, uses the current position.
                    var before = mid.sqrMagnitude < 16 ? previous + mid * .5f : current;
                    if (!Combat.FindWall(before, current).collider) source.LayMortarionTrail(before);
                }
                else if (id == Ability.Khorne) SweepAxe(current);
                else if (id == Ability.Slaanesh) SweepResonance(current);
            }
            if ((id == Ability.Nurgle || id == Ability.Mortarion || id == Ability.DarkKing) && source.Acting) {
                var round = hit.GetComponent<CharacterRound>();
                if (round != null) {
                    var motion = (Vector2)movement.velocity;
                    // Looks one step ahead and reports the wall contact to CharacterRound.Impact.
                    var wall = Combat.FindWall(current, current + motion * Time.fixedDeltaTime);
                    if (wall.collider) round.Impact(wall.point, motion);
                }
            }
            if (hit.ownPlayer == source.Player && Combat.Owns(source.Player)) DeflectCrossing(current);
            // Pulls this round toward enemy gravity rounds. Cawl sources count only for 0.65 s and
            // while their owner is still Cawl with ForgePolarity. VoidDragon rounds are never
            // pulled themselves.
            if (Combat.Owns(source.Player) && id != Ability.VoidDragon) foreach (var other in gravitySpears) if (other && other.source && other.movement && Combat.Enemy(source.Player, other.source.Player) && (other.id != Ability.Cawl || other.elapsed <= .65f) && (other.id != Ability.Cawl || other.source.ActiveHero == Ability.Cawl && other.hit && other.hit.ownPlayer == other.source.Player && other.source.ForgePolarity)) {
                var pullFrom = (Vector2)other.movement.transform.position;
                var offset = pullFrom - current;
                float distance = offset.magnitude;
                // Sources closer than 0.15, beyond 2.7 or behind a wall are skipped.
                if (distance < .15f || distance > 2.7f || Combat.FindWall(current, current + offset).collider) continue;
                float sign = other.id == Ability.Cawl ? -28 : 35;
                // Cawl pushes away (−28) while VoidDragon attracts (35), fading linearly to zero
                // at 2.7 units; at 1.35 units a VoidDragon adds 17.5·dt. Speed is capped at the
                // larger of 70 and the current speed.
                movement.velocity = (Vector3)Vector2.ClampMagnitude((Vector2)movement.velocity + offset.normalized * ((1 - distance / 2.7f) * sign * Time.fixedDeltaTime), Mathf.Max(70, movement.velocity.magnitude));
                // Only the first qualifying source acts each step.
                break;
            }
            if (ReturningBlade) {
                var toHome = (Vector2)source.transform.position - current;
                // Caught within about 0.92 units (the root of 0.84) with a clear line to the
                // owner.
                if (toHome.sqrMagnitude < .84f && !Combat.FindWall(current, source.transform.position).collider && CatchReturningBlade()) return;
                // A compact route scan keeps Lucius's curve tactical instead of sweeping through walls.
                if (id == Ability.Lucius && source.Acting && source.ActiveHero == id && Combat.Owns(source.Player) && hit.ownPlayer == source.Player) {
                    toHome = RouteHome(current, source.transform.position);
                    // Along a detour the blade heads straight for the corner at no less than 12
                    // units/s.
                    if (routed) { movement.velocity = (Vector3)(toHome.normalized * Mathf.Max(12, movement.velocity.magnitude)); previous = current; return; }
                }
                var blade = (Vector2)movement.velocity; float angle = Vector2.SignedAngle(blade, toHome);
                float turn = 870 * Time.fixedDeltaTime;
                // Turns toward home at up to 870°/s and never drops below 12 units/s.
                movement.velocity = Quaternion.Euler(0, 0, Mathf.Clamp(angle, -turn, turn)) * (Vector3)blade.normalized * Mathf.Max(12, blade.magnitude);
                previous = current; return;
            }
            // Weave of 210·cos(24·t) °/s, twice Crookeye's frequency.
            if (id == Ability.Solitaire) movement.velocity = Quaternion.Euler(0, 0, Mathf.Cos(elapsed * 24) * 210 * Time.fixedDeltaTime) * movement.velocity;
            if (id == Ability.Sanguinius && !featherFan && elapsed >= .16f) {
                // The flag is set even when no feathers are released, so the fan is tried once at
                // 0.16 s.
                featherFan = true;
                if (source.Acting && source.ActiveHero == id) source.ReleaseFeathers(current, movement.velocity);
            }
            // Scale grows by 1.45 per second up to 2.2×, reached at about 0.83 s.
            if (id == Ability.Slaanesh || id == Ability.Nightbringer || id == Ability.Crowe) movement.transform.localScale = Vector3.one * (1 + Mathf.Min(1.2f, elapsed * 1.45f));
            if (!crossed && source.PortalOpen && (id == Ability.Vect || id == Ability.Tzeentch || id == Ability.DarkKing && source.DarkPhase == 2)) {
                var entrance = source.PortalEntrance; var exit = source.PortalExit;
                float radius = id == Ability.DarkKing ? 1.05f : .7f;
                // Tests the whole segment swept this step, so fast rounds cannot skip over a
                // portal; the entrance wins when both match.
                bool enter = DistanceFromTrack(entrance, current) <= radius;
                bool emerge = !enter && DistanceFromTrack(exit, current) <= radius;
                if (enter || emerge) {
                    var destination = emerge ? entrance : exit;
                    // The round reappears at the other portal, 0.45 units along its heading,
                    // unless a wall blocks that spot.
                    var spawn = destination + ((Vector2)movement.velocity).normalized * .45f;
                    bool blocked = Combat.FindWall(destination, spawn).collider != null;
                    if (!blocked) {
                        crossed = true;
                        // Vect forks 32°, the others 18°, turning one way on entering and the
                        // other on emerging.
                        if (id == Ability.Tzeentch || id == Ability.Vect || id == Ability.DarkKing) { float fork = id == Ability.Vect ? 32 : 18; movement.velocity = Quaternion.Euler(0, 0, enter ? fork : -fork) * movement.velocity; }
                        movement.transform.position = (Vector3)spawn;
                        if (ray) LastRayPosition.Invoke(ray) = movement.transform.position;
                        previous = spawn; return;
                    }
                }
            }
            previous = current;
            // The last block homes only for Lucius (while not yet returning), Drazhar and Ahriman
            // hybrids, up to 1.15 s.
            if (elapsed > 1.15f || (id != Ability.Lucius && id != Ability.Drazhar && hybrid != Ability.Ahriman)) return;
            if (id == Ability.Drazhar) { float oscillation = Mathf.Sin(elapsed * 24) * 80 * Time.fixedDeltaTime; movement.velocity = Quaternion.Euler(0, 0, oscillation) * movement.velocity; return; }
            if (Time.time >= retarget) {
                // Rescans every 0.13 s for the nearest enemy under 7 units within about 53° of the
                // heading (cos 0.6).
                retarget = Time.time + .13f; tracking = null; float best = 7;
                foreach (var enemy in Combat.Nearby(source.Player, current, 7)) {
                    var offset = (Vector2)enemy.transform.position - current;
                    if (offset.magnitude >= best) continue; if (Vector2.Dot(offset.normalized, ((Vector2)movement.velocity).normalized) < .6f) continue;
                    best = offset.magnitude; tracking = enemy;
                }
            }
            if (!Combat.Alive(tracking)) return;
            var velocity = (Vector2)movement.velocity; var desired = ((Vector2)tracking.transform.position - current).normalized;
            var rate = hybrid == Ability.Fulgrim ? 3f : 1.75f;
            // Blends the heading toward the target by rate·dt each step; Fulgrim hybrids turn
            // faster. Speed is kept.
            movement.velocity = (Vector3)(Vector2.Lerp(velocity.normalized, desired, rate * Time.fixedDeltaTime).normalized * velocity.magnitude);
        }
        /// <summary>
        /// Returns the direction to fly: straight home when clear, otherwise toward a bounding-box
        /// corner of the first blocking collider.
        /// </summary>
        private Vector2 RouteHome(Vector2 start, Vector2 home) {
            // Keeps the current corner until nextBend while it is still more than about 0.28 units
            // away and visible.
            if (elapsed < nextBend && routed && (bend - start).sqrMagnitude > .08f && !Combat.FindWall(start, bend).collider) return bend - start;
            var first = Combat.FindWall(start, home).collider;
            if (!first) { routed = false; return home - start; }
            // After a scan finds no detour, the direct heading is used until nextBend.
            if (!routed && elapsed < nextBend) return home - start;
            nextBend = elapsed + .09f; routed = false;
            var bounds = first.bounds; var center = (Vector2)bounds.center;
            // Corners sit 0.55 units outside the collider's bounds so the blade clears the wall
            // edge.
            var extents = (Vector2)bounds.extents + Vector2.one * .55f;
            // Bit 0 picks the x side and bit 1 the y side; index 3 is the top-right corner.
            Vector2 Corner(int s) { return center + new Vector2((s & 1) == 0 ? -extents.x : extents.x, (s & 2) == 0 ? -extents.y : extents.y); }
            // A detour must beat the straight distance plus 12 units.
            float best = (home - start).magnitude + 12;
            // Two corner ducks are enough for the small arena assets here and remain much
            // cheaper than a full visibility graph in FixedUpdate.
            for (int i = 0; i < 4; i++) {
                var p = Corner(i); var a1=(p-start).magnitude; if (a1 < .28f || a1 >= best || Combat.FindWall(start,p).collider) continue;
                // t = 0 reuses corner p, t = 1 flips x and t = 2 flips y, so a path has at most
                // two corners; only the first is stored as bend.
                for (int t=0;t<=2;t++) { var q=Corner(i^t); float total=a1+(q-p).magnitude+(home-q).magnitude; if(total>=best||(t>0&&Combat.FindWall(p,q).collider)||Combat.FindWall(q,home).collider)continue; best=total;bend=p;routed=true;}
            }
            return routed ? bend - start : home - start;
        }
        internal bool CatchReturningBlade() {
            if (caught) return true;
            // Only a returning blade on the owning client is caught, and only if
            // AllyBulletInterceptor removes the round.
            if (!ReturningBlade || !source || !source.Acting || !hit || !Combat.Owns(source.Player) || !AllyBulletInterceptor.RemoveRound(hit)) return false;
            // caught makes later calls return true at once without notifying ReturnedBlade again.
            caught = true; source.ReturnedBlade(id); return true;
        }
        private void SweepAxe(Vector2 position) {
            // Each axe round can strike at most 3 enemies.
            if (crossedBodies.Count >= 3) return;
            var v = (Vector2)movement.velocity; if (v.sqrMagnitude < .04f) return;
            // The blade spins at 840°/s from the flight direction.
            var blade = (Vector2)(Quaternion.Euler(0, 0, elapsed * 840) * (Vector3)v.normalized);
            // Hits an unblocking enemy within 2.45 units and within 0.75 of the blade line; return
            // limits it to one enemy per tick.
            foreach (var enemy in Combat.Nearby(source.Player, position, 2.45f)) if (Mathf.Abs(Vector2.Dot((Vector2)enemy.transform.position - position, Vector2.Perpendicular(blade))) <= .75f && !enemy.data.block.IsBlocking() && crossedBodies.Add(enemy)) { Combat.Bonus(source.Player, enemy, 11, id, 6, false, true); BattleSystems.Inflict(source.Player,enemy,id,Affliction.Bleed,1.1f,4); return; }
        }
        private void SweepResonance(Vector2 position) {
            // At most 5 enemies per round.
            if (crossedBodies.Count >= 5) return;
            var direction = ((Vector2)movement.velocity).normalized; if (direction == Vector2.zero) return;
            // The band widens from 2.15 by 1.3 per second up to 2.6, reached at about 0.35 s.
            float width = Mathf.Min(2.6f, 2.15f + elapsed * 1.3f);
            foreach (var enemy in Combat.Nearby(source.Player, position, width + 1.2f)) {
                var body = (Vector2)enemy.transform.position;
                // Enemies within 0.4 of the centre line are skipped, so the band hits its sides;
                // several enemies can resonate in one call.
                if (DistanceFromTrack(body, position) <= width && Mathf.Abs(Vector2.Dot(body - position, Vector2.Perpendicular(direction))) >= .4f && !Combat.FindWall(position, body).collider && !enemy.data.block.IsBlocking() && crossedBodies.Add(enemy)) source.Resonate(enemy);
            }
        }
        /// <summary>
        /// Shortest distance from center to the segment from previous to current. Example: previous
        /// (0,0), current (2,0), center (1,1) gives p 0.5 and distance 1.
        /// </summary>
        private float DistanceFromTrack(Vector2 center, Vector2 current) {
            var delta = current - previous;
            // Under 0.01 units of movement the segment is treated as a point.
            if (delta.sqrMagnitude < .0001f) return Vector2.Distance(center, current);
            float p = Mathf.Clamp01(Vector2.Dot(center - previous, delta) / delta.sqrMagnitude);
            return Vector2.Distance(previous + delta * p, center);
        }
        [HarmonyPatch(typeof(ProjectileHit), nameof(ProjectileHit.Hit))]
        private static class CatchOnOwnerContact {
            private static bool Prefix(ProjectileHit __instance, HitInfo hit) {
                // Only hits on the round's own player are intercepted; all other hits run
                // normally.
                if (!__instance || !__instance.ownPlayer || !hit.transform || hit.transform.GetComponentInParent<Player>() != __instance.ownPlayer) return true;
                var ownedReturn = __instance.transform.root.GetComponentInChildren<EternalRoundMotion>();
                // Returning false skips ProjectileHit.Hit, so a caught blade does not hurt its
                // owner.
                if (ownedReturn && ownedReturn.CatchReturningBlade()) return false;
                var owned = __instance.GetComponent<CharacterRound>();
                // Rounds with a CharacterRound hit their owner only after an opponent reflected
                // them.
                return owned == null || owned.WasReflectedByOpponent;
            }
        }
    }

    /// <summary>
    /// Animated outlines for LineRenderer effects; callers pass a style id, a layer and an age.
    /// </summary>
    internal static class FinalWarShapes {
        internal const int Portal = 30, GravityWell = 31, Scythe = 32, Lightning = 33, Foundry = 34, Chains = 35;
        internal static void Draw(LineRenderer line, int style, int layer, Vector2 center, Vector2 end, float age, Color color, float alpha) {
            var delta = end - center; float distance = delta.magnitude;
            var side = Vector2.Perpendicular(delta.normalized);
            // Layer 0 is the thick base stroke and other layers are thinner overlays, all scaled
            // by alpha.
            line.startWidth = layer == 0 ? .14f * alpha : .07f * alpha;
            line.endWidth = line.startWidth * .6f;
            line.endColor = Color.Lerp(color, Color.white, .65f) * new Color(1, 1, 1, alpha);
            if (style == Portal) {
                line.positionCount = 26;
                // Layers 0 and 1 are full ellipses of radius 1.45 and 0.7; higher layers are short
                // arcs whose radius pulses.
                float radius = layer == 0 ? 1.45f : layer == 1 ? .7f : 1.22f + .12f * Mathf.Cos(age * 19 + layer);
                for (int i = 0; i < 26; i++) {
                    float t = i / 25f; float angle = (layer <= 1 ? t * 6.28318f : t * 1.8f) + layer * 1.32f + age * 12;
                    // X is squashed to 58% to make an upright oval, and the whole shape spins at
                    // 12 rad/s.
                    line.SetPosition(i, center + new Vector2(Mathf.Cos(angle) * radius * .58f, Mathf.Sin(angle) * radius));
                }
            }
            else if (style == GravityWell || style == Foundry) {
                line.positionCount = 30;
                for (int i = 0; i < 30; i++) {
                    float t = i / 29f; float angle = (layer == 0 ? 6.28318f : 8.3f) * t + layer * 1.57f - age * 10;
                    // Layer 0 is a full circle at the end distance; other layers spiral 8.3 rad
                    // from 12% to 97% of it.
                    float amount = layer == 0 ? distance : distance * Mathf.Lerp(.12f, .97f, t);
                    // Foundry scallops the radius between 86% and 100%, with four lobes per radian
                    // of angle.
                    if (style == Foundry) amount *= Mathf.Lerp(.86f, 1, Mathf.Abs(Mathf.Cos(angle * 4)));
                    line.SetPosition(i, center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * amount);
                }
            }
            else if (style == Chains) {
                line.positionCount = 29;
                var anchor = (end + center) * .5f;
                // With age running 0 to 1, the envelope reaches full by 0.2 and fades from 0.75;
                // at zero the chain collapses to the midpoint.
                float wobble = Mathf.SmoothStep(0, 1, Mathf.Min(age * 5, (1 - age) * 4));
                for (int i = 0; i < line.positionCount; i++) {
                    float t = i / 28f; var point = Vector2.Lerp(anchor, Vector2.Lerp(center, end, t), wobble);
                    // sin(i·π/2) steps 0, 1, 0, −1, giving alternating links across the line.
                    line.SetPosition(i, point + side * Mathf.Sin(i * Mathf.PI / 2 + layer * 1.57f) * (.13f + layer * .04f) * wobble);
                }
            }
            else if (style == Scythe) {
                line.positionCount = 25;
                // The bulge is sin(t·π), zero at both ends and 1.45 units at the middle for layer
                // 0, growing with age.
                for (int i = 0; i < 25; i++) { float t = i / 24f; var point = Vector2.Lerp(center, end, t); float bulge = Mathf.Sin(t * Mathf.PI) * (1.45f - layer * .25f) * (.8f + age * .35f); line.SetPosition(i, point + side * bulge); }
                // Only startWidth is replaced; endWidth keeps 60% of the width set above.
                line.startWidth = layer == 0 ? .43f * alpha : .11f * alpha;
            }
            else {
                // Lightning and any other style land here.
                line.positionCount = 15;
                for (int i = 0; i < line.positionCount; i++) {
                    // Ends stay pinned by sin(t·π), and floor(age·21) rerolls the jag pattern 21
                    // times per unit of age.
                    float t = i / 14f; float jag = Mathf.Sin(t * Mathf.PI) * Mathf.Sin(i * 2.4f + Mathf.Floor(age * 21) + layer * 1.43f);
                    line.SetPosition(i, Vector2.Lerp(center, end, t) + side * jag * (.28f + layer * .065f));
                }
            }
        }
    }
}
