/*
 * Hides a projectile's native sprites and trails and attaches a generated silhouette. Create
 * builds a child root holding a shell mesh, an inner glowing core, three orbiting motifs, an
 * optional second blade, a trail and a small particle system. Meshes come from MeshFor, which
 * keeps one fan-triangulated mesh per shape index in a static cache shared by every instance until
 * Dispose destroys them. Each frame LateUpdate turns the root along the carrier's movement and
 * animates the orbit spin, the core pulse and any faction-specific blade motion.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyroTix
{
    // One moving silhouette carries the role: a spinning axe, twin crossing blades,
    // a swaying sword, a faction-specific shape, or a generic ammunition wedge.
    public sealed class RoundVisual : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances and keyed by shape index, so the meshes outlive any single
        /// projectile; Dispose destroys them.
        /// </summary>
        static readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();
        MeshRenderer shell, core, crossing;
        bool crossBlades, axe, sword;
        Transform spin, carrier;
        /// <summary>
        /// Carrier position from the previous frame; LateUpdate subtracts it from the current
        /// position to get the flight direction.
        /// </summary>
        Vector3 last;
        int shape;
        float width;

        internal static void Create(Transform projectile, Ability id, int shape,
                                   float width, bool replace = true)
        {
            // Without the shared material nothing is built, and the native visuals are left
            // enabled.
            if (!HeroVisuals.Material) return;
            if (replace)
            {
                // Keep native visuals that belong to nested hit effects or remote-controlled parts.
                foreach (var sprite in projectile.GetComponentsInChildren<SpriteRenderer>())
                    if (!KeepNativeSurface(projectile, sprite)) sprite.enabled = false;
                foreach (var nativeTrail in projectile.GetComponentsInChildren<TrailRenderer>())
                    if (!KeepNativeSurface(projectile, nativeTrail)) nativeTrail.enabled = false;
            }

            // Parenting with worldPositionStays false puts the root at the projectile's origin, so
            // it travels with the shot.
            var root = new GameObject("Grimdark ammo silhouette"); root.transform.SetParent(projectile, false);
            var v = root.AddComponent<RoundVisual>(); v.carrier = projectile; v.last = projectile.position;
            v.axe = id == Ability.Khorne || id == Ability.Angron;
            v.sword = id == Ability.Lucius;
            // Axe factions get profile 16 and the sword gets 17. DarkAgeHumanity and DarkKing map
            // a requested 9 or 6 to their own profiles and any other shape to a third one:
            // DarkKing with 9 gives 22, with 6 gives 21, and otherwise 23. Every other ability
            // keeps the requested shape.
            v.shape = v.axe ? 16 : v.sword ? 17 :
                      id == Ability.DarkAgeHumanity ? (shape == 9 ? 19 : shape == 6 ? 18 : 20) :
                      id == Ability.DarkKing ? (shape == 9 ? 22 : shape == 6 ? 21 : 23) : shape;
            v.width = width;
            Color color = HeroVisuals.Tint(id);
            v.crossBlades = id == Ability.Drazhar;
            if (v.crossBlades)
            {
                // The second blade reuses mesh 6, lightened 55% toward white, and sorts above the
                // shell (30 vs 28).
                v.crossing = Surface(root.transform, "Second blade",
                                     MeshFor(6), Color.Lerp(color, Color.white, 0.55f), 30);
                v.crossing.transform.localScale = new Vector3(width * 3.1f, width * 0.5f, 1f);
            }
            Color shadow = id == Ability.DarkAgeHumanity
                ? new Color(0.18f, 0.31f, 0.43f)
                : id == Ability.DarkKing
                    ? new Color(0.11f, 0.045f, 0.17f)
                    : color * 0.77f;
            v.shell = Surface(root.transform, "Shell", MeshFor(v.shape), shadow, 28);
            // The sword's shell is longer along the flight axis (4.65 widths instead of 3.35);
            // every shell is 1.65 widths tall.
            v.shell.transform.localScale = new Vector3(width * (v.sword ? 4.65f : 3.35f), width * 1.65f, 1f);
            // The core is parented to the shell, so it inherits the shell's rotation and scale: at
            // rest it is 0.8 × 0.52 of the shell.
            v.core = Surface(v.shell.transform, "Luminous edge", MeshFor(v.shape),
                             Color.Lerp(color, Color.white, 0.45f), 29);
            v.core.transform.localScale = new Vector3(0.8f, 0.52f, 1f);
            var orbit = new GameObject("Orbit"); orbit.transform.SetParent(root.transform, false);
            v.spin = orbit.transform;
            // Three motifs sit 120° apart at 1.35 widths from the center. Their mesh index (shape
            // + i + 1) % 13 uses the requested shape, not the remapped one, and always falls in
            // 0..12. For example, shape 9 yields meshes 10, 11 and 12.
            for (int i = 0; i < 3; i++)
            {
                var motif = Surface(orbit.transform, "Motif", MeshFor((shape + i + 1) % 13), color, 28);
                float a = i * Mathf.PI * 2f / 3f;
                motif.transform.localPosition = new Vector3(Mathf.Cos(a), Mathf.Sin(a)) * width * 1.35f;
                motif.transform.localScale = Vector3.one * width * 0.35f;
                motif.transform.localRotation = Quaternion.Euler(0, 0, i * 120 + 30);
            }

            var trail = root.AddComponent<TrailRenderer>();
            trail.sharedMaterial = HeroVisuals.Material; trail.sortingOrder = 25;
            // Trail length follows the requested shape: 6 or 10 give 0.19 s, 2 or 7 give 0.33 s,
            // and any other shape gives 0.23 s.
            trail.time = shape == 6 || shape == 10 ? 0.19f : shape == 2 || shape == 7 ? 0.33f : 0.23f;
            trail.startWidth = width * (shape == 3 ? 1.2f : 0.62f); trail.endWidth = .018f;
            trail.startColor = Color.Lerp(color, Color.white, .24f);
            trail.endColor = new Color(color.r, color.g, color.b, 0);
            trail.minVertexDistance = .22f; trail.numCapVertices = 0;
            var particles = root.AddComponent<ParticleSystem>(); var pm = particles.main;
            // World simulation space leaves emitted particles behind the moving shot instead of
            // dragging them along.
            pm.simulationSpace = ParticleSystemSimulationSpace.World; pm.loop = true;
            pm.startLifetime = shape == 3 ? .44f : .26f; pm.startSpeed = .33f;
            pm.startSize = new ParticleSystem.MinMaxCurve(.06f, shape == 3 ? .19f : .11f);
            pm.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, .55f));
            pm.maxParticles = 8;
            var ps = particles.shape; ps.shapeType = ParticleSystemShapeType.Circle; ps.radius = width * .36f;
            var emission = particles.emission;
            // Emission scales with Plugin.EffectLevel; for example, shape 6 at level 0.5 emits 11
            // particles per second, still capped at 8 alive.
            emission.rateOverTime = (shape == 6 ? 22f : 12f) * Plugin.EffectLevel;
            var r = particles.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = HeroVisuals.Material; r.sortingOrder = 26;
        }

        /// <summary>
        /// Returns true when the visual sits under a RayHitEffect other than the projectile root
        /// itself, or under a RemoteControl; those renderers stay enabled.
        /// </summary>
        static bool KeepNativeSurface(Transform root, Component visual)
        {
            var impact = visual.GetComponentInParent<RayHitEffect>();
            return (impact && impact.transform != root)
                || visual.GetComponentInParent<RemoteControl>();
        }

        static MeshRenderer Surface(Transform parent, string name, Mesh mesh, Color color, int order)
        {
            var obj = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            obj.transform.SetParent(parent, false); obj.GetComponent<MeshFilter>().sharedMesh = mesh;
            var r = obj.GetComponent<MeshRenderer>(); r.sharedMaterial = HeroVisuals.Material;
            r.sortingOrder = order;
            // A MaterialPropertyBlock gives each renderer its own color while every renderer keeps
            // sharing HeroVisuals.Material.
            var block = new MaterialPropertyBlock(); block.SetColor("_Color", color); r.SetPropertyBlock(block);
            return r;
        }

        /// <summary>
        /// Builds a triangle fan with vertex 0 at the center and n rim vertices. Triangle i joins
        /// the center, rim i+1 and rim i, and the last one wraps back to vertex 1.
        /// </summary>
        static Mesh MeshFor(int shape)
        {
            if (meshes.TryGetValue(shape, out Mesh cached)) return cached;
            float[] profile = Profile(shape);
            // Shapes without a profile take their rim count from the table, so they must lie in
            // 0..15. Profiled shapes get one rim vertex per coordinate pair; for example, the axe
            // profile has 9.
            int n = profile == null
                ? new[] { 10, 6, 14, 8, 12, 8, 4, 16, 8, 12, 6, 14, 5, 18, 8, 16 }[shape]
                : profile.Length / 2;
            var vertices = new Vector3[n + 1]; var uv = new Vector2[n + 1];
            var colors = new Color32[n + 1]; var triangles = new int[n * 3];
            uv[0] = new Vector2(.5f, .5f); colors[0] = Color.white;
            for (int i = 0; i < n; i++)
            {
                float a = i * Mathf.PI * 2f / n;
                // Generated shapes other than 1, 6 and 12 squash every odd rim vertex vertically,
                // giving a star-like outline. For example, shape 3 scales those vertices by 0.48 +
                // 3 × 0.11 = 0.81, and shape 4 by 0.48. Profiled shapes ignore this value.
                float stretch = i % 2 != 0 && shape != 1 && shape != 6 && shape != 12
                    ? .48f + (shape % 4) * .11f : 1f;
                Vector2 p = profile == null ? new Vector2(Mathf.Cos(a), Mathf.Sin(a) * stretch) * .5f
                    : new Vector2(profile[i * 2], profile[i * 2 + 1]);
                // Offsetting by half maps the center vertex to uv (0.5, 0.5).
                vertices[i + 1] = p; uv[i + 1] = p + new Vector2(.5f, .5f);
                // The center stays opaque white while the rim is slightly transparent (alpha 245
                // for shape 3, 210 otherwise), giving a vertex-color falloff.
                colors[i + 1] = new Color32(255, 255, 255, (byte)(shape == 3 ? 245 : 210));
                triangles[i * 3] = 0; triangles[i * 3 + 1] = (i + 1) % n + 1; triangles[i * 3 + 2] = i + 1;
            }
            var mesh = new Mesh { vertices = vertices, triangles = triangles, uv = uv, colors32 = colors };
            mesh.RecalculateBounds(); meshes[shape] = mesh; return mesh;
        }

        // Coordinates face right; LateUpdate turns +X along the direction of flight.
        static float[] Profile(int silhouette)
        {
            // Shapes 16 to 23 have hand-drawn outlines; any other index returns null and falls
            // back to the generated polygon.
            switch (silhouette)
            {
                case 16: return new[] { .56f,.03f, .49f,.65f, .22f,.72f, .08f,.23f,
                                        -.62f,.1f, -.62f,-.08f, .1f,-.16f, .28f,-.59f,
                                        .51f,-.48f };
                case 17: return new[] { .64f,0, .31f,.36f, -.13f,.19f, -.33f,.49f,
                                        -.42f,.31f, -.21f,0, -.42f,-.31f, -.33f,-.49f,
                                        -.13f,-.19f, .31f,-.36f };
                case 18: return new[] { .72f,0, .26f,.26f, -.5f,.26f, -.35f,0,
                                        -.5f,-.26f, .26f,-.26f };
                case 19: return new[] { .49f,.31f, .05f,.58f, -.33f,.55f, -.56f,.12f,
                                        -.51f,-.38f, 0,-.58f, .43f,-.45f, .54f,-.15f };
                case 20: return new[] { .72f,0, .4f,.38f, .06f,.31f, -.21f,.54f,
                                        -.58f,.24f, -.3f,0, -.58f,-.24f, -.21f,-.54f,
                                        .06f,-.31f, .4f,-.38f };
                case 21: return new[] { .7f,0, .18f,.42f, -.49f,.54f, -.28f,.22f,
                                        -.58f,0, -.28f,-.22f, -.49f,-.54f, .18f,-.42f };
                case 22: return new[] { .68f,0, .24f,.27f, -.06f,.54f, -.18f,.27f,
                                        -.65f,.14f, -.45f,0, -.65f,-.14f, -.18f,-.27f,
                                        -.06f,-.54f, .24f,-.27f };
                case 23: return new[] { .58f,0, .28f,.2f, .22f,.68f, -.08f,.35f,
                                        -.6f,.48f, -.35f,.04f, -.56f,-.44f, -.15f,-.32f,
                                        .18f,-.6f, .3f,-.18f };
                default:
                    return null;
            }
        }

        void LateUpdate()
        {
            // Once the projectile is destroyed, the update does nothing.
            if (!carrier) return;
            var motion = (Vector2)(carrier.position - last);
            // The squared threshold of 0.0001 means less than 0.01 units of movement keeps the
            // previous heading, so a stalled shot does not snap to 0°.
            if (motion.sqrMagnitude > .0001f)
                transform.rotation = Quaternion.Euler(0f, 0f,
                    Mathf.Atan2(motion.y, motion.x) * Mathf.Rad2Deg);
            last = carrier.position;
            // Orbit speed uses the remapped shape; for example, the axe's 16 spins at 95 + 208 =
            // 303° per second.
            spin.Rotate(0, 0, Time.deltaTime * (95 + 13 * shape));
            // The pulse oscillates between 0.72 and 1.0.
            float pulse = .86f + .14f * Mathf.Sin(Time.time * (13 + shape));
            if (crossBlades)
            {
                // The two blades scissor in mirror image up to ±31° and swing up and down by one
                // width in opposite directions.
                float angle = Mathf.Sin(Time.time * 15f) * 31f;
                shell.transform.localRotation = Quaternion.Euler(0, 0, angle);
                crossing.transform.localRotation = Quaternion.Euler(0, 0, -angle);
                shell.transform.localPosition = Vector3.up * Mathf.Sin(Time.time * 15f) * width;
                crossing.transform.localPosition = -shell.transform.localPosition;
            }
            if (axe)
                shell.transform.Rotate(0, 0, Time.deltaTime * 655f);
            if (sword)
                shell.transform.localRotation = Quaternion.Euler(
                    0, 0, Mathf.Sin(Time.time * 17f) * 18f);
            // The core scale is rebuilt each frame from its base size, so the pulse never
            // compounds.
            core.transform.localScale = new Vector3(.8f * pulse, .52f * pulse, 1);
        }

        internal static void Dispose()
        {
            // After this, MeshFor rebuilds any mesh on its next request.
            foreach (var mesh in meshes.Values) if (mesh) UnityEngine.Object.Destroy(mesh);
            meshes.Clear();
        }
    }
}
