/*
 * Moves and draws combat projectiles every physics step. A Harmony patch counts nested entries
 * into ProjectileHit.RPCA_DoHit, so other code can ask whether damage is currently coming from a
 * projectile hit. EternalRoundMotion rides on an existing bullet: it teleports the bullet once
 * through an open portal pair and, for certain abilities, curls or homes it during its first 1.15
 * seconds. HeroMissile is a self-driven missile or short fragment that is spawned locally and
 * mirrored to other clients by RPC, and only the client that owns the source applies its impact.
 * CombatHud draws ability, ultimate, ally and status panels for locally owned players.
 */
using System;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CyroTix
{
    [HarmonyPatch(typeof(ProjectileHit), "RPCA_DoHit")]
    internal static class ProjectileDamageProbe
    {
        /// <summary>
        /// This is a depth counter rather than a bool, so a hit handled inside another hit keeps
        /// Active true until the outermost call leaves.
        /// </summary>
        private static int depth;
        internal static bool Active => depth > 0;
        private static void Prefix() { depth++; }
        /// <summary>
        /// Harmony runs a finalizer even when the patched method throws, so the counter always
        /// returns to its earlier value and Active cannot get stuck at true.
        /// </summary>
        private static void Finalizer() { depth--; }
    }

    public sealed class EternalRoundMotion : MonoBehaviour
    {
        /// <summary>
        /// This is a compiled accessor to the private lastPos field of RayCastTrail. It lets the
        /// teleport move the trail's stored position together with the bullet.
        /// </summary>
        private static readonly AccessTools.FieldRef<RayCastTrail, Vector3> LastRayPosition = AccessTools.FieldRefAccess<RayCastTrail, Vector3>("lastPos");
        private CombatState source;
        private MoveTransform movement;
        private ProjectileHit hit;
        private Ability id;
        private Ability hybrid;
        private Vector2 previous;
        private float elapsed;
        private float retarget;
        /// <summary>
        /// Set after the first portal jump, so a bullet passes through the portal pair at most
        /// once.
        /// </summary>
        private bool crossed;
        private RayCastTrail ray;
        private Player tracking;

        internal void Bind(CombatState owner, MoveTransform body, ProjectileHit impact, Ability gunId, Ability combination)
        {
            source = owner;
            movement = body;
            hit = impact;
            id = gunId;
            hybrid = combination;
            // The previous position is seeded from the body, so the portal test in the first
            // FixedUpdate has a real segment to sweep.
            previous = body.transform.position;
            ray = body.GetComponentInChildren<RayCastTrail>();
        }

        private void FixedUpdate()
        {
            // The component removes itself, not the bullet, once the owner, the body, the hit
            // component, combat or the owner's life is gone.
            if (!source || !movement || !hit || !Combat.Active || !Combat.Alive(source.Player)) { Destroy(this); return; }
            elapsed += Time.fixedDeltaTime;
            Vector2 current = movement.transform.position;
            if (!crossed && source.PortalOpen)
            {
                Vector2 entrance = source.PortalEntrance, exit = source.PortalExit;
                // The test sweeps the segment travelled since the last step, not just the current
                // point, so a fast bullet that skips over the 0.7-unit portal radius between two
                // steps is still caught.
                bool intoExit = DistanceFromTrack(entrance, current) <= .7f;
                if (intoExit || DistanceFromTrack(exit, current) <= .7f)
                {
                    // The bullet exits from the opposite portal, pushed 0.45 units along its
                    // heading so that it is not sitting inside the exit trigger the next step.
                    Vector2 output = (intoExit ? exit : entrance) + ((Vector2)movement.velocity).normalized * .45f;
                    // The jump is dropped if a wall lies between the exit portal and the landing
                    // point. The bullet keeps flying normally and can still try the portal on a
                    // later step.
                    if (!Combat.FindWall(intoExit ? exit : entrance, output).collider)
                    {
                        crossed = true;
                        movement.transform.position = output;
                        // The trail's last position is moved to the exit, so its next segment
                        // starts there instead of spanning the jump between the portals.
                        if (ray) LastRayPosition(ray) = movement.transform.position;
                        previous = output;
                        return;
                    }
                }
            }
            // This is updated only after the portal check, because DistanceFromTrack needs the
            // position from the last step.
            previous = current;
            // Steering only happens during the first 1.15 seconds, and only for Lucius or Drazhar
            // guns or an Ahriman hybrid. All other bullets only use the portal logic.
            if (elapsed > 1.15f || (id != Ability.Lucius && id != Ability.Drazhar && hybrid != Ability.Ahriman)) return;
            if (id == Ability.Drazhar)
            {
                // Drazhar bullets weave instead of homing. The turn per step is
                // sin(elapsed*24)*80*dt degrees, so at a 0.02 s step the heading swings by at most
                // 1.6 degrees per step, alternating about every 0.13 s.
                float roll = Mathf.Sin(elapsed * 24f) * 80f * Time.fixedDeltaTime;
                movement.velocity = Quaternion.Euler(0f, 0f, roll) * movement.velocity;
                return;
            }
            // The target is chosen again only every 0.13 s. Between searches the bullet keeps
            // steering toward the last pick.
            if (Time.time >= retarget)
            {
                retarget = Time.time + .13f; tracking = null;
                float nearest = 7f;
                foreach (Player p in Combat.Nearby(source.Player, current, 7f))
                {
                    Vector2 offset = (Vector2)p.transform.position - current;
                    // The target must be closer than the current best, starting at 7 units, and
                    // lie within the forward cone where the dot product with the heading is at
                    // least 0.6. Players behind or far off to the side of the bullet are ignored.
                    if (offset.magnitude >= nearest || Vector2.Dot(offset.normalized, ((Vector2)movement.velocity).normalized) < .6f) continue;
                    nearest = offset.magnitude; tracking = p;
                }
            }
            // A null or dead target stops steering for this step. The velocity is left unchanged.
            if (!Combat.Alive(tracking)) return;
            Vector2 velocity = movement.velocity;
            Vector2 direction = ((Vector2)tracking.transform.position - current).normalized;
            float strength = hybrid == Ability.Fulgrim ? 3f : 1.75f;
            // The heading blends toward the target by strength*dt, for example 1.75*0.02 = 0.035
            // of the way per step, or 0.06 with a Fulgrim hybrid. Renormalising and multiplying by
            // the old magnitude keeps the bullet's speed unchanged.
            movement.velocity = Vector2.Lerp(velocity.normalized, direction, strength * Time.fixedDeltaTime).normalized * velocity.magnitude;
        }
        /// <summary>
        /// Returns the distance from center to the closest point on the segment from previous to
        /// current. The projection factor is clamped to 0..1, so points beyond either end measure
        /// to that endpoint.
        /// </summary>
        private float DistanceFromTrack(Vector2 center, Vector2 current)
        {
            Vector2 span = current - previous;
            // A segment shorter than 0.01 units is treated as a point, which avoids dividing by a
            // near-zero squared length.
            if (span.sqrMagnitude < .0001f) return Vector2.Distance(center, current);
            float amount = Mathf.Clamp01(Vector2.Dot(center - previous, span) / span.sqrMagnitude);
            // For example, with previous (0,0), current (2,0) and center (1,0.5), the factor is
            // 0.5, the closest point is (1,0) and the distance is 0.5, which is inside the 0.7
            // portal radius.
            return Vector2.Distance(previous + span * amount, center);
        }
    }

    public sealed class HeroMissile : MonoBehaviour
    {
        private Player source, target, excluded;
        private bool fragment;
        private float fragmentDamage;
        private Ability id;
        private HeroRule rule;
        private Vector2 axis;
        private float dieAt;
        private int point;

        internal static void Launch(Player player, Ability id, HeroRule rule, Vector2 from, Vector2 aim, Player homing)
        {
            // An aim vector shorter than 0.1 units gives no usable direction, so no missile is
            // launched.
            if (aim.sqrMagnitude < .01f) return;
            Vector2 direction = aim.normalized, centre = from + direction * .46f;
            Spawn(player, homing, id, rule, centre, direction);
            // The local copy is spawned first. Other clients receive the same start point and
            // direction, plus -1 when there is no homing target.
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
                NetworkingManager.RPC_Others(typeof(HeroMissile), nameof(Replicate), Plugin.Point, player.data.view.ViewID, homing ? homing.data.view.ViewID : -1, (int)id, centre, direction);
        }
        internal static void LaunchFragment(Player player, Ability id, Vector2 from, Vector2 direction, Player excluded, float damage, bool guide)
        {
            Vector2 axis = direction.normalized;
            // With guide set, the fragment takes the first player from Combat.Nearby within 6
            // units who is not excluded and lies within a narrow cone where the dot product is
            // above 0.7. This is first in Nearby's order, not necessarily the nearest.
            Player target = guide ? Combat.Nearby(player, from, 6f).Where(p => p != excluded && Vector2.Dot(axis, ((Vector2)p.transform.position - from).normalized) > .7f).FirstOrDefault() : null;
            Vector2 centre = from + axis * .38f;
            Spawn(player, target, id, null, centre, axis).SetFragment(excluded, damage);
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode)
                NetworkingManager.RPC_Others(typeof(HeroMissile), nameof(ReplicateFragment), Plugin.Point, player.data.view.ViewID, target ? target.data.view.ViewID : -1, excluded ? excluded.data.view.ViewID : -1, (int)id, centre, axis, damage);
        }
        [UnboundRPC]
        private static void ReplicateFragment(int point, int sourceId, int targetId, int excludedId, int ability, Vector2 origin, Vector2 axis, float damage)
        {
            // Incoming fragments are rejected if the Point does not match, if combat is inactive,
            // if the ability is outside 0..149, if the damage is not within (0,20] (which also
            // rejects NaN), or if the axis is not close to unit length.
            if (point != Plugin.Point || !Combat.Active || ability < 0 || ability >= 150 || !(damage > 0f) || damage > 20f || !(axis.sqrMagnitude > .98f) || !(axis.sqrMagnitude < 1.02f)) return;
            // Fragments from a player this client owns are skipped, because the sender already
            // spawned its own copy locally.
            Player owner = Combat.Find(sourceId); if (!Combat.Alive(owner) || Combat.Owns(owner)) return;
            Spawn(owner, Combat.Find(targetId), (Ability)ability, null, origin, axis).SetFragment(Combat.Find(excludedId), damage);
        }
        /// <summary>
        /// A fragment lives only 0.44 s, replacing the 2.4 s default set by Spawn, and ignores the
        /// player it split from.
        /// </summary>
        private void SetFragment(Player skip, float damage) { excluded = skip; fragment = true; fragmentDamage = damage; dieAt = Time.time + .44f; }

        [UnboundRPC]
        private static void Replicate(int point, int sourceId, int targetId, int ability, Vector2 from, Vector2 dir)
        {
            // Besides the same sanity checks as fragments, a replicated missile needs a hero rule
            // for the ability, because FixedUpdate reads rule.Power for non-fragments.
            if (point != Plugin.Point || !Combat.Active || ability < 0 || ability >= 150 || !(dir.sqrMagnitude > .98f) || !(dir.sqrMagnitude < 1.02f) || !HeroRules.TryGet((Ability)ability, out HeroRule rule)) return;
            Player owner = Combat.Find(sourceId); if (!Combat.Alive(owner) || Combat.Owns(owner)) return;
            Spawn(owner, targetId < 0 ? null : Combat.Find(targetId), (Ability)ability, rule, from, dir);
        }
        private static HeroMissile Spawn(Player source, Player target, Ability id, HeroRule rule, Vector2 from, Vector2 axis)
        {
            GameObject obj = new GameObject("Grimdark psychic missile");
            obj.transform.position = from;
            HeroMissile missile = obj.AddComponent<HeroMissile>();
            // point records the Plugin.Point value at spawn time. FixedUpdate destroys the missile
            // once Plugin.Point differs from it.
            missile.source = source; missile.target = target; missile.id = id; missile.axis = axis; missile.rule = rule; missile.dieAt = Time.time + 2.4f; missile.point = Plugin.Point;
            int shape = CharacterAmmo.TryGet(id, out AmmoSpec spec) ? spec.Shape : 2;
            // Fragments, which have no rule, get the smaller 0.25 visual scale, and full missiles
            // get 0.58.
            if (Plugin.FxEnabled) RoundVisual.Create(obj.transform, id, shape, rule == null ? .25f : .58f, false);
            return missile;
        }
        private void FixedUpdate()
        {
            if (!Combat.Active || point != Plugin.Point || !Combat.Alive(source) || Time.time >= dieAt) { Destroy(gameObject); return; }
            Vector2 from = transform.position;
            if (Combat.Alive(target))
            {
                Vector2 desired = ((Vector2)target.transform.position - from).normalized;
                axis = Vector2.Lerp(axis, desired, Mathf.Clamp01(Time.fixedDeltaTime * 6f)).normalized;
            }
            // The fragment check comes first so rule.Power is never read for fragments, whose rule
            // is null. Speeds are in units per second, for example 17*0.02 = 0.34 units per step.
            float distance = fragment ? 17f : rule.Power == Power.Fan ? 17f : rule.Power == Power.Hive ? 10f : 14f;
            Vector2 next = from + axis * distance * Time.fixedDeltaTime;
            RaycastHit2D wall = Combat.FindWall(from, next);
            // The step is cut short at the first wall, and hitting a wall counts as an impact
            // below.
            if (wall.collider) next = wall.point;
            float length = Vector2.Distance(from, next);
            Player hit = PlayerManager.instance ? PlayerManager.instance.players.Where(p => p != excluded && Combat.Alive(p) && Combat.Enemy(source, p)).OrderBy(p => ((Vector2)p.transform.position - from).sqrMagnitude).FirstOrDefault(p =>
            {
                Vector2 relative = (Vector2)p.transform.position - from;
                float along = Vector2.Dot(relative, axis);
                // A player is hit if their centre projects from 0.22 behind the start to 0.28 past
                // the end of this step, within 0.67 units of the path (0.67 squared is 0.4489),
                // and in line of sight. The closest such enemy wins.
                return along >= -.22f && along <= length + .28f && (relative - axis * along).sqrMagnitude < .4489f && Combat.Visible(from, p);
            }) : null;
            transform.position = next;
            transform.rotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(axis.y, axis.x) * Mathf.Rad2Deg);
            // If nothing was struck, the missile keeps flying. Otherwise it is destroyed on every
            // client after the effects below.
            if (!hit && !wall.collider) return;
            // Only the client that owns the source applies damage or effects, so mirrored copies
            // on other clients are visual only.
            if (Combat.Owns(source))
            {
                CombatState state = source.GetComponent<CombatState>();
                if (state != null && state.Acting)
                {
                    // Full missiles hand the impact point and the possibly null player to
                    // MissileImpact, so wall hits still trigger it. Fragments deal bonus damage
                    // only when they strike a player.
                    if (!fragment) state.MissileImpact(id, rule, next, hit);
                    else if (hit) Combat.Bonus(source, hit, fragmentDamage, id, 2f, false, true);
                }
            }
            Destroy(gameObject);
        }
    }

    public sealed class CombatHud : MonoBehaviour
    {
        private GUIStyle title;

        private void OnGUI()
        {
            // Drawing happens only on the Repaint event, so the panels are not laid out again for
            // input events in the same frame.
            if (!Plugin.ShowHud || !Combat.Active || !PlayerManager.instance || Event.current.type != EventType.Repaint) return;
            // The style is built lazily inside OnGUI, because GUI.skin can only be read during a
            // GUI call.
            if (title == null)
            {
                title = new GUIStyle(GUI.skin.label) { fontSize = 15 };
                if (Plugin.Russian && Localization.HudFont) title.font = Localization.HudFont;
                title.normal.textColor = new Color(.98f, .92f, .82f);
            }
            int index = 0;
            foreach (Player player in PlayerManager.instance.players)
            {
                // Ability.Count stands for no selected hero. Only locally owned, living players
                // with a valid hero rule get the full panel.
                if (Combat.Owns(player) && Combat.Alive(player) && player.GetComponent<CombatState>() is CombatState owned && owned.Selected != Ability.Count && HeroRules.TryGet(owned.Selected, out HeroRule rule))
                {
                    // Each panel takes a 150-pixel row, and index is shared with the status-only
                    // rows below, so rows stack without overlapping.
                    float top = 18f + index++ * 150f;
                    Color old = GUI.color;
                    GUI.color = new Color(.055f, .064f, .077f, .93f);
                    GUI.DrawTexture(new Rect(20f, top, 382f, 140f), Texture2D.whiteTexture);
                    float ready = owned.Cooldown(owned.Selected);
                    GUI.color = HeroVisuals.Tint(owned.Selected);
                    // The bar fills as the cooldown runs out. For example, with a 10 s cooldown
                    // and 2.5 s left, it is 0.75 * 319 = 239.25 pixels wide.
                    GUI.DrawTexture(new Rect(24f, top + 43f, 319f * Mathf.Clamp01(1f - ready / rule.Cooldown), 3f), Texture2D.whiteTexture);
                    GUI.color = Color.white;
                    Visuals.DrawCollectionArt(new Rect(25f, top + 4f, 44f, 39f), owned.Selected);
                    // Active time takes priority over cooldown, and "Ready" shows only when
                    // neither is above zero.
                    string state = owned.Remaining > 0f ? Localization.Text("Активно ", "Active ") + owned.Remaining.ToString("0.0") + Localization.Text(" с", " s") : ready > 0 ? Localization.Text("Откат ", "Cooldown ") + ready.ToString("0.0") + Localization.Text(" с", " s") : Localization.Text("Готово", "Ready");
                    GUI.Label(new Rect(74f, top + 2f, 320f, 23f), rule.Label + (owned.Evolved(owned.Selected) ? " II" : "") + "   " + state, title);
                    GUI.Label(new Rect(74f, top + 23f, 325f, 20f), Localization.Text("Блок — активировать · Вниз + блок — смена", "Block — activate · Down + block — cycle"), title);
                    GUI.color = old;
                    if (BattleSystems.Ultimates.TryGetValue(owned.Selected, out Ultimate ultimate))
                    {
                        float charge = owned.UltimateCharge;
                        Color tint = BattleSystems.Colors[(int)ultimate.Effect];
                        CollectionScreen.Fill(new Rect(25f, top + 68f, 369f * charge, 3f), tint);
                        // A charge of 0.999 or more counts as full and shows the activation input
                        // instead of a percentage, which avoids a rounded 100% that cannot yet be
                        // used.
                        GUI.Label(new Rect(28f, top + 45f, 370f, 22f), ultimate.Name + " · " + (charge >= .999f ? Localization.Text("Вверх + блок", "Up + block") : charge.ToString("0%")), title);
                    }
                    GUI.Label(new Rect(28f, top + 72f, 370f, 21f), CharacterAmmo.RoundName(owned), title);
                    // The ally line appears for heroes that can summon, and also for any player
                    // who still has allies. The summon timer part shows only when summoning is
                    // possible.
                    if (CombatState.CanSummon(owned.Selected) || BattleAlly.Count(player) > 0)
                    {
                        float remaining = owned.AllyRemaining(owned.Selected);
                        GUI.Label(new Rect(28f, top + 93f, 370f, 22f), owned.AllyOrderLabel + " · " + BattleAlly.Count(player) + "/4" + (CombatState.CanSummon(owned.Selected) ? remaining > 0f ? "  |  " + remaining.ToString("0.0") + Localization.Text(" с", " s") : "  |  " + Localization.Text("Прыжок + блок", "Jump + block") : ""), title);
                    }
                    DrawStatuses(owned.StatusIds().ToArray(), top + 116f);
                    continue;
                }
                // Owned players without a hero panel still get a row of status chips, but only if
                // they have at least one status.
                if (!player || !Combat.Owns(player) || !Combat.Alive(player) || player.GetComponent<CombatState>() is not CombatState state2) continue;
                int[] statuses = state2.StatusIds().ToArray();
                if (statuses.Length == 0) continue;
                DrawStatuses(statuses, 18f + index++ * 150f);
            }
        }
        private void DrawStatuses(int[] statuses, float y)
        {
            float left = 26f;
            foreach (int a in statuses)
            {
                string text = Localization.Text(BattleSystems.Ru[a], BattleSystems.En[a]);
                float width = title.CalcSize(new GUIContent(text)).x + 14f;
                // Multiplying the Color by 0.56 also scales its alpha, so the chip background is
                // darker and more see-through than the status colour.
                CollectionScreen.Fill(new Rect(left, y, width, 20f), BattleSystems.Colors[a] * .56f);
                GUI.Label(new Rect(left + 5f, y, width - 6f, 20f), text, title);
                // The chips are laid out left to right from x = 26, each sized to its text plus 14
                // pixels, with a 4-pixel gap. A long list is not wrapped.
                left += width + 4f;
            }
        }
    }
}
