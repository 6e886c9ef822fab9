/*
 * Moves one summoned companion either as a simulated body or as a follower of mirrored positions,
 * chosen once in Initialize from whether the local client owns the owner player. On the owning
 * side, the controller feeds intent through Drive, Hover and AimAt, and FixedUpdate turns that
 * intent into velocity, with ground and ledge checks. On other clients the body is kinematic
 * without a collider and slides toward the position passed to LandReplica. Fire, Lunge and Hurt
 * only set short timers, which suspend steering or feed LateUpdate's pose of the AllyRig.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace CyroTix
{
    // Physical companions. Landing, gravity, jumps and contact come from
    // Rigidbody2D. The owner only supplies locomotion intent.
    public sealed class SummonedUnit : MonoBehaviour
    {
        private Rigidbody2D body;
        private CircleCollider2D hull;
        private AllyRig rig;
        private bool authority, air, ground, hop;
        /// <summary>
        /// hurtAt suspends steering and jumping until that time so knockback or lunge velocity
        /// carries, and jumpAt is the jump cooldown end.
        /// </summary>
        private float radius, targetX, speed, jumpHeight, jumpAt, hurtAt;
        /// <summary>
        /// replica is the mirrored target on non-owning clients, hover is the flying target, and
        /// aim starts facing right.
        /// </summary>
        private Vector2 hover, replica, aim = Vector2.right;
        /// <summary>
        /// lastTerrainTouch feeds the late-jump window in FixedUpdate, and born drives the spawn
        /// drop in LateUpdate.
        /// </summary>
        private float kickUntil, swingUntil, born, lastTerrainTouch;
        /// <summary>
        /// Fixed buffers of 10, so only the first 10 contacts or ray hits are examined each step.
        /// </summary>
        private readonly ContactPoint2D[] contacts = new ContactPoint2D[10];
	private readonly RaycastHit2D[] feetHits = new RaycastHit2D[10];
	private static readonly int FootLayers = LayerMask.GetMask("Default", "IgnorePlayer", "Ignore Raycast");
        /// <summary>
        /// A single material shared by every unit's hull, created by the first Initialize that
        /// finds it missing.
        /// </summary>
        private static PhysicsMaterial2D surface;
        internal float Radius { get { return radius; } }
        internal Vector2 Aim { get { return aim; } }
        internal Vector2 Velocity { get { return body.velocity; } }

        internal void Initialize(AllyKind kind, Player owner)
        {
            authority = Combat.Owns(owner);
            air = kind == AllyKind.GunDrone || kind == AllyKind.ShieldDrone;
            radius = kind == AllyKind.Marine || kind == AllyKind.Nob ? 0.59f
                : kind == AllyKind.Kastelan ? 0.7f : kind == AllyKind.Gaunt ? 0.37f : air ? 0.36f : 0.47f;
            // Layer 2 is Unity's built-in Ignore Raycast layer, which FootLayers includes. That is
            // why the feet probe must filter out other summoned units itself.
            gameObject.layer = 2;
            body = gameObject.AddComponent<Rigidbody2D>();
            body.bodyType = authority ? RigidbodyType2D.Dynamic : RigidbodyType2D.Kinematic;
            // Flyers and replicas have no gravity: flyers steer toward hover, and replicas only
            // follow replica.
            body.gravityScale = air || !authority ? 0f : 1f;
            // Kinds without a fixed mass scale it from radius, e.g. Marine 0.59 × 2.4 = 1.416 and
            // a drone 0.36 × 2.4 = 0.864.
            body.mass = kind == AllyKind.Kastelan ? 3.4f : kind == AllyKind.Gaunt ? 0.57f : radius * 2.4f;
            body.constraints = RigidbodyConstraints2D.FreezeRotation;
            body.interpolation = RigidbodyInterpolation2D.Interpolate;
            body.collisionDetectionMode = CollisionDetectionMode2D.Continuous;
            hull = gameObject.AddComponent<CircleCollider2D>();
            hull.radius = radius;
            // Unity's overloaded bool makes a destroyed material test false, so it is rebuilt
            // after DisposeSurface.
            if (!surface)
            {
                surface = new PhysicsMaterial2D("Grimdark unit surface")
                {
                    friction = 0.11f, bounciness = 0.06f
                };
            }
            hull.sharedMaterial = surface;
            hull.enabled = authority;
            // Collisions are ignored against every player's colliders, including inactive
            // children, but only those enabled at this moment.
            if (authority && PlayerManager.instance)
            {
                foreach (Player foe in PlayerManager.instance.players)
                {
                    if (!foe) continue;
                    Collider2D[] foreign = foe.GetComponentsInChildren<Collider2D>(true);
                    for (int i = 0; i < foreign.Length; i++)
                        if (foreign[i].enabled)
                            Physics2D.IgnoreCollision(foreign[i], hull, true);
                }
            }
            rig = AllyRig.Build(transform, kind, radius, owner);
            born = Time.time;
            // Starting replica and hover at the spawn point keeps the unit still until the first
            // LandReplica or Hover call.
            replica = hover = body.position;
        }

        /// <summary>
        /// Values persist until the next call. For example, Drive(2, 4, true, 8) clamps x to 1,
        /// targets 4 units/s, and keeps jumping at 8 whenever the cooldown and ground allow.
        /// </summary>
        internal void Drive(float x, float maxSpeed, bool jump, float impulse)
        {
            targetX = Mathf.Clamp(x, -1f, 1f);
            speed = maxSpeed;
            hop = jump;
            jumpHeight = impulse;
        }

        internal void Hover(Vector2 target) { hover = target; }

        internal void AimAt(Vector2 direction)
        {
            // Directions shorter than 0.1 keep the previous aim instead of normalizing noise.
            if (direction.sqrMagnitude > 0.01f) aim = direction.normalized;
        }

        internal void Fire(bool melee)
        {
            if (melee)
            {
                swingUntil = Time.time + 0.27f;
                return;
            }
            kickUntil = Time.time + 0.22f;
        }

        internal void LandReplica(Vector2 position, Vector2 direction)
        {
            replica = position;
            AimAt(direction);
        }

        /// <summary>
        /// The velocity is replaced outright, and hurtAt stops FixedUpdate from steering it away
        /// for 0.26 s.
        /// </summary>
        internal void Lunge(Vector2 impulse)
        {
            if (!authority) return;
            body.velocity = impulse;
            hurtAt = Time.time + 0.26f;
            Fire(true);
        }

        internal void Hurt(Vector2 direction, float strength)
        {
            if (authority)
                body.AddForce(direction.normalized * strength, ForceMode2D.Impulse);
            // Replica bodies are kinematic. Their visible flinch comes from the
            // owner's mirrored motion instead of a second local impulse.
            hurtAt = Time.time + 0.21f;
            // The rig reacts on every client, while only the owner gets the physical impulse.
            rig.Impact();
        }

        internal void Die()
        {
            // Only the rig dissolves, using the current velocity; this game object is not
            // destroyed here.
            if (rig != null) rig.Dissolve(body.velocity);
        }

        private void FixedUpdate()
        {
            if (!body) return;
            if (!authority)
            {
                // The body moves at most 24 units/s toward replica, e.g. 0.48 per 0.02 s step.
                body.MovePosition(Vector2.MoveTowards(body.position, replica, Time.fixedDeltaTime * 24f));
                return;
            }
            Vector2 velocity = body.velocity;
            if (air)
            {
                // Desired speed is five times the offset, capped at 6.1: 0.5 units away gives 2.5
                // units/s, while 2 units away gives 10, which is capped to 6.1.
                Vector2 desired = Vector2.ClampMagnitude((hover - body.position) * 5f, 6.1f);
                if (Time.time >= hurtAt) body.velocity = Vector2.MoveTowards(velocity, desired, Time.fixedDeltaTime * 25f);
                return;
            }
            // Probe the hull's contacts so a surface touched at the rounded edge
            // still counts as ground.
            ground = false;
            // A contact counts as ground when its normal is mostly vertical and it lies more than
            // 0.42 radius below the centre, e.g. 0.248 below for a Marine.
            int count = hull.GetContacts(contacts);
            for (int i = 0; i < count; i++)
                if (Mathf.Abs(contacts[i].normal.y) > 0.45f &&
                    contacts[i].point.y < body.position.y - radius * 0.42f)
                { ground = true; break; }
            if (!ground)
            {
                // The ray starts 0.08 inside the bottom of the hull and reaches 0.12 below it.
                int hits = Physics2D.RaycastNonAlloc(body.position - Vector2.up * (radius - 0.08f),
                    Vector2.down, feetHits, 0.2f, FootLayers);
                // Stand only on real terrain. Players and other allies never
                // count as ground.
                for (int i = 0; i < hits; i++)
                {
                    Collider2D c = feetHits[i].collider;
                    if (c && c != hull && !c.isTrigger && !c.GetComponentInParent<Player>() && !c.GetComponentInParent<SummonedUnit>())
                    { ground = true; break; }
                }
            }
            // Acceleration is 37 units/s² on ground and 19 in the air, so reaching 4 units/s takes
            // about 0.11 s or 0.21 s.
            if (Time.time >= hurtAt) velocity.x = Mathf.MoveTowards(
                velocity.x, targetX * speed, (ground ? 37f : 19f) * Time.fixedDeltaTime);
            // Allow a short window after the last terrain contact so a jump
            // still fires just after leaving a ledge.
            if (hop && (ground || Time.time - lastTerrainTouch < 0.075f) &&
                Time.time >= jumpAt && Time.time >= hurtAt)
            {
                jumpAt = Time.time + 0.42f;
                velocity.y = jumpHeight;
                // Clearing ground makes this frame's pose already show the unit airborne.
                ground = false;
            }
            body.velocity = velocity;
        }

        private void OnCollisionStay2D(Collision2D hit)
        {
            // Any resting contact with terrain counts; players and allies do not.
            if (!authority || !hit.collider || hit.collider.GetComponentInParent<Player>() ||
                hit.collider.GetComponentInParent<SummonedUnit>()) return;
            // Only near-still vertical motion refreshes the touch time, so brushing a wall while
            // falling fast grants no late jump.
            if (Mathf.Abs(body.velocity.y) < 0.4f) lastTerrainTouch = Time.time;
        }

        private void LateUpdate()
        {
            if (!body || rig == null) return;
            // The rise completes 0.2 s after spawn. At 0.1 s the input is 0.5, giving 0.28 + 0.72
            // × 0.5 = 0.64.
            float drop = Mathf.SmoothStep(0.28f, 1f, Mathf.Clamp01((Time.time - born) * 5f));
            // Each fraction falls from 1 to 0 over its timer, e.g. 0.5 when 0.11 s of the 0.22 s
            // kick remains.
            rig.Pose(aim, body.velocity, air, ground, drop,
                Mathf.Clamp01((kickUntil - Time.time) / 0.22f), Mathf.Clamp01((swingUntil - Time.time) / 0.27f));
        }

        /// <summary>
        /// Releases the shared material; the next Initialize creates a new one.
        /// </summary>
        internal static void DisposeSurface()
        {
            if (surface) UnityEngine.Object.Destroy(surface);
        }
    }
}
