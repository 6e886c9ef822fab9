/*
 * Keeps short-lived deflection zones for the DarkKing hero. Leave spawns one locally, plays its
 * effect and tells other clients through an Unbound RPC. Receive checks the message's point,
 * duration, coordinates and sender before spawning the same zone. Deflect bends a shot through at
 * most one eligible zone per call, and each zone removes itself from the shared live set when
 * destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;

namespace CyroTix
{
    // A short-lived tear left behind by the Dark King. Enemy shots passing close to it,
    // with no wall in between, are bent aside and slowed.
    internal sealed class SpatialTrace : MonoBehaviour
    {
        /// <summary>
        /// Every live zone from every owner; entries leave the set in OnDestroy.
        /// </summary>
        static readonly HashSet<SpatialTrace> live = new HashSet<SpatialTrace>();
        /// <summary>
        /// Shots this zone has already bent. Each shot is bent at most once per zone, and a zone
        /// bends at most 12 shots.
        /// </summary>
        readonly HashSet<MoveTransform> affected = new HashSet<MoveTransform>();
        Player owner; int point; float expiry;

        internal static void Leave(Player player, Vector2 center, float seconds)
        {
            Spawn(player, center, seconds);
            HeroVisuals.Emit(Ability.DarkKing, center, center + Vector2.up * 1.6f, 47, seconds);
            if (Plugin.Online)
                NetworkingManager.RPC_Others(typeof(SpatialTrace), nameof(Receive),
                    Plugin.Point, player.data.view.ViewID, center, seconds);
        }

        [UnboundRPC]
        private static void Receive(int point, int view, Vector2 center, float seconds)
        {
            // The negated comparisons also reject NaN, since any comparison with NaN is false.
            // Durations must lie in 1.65–2.4 s and the center within ±36 by ±20.
            if (!Combat.Active || point != Plugin.Point || !(seconds >= 1.65f) || !(seconds <= 2.4f)
                || !(Mathf.Abs(center.x) <= 36f) || !(Mathf.Abs(center.y) <= 20f)) return;
            Player player = Combat.Find(view);
            if (!Combat.Alive(player) || Combat.Owns(player)) return;
            CombatState state = player.GetComponent<CombatState>();
            // Only a player whose active hero is DarkKing can have a remote zone spawned for them.
            if (state == null || state.ActiveHero != Ability.DarkKing) return;
            Spawn(player, center, seconds);
        }

        static void Spawn(Player player, Vector2 center, float seconds)
        {
            int own = 0;
            foreach (var trace in live)
                if (trace && trace.owner == player && trace.point == Plugin.Point
                    && trace.expiry > Time.time) own++;
            // Each player may have at most 3 unexpired zones in the current point; a fourth
            // request is dropped and does not replace the oldest.
            if (own >= 3) return;
            SpatialTrace instance = new GameObject("Grimdark spatial imprint")
            { transform = { position = center } }.AddComponent<SpatialTrace>();
            instance.owner = player; instance.point = Plugin.Point;
            instance.expiry = Time.time + seconds; live.Add(instance);
        }

        internal static void Deflect(Player shooter, Vector2 position, MoveTransform shot)
        {
            foreach (var trace in live)
            {
                // A zone is skipped if it is destroyed, from another point, expired, not hostile
                // to the shooter, or already at its 12-shot limit.
                if (!trace || trace.point != Plugin.Point || Time.time >= trace.expiry
                    || !Combat.Enemy(trace.owner, shooter) || trace.affected.Count >= 12) continue;
                Vector2 center = trace.transform.position;
                float radius = 2.8f;
                Vector2 away = position - center; if (away.sqrMagnitude > radius * radius) continue;
                // A wall between the zone's center and the shot blocks the bend.
                if (Combat.FindWall(center, position).collider) continue;
                // A shot this zone has already bent moves on to the other zones instead.
                if (!trace.affected.Add(shot)) continue;
                // Bend the shot around the tear and slow it.
                shot.velocity = Quaternion.Euler(0, 0, 28f * (away.y < 0f ? -1f : 1f))
                    * shot.velocity * .67f;
                // Only one zone acts per call, even if several overlap.
                break;
            }
        }

        private void Update()
        {
            // A zone is destroyed when combat ends, the point changes, its owner dies, it expires,
            // or its owner is no longer DarkKing.
            if (!Combat.Active || point != Plugin.Point || !Combat.Alive(owner)
                || Time.time >= expiry) { Destroy(gameObject); return; }
            CombatState state = owner.GetComponent<CombatState>();
            if (state == null || state.ActiveHero != Ability.DarkKing) Destroy(gameObject);
        }

        private void OnDestroy() { live.Remove(this); }
    }
}
