/*
 * Builds and animates one dynamic quad mesh per ability effect, redrawn on each Render call from a
 * start point, an end point, an age and an opacity. Create fixes the effect number, the tint and
 * the index buffer once. Render resets the quad counter and dispatches on the stored effect to a
 * shape helper, and every helper emits elongated quads through Plate until the quad budget is
 * spent. Vertex positions are stored relative to the object's current position, so the object can
 * move between frames. Quads left over from a larger previous frame are collapsed to a point
 * before the arrays are pushed to the mesh.
 */
using System.Linq;
using UnityEngine;
namespace CyroTix;

sealed class CombatSurfaces : MonoBehaviour {
    /// <summary>
    /// Effect numbers handled by name; the lower numbers 19 to 26 and 30 to 32 appear only as
    /// literals in Render and its helpers.
    /// </summary>
    internal const int Arc = 36, TechnologyBeam = 37, WarpBeam = 38, Impact = 39,
        ForgeArray = 40, GravityAssembly = 41, Singularity = 42, PsychicBeam = 43,
        WardBoundary = 44, PlagueStream = 45, PlagueCloud = 46, SpatialRupture = 47;
    /// <summary>
    /// Maximum quads per frame; the vertex and color arrays hold four entries per quad and the
    /// index buffer holds six.
    /// </summary>
    const int Capacity = 120;
    /// <summary>
    /// True for 19 to 26, 30, 31, 32 and 36 to 47; 27 to 29 and 33 to 35 are rejected.
    /// </summary>
    internal static bool Supports(int effect) => (effect >= 19 && effect <= 26) || effect == 30 || effect == 31 || effect == 32 || effect >= Arc && effect <= SpatialRupture;
    Mesh mesh;
    readonly Vector3[] vertices = new Vector3[Capacity * 4];
    readonly Color[] colors = new Color[Capacity * 4];
    /// <summary>
    /// count is the number of quads written this frame and also the write cursor for Plate; style
    /// is the effect number fixed at Create.
    /// </summary>
    int count, style;
    Color tint;
    /// <summary>
    /// World position subtracted from every vertex so that mesh coordinates are local to this
    /// object; it is refreshed at the start of each Render.
    /// </summary>
    Vector2 origin;
    /// <summary>
    /// Parents the new object while keeping its world position, and builds the quad topology up
    /// front so that later frames only rewrite vertices and colors.
    /// </summary>
    internal static CombatSurfaces Create(Transform parent, int effect, Color color, Vector2 start) {
        var objectRoot = new GameObject("Grimdark animated combat surfaces");
        objectRoot.transform.SetParent(parent, true);
        objectRoot.transform.position = start;
        var surface = objectRoot.AddComponent<CombatSurfaces>();
        surface.style = effect; surface.tint = color; surface.origin = start;
        surface.mesh = new Mesh { name = "Grimdark ability geometry" }; surface.mesh.MarkDynamic();
        surface.mesh.vertices = surface.vertices;
        var triangles = new int[Capacity * 6];
        // Quad i uses vertices 4i to 4i+3 as the two triangles (0,1,2) and (0,2,3); for i = 2 that
        // gives indices 8,9,10 and 8,10,11.
        for (int i = 0; i < Capacity; i++) {
            int v = i * 4, t = i * 6;
            triangles[t] = v; triangles[t + 1] = v + 1; triangles[t + 2] = v + 2;
            triangles[t + 3] = v; triangles[t + 4] = v + 2; triangles[t + 5] = v + 3;
        }
        surface.mesh.triangles = triangles;
        surface.mesh.bounds = new Bounds(Vector3.zero, new Vector3(48f, 48f, 2f));
        objectRoot.AddComponent<MeshFilter>().sharedMesh = surface.mesh;
        var renderer = objectRoot.AddComponent<MeshRenderer>(); renderer.sharedMaterial = HeroVisuals.Material; renderer.sortingOrder = 29;
        return surface;
    }
    /// <summary>
    /// swell reaches 1 once age hits about 0.19 (1/5.2), so strength climbs from 0.25 to 0.98 of
    /// opacity over that span; at age 0.1, swell is SmoothStep of 0.52, about 0.53, which gives a
    /// strength near 0.64 times opacity.
    /// </summary>
    internal void Render(Vector2 start, Vector2 end, float age, float opacity) {
        // old keeps the previous quad count so that the cleanup after the switch zeroes only the
        // quads this frame did not overwrite.
        int old = count; count = 0; origin = transform.position;
        float swell = Mathf.SmoothStep(0f, 1f, age * 5.2f);
        float strength = opacity * Mathf.Lerp(.25f, .98f, swell);
        // Coincident points give a zero axis, so rightward is used to keep the perpendicular math
        // defined.
        Vector2 axis = (end - start).normalized; if (axis == Vector2.zero) axis = Vector2.right;
        float reach = Vector2.Distance(start, end);
        Color bright = Color.Lerp(tint, Color.white, .72f);
        switch (style) {
            // Straight and wavy beam variants; 19 and 43 take the default nine segments in Beam.
            case 19: case TechnologyBeam: case WarpBeam: case 43: Beam(start, axis, reach, age, strength, bright); break;
            // Eight plates spin around start at 2.45 radians per second of game time and move
            // outward from 1.2 to 2.45 units as swell grows; each plate gets a short crossbar.
            case 20: for (int h = 0; h < 8; h++) {
                Vector2 u = Unit(h * Mathf.PI / 4f + Time.time * 2.45f), p = start + u * (1.2f + swell * 1.25f);
                Plate(p - u * .3f, p + u * 1.55f, .19f, tint, bright, strength);
                Plate(p - Vector2.Perpendicular(u) * .31f, p + Vector2.Perpendicular(u) * .31f, .092f, tint, Color.white, strength);
            } break;
            case 21: for (int h = 0; h < 12; h++) {
                // Each of the twelve shards cycles life from 0 to 1, offset by h/12, rising as it
                // goes and fading in and out by sin(pi*life).
                float life = Mathf.Repeat(age * 1.18f + h / 12f, 1f);
                Vector2 p = start + Unit(h * 2.39996f) * (1.4f + life * 5f) + Vector2.up * life;
                float s = strength * Mathf.Sin(Mathf.PI * life);
                Plate(p + Vector2.down * .52f, p + Vector2.up * .32f, .25f, tint, bright, s);
                Plate(p + Vector2.up * .28f, p + Vector2.up * .68f, .16f, bright, tint, s);
            } break;
            // A rift is always drawn at start; a second rift with reversed time is drawn at end
            // only when the points are more than 2.8 apart. The spatial rupture also threads nine
            // faint links between them that fade as age rises.
            case 22: case 30: case SpatialRupture: Rift(start, age, strength, bright); if (reach > 2.8f) Rift(end, 1f - age, strength, bright); if (style == SpatialRupture) for (int h = 1; h < 10; h++) { float f = h / 10f; Vector2 p = Vector2.Lerp(start, end, f) + Vector2.Perpendicular(axis) * Mathf.Sin(f * 43f) * .23f; Plate(p - axis * .3f, p + axis * .75f, .1f, tint * .42f, bright, opacity * (1f - age) * .68f); } break;
            // Effect 23 lifts the centre by 1.6 units; reach is clamped to 2.25..7.5 and used as
            // the ring radius.
            case 23: case 31: case ForgeArray: case GravityAssembly: case Singularity: Assembly(start + (style == 23 ? Vector2.up * 1.6f : Vector2.zero), age, strength, bright, Mathf.Clamp(reach, 2.25f, 7.5f)); break;
            // Seven strikes are spaced along start to end; when the two points nearly coincide,
            // the strikes are spread horizontally 0.91 apart, from -2.73 to +2.73.
            case 24: case 25: for (int h = 0; h < 7; h++) { Vector2 impact = Vector2.Lerp(start, end, (h + .5f) / 7f); if (reach < .1f) impact.x += (h - 3) * .91f;
                // Each strike falls from 7 units up, and later strikes are staggered by 0.29; at
                // age 0.3 strike 0 is at height 4, and it lands once age reaches 0.7.
                Vector2 at = impact + Vector2.up * Mathf.Max(0f, 7f - age * 10f - h * .29f); Plate(at + Vector2.up * 2.7f, at, .28f, tint, bright, strength);
                if (age > .5f) Plate(impact - Vector2.right * .7f, impact + Vector2.right * .7f, .25f, tint, bright, strength * .61f);
            } break;
            // Thirteen blobs drift along the axis and wrap at the end; they widen and sway more
            // the farther they travel and fade near both ends.
            case PlagueStream: for (int h = 0; h < 13; h++) { float f = Mathf.Repeat(h / 13f + age * .93f, 1f);
                Vector2 normal = Vector2.Perpendicular(axis), p = start + axis * reach * f + normal * Mathf.Sin(h * 2.4f + age * 10f) * (.15f + f * .55f);
                float size = .19f + f * .47f; Lobe(p, size, age + h * .2f, strength * Mathf.Sin(f * Mathf.PI)); } break;
            // Sixteen blobs sit on a spiral with square-root spacing; even blobs turn one way and
            // odd ones the other, and the cloud grows with swell.
            case PlagueCloud: for (int h = 0; h < 16; h++) { float f = (h + 1) / 16f, angle = h * 2.39996f + age * (h % 2 == 0 ? .85f : -.58f);
                Lobe(start + Unit(angle) * Mathf.Sqrt(f) * reach * (.3f + .37f * swell), reach * (.1f + .16f * f), age + f, strength * .64f); } break;
            // Sixteen arc segments of a ring of radius reach rotate slowly, and every second one
            // gets a radial tick crossing the ring.
            case WardBoundary: for (int h = 0; h < 16; h++) { float angle = h * Mathf.PI / 8f + age * .95f;
                Vector2 a = Unit(angle), b = Unit(angle + .32f); Color shell = tint * .42f;
                Plate(start + a * reach, start + b * reach, .17f, shell, tint, strength * .7f);
                if (h % 2 == 0) Plate(start + a * (reach - .52f), start + a * (reach + .18f), .18f, shell, bright, strength * .85f); } break;
            // Fourteen shards burst outward with swell, with h%5 picking one of five distance
            // steps; effect 26 throws its farthest shards 8 units, the impact effect only 1.6.
            case 26: case Impact: for (int h = 0; h < 14; h++) { Vector2 direction = Unit(h * 2.39996f);
                Vector2 p = start + direction * swell * Mathf.Lerp(.15f, style == 26 ? 8f : 1.6f, (h % 5) / 4f);
                Plate(p - direction * .24f, p + direction * (.24f + h % 3 * .25f), .095f + h % 3 * .055f, tint, bright, strength); } break;
            // Any other supported number, such as 32, draws a fanning sweep.
            default: Sweep(start, axis, reach, age, strength, bright); break;
        }
        // Never leave a geometric frame from a previously larger primitive.
        for (int i = count * 4; i < old * 4; i++) vertices[i] = Vector3.zero;
        // Stale quads keep their old colors but are collapsed to a point, so they show nothing.
        mesh.vertices = vertices; mesh.colors = colors;
    }
    /// <summary>
    /// Splits the beam into segments along the axis, each drawn as a wide dark shell plate with a
    /// narrow bright core. The covered length grows from a quarter of reach to all of it as age
    /// goes from 0 to about 0.17.
    /// </summary>
    void Beam(Vector2 start, Vector2 axis, float reach, float age, float strength, Color bright) {
        // Too short to orient, so nothing is drawn.
        if (reach < .05f) return;
        Vector2 normal = Vector2.Perpendicular(axis);
        Color shell = style == 19 ? new Color(.07f, .03f, .12f) : tint * .42f;
        int bones = style == TechnologyBeam ? 11 : style == WarpBeam ? 14 : 9;
        float expansion = Mathf.SmoothStep(.25f, 1f, age * 6f);
        for (int i = 0; i < bones; i++) {
            float f = i / (float)bones;
            // Technology segments end at 0.84 of a step, which leaves gaps; the others run to 1.05
            // and overlap the next segment.
            Vector2 from = start + axis * (f * reach * expansion), to = start + axis * ((i + (style == TechnologyBeam ? .84f : 1.05f)) / bones * reach * expansion);
            float phase = Mathf.Sin(f * 19 - age * 18f);
            // Both ends of each warp segment are bent sideways with the same sine the neighbouring
            // segment uses, so adjacent segments stay joined.
            if (style == WarpBeam) { from += normal * phase * .68f; to += normal * Mathf.Sin((f + 1f / bones) * 19 - age * 18f) * .68f; }
            float width = style == 19 ? .69f : style == TechnologyBeam ? .4f : .52f;
            Plate(from, to, width, shell, tint, strength * .9f);
            Plate(from, to, width * .37f, tint, bright, strength);
            // A crossbar spark is drawn at 63% of each segment, except on the warp beam.
            Vector2 spark = Vector2.Lerp(from, to, .63f); if (style != WarpBeam) Plate(spark - normal * (.55f + phase * .21f), spark + normal * (.55f + phase * .21f), .083f, bright, tint, strength * .75f);
        }
        Plate(start - axis * .19f, start + axis * .54f, .48f * strength, tint, bright, strength);
    }
    /// <summary>
    /// Draws a jagged vertical tear of nine segments, from 1.72 below center to 1.63 above it. Its
    /// half width opens from 0.12 to 0.74 by age of about 0.2, then fade shrinks it to a fifth as
    /// age nears 1.
    /// </summary>
    void Rift(Vector2 center, float age, float strength, Color bright) {
        float grow = Mathf.SmoothStep(0f, 1f, age * 5.1f), fade = Mathf.SmoothStep(.2f, 1f, (1f - age) * 5.1f);
        float half = (.12f + .62f * grow) * fade;
        Vector2 previous = center + Vector2.down * 1.72f;
        for (int i = 1; i <= 9; i++) {
            float f = i / 9f; Vector2 point = center + new Vector2(Mathf.Sin(i * 2.71f) * .27f + f * .23f, -1.72f + f * 3.35f);
            // Width peaks mid-tear by sin(pi*f); the added 0.02 keeps the ends from vanishing.
            float wave = Mathf.Sin(f * Mathf.PI) * half + .02f; Vector2 offset = Vector2.right * wave;
            Plate(previous, point, wave, new Color(.03f, .025f, .058f), tint * .48f, strength);
            Plate(previous + offset, point + offset * .78f, .065f, tint, bright, strength);
            Plate(previous - offset, point - offset * .58f, .045f, tint, Color.white, strength * .7f);
            // Every second point grows a side band, to the right at multiples of four and to the
            // left otherwise, drifting outward with age.
            if (i % 2 == 0) { float side = i % 4 == 0 ? 1f : -1f; Vector2 bandPoint = point + new Vector2(side * (.3f + age * .43f), .22f);
                Plate(bandPoint, bandPoint + new Vector2(side * .32f, .42f), .105f, tint * .48f, bright, strength);
            }
            previous = point;
        }
    }
    /// <summary>
    /// Draws three concentric rings of arc plates that spin with game time, the middle ring in the
    /// opposite direction. Once grown, the ring radii are 0.39, 0.64 and 0.89 of radius; growth
    /// starts at 0.52 and completes by age 0.25.
    /// </summary>
    void Assembly(Vector2 center, float age, float strength, Color bright, float radius) {
        for (int ring = 0; ring < 3; ring++) {
            // The forge array uses 6 arcs per ring, the gravity assembly 4 and every other effect
            // 9.
            int divisions = style == ForgeArray ? 6 : style == GravityAssembly ? 4 : 9;
            float bindingRadius = radius * (.39f + .25f * ring) * Mathf.SmoothStep(.52f, 1f, age * 4);
            float offset = Time.time * (ring == 1 ? -.91f : .83f) + age * (style == Singularity ? 4f : .6f);
            for (int i = 0; i < divisions; i++) {
                float angle = offset + i * Mathf.PI * 2 / divisions;
                // Each arc spans 5.152212/divisions radians, less than the 2π/divisions spacing,
                // which leaves gaps; effect 23 and the singularity squash the rings vertically to
                // 55%.
                Vector2 a = Unit(angle), b = Unit(angle + 5.152212f / divisions); if (style == 23 || style == Singularity) { a.y *= .55f; b.y *= .55f; }
                Plate(center + a * bindingRadius, center + b * bindingRadius, .14f + ring * .055f, ring == 0 ? tint * .47f : tint, bright, strength);
            }
        }
    }
    /// <summary>
    /// Draws one blob as two crossing plates that share a fixed dark base and a tint pulled 38%
    /// toward a fixed colour; the cross rotates with time.
    /// </summary>
    void Lobe(Vector2 at, float size, float time, float strength) {
        Color dark = new Color(.19f, .29f, .045f), bile = Color.Lerp(tint, new Color(.56f, .68f, .13f), .38f);
        Vector2 wave = Unit(time * 2.45f), normal = Vector2.Perpendicular(wave);
        Plate(at - wave * size, at + wave * size * 1.24f, size * .85f, dark, bile, strength * .74f);
        Plate(at - normal * size * .77f, at + normal * size, size * .55f, dark, bile, strength * .52f);
    }
    /// <summary>
    /// Draws a twelve-step curved arc whose angle sweeps across the axis as age goes from 0 to 1;
    /// length is clamped to 0.8..14, and effect 32 fans over 2 radians instead of 1.45.
    /// </summary>
    void Sweep(Vector2 start, Vector2 axis, float reach, float age, float strength, Color bright) {
        float length = Mathf.Clamp(reach, .8f, 14f); bool wide = style == 32; Vector2 previous = start;
        for (int i = 1; i <= 12; i++) {
            float f = i / 12f, range = (f - .5f) * (wide ? 2f : 1.45f) + (age - .5f) * 1.15f;
            // Tip distance follows sin(f*pi*0.83), so the arc bulges out and partly curls back;
            // each plate joins the previous tip.
            Vector2 direction = Quaternion.Euler(0, 0, range * Mathf.Rad2Deg) * axis, tip = start + direction * length * Mathf.Sin(f * Mathf.PI * .83f);
            Plate(previous, tip, .19f + Mathf.Sin(f * Mathf.PI) * .42f, tint * .51f, bright, strength); previous = tip;
        }
    }
    /// <summary>
    /// Writes one diamond quad made of from, a flank, to and the other flank, widest at 40% along.
    /// from and one flank take inner at 80% of opacity; to and the other flank take edge at full
    /// opacity.
    /// </summary>
    void Plate(Vector2 from, Vector2 to, float width, Color inner, Color edge, float opacity) {
        // Plates past the quad budget are dropped, so shapes drawn later in a frame are the first
        // to disappear.
        if (count >= Capacity) return;
        var axis = to - from; var normal = Vector2.Perpendicular(axis.normalized) * width;
        var middle = Vector2.Lerp(from, to, .4f); int v = count++ * 4;
        vertices[v] = from - origin; vertices[v + 1] = middle + normal - origin; vertices[v + 2] = to - origin; vertices[v + 3] = middle - normal - origin;
        inner.a = opacity * .8f; edge.a = opacity;
        colors[v] = colors[v + 3] = inner; colors[v + 1] = colors[v + 2] = edge;
    }
    static Vector2 Unit(float angle) => new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
    /// <summary>
    /// Each instance creates its own mesh, so the mesh is destroyed together with the component.
    /// </summary>
    void OnDestroy() { if (mesh) Destroy(mesh); }
}
