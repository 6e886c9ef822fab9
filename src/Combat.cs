/*
 * Shared combat helpers: checks for liveness, ownership and enmity, line-of-sight and area
 * queries, and the networked paths for stasis and bonus damage. Effects land only on the client
 * that owns the target. When the target is remote, the parameters travel by RPC tagged with
 * Plugin.Point, and the receiver rechecks ranges and player state before applying them. ApplyBonus
 * sets the Periodic and Secondary flags around its DoDamage call, so damage hooks can tell bonus
 * hits from ordinary ones.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace CyroTix
{
    internal static class Combat
    {
        /// <summary>
        /// Also true when the current game mode handler is named Sandbox.
        /// </summary>
        internal static bool Active => Plugin.InBattle || GameModeManager.CurrentHandler?.Name == "Sandbox";
        internal static bool Alive(Player player) => player && player.data != null && player.data.isPlaying && !player.data.dead
            && !player.data.healthHandler.isRespawning && player.data.health >= 0f;
        /// <summary>
        /// With no room, or in offline mode, every existing player counts as locally owned;
        /// otherwise only players whose view is mine do.
        /// </summary>
        internal static bool Owns(Player player) => player && (PhotonNetwork.CurrentRoom == null || PhotonNetwork.OfflineMode || player.data.view.IsMine);
        /// <summary>
        /// A player is never its own enemy, teammates are never enemies, and a missing player on
        /// either side gives false.
        /// </summary>
        internal static bool Enemy(Player a, Player b) => a && b && a != b && a.teamID != b.teamID;
        /// <summary>
        /// Reuses an existing component, so repeated calls never add a second one.
        /// </summary>
        internal static CombatState Attach(Player player)
        {
            CombatState state = player.GetComponent<CombatState>();
            return state ? state : player.gameObject.AddComponent<CombatState>();
        }
        internal static void Invalidate(Player player, Ability ability)
        {
            if (player) player.GetComponent<CombatState>()?.Invalidate(ability);
        }
        internal static void ClearPlayers()
        {
            if (!PlayerManager.instance) return;
            // Resets each player's combat state with the flag true; players without a CombatState
            // are skipped.
            foreach (var player in PlayerManager.instance.players.ToArray()) if (player) player.GetComponent<CombatState>()?.ResetState(true);
        }
        internal static List<Player> Nearby(Player source, Vector2 center, float radius)
        {
            var hits = new List<Player>();
            if (!PlayerManager.instance) return hits;
            foreach (var target in PlayerManager.instance.players) if (Enemy(source, target) && Alive(target)
                && ((Vector2)target.transform.position - center).sqrMagnitude <= radius * radius && Visible(center, target)) hits.Add(target);
            return hits;
        }
        internal static bool Visible(Vector2 from, Player target)
        {
            var hit = FindWall(from, target.transform.position);
            return !hit.collider;
        }
        internal static RaycastHit2D FindWall(Vector2 from, Vector2 to)
        {
            // Tries the 16-slot buffer first. A full buffer may mean more hits were cut off, so
            // the cast is repeated with LinecastAll to collect every hit.
            int count = Physics2D.LinecastNonAlloc(from, to, wallHits, wallMask);
            var hits = wallHits;
            if (count == wallHits.Length) { hits = Physics2D.LinecastAll(from, to, wallMask); count = hits.Length; }
            RaycastHit2D nearest = default;
            for (int i = 0; i < count; i++)
            {
                var candidate = hits[i].collider;
                // Triggers and colliders under a Player do not count as walls.
                if (!candidate || candidate.isTrigger || candidate.GetComponentInParent<Player>()) continue;
                // Keeps the smallest fraction, which is the hit nearest to from. A result whose
                // collider is still null means the line is clear.
                if (!nearest.collider || hits[i].fraction < nearest.fraction) nearest = hits[i];
            }
            return nearest;
        }
        internal static Player Find(int viewId)
        {
            PhotonView view = PhotonView.Find(viewId);
            return view ? view.GetComponent<Player>() : null;
        }

        /// <summary>
        /// Applies an impulse of the given size toward center, and does nothing to allies or
        /// targets that are not alive.
        /// </summary>
        internal static void Pull(Player source, Player target, Vector2 center, float force)
        {
            if (Enemy(source, target) && Alive(target))
                target.data.healthHandler.CallTakeForce((center - (Vector2)target.transform.position).normalized * force, ForceMode2D.Impulse, true, false, 0.1f);
        }
        internal static void ApplyStasis(Player source, Player target, Ability id, float slow, float freeze)
        {
            // Only the source's owner starts stasis, and a blocking target is unaffected.
            if (!Active || !Owns(source) || !Alive(target) || !Enemy(source, target) || target.data.block.IsBlocking()) return;
            // Trazyn passes 0.24 as the third Stasis argument; every other ability passes zero.
            if (Owns(target)) Attach(target).Stasis(slow, freeze, id == Ability.Trazyn ? 0.24f : 0f);
            else NetworkingManager.RPC(typeof(Combat), nameof(ReceiveStasis), Plugin.Point, source.data.view.ViewID, target.data.view.ViewID,
                (int)id, slow, freeze);
            // The visual runs on the source's client for the longer of the two durations, whether
            // the effect was applied locally or sent.
            HeroVisuals.Attach(id, target, 6, Mathf.Max(slow, freeze));
        }
        [UnboundRPC]
        private static void ReceiveStasis(int point, int sourceId, int targetId, int id, float slow, float freeze)
        {
            // Accepts slow in 0–4 and freeze in 0–2. The negated comparisons also reject NaN, and
            // a Point value different from the local one discards the message.
            if (!Active || point != Plugin.Point || !(slow >= 0f) || !(slow <= 4f) || !(freeze >= 0f) || !(freeze <= 2f)) return;
            var source = Find(sourceId); var target = Find(targetId);
            if (Owns(target) && Alive(target) && Enemy(source, target) && !target.data.block.IsBlocking())
                Attach(target).Stasis(slow, freeze, id == (int)Ability.Trazyn ? 0.24f : 0f);
        }
        /// <summary>
        /// Example: a DarkKing direct hit uses 105 times the direct damage profile. Other gods use
        /// 12 times DivineDraft.Strength times the profile, and non-gods use the profile alone.
        /// </summary>
        private static float DivineDamageFactor(Ability id, bool periodic)
        {
            if (id == Ability.DarkKing) return (periodic ? 55f : 105f) * PowerProfiles.Damage(periodic);
            if (id == Ability.DarkAgeHumanity) return (periodic ? 35f : 58f) * PowerProfiles.Damage(periodic);
            return !DivineDraft.IsGod(id) ? PowerProfiles.Damage(periodic) : (periodic ? 8f : 12f) * DivineDraft.Strength * PowerProfiles.Damage(periodic);
        }
        internal static void Bonus(Player source, Player target, float damage, Ability ability, float push = 0f, bool periodic = false, bool scale = true)
        {
            if (!Active || !Alive(target) || !Enemy(source, target) || damage <= 0f) return;
            if (scale && Owns(source) && source.GetComponent<CombatState>() is CombatState state
                && HeroRules.TryGet(ability, out _))
            {
                // Only hero abilities from a locally owned source scale by special power, and this
                // happens before the cap.
                float power = state.SpecialPower(ability); damage *= power; push *= power;
            }
            float factor = DivineDamageFactor(ability, periodic);
            // Damage is capped at 48 before the factor is applied, and push is capped at 14.
            // Example: 60 damage with factor 2 becomes 48 × 2 = 96.
            damage = Mathf.Min(damage, 48f) * factor; push = Mathf.Min(push, 14f);
            if (Owns(target)) ApplyBonus(source, target, damage, ability, push, periodic);
            else NetworkingManager.RPC(typeof(Combat), nameof(ReceiveBonus), Plugin.Point, source.data.view.ViewID,
                target.data.view.ViewID, damage, (int)ability, push, periodic);
        }
        [UnboundRPC]
        private static void ReceiveBonus(int point, int sourceId, int targetId, float damage, int ability, float push, bool periodic)
        {
            // The receiver recomputes the same cap from the ability's factor and drops any damage
            // above 48 times that factor, along with out-of-range ids and push values.
            if (!Active || point != Plugin.Point || ability < 0 || ability >= (int)Ability.Count || !(damage > 0f) || !(damage <= 48f * DivineDamageFactor((Ability)ability, periodic))
                || !(push >= 0f) || !(push <= 14f)) return;
            var source = Find(sourceId); var target = Find(targetId);
            if (Owns(target) && Alive(target) && Enemy(source, target)) ApplyBonus(source, target, damage, (Ability)ability, push, periodic);
        }
        private static void ApplyBonus(Player source, Player target, float damage, Ability ability, float push, bool periodic)
        {
            // Blocking is checked again on the target's own client at the moment of applying.
            if (target.data.block.IsBlocking()) return;
            Vector2 direction = ((Vector2)(target.transform.position - source.transform.position)).normalized;
            // Falls back to up when source and target overlap, so the damage vector never
            // collapses to zero.
            if (direction == Vector2.zero) direction = Vector2.up;
            float before = target.data.health;
            // Saves Periodic and raises the depth counter, so nested bonus damage inside DoDamage
            // sees the correct flags. The finally block restores both even if DoDamage throws.
            bool previousPeriodic = Periodic; Periodic = periodic; secondaryDepth++;
            try
            {
                Color color = Cards.Palette[Cards.Specs[(int)ability].Faction];
                target.data.healthHandler.DoDamage(direction * damage, target.transform.position, color, null, source, false, true);
                // Broadcasts the visual and applies knockback only when health actually fell or
                // the target died.
                if (target.data.health < before || target.data.dead)
                {
                    Visuals.Broadcast(ability, target.transform.position, .75f);
                    if (push > 0f && Alive(target)) target.data.healthHandler.CallTakeForce(direction * push, ForceMode2D.Impulse, true, false, 0.1f);
                }
            }
            finally { secondaryDepth--; Periodic = previousPeriodic; }
        }
        internal static bool Periodic { get; private set; }
        internal static bool Secondary => secondaryDepth != 0;
        private static int secondaryDepth;
        /// <summary>
        /// Fixed 16-slot buffer reused by every FindWall call.
        /// </summary>
        private static readonly RaycastHit2D[] wallHits = new RaycastHit2D[16];
        private static readonly int wallMask = LayerMask.GetMask("Default", "IgnorePlayer");
    }
}
