/*
 * Acts on one fired projectile each physics step while combat is active and Plugin.Point still
 * matches its value at Bind. When Combat.Owns the shooter, it tries in order a guard reaction, a
 * single mid-air hold, removal by an opposing field, then deflection. A held projectile is listed
 * in a shared set that makes MoveTransform skip its Update. The hold ends when it expires, when
 * the point changes or combat stops, or when the component is disabled.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace CyroTix;

public sealed class ArcFieldRound : MonoBehaviour
{
    /// <summary>
    /// Shared by every instance; each MoveTransform in this set has its Update skipped by the
    /// prefix below, which freezes its motion.
    /// </summary>
    private static readonly HashSet<MoveTransform> suspended = new();

    [HarmonyPatch(typeof(MoveTransform), "Update")]
    private static class ChronologySuspension
    {
        private static bool Prefix(MoveTransform __instance) => !suspended.Contains(__instance);
    }

    private Player shooter;
    private MoveTransform body;
    private ProjectileHit impact;
    private Vector3 releaseVelocity;
    private float heldUntil;
    private int point;
    private bool heldOnce;
    private bool paused;

    internal bool IsHeld => paused && Time.time < heldUntil;

    internal void Bind(Player owner, MoveTransform movement, ProjectileHit hit)
    {
        shooter = owner;
        body = movement;
        impact = hit;
        point = Plugin.Point;
    }

    private void FixedUpdate()
    {
        if (!body || !impact) return;

        // If combat stops or Plugin.Point changes, an active hold is released and no new effect is
        // applied.
        bool live = Combat.Active && point == Plugin.Point;
        if (paused)
        {
            if (live && IsHeld)
            {
                body.velocity = Vector3.zero;
                return;
            }

            ReleaseHold();
            return;
        }

        if (!live || !Combat.Owns(shooter)) return;

        Vector2 at = body.transform.position;
        if (impact.ownPlayer == shooter && CombatState.GuardWarRound(shooter, at, body, impact))
        {
            return;
        }

        // Because of heldOnce, a projectile is held only once, for 0.48 s; its velocity is saved
        // and restored on release.
        if (!heldOnce && CombatState.ArrestsProjectile(shooter, at))
        {
            heldOnce = paused = true;
            heldUntil = Time.time + 0.48f;
            releaseVelocity = body.velocity;
            suspended.Add(body);
            body.velocity = Vector3.zero;
            SyncProjectile sync = body.GetComponent<SyncProjectile>();
            if (sync) sync.active = true;
            return;
        }

        if (CombatState.AffectRound(shooter, at, body))
        {
            AllyBulletInterceptor.RemoveRound(impact);
            return;
        }

        CombatState.DeflectTechnologyNode(shooter, at, body);
        SpatialTrace.Deflect(shooter, at, body);
    }

    private void ReleaseHold()
    {
        if (body && paused) body.velocity = releaseVelocity;
        // The reference check still runs for a destroyed body, so it is never left in the shared
        // set.
        if ((object)body != null) suspended.Remove(body);
        paused = false;
    }

    private void OnDisable() => ReleaseHold();
}
