/*
 * Adds per-round behaviour for two technology forms, driven each physics step on the owning
 * client. Unchained rounds pause between 0.36 s and 0.52 s of life, then resume their saved
 * velocity. They also sample their position into a fixed path buffer that Recall can later retrace
 * backward. Civilized rounds are re-aimed every step by the owner's guidance while keeping their
 * speed. A round is removed as soon as its owner stops acting, changes revision, or selects
 * another ability.
 */
using UnityEngine;

namespace CyroTix;

/// <summary>Technology-for-All guidance and Unchained reverse-time flight.</summary>
public sealed class TechRound : MonoBehaviour
{
    private CombatState owner;
    private MoveTransform body;
    private ProjectileHit impact;
    private int form = -1;
    private int revision = -1;
    /// <summary>
    /// Samples are taken every 0.045 s of lifetime, so the 48 slots cover about 2.16 s of flight,
    /// after which recording stops.
    /// </summary>
    private readonly Vector2[] path = new Vector2[48];
    private int recorded;
    /// <summary>
    /// Index of the next waypoint while retracing; -1 means the round is not returning.
    /// </summary>
    private int returning = -1;
    private float lifetime;
    private float sample;
    private float recallUntil;
    private Vector2 resume;

    /// <summary>
    /// True while this component writes velocity directly, either during a recall or during the
    /// Unchained pause window.
    /// </summary>
    internal bool HoldsSteering => form == (int)TechnologyForm.Unchained
        && (returning >= 0 || (lifetime >= .36f && lifetime < .52f));

    internal void Bind(CombatState source, MoveTransform movement, ProjectileHit hit)
    {
        owner = source;
        body = movement;
        impact = hit;
        form = source.TechnologyForm;
        revision = source.TechnologyRevision;
        // Form and revision are captured here; a later revision change on the owner ends the round
        // in FixedUpdate.
        owner.RegisterTechnologyRound(this);
    }

    /// <summary>Retrace the recorded path backward toward where the round started.</summary>
    internal void Recall()
    {
        if (form != (int)TechnologyForm.Unchained || recorded < 3 || returning >= 0) return;
        // Retracing starts from the second-to-last sample, because the last one lies close to
        // where the round already is. At least three samples are needed so some path remains
        // behind it.
        returning = recorded - 2;
        recallUntil = Time.time + 2.2f;
    }

    /// <summary>Turn the round toward a new direction at its current speed.</summary>
    internal void Reorient(Vector2 direction)
    {
        if (body && returning < 0) body.velocity = direction * body.velocity.magnitude;
    }

    private void FixedUpdate()
    {
        if (!owner || !body || !impact || !Combat.Owns(owner.Player)) return;
        // Rounds that now belong to another player, or were reflected less than 0.5 s ago, are
        // left alone.
        if (impact.ownPlayer != owner.Player || impact.sinceReflect < .5f) return;
        if (!owner.Acting || owner.TechnologyRevision != revision
            || owner.Selected != Ability.DarkAgeHumanity)
        {
            AllyBulletInterceptor.RemoveRound(impact);
            return;
        }
        lifetime += Time.fixedDeltaTime;
        if (returning >= 0)
        {
            Vector2 current = body.transform.position;
            while (returning >= 0 && (path[returning] - current).sqrMagnitude <= .36f) returning--;
            if (returning >= 0 && Time.time < recallUntil)
            {
                Vector2 target = path[returning];
                if (!Combat.FindWall(current, target).collider)
                {
                    body.velocity = Vector2.ClampMagnitude((target - current) * 29f, 76f);
                    return;
                }
            }

            // The recall ends when it runs out of waypoints, hits the 2.2 s limit, or finds a wall
            // on the way to the next waypoint.
            returning = -1;
            return;
        }

        // Unchained rounds halt briefly, then resume their earlier velocity.
        if (form == (int)TechnologyForm.Unchained && lifetime >= .36f && lifetime < .52f)
        {
            // Only a velocity that is not near zero is saved, so later pause steps don't overwrite
            // the stored heading with zero.
            if (body.velocity.sqrMagnitude > .02f) resume = body.velocity;
            body.velocity = Vector2.zero;
            return;
        }

        if (resume != Vector2.zero && lifetime >= .52f)
        {
            body.velocity = resume;
            resume = Vector2.zero;
        }

        if (form == (int)TechnologyForm.Unchained && recorded < path.Length && sample <= lifetime)
        {
            path[recorded++] = body.transform.position;
            sample = lifetime + .045f;
        }

        // Civilized rounds follow the owner's guidance at their current speed.
        if (body.velocity.sqrMagnitude < .01f || form != (int)TechnologyForm.Civilized) return;
        Vector2 travel = body.velocity;
        body.velocity = owner.TechnologyGuidance(body.transform.position, travel.normalized, Time.fixedDeltaTime)
            * travel.magnitude;
    }
}
