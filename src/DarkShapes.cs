/*
 * Draws one element of an animated effect into a LineRenderer, chosen by style and element index.
 * The index sets an angle 45° apart, so indices 0 to 7 ring the center, and the ring spins at 2.8
 * rad/s for blades and 1.3 rad/s otherwise. Colors and widths are scaled by alpha before each
 * shape overwrites the point count and positions. Age drives growth, rise or fall, so the caller
 * is expected to advance it each frame.
 */
using UnityEngine;

namespace CyroTix;

/// <summary>Small reusable blade, rise, and relic curves for Dark FX.</summary>
internal static class DarkShapes
{
    internal static void Draw(LineRenderer line, int style, int i, Vector2 center,
        Vector2 end, float age, Color gold, float alpha)
    {
        float angle = i * Mathf.PI * .25f
                     + Time.time * (style == 20 ? 2.8f : 1.3f);
        Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        Vector2 side = Vector2.Perpendicular(direction);
        Color ink = new Color(.035f, .022f, .060f, alpha);
        gold.a = alpha * .9f;
        // Every third element starts white instead of gold; the tail always fades to 48% of gold's
        // alpha.
        line.startColor = i % 3 == 0 ? Color.white * new Color(1f, 1f, 1f, alpha) : gold;
        line.endColor = gold * new Color(1f, 1f, 1f, .48f);
        line.startWidth = .125f * alpha;
        line.endWidth = .065f * alpha;
        switch (style)
        {
            case 20:
                // A closed seven-point outline: a diamond blade tip 1.4 units long, starting 2.15
                // units out from the center.
                Vector2 blade = center + direction * 2.15f;
                line.positionCount = 7;
                line.SetPosition(0, blade - direction * .32f);
                line.SetPosition(1, blade);
                line.SetPosition(2, blade + side * .26f + direction * .18f);
                line.SetPosition(3, blade + direction * 1.4f);
                line.SetPosition(4, blade - side * .26f + direction * .18f);
                line.SetPosition(5, blade);
                line.SetPosition(6, blade - direction * .32f);
                break;
            case 21:
                // Each element rises on its own 1-second loop, offset by 0.13 per index. It moves
                // outward from 1.6 to 6.3 units and upward by 1, fading to transparent as it
                // rises.
                float rise = Mathf.Repeat(age + i * .13f, 1f);
                Vector2 mote = center + direction * (1.6f + rise * 4.7f)
                               + Vector2.up * rise;
                line.startColor = Color.Lerp(gold, Color.white, .5f)
                    * new Color(1f, 1f, 1f, 1f - rise);
                line.positionCount = 7;
                line.SetPosition(0, mote + Vector2.up * .74f);
                line.SetPosition(1, mote + new Vector2(.18f, .48f));
                line.SetPosition(2, mote + new Vector2(.39f, -.35f));
                line.SetPosition(3, mote + new Vector2(.05f, -.54f));
                line.SetPosition(4, mote + new Vector2(-.39f, -.35f));
                line.SetPosition(5, mote + new Vector2(-.18f, .48f));
                line.SetPosition(6, mote + Vector2.up * .74f);
                break;
            case 22:
                // Crossbars are spaced evenly along center to end, so index 7 sits on the end.
                // Their width, 2.5 minus age, shrinks as the effect ages.
                Vector2 start = Vector2.Lerp(center, end, i / 7f);
                line.positionCount = 17;
                for (int s = 0; s < 17; s++)
                {
                    float along = s / 16f;
                    float hump = Mathf.Abs(Mathf.Sin(s * 2.2f + i)) * .34f;
                    line.SetPosition(s, start + side * (along - .5f)
                        * (2.5f - age) + direction * hump);
                }
                break;
            case 23:
                line.positionCount = 19;
                for (int a = 0; a < 19; a++)
                {
                    float along = a / 18f;
                    // Each arc spans 1.22 rad and is flattened to 54% height; it widens and rises
                    // with age.
                    float fan = angle + along * 1.22f;
                    Vector2 local = new Vector2(Mathf.Cos(fan), Mathf.Sin(fan) * .54f);
                    line.SetPosition(a, center + Vector2.up * (1.8f + age * .40f)
                        + local * (2.7f + age));
                }
                break;
            case 24:
            case 25:
                // Shapes fall onto points along the path: at age 0 index 0 hangs 8.6 units above
                // it, and at age 1 every index reaches the path.
                Vector2 way = Vector2.Lerp(center, end, (i + .4f) / 8f)
                              + Vector2.up * ((1f - age) * (8.6f - i * .28f));
                line.startWidth = .29f * alpha;
                line.positionCount = 4;
                line.SetPosition(0, way + Vector2.up * 3.4f + side * .65f);
                line.SetPosition(1, way + Vector2.up * 1.2f + side * .23f);
                line.SetPosition(2, way);
                line.SetPosition(3, way + Vector2.up * 1.6f - side * .23f);
                break;
            default:
                line.positionCount = 23;
                Vector2 bolt = center + direction * (age * (8f + i * .37f));
                line.startColor = i % 4 == 2 ? ink : gold;
                line.startWidth = .37f * alpha;
                for (int z = 0; z < 23; z++)
                {
                    float along = z / 22f;
                    // A 5-unit zigzag, alternating +0.19 and -0.21, tapered by a sine so both ends
                    // lie on the axis. It travels outward at 8 + 0.37·i per unit of age, and
                    // elements where i % 4 == 2 start in dark ink.
                    float wiggle = (z % 2 == 0 ? .19f : -.21f)
                                   * Mathf.Sin(along * Mathf.PI);
                    line.SetPosition(z, bolt + direction * along * 5f
                        + side * wiggle);
                }
                break;
        }
    }
}
