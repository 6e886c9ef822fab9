/*
 * Builds a procedural look for a projectile and animates it each frame. Create can hide the
 * projectile's own sprites and trails, then hangs a child root under it that holds this component,
 * the shell, the core, an optional second blade, three orbiting motifs, a trail and a particle
 * system. All of these share HeroVisuals.Material, and each surface takes its tint from a property
 * block. Polygon meshes are built once per shape index and kept in a static cache shared by every
 * round until Dispose clears it. LateUpdate turns the root along the carrier's motion, spins the
 * orbit and pulses the core.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyroTix
{
    /// <summary>
    /// Replaces the projectile's sprites and trails with an ability-tinted form: an angular
    /// shell, a bright inner core, an orbit of motifs, a motion trail and particles.
    /// </summary>
    public sealed class RoundVisual : MonoBehaviour
    {
        /// <summary>
        /// Kept so LateUpdate can animate them; crossing is assigned only when crossBlades is true,
        /// so it is touched only under that flag.
        /// </summary>
        private MeshRenderer shell, core, crossing;
        private bool crossBlades;
        private Transform spin, carrier;
        /// <summary>
        /// The carrier's position on the previous frame; the heading comes from the difference to
        /// the current position.
        /// </summary>
        private Vector3 last;
        /// <summary>
        /// Shape index 0–12; it picks meshes and also sets the spin speed, pulse rate, trail timing
        /// and particle sizes.
        /// </summary>
        private int shape;
        private float width;
        /// <summary>
        /// Static, so meshes outlive individual rounds; surfaces reference them through sharedMesh
        /// rather than copies.
        /// </summary>
        private static readonly Dictionary<int, Mesh> meshes = new Dictionary<int, Mesh>();

        /// <summary>
        /// The shape must lie in 0–12, because MeshFor indexes a 13-entry table with it directly;
        /// only the derived indices are wrapped with % 13.
        /// </summary>
        internal static void Create(Transform projectile, Ability id, int shape,
            float width, bool replace = true)
        {
            // This returns before anything is hidden, so without the material the projectile keeps
            // its original visuals.
            if (!HeroVisuals.Material) return;
            if (replace)
            {
                // The renderers are disabled rather than destroyed, and the search includes the
                // projectile's own components.
                foreach (var sprite in projectile.GetComponentsInChildren<SpriteRenderer>())
                    sprite.enabled = false;
                foreach (var oldTrail in projectile.GetComponentsInChildren<TrailRenderer>())
                    oldTrail.enabled = false;
            }

            var root = new GameObject("Grimdark ammo silhouette");
            root.transform.SetParent(projectile, false);
            var visual = root.AddComponent<RoundVisual>();
            visual.carrier = projectile;
            // Seeding with the current position makes the first LateUpdate delta reflect real
            // movement instead of a jump from the origin.
            visual.last = projectile.position;
            visual.shape = shape;
            visual.width = width;
            var color = HeroVisuals.Tint(id);
            visual.crossBlades = id == Ability.Drazhar;
            if (visual.crossBlades)
            {
                // The second blade gets sorting order 30, above the core (29) and the shell (28),
                // so it draws on top when the blades cross.
                visual.crossing = Surface(root.transform, "Second blade", MeshFor(6),
                    Color.Lerp(color, Color.white, .55f), 30);
                visual.crossing.transform.localScale = new Vector3(width * 3.1f, width * .5f, 1f);
            }
            visual.shell = Surface(root.transform, "Shell", MeshFor(shape), color * .77f, 28);
            visual.shell.transform.localScale = new Vector3(width * 2.6f, width * 1.36f, 1f);
            // The core uses a different outline from the shell: for shape 9, (9 + 5) % 13 = 4.
            visual.core = Surface(root.transform, "Luminous core", MeshFor((shape + 5) % 13),
                Color.Lerp(color, Color.white, .4f), 29);
            visual.core.transform.localScale = new Vector3(width * 1.65f, width * .65f, 1f);

            var orbit = new GameObject("Orbit");
            orbit.transform.SetParent(root.transform, false);
            visual.spin = orbit.transform;
            // Three motifs sit 120° apart on a circle of radius width × 1.35; for i = 1 the
            // position is about (−0.5, 0.87) × 1.35 × width, and the tilts are 30°, 150° and 270°.
            for (int i = 0; i < 3; i++)
            {
                var motif = Surface(orbit.transform, "Motif", MeshFor((shape + i + 1) % 13),
                    color, 28);
                float angle = i * Mathf.PI * 2f / 3f;
                motif.transform.localPosition = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle))
                    * width * 1.35f;
                motif.transform.localScale = Vector3.one * width * .35f;
                motif.transform.localRotation = Quaternion.Euler(0, 0, i * 120 + 30);
            }

            var trail = root.AddComponent<TrailRenderer>();
            trail.sharedMaterial = HeroVisuals.Material;
            // The trail (25) and particles (26) sort below every surface, so they show behind the
            // body.
            trail.sortingOrder = 25;
            // Shapes 6 and 10 get a short 0.19 s trail, shapes 2 and 7 get 0.33 s, and all others
            // get 0.23 s.
            trail.time = shape is 6 or 10 ? .19f : shape is 2 or 7 ? .33f : .23f;
            trail.startWidth = width * (shape == 3 ? 1.2f : .62f);
            trail.endWidth = .018f;
            trail.startColor = Color.Lerp(color, Color.white, .24f);
            // The end colour keeps the tint but has zero alpha, so the trail fades out toward its
            // tail.
            trail.endColor = new Color(color.r, color.g, color.b, 0f);
            trail.minVertexDistance = .22f;
            trail.numCapVertices = 0;

            var particles = root.AddComponent<ParticleSystem>();
            var main = particles.main;
            // Simulating in world space leaves particles behind as the round moves, instead of
            // dragging them along with it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.loop = true;
            main.startLifetime = shape == 3 ? .44f : .26f;
            main.startSpeed = .33f;
            main.startSize = new ParticleSystem.MinMaxCurve(.06f, shape == 3 ? .19f : .11f);
            main.startColor = new ParticleSystem.MinMaxGradient(color,
                Color.Lerp(color, Color.white, .55f));
            main.maxParticles = 8;
            var emission = particles.emission;
            // The rate is scaled by Plugin.EffectLevel: shape 6 at level 0.5 emits 11 particles
            // per second, and level 0 stops emission.
            emission.rateOverTime = (shape == 6 ? 22f : 12f) * Plugin.EffectLevel;
            var particleShape = particles.shape;
            particleShape.shapeType = ParticleSystemShapeType.Circle;
            particleShape.radius = width * .36f;
            var particleRenderer = particles.GetComponent<ParticleSystemRenderer>();
            particleRenderer.sharedMaterial = HeroVisuals.Material;
            particleRenderer.sortingOrder = 26;
        }

        /// <summary>
        /// The colour goes through a MaterialPropertyBlock, so every renderer keeps sharing one
        /// material instead of creating a per-renderer instance.
        /// </summary>
        private static MeshRenderer Surface(Transform parent, string name, Mesh mesh,
            Color color, int order)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = HeroVisuals.Material;
            renderer.sortingOrder = order;
            var properties = new MaterialPropertyBlock();
            properties.SetColor("_Color", color);
            renderer.SetPropertyBlock(properties);
            return renderer;
        }

        /// <summary>
        /// Builds a triangle fan with vertex 0 at the centre and count rim points on a circle of
        /// radius 0.5, so the transform scale sets the on-screen size.
        /// </summary>
        private static Mesh MeshFor(int shape)
        {
            if (meshes.TryGetValue(shape, out var mesh)) return mesh;
            // The number of rim vertices for each shape index.
            int count = new[] { 10, 6, 14, 8, 12, 8, 4, 16, 8, 12, 6, 14, 5 }[shape];
            var vertices = new Vector3[count + 1];
            var uv = new Vector2[count + 1];
            var colors = new Color32[count + 1];
            var triangles = new int[count * 3];
            uv[0] = new Vector2(.5f, .5f); colors[0] = Color.white;
            for (int i = 0; i < count; i++)
            {
                float angle = i * Mathf.PI * 2f / count;
                // Odd rim points have their y squashed, which gives a star-like outline, except
                // for shapes 1, 6 and 12. For example, shape 5 gives 0.48 + 0.11 = 0.59 and shape
                // 3 gives 0.81.
                float stretch = ((i % 2 != 0 && shape != 1 && shape != 6 && shape != 12)
                    ? .48f + (shape % 4) * .11f : 1f);
                var point = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle) * stretch) * .5f;
                vertices[i + 1] = point; uv[i + 1] = point + new Vector2(.5f, .5f);
                // The centre is opaque white and the rim alpha is 245 for shape 3 and 210
                // otherwise, so the shape fades slightly toward its edge.
                colors[i + 1] = new Color32(255, 255, 255, shape == 3 ? (byte)245 : (byte)210);
                // Each triangle is (centre, next, current), which winds clockwise in the XY plane;
                // for i = count − 1 the next index wraps back to 1.
                triangles[i * 3] = 0; triangles[i * 3 + 1] = (i + 1) % count + 1;
                triangles[i * 3 + 2] = i + 1;
            }
            mesh = new Mesh { vertices = vertices, triangles = triangles, uv = uv,
                colors32 = colors };
            mesh.RecalculateBounds();
            meshes[shape] = mesh;
            return mesh;
        }

        /// <summary>
        /// Uses LateUpdate so the heading is read after the carrier has moved this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!carrier) return;
            Vector2 delta = (Vector2)(carrier.position - last);
            // Per-frame moves under 0.01 units keep the old heading. Because last is still
            // updated, very slow drift never builds up into a turn.
            if (delta.sqrMagnitude > .0001f)
                transform.rotation = Quaternion.Euler(0, 0,
                    Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
            last = carrier.position;
            // The spin rate is 95 + 13 × shape degrees per second; for shape 5 that is 160°/s.
            spin.Rotate(0, 0, Time.deltaTime * (95 + 13 * shape));
            // The pulse swings between 0.72 and 1.0 at 13 + shape radians per second.
            float pulse = .86f + .14f * Mathf.Sin(Time.time * (13 + shape));
            if (crossBlades)
            {
                // The two blades mirror each other: they tilt by ±31° and shift by ±width
                // vertically, in opposite directions.
                float weave = Mathf.Sin(Time.time * 15f) * 31f;
                shell.transform.localRotation = Quaternion.Euler(0, 0, weave);
                crossing.transform.localRotation = Quaternion.Euler(0, 0, -weave);
                shell.transform.localPosition = Vector3.up * Mathf.Sin(Time.time * 15f) * width;
                crossing.transform.localPosition = -shell.transform.localPosition;
            }
            // The scale is rebuilt from the base values each frame, so the pulse never compounds;
            // these values must stay equal to the ones set in Create.
            core.transform.localScale = new Vector3(width * 1.65f, width * .65f, 1) * pulse;
        }

        /// <summary>
        /// Every surface shares these meshes through sharedMesh, so call this only once no round
        /// still uses them. Later calls to MeshFor rebuild the cache.
        /// </summary>
        internal static void Dispose()
        {
            foreach (var mesh in meshes.Values)
                if (mesh) UnityEngine.Object.Destroy(mesh);
            meshes.Clear();
        }
    }
}
