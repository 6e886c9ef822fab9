/*
 * Procedurally draws ornamental frame corners for a card as a UI mesh, tinted by tier. Attach
 * creates a full-size, non-raycast child graphic, and OnPopulateMesh rebuilds the geometry
 * whenever Unity marks the vertices dirty. Every shape is placed through L in coordinates relative
 * to the rect's centre, where ±0.5 reaches the edges, and is mirrored into all four corners. Strip
 * turns each line segment into three bevelled quads through Plate. The back side (reverse) adds a
 * shadow wash and a tier-specific pattern on top of the common bracket.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CyroTix
{
    internal sealed class Heraldry : MaskableGraphic
    {
        [SerializeField] private Tier rank;
        /// <summary>
        /// When true, the back-side extras are drawn: a full-card shadow and the per-tier pattern.
        /// </summary>
        [SerializeField] private bool reverse;

        internal static void Attach(Transform parent, Tier tier, bool back)
        {
            var engraving = new GameObject("Engraving " + tier, typeof(RectTransform), typeof(Heraldry));
            var mark = engraving.GetComponent<Heraldry>();
            mark.rank = tier;
            mark.reverse = back;
            // Keeps the decoration from intercepting clicks meant for the card beneath it.
            mark.raycastTarget = false;
            var graphic = mark.rectTransform;
            graphic.SetParent(parent, false);
            // Stretches the graphic over the whole parent, so all fractional coordinates scale
            // with the card's size.
            graphic.anchorMin = Vector2.zero;
            graphic.anchorMax = Vector2.one;
            graphic.offsetMin = graphic.offsetMax = Vector2.zero;
            mark.SetVerticesDirty();
        }

        /// <summary>
        /// Bundles the shared drawing state so helpers receive it through a single ref argument.
        /// </summary>
        private struct Drawer
        {
            public Rect rect;
            public VertexHelper mesh;
            public Color metal;
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            var draw = new Drawer { mesh = mesh };
            draw.mesh.Clear();
            draw.rect = rectTransform.rect;
            // A zero or negative size leaves the cleared mesh empty, so nothing is drawn.
            if (draw.rect.width <= 0 || draw.rect.height <= 0) return;
            // Tiers without their own case, such as Legendary and Divine, use the default colour.
            draw.metal = rank switch
            {
                Tier.Common => new Color(0.73f, 0.77f, 0.80f),
                Tier.Uncommon => new Color(0.43f, 0.81f, 0.72f),
                Tier.Rare => new Color(0.43f, 0.69f, 1.00f),
                Tier.Epic => new Color(0.96f, 0.53f, 0.31f),
                Tier.Mythic => new Color(0.79f, 0.58f, 1.00f),
                Tier.Absolute => new Color(1.00f, 0.95f, 0.79f),
                _ => new Color(1.00f, 0.78f, 0.36f)
            };
            if (reverse)
            {
                // A dim, translucent version of the tier colour fills the entire rect from corner
                // to opposite corner.
                var shadow = draw.metal * 0.19f; shadow.a = 0.24f;
                Plate(draw.rect.min, L(-0.5f, 0.5f, ref draw), draw.rect.max,
                      L(0.5f, -0.5f, ref draw), shadow, ref draw);
            }
            // The sx and sy signs of ±1 mirror every shape below into the four corners.
            for (var sx = -1; sx <= 1; sx += 2)
                for (var sy = -1; sy <= 1; sy += 2)
                {
                    // These three strips form the common corner bracket: along the side edge, a
                    // diagonal, then inward along the top or bottom edge.
                    Strip(sx * 0.475f, sy * 0.38f, sx * 0.475f, sy * 0.46f, 0.003f, ref draw);
                    Strip(sx * 0.475f, sy * 0.46f, sx * 0.430f, sy * 0.483f, 0.003f, ref draw);
                    Strip(sx * 0.430f, sy * 0.483f, sx * 0.310f, sy * 0.483f, 0.003f, ref draw);
                    // Draws one short slanted tick per unit of the tier's integer value, each
                    // 0.017 closer to the centre. For example, a value of 3 puts ticks at y 0.37,
                    // 0.353 and 0.336.
                    for (var bar = 0; bar < (int)rank; bar++)
                    {
                        var y = 0.37f - 0.017f * bar;
                        Strip(sx * 0.480f, sy * y, sx * 0.458f, sy * (y - 0.009f), 0.003f, ref draw);
                    }
                    if (!reverse) continue;
                    switch (rank)
                    {
                        case Tier.Common:
                            Strip(sx * 0.440f, sy * 0.395f, sx * 0.345f, sy * 0.450f, 0.008f, ref draw);
                            // These continue statements advance the inner sy loop, moving on to
                            // the next corner.
                            continue;
                        case Tier.Uncommon:
                            for (var i = 0; i < 4; i++)
                                Strip(sx * 0.430f, sy * (0.34f + i * 0.03f), sx * (0.330f - i * 0.04f), sy * 0.46f, 0.003f, ref draw);
                            continue;
                        case Tier.Rare:
                            for (var i = 0; i < 3; i++)
                            {
                                var a = 0.29f + i * 0.045f;
                                // Each of the three chevrons is a long rising stroke followed by a
                                // short falling stroke, stacked 0.045 apart.
                                Strip(sx * 0.440f, sy * a, sx * 0.280f, sy * (a + 0.060f), 0.003f, ref draw);
                                Strip(sx * 0.280f, sy * (a + 0.060f), sx * 0.210f, sy * (a + 0.040f), 0.003f, ref draw);
                            }
                            continue;
                        case Tier.Epic:
                            for (var i = 0; i < 6; i++)
                                Strip(sx * (0.19f + i * 0.044f), sy * 0.44f, sx * 0.415f, sy * 0.23f, 0.003f, ref draw);
                            continue;
                        case Tier.Legendary:
                            for (var s = 0; s < 3; s++)
                            {
                                var x = 0.22f + s * 0.085f;
                                Strip(sx * x, sy * 0.29f, sx * x, sy * 0.375f, 0.003f, ref draw);
                                // Each of the three pillars is a vertical stroke capped by a peak,
                                // spaced 0.085 apart horizontally.
                                Strip(sx * x, sy * 0.375f, sx * (x + 0.040f), sy * 0.44f, 0.003f, ref draw);
                                Strip(sx * (x + 0.040f), sy * 0.44f, sx * (x + 0.080f), sy * 0.375f, 0.003f, ref draw);
                            }
                            continue;
                        case Tier.Mythic:
                            for (var i = 0; i < 6; i++)
                            {
                                var y = 0.12f + i * 0.052f;
                                Strip(sx * 0.435f, sy * y, sx * 0.380f, sy * (y + 0.023f), 0.003f, ref draw);
                                Strip(sx * 0.380f, sy * (y + 0.023f), sx * 0.435f, sy * (y + 0.045f), 0.003f, ref draw);
                                Strip(sx * 0.406f, sy * y, sx * 0.406f, sy * (y + 0.032f), 0.003f, ref draw);
                            }
                            continue;
                        case Tier.Divine:
                            for (var i = 0; i < 8; i++)
                            {
                                var x = 0.14f + 0.034f * i;
                                // Eight filled blades are drawn directly with the tier colour and
                                // no outline. The outer tip drops 0.011 per blade, so blade 7
                                // peaks at y 0.375.
                                Plate(L(sx * x, sy * 0.32f, ref draw),
                                      L(sx * (x + 0.020f), sy * 0.33f, ref draw),
                                      L(sx * (x + 0.072f), sy * (0.452f - 0.011f * i), ref draw),
                                      L(sx * (x + 0.018f), sy * 0.367f, ref draw), draw.metal, ref draw);
                            }
                            continue;
                        case Tier.Absolute:
                            for (var i = 0; i < 32; i++)
                            {
                                // Adjacent segments advance 0.049 rad and span 0.044 rad, leaving
                                // small gaps. The last one ends at 31×0.049+0.044 = 1.563 rad,
                                // just under a quarter ellipse.
                                var a1 = i * 0.049f;
                                var a2 = a1 + 0.044f;
                                Strip(sx * 0.438f * Mathf.Cos(a1), sy * 0.423f * Mathf.Sin(a1),
                                      sx * 0.438f * Mathf.Cos(a2), sy * 0.423f * Mathf.Sin(a2),
                                      i % 4 == 0 ? 0.005f : 0.0015f, ref draw);
                                // Every fourth segment is thicker and also gets a short radial
                                // tick pointing inward at its start angle.
                                if (i % 4 != 0) continue;
                                Strip(sx * 0.392f * Mathf.Cos(a1), sy * 0.412f * Mathf.Sin(a1),
                                      sx * 0.417f * Mathf.Cos(a1), sy * 0.438f * Mathf.Sin(a1), 0.003f, ref draw);
                            }
                            continue;
                    }
                }
        }

        /// <summary>
        /// Converts centre-relative fractions into rect coordinates. For a 200×300 rect centred at
        /// the origin, (0.5, -0.5) maps to (100, -150).
        /// </summary>
        private static Vector2 L(float x, float y, ref Drawer draw) =>
            draw.rect.center + new Vector2(x * draw.rect.width, y * draw.rect.height);

        /// <summary>
        /// Vertices must go around the quad in order, because the two triangles share vertex a and
        /// the diagonal a–c. UVs are zero since the graphic uses no texture.
        /// </summary>
        private static void Plate(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color ink, ref Drawer draw)
        {
            var index = draw.mesh.currentVertCount;
            draw.mesh.AddVert(a, ink, Vector2.zero);
            draw.mesh.AddVert(b, ink, Vector2.zero);
            draw.mesh.AddVert(c, ink, Vector2.zero);
            draw.mesh.AddVert(d, ink, Vector2.zero);
            draw.mesh.AddTriangle(index, index + 1, index + 2);
            draw.mesh.AddTriangle(index, index + 2, index + 3);
        }

        /// <summary>
        /// Thickness is a fraction of the rect width only. For width 200 and size 0.003, each half
        /// is 0.6 units wide and the dark outline reaches 0.99 units from the centre line.
        /// </summary>
        private static void Strip(float x, float y, float u, float v, float size, ref Drawer draw)
        {
            var p1 = L(x, y, ref draw);
            var p2 = L(u, v, ref draw);
            var direction = Vector2.Perpendicular(p2 - p1).normalized * (draw.rect.width * size);
            var edge = direction * 1.65f;
            // A dark translucent backing drawn first, so the two metal halves on top leave a thin
            // outline at both sides.
            Plate(p1 - edge, p1 + edge, p2 + edge, p2 - edge, new Color(0.03f, 0.025f, 0.02f, 0.72f), ref draw);
            // The darker and lighter halves on opposite sides of the line give each engraving its
            // bevelled look.
            Plate(p1 - direction, p1, p2, p2 - direction,
                  Color.Lerp(draw.metal, Color.black, 0.53f), ref draw);
            Plate(p1, p1 + direction, p2 + direction, p2,
                  Color.Lerp(draw.metal, Color.white, 0.14f), ref draw);
        }
    }
}
