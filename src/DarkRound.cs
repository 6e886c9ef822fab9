/*
 * Steers King's rounds according to the owner's dark phase at the moment each round is bound.
 * Reversal rounds turn back toward their owner after 0.46 s and are removed on arrival, feeding
 * worship. Interdict rounds hover, resume, then home on a marked target. On the owning client they
 * also join a static per-owner list, where each round pulses a link to the next one. Every step
 * the round is removed if the owner stops acting, changes hero, or leaves the bound phase.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyroTix;

/// <summary>Reversal and Herald guidance for King's rounds.</summary>
public sealed class DarkRound : MonoBehaviour
{
    /// <summary>
    /// Shared across all rounds: per owner, up to eight Interdict rounds in the order they were
    /// bound. This order decides which pairs get linked.
    /// </summary>
    private static readonly Dictionary<CombatState, List<DarkRound>> links
        = new Dictionary<CombatState, List<DarkRound>>();

    private CombatState owner;
    private MoveTransform body;
    private ProjectileHit impact;
    private CharacterRound contact;
    private int form = -1;
    private float age;
    private float nextPulse;
    private Vector2 savedVelocity;
    private bool staged;

    internal bool HoldsSteering => form == (int)DarkPhase.Interdict && staged && age < .56f;

    internal void Bind(CombatState source, MoveTransform movement, ProjectileHit hit, CharacterRound round)
    {
        owner = source;
        body = movement;
        impact = hit;
        contact = round;
        form = owner.DarkPhase;
        if (form == (int)DarkPhase.Decree) owner.RecordDecreeShot();
        if (form != (int)DarkPhase.Interdict || !Combat.Owns(owner.Player)) return;
        if (!links.TryGetValue(owner, out var set))
        {
            set = new List<DarkRound>(8);
            links.Add(owner, set);
        }
        // A ninth or later round still flies and steers, but it is never linked.
        if (set.Count < 8) set.Add(this);
    }

    private void OnDestroy()
    {
        // ReferenceEquals bypasses Unity's overloaded null check, so the list entry is still
        // removed when the owner object was destroyed first.
        if (ReferenceEquals(owner, null) || !links.TryGetValue(owner, out var set)) return;
        set.Remove(this);
        if (set.Count == 0) links.Remove(owner);
    }

    private void FixedUpdate()
    {
        if (!owner || !body || !impact || !Combat.Owns(owner.Player)
            || impact.ownPlayer != owner.Player || !contact || contact.WasReflectedByOpponent) return;
        if (!owner.Acting || owner.ActiveHero != Ability.DarkKing || owner.DarkPhase != form)
        {
            AllyBulletInterceptor.RemoveRound(impact);
            return;
        }

        float delta = Time.fixedDeltaTime;
        age += delta;
        Vector2 origin = body.transform.position;
        Vector2 velocity = body.velocity;
        if (form == (int)DarkPhase.Reversal && age >= .46f)
        {
            // Reversal steers the round back to its owner; reaching home
            // removes it and feeds worship.
            Vector2 toward = (Vector2)owner.transform.position - origin;
            // Arrival means being within about 0.92 units of the owner. Worship is fed only if the
            // removal actually succeeded, which keeps a round from paying out twice.
            if (toward.sqrMagnitude < .85f)
            {
                if (AllyBulletInterceptor.RemoveRound(impact))
                    owner.FeedWorship(.09f);
            }
            else Steer(velocity, toward, 9.5f * delta);
        }
        else if (form == (int)DarkPhase.Interdict) GuideHerald(origin, velocity, delta);
    }

    private void GuideHerald(Vector2 origin, Vector2 velocity, float delta)
    {
        // The velocity is saved once, at 0.30 s, and the round then hovers until 0.56 s.
        if (age >= .30f && !staged)
        {
            staged = true;
            savedVelocity = velocity;
        }
        // A staged round hovers briefly, then resumes its saved velocity once.
        if (staged && age < .56f)
        {
            body.velocity = Vector2.zero;
        }
        else if (staged && savedVelocity.sqrMagnitude > .01f)
        {
            body.velocity = savedVelocity;
            savedVelocity = Vector2.zero;
        }
        else
        {
            Player target = owner.DarkMarkedTarget(origin);
            // Remote Control reserves a round's heading during its near-stop;
            // only one guidance system is allowed to write that heading.
            if (target && !impact.GetComponentInChildren<RemoteControl>(true))
                Steer(velocity, (Vector2)target.transform.position - origin,
                    4f * delta);
        }

        // Pulses are throttled to one every 0.32 s per round. Each round links only to its
        // successor in the list, so eight rounds form at most seven links.
        if (!staged || Time.time < nextPulse || !links.TryGetValue(owner, out var set)) return;
        nextPulse = Time.time + .32f;
        int index = set.IndexOf(this);
        if (index < 0 || index + 1 >= set.Count) return;
        DarkRound partner = set[index + 1];
        if (!partner || !partner.staged || !partner.body || !partner.contact
            || partner.contact.WasReflectedByOpponent) return;
        Vector2 other = partner.body.transform.position;
        // The partner must be staged, not reflected, within 9 units (81 squared), and visible past
        // walls.
        if ((other - origin).sqrMagnitude > 81f
            || Combat.FindWall(origin, other).collider) return;
        owner.PulseDarkLink(origin, other);
    }

    /// <summary>
    /// Turns the heading by at most the given angle per call and clamps speed to between 12 and 90,
    /// so a round moving at 5 speeds up to 12. With a 0.02 s physics step, Reversal turns up to
    /// 0.19 rad per step.
    /// </summary>
    private void Steer(Vector2 velocity, Vector2 toward, float radians)
    {
        if (toward.sqrMagnitude < .001f || velocity.sqrMagnitude < .01f) return;
        body.velocity = Vector3.RotateTowards(velocity.normalized, toward.normalized, radians, 0f)
            * Mathf.Clamp(velocity.magnitude, 12f, 90f);
    }
}
