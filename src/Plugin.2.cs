/*
 * Draws short-lived ability visuals and adjusts card text and AI companion identity through
 * Harmony patches. Init sets up a HeroEffect once with a style number, endpoints and lifetime,
 * then builds line renderers, an optional wing mesh or surface helper, and particle dust. Update
 * redraws them every frame until the lifetime ends, Plugin.Point changes, combat stops or the
 * holder dies. Release then restores any hidden or faded sprites, unregisters from HeroVisuals and
 * destroys the object. Localization chooses Russian or English strings, adds a Cyrillic TMP
 * fallback font and shrinks Cyrillic card text to fit. The remaining prefixes keep minions out of
 * character selection and give online minions IDs derived from their owner.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using ModdingUtils.AIMinion.Extensions;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnboundLib;
using UnboundLib.Networking;

namespace CyroTix
{

    /// <summary>
    /// Lives on its own GameObject. The style number passed to Init chooses the shapes, the dust
    /// and any changes to the holder's sprites, and the effect destroys itself when it ends.
    /// </summary>
    public sealed class HeroEffect : MonoBehaviour
    {
        /// <summary>
        /// point snapshots Plugin.Point at Init; a later mismatch in Update ends the effect, so
        /// visuals never carry over when that value changes.
        /// </summary>
        Color tint; Player player; float start; float duration; Vector2 from; Vector2 to; int style; int point;
        BattleWingMesh wingMesh;
        CombatSurfaces combatSurfaces;
        readonly List<LineRenderer> lines = new List<LineRenderer>();
        /// <summary>
        /// Sprites disabled by style 4, re-enabled by Release or OnDestroy.
        /// </summary>
        readonly List<Renderer> hidden = new List<Renderer>();
        /// <summary>
        /// Original colours of sprites faded by style 14, keyed by renderer so Release can put each
        /// one back exactly.
        /// </summary>
        readonly Dictionary<SpriteRenderer, Color> translucent = new Dictionary<SpriteRenderer, Color>();
        /// <summary>
        /// Makes Release idempotent and tells OnDestroy whether cleanup already ran.
        /// </summary>
        bool released;
        internal void Init(Ability id, int type, Vector2 origin, Vector2 target, float life, Player holder = null)
        {
            player = holder; style = type; from = origin; to = target; start = Time.time;
            duration = life; point = Plugin.Point;
            // Styles 7 to 13 index BattleSystems.Colors from zero, so style 9 uses Colors[2];
            // every other style takes the ability's tint.
            tint = type >= 7 && type <= 13 ? BattleSystems.Colors[type - 7] : HeroVisuals.Tint(id);
            // Hiding happens before the FxEnabled check below, so style 4 hides the holder even
            // when visual effects are turned off.
            if (type == 4 && holder)
            {
                foreach (SpriteRenderer renderer in holder.GetComponentsInChildren<SpriteRenderer>())
                {
                    if (renderer.enabled)
                    {
                        hidden.Add(renderer);
                        renderer.enabled = false;
                    }
                }
            }
            // Scales each visible sprite's alpha to 42 percent, for example 1 becomes 0.42, after
            // recording the original colour; renderers already recorded are skipped.
            if (type == 14 && holder)
            {
                foreach (SpriteRenderer renderer in holder.GetComponentsInChildren<SpriteRenderer>())
                {
                    if (!renderer.enabled || translucent.ContainsKey(renderer)) continue;
                    Color original = renderer.color;
                    translucent[renderer] = original;
                    renderer.color = new Color(original.r, original.g, original.b, original.a * 0.42f);
                }
            }
            // Style 14 stops here on purpose: its whole effect is the translucency above, with no
            // lines, mesh or dust.
            if (!Plugin.FxEnabled || !(bool)HeroVisuals.Material || type == 14) return;
            if (type == 3)
                wingMesh = BattleWingMesh.Create(transform, id, tint);
            if (CombatSurfaces.Supports(type))
                combatSurfaces = CombatSurfaces.Create(transform, type, tint, origin);
            // The conditions are tested in order. A surface helper draws by itself, so it gets no
            // lines, and style 3 gets none because its wing mesh is the visual. For example, style
            // 22 gets 8 lines, style 29 gets 4 and an unlisted style gets 3.
            int lineCount = combatSurfaces ? 0
                : type >= 30 && type <= 35 ? 5
                : type == 29 ? 4
                : type == 28 ? 5
                : type == 27 ? 7
                : type >= 20 && type <= 26 ? 8
                : type == 3 ? 0
                : type is 15 or 19 ? 5
                : type == 5 ? 4 : 3;
            for (int index = 0; index < lineCount; index++)
            {
                GameObject lineObject = new GameObject("Energy contour");
                lineObject.transform.SetParent(transform, false);
                LineRenderer line = lineObject.AddComponent<LineRenderer>();
                line.sharedMaterial = HeroVisuals.Material;
                // World-space points let Update write absolute positions, so a line does not move
                // with its parent transform.
                line.useWorldSpace = true; line.sortingOrder = type == 3 ? 13 : 31;
                line.numCapVertices = 2;
                lines.Add(line);
            }
            // The dust radius follows the beam length, clamped: a distance of 10 gives 4.5 and a
            // distance of 0.3 gives 0.9. Within 19 to 35, only style 21 gets the large cloud; the
            // others get sparks.
            if (type == 46)
                Dust(gameObject, tint, true, Mathf.Clamp((target - origin).magnitude, 0.9f, 4.5f));
            else if (type >= 19 && type <= 35)
                Dust(gameObject, tint, type == 21, Mathf.Clamp((target - origin).magnitude, 0.9f, 4.5f));
            else if (type == 15)
            {
                // A separate child object is needed because Dust adds a ParticleSystem component
                // to the object it is given. The sparks sit 72 percent of the way from origin to
                // target.
                GameObject sparkObject = new GameObject("Astronomican beam sparks");
                sparkObject.transform.SetParent(transform, true);
                sparkObject.transform.position = (Vector2.Lerp(origin, target, 0.72f));
                Dust(sparkObject, tint, false, 0.9f);
            }
            else if (type == 3 || type == 5 || (type >= 7 && !holder))
                Dust(gameObject, tint, type != 3,
                    Mathf.Clamp((target - origin).magnitude, 0.45f, 4.5f));
            // Drawing once right away keeps a freshly created effect from showing unset line
            // positions for its first frame.
            Update();
        }
        /// <summary>
        /// A cloud has large, faint particles that live long and move slowly, spread over the given
        /// radius. Sparks are small, brighter and short-lived, spread over a fixed circle, and
        /// ignore the radius.
        /// </summary>
        static void Dust(GameObject root, Color color, bool cloud, float radius)
        {
            ParticleSystem system = root.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.loop = true;
            main.startLifetime = cloud ? 1.2f : 0.55f;
            main.startSpeed = cloud ? 0.45f : 0.7f;
            main.startSize = cloud ? new ParticleSystem.MinMaxCurve(0.16f, 0.46f) : new ParticleSystem.MinMaxCurve(0.05f, 0.13f);
            main.startColor = new Color(color.r, color.g, color.b, cloud ? 0.27f : 0.68f);
            main.maxParticles = cloud ? 25 : 16;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            // For example, a radius of 4.5 gives a cloud spawn circle of about 2.88; sparks always
            // use 0.92.
            shape.radius = cloud ? radius * 0.64f : 0.92f;
            ParticleSystem.EmissionModule emission = system.emission;
            // The emission rate scales with Plugin.EffectLevel: at 0.5, a cloud emits 8 particles
            // per second.
            emission.rateOverTime = (cloud ? 16f : 13f) * Plugin.EffectLevel;
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = HeroVisuals.Material;
            // These sorting orders keep the dust beneath contour lines, which use 31.
            renderer.sortingOrder = cloud ? 11 : 14;
        }
        void Update()
        {
            if (released) return;
            // Age is the fraction of the lifetime used so far, from 0 at Init to 1 at expiry.
            float age = (Time.time - start) / duration;
            // The null test uses the plain reference form, so an effect created without a holder
            // skips the liveness check and ends only on time, a Plugin.Point change or the end of
            // combat.
            if (age >= 1f || point != Plugin.Point || !Combat.Active || (player is object && !Combat.Alive(player)))
            { Release(); return; }
            // Ring and named shapes follow the holder's live position. The beam, arc and drain
            // styles below keep drawing from the stored start point.
            Vector2 origin = player ? (Vector2)player.transform.position : from;
            // Full strength until the last quarter of the lifetime, then a linear drop: at age
            // 0.9, fade is 0.4.
            float fade = Mathf.Min(1f, (1f - age) * 4f);
            if (wingMesh)
            {
                float elapsed = Time.time - start;
                float vertical = player && player.data.input ? player.data.input.direction.y : 0f;
                // Wake eases from 0.35 to 1 over the first third of a second, then scales between
                // 56 and 100 percent with fade. The holder's vertical input tilts the wings at
                // 0.49 times its value.
                float wake = Mathf.SmoothStep(0.35f, 1f, elapsed * 3f) * Mathf.Lerp(0.56f, 1f, fade);
                wingMesh.Pose(elapsed, wake, fade, vertical * 0.49f, 1);
            }
            if (combatSurfaces) combatSurfaces.Render(origin, to, age, fade);
            for (int index = 0; index < lines.Count; index++)
            {
                LineRenderer line = lines[index];
                // The first line is drawn more opaque than the rest. The end colour blends 65
                // percent toward white to give the contour a pale tip.
                line.startColor = tint * new Color(1f, 1f, 1f, fade * (index == 0 ? 0.9f : 0.58f));
                line.endColor = Color.Lerp(tint, Color.white, 0.65f) * new Color(1f, 1f, 1f, fade * 0.65f);
                if (style >= 30 && style <= 35)
                    FinalWarShapes.Draw(line, style, index, origin, to, age, tint, fade);
                else if (style >= 27 && style <= 29)
                    DrawNamedShape(line, index, origin, age, fade);
                else if (style >= 20 && style <= 26)
                    DarkShapes.Draw(line, style, index, origin, to, age, tint, fade);
                else if (style == 15 || style == 19)
                {
                    // Index 0 is the bright core, index 1 a wide halo at 30 percent alpha, and
                    // higher indices are thin wavy strands. The sin(parameter·π) envelope is zero
                    // at both ends, so the strands stay pinned to the endpoints.
                    line.positionCount = 21;
                    Vector2 normal = Vector2.Perpendicular((to - from).normalized);
                    float width = index == 0 ? 0.23f : index == 1 ? 0.78f : 0.085f;
                    line.startColor = Color.Lerp(tint, Color.white, index == 0 ? 0.92f : 0.36f) * new Color(1f, 1f, 1f, fade * (index == 1 ? 0.3f : 0.9f));
                    // Style 19 turns the halo nearly black, draws it below the other strands and
                    // widens every width by 1.7.
                    if (style == 19)
                    {
                        line.startColor = (index == 1 ? new Color(0.035f, 0.02f, 0.05f) :
                            index == 0 ? Color.white : tint) * new Color(1f, 1f, 1f, fade);
                        width *= 1.7f; line.sortingOrder = index == 1 ? 29 : 32;
                    }
                    line.endColor = line.startColor;
                    line.startWidth = width * fade; line.endWidth = width * 0.57f * fade;
                    for (int point = 0; point < 21; point++)
                    {
                        float parameter = point / 20f;
                        float offset = index >= 2 ? Mathf.Sin(parameter * 18f + age * 12f + index * 2.1f)
                            * Mathf.Sin(parameter * Mathf.PI) * (0.33f + index * 0.09f) : 0f;
                        line.SetPosition(point, Vector2.Lerp(from, to, parameter) + normal * offset);
                    }
                }
                else if (style >= 16 && style <= 18)
                {
                    // Style 16 bows outward and shrinks with age: index 0 at mid-span and age 0.5
                    // is offset by 0.85. Style 17 is a travelling sine wave. Style 18 uses the
                    // sign of a sine, so points jump between two sides and form a jagged zigzag.
                    line.positionCount = 24;
                    Vector2 normal = Vector2.Perpendicular((to - from).normalized);
                    for (int point = 0; point < 24; point++)
                    {
                        float parameter = point / 23f;
                        float envelope = Mathf.Sin(Mathf.PI * parameter);
                        float offset = style == 16 ? envelope * (1.7f - index * 0.44f) * (1f - age)
                            : style == 17 ? envelope * Mathf.Sin(parameter * 30f - age * 18f + index * 2.1f) * (0.55f + index * 0.17f)
                            : envelope * Mathf.Sign(Mathf.Sin(point * 1.6f + index)) * (0.37f + index * 0.2f);
                        line.SetPosition(point, Vector2.Lerp(from, to, parameter) + normal * offset);
                    }
                    line.startWidth = (index == 0 ? 0.38f : 0.105f) * fade;
                    line.endWidth = 0.03f * fade;
                }
                else if (style == 1)
                {
                    // Index 0 is a straight core. Each other line runs in its own lane, (index −
                    // 1.5) × 0.28 off the axis, so index 1 sits at −0.14 and index 2 at +0.14,
                    // plus a moving wobble; the envelope returns every lane to the endpoints.
                    int count = 11; line.positionCount = count;
                    Vector2 biotheftNormal = Vector2.Perpendicular((to - from).normalized);
                    for (int point = 0; point < count; point++)
                    {
                        float parameter = (float)point / (count - 1);
                        float envelope = Mathf.Sin(parameter * Mathf.PI);
                        line.SetPosition(point, Vector2.Lerp(from, to, parameter)
                            + biotheftNormal * envelope * (index == 0 ? 0f :
                                Mathf.Sin(point * 1.9f + age * 4f + index) * 0.28f + (index - 1.5f) * 0.28f));
                    }
                    line.startWidth = (index == 0 ? 0.26f : 0.085f) * fade;
                    line.endWidth = 0.045f * fade;
                }
                else
                {
                    // A ring around a holder has radius 1.1. A free ring uses the origin-to-target
                    // distance, clamped to between 0.65 and 9.
                    float baseRadius = player ? 1.1f : Mathf.Clamp((to - from).magnitude, 0.65f, 9f);
                    // Style 5 grows from 28 percent to full size by age 0.4. Free styles from 7 up
                    // stay fixed, except style 8, which grows from 64 percent over about three
                    // quarters of its life. Held rings pulse by 0.12, and the remaining free rings
                    // grow from 30 percent over their whole life.
                    float radius = style == 5 ? baseRadius * Mathf.Lerp(0.28f, 1f, Mathf.Min(1f, age * 2.5f))
                        : style >= 7 && !player ? baseRadius * (style == 8 ? Mathf.Lerp(0.64f, 1f, Mathf.Min(1f, age * 1.3f)) : 1f)
                        : player ? baseRadius + 0.12f * Mathf.Sin(Time.time * 6f + index)
                        : baseRadius * Mathf.Lerp(0.3f, 1f, age);
                    line.positionCount = 25;
                    for (int point = 0; point < 25; point++)
                    {
                        // Twenty-five points over 24 steps make the last point land on the first,
                        // closing the ring. Each index is rotated a further 0.44 radians.
                        float angle = point * Mathf.PI * 2f / 24f + index * 0.44f;
                        // Styles from 7 up ripple with style − 2 lobes, so style 9 has 7 lobes,
                        // and style 5 has 5. Other styles instead push each index 0.08 further
                        // out, giving concentric rings.
                        float ripple = style == 5 || style >= 7 ? Mathf.Sin(angle * (style >= 7 ? style - 2 : 5) + Time.time * 3f + index) * 0.2f
                            : 0.08f * index;
                        line.SetPosition(point, (Vector2)origin + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (radius + ripple));
                    }
                    line.startWidth = line.endWidth = style == 5 ? 0.1f * fade : 0.075f * fade;
                }
            }
        }
        void DrawNamedShape(LineRenderer line, int index, Vector2 center, float age, float alpha)
        {
            // The distance from origin to target sets the overall size of every named shape, while
            // center follows the holder.
            float span = Vector2.Distance(from, to);
            line.endColor = line.startColor;
            line.startWidth = line.endWidth = (index == 0 ? 0.11f : 0.07f) * alpha;
            if (style == 27)
            {
                // With 7 lines, index 0 is a twelve-point star alternating between radius 1 and
                // 0.87 of the span and turning with age. Indices 1 to 6 are small diamonds 60
                // degrees apart, orbiting at about 0.66 of the span and pulsing slightly.
                if (index == 0)
                {
                    line.positionCount = 13;
                    for (int point = 0; point <= 12; point++)
                    {
                        float angle = point * Mathf.PI / 6f + age * 3f;
                        line.SetPosition(point, (Vector2)center + Unit(angle) * span * (point % 2 == 0 ? 1f : 0.87f));
                    }
                }
                else
                {
                    Vector2 direction = Unit(index * Mathf.PI / 3f - age * 4f);
                    Vector2 normal = Vector2.Perpendicular(direction);
                    Vector2 pulsar = center + direction * span * (0.66f + Mathf.Sin(age * 19f + index) * 0.06f);
                    line.positionCount = 5;
                    line.SetPosition(0, pulsar - direction * 0.38f);
                    line.SetPosition(1, pulsar + normal * 0.26f);
                    line.SetPosition(2, pulsar + direction * 0.38f);
                    line.SetPosition(3, pulsar - normal * 0.26f);
                    line.SetPosition(4, pulsar - direction * 0.38f);
                }
            }
            else if (style == 28)
            {
                // A hexagon whose vertical extent is scaled by assembly, so it unfolds from a flat
                // line during the first ninth of the lifetime. Each index is 16 percent smaller
                // than the one before, giving nested hexagons.
                line.positionCount = 7;
                float radius = span * (1f - 0.16f * index);
                float assembly = Mathf.SmoothStep(0f, 1f, age * 9f);
                for (int point = 0; point <= 6; point++)
                {
                    Vector2 direction = Unit(point * Mathf.PI / 3f + Mathf.PI / 6f);
                    line.SetPosition(point, center + new Vector2(direction.x,
                        direction.y * assembly) * radius);
                }
            }
            else
            {
                // Thin kite shapes that run from a point partway along the axis to just short of
                // the target, narrowing from 0.4 to 0.05 as age grows. Each index starts further
                // along, a further 16 percent of the span each, and is 19 percent narrower.
                Vector2 axis = (to - from).normalized, normal = Vector2.Perpendicular(axis);
                float width = Mathf.Lerp(0.4f, 0.05f, age) * (1f - index * 0.19f);
                Vector2 near = from + axis * span * (0.2f + index * 0.16f);
                line.positionCount = 5;
                line.SetPosition(0, near);
                line.SetPosition(1, near + normal * width);
                line.SetPosition(2, to - axis * index * 0.18f);
                line.SetPosition(3, near - normal * width);
                line.SetPosition(4, near);
            }
        }
        static Vector2 Unit(float angle)
        {
            return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }
        /// <summary>
        /// Safe to call more than once. It restores the sprites hidden by style 4 and the colours
        /// faded by style 14, unregisters from HeroVisuals, then destroys the object.
        /// </summary>
        internal void Release()
        {
            if (released) return;
            released = true;
            foreach (Renderer renderer in hidden)
                if (renderer) renderer.enabled = true;
            hidden.Clear();
            foreach (KeyValuePair<SpriteRenderer, Color> original in translucent)
                if (original.Key) original.Key.color = original.Value;
            translucent.Clear();
            HeroVisuals.Forget(player, style, this);
            Destroy(gameObject);
        }
        /// <summary>
        /// Covers destruction that does not go through Release, such as the parent being destroyed,
        /// by restoring hidden sprites and faded colours and unregistering.
        /// </summary>
        void OnDestroy()
        {
            if (!released)
            {
                foreach (Renderer renderer in hidden)
                    if (renderer) renderer.enabled = true;
                foreach (KeyValuePair<SpriteRenderer, Color> original in translucent)
                    if (original.Key) original.Key.color = original.Value;
                HeroVisuals.Forget(player, style, this);
            }
        }
    }
    // Tiny runtime Cyrillic TMP fallback.
    internal static class Localization
    {
        /// <summary>
        /// The built Cyrillic asset that is registered as a TMP fallback; it stays null when
        /// Russian is off or building fails.
        /// </summary>
        static TMP_FontAsset cyrillic;
        static Font systemFont;
        internal static Font HudFont { get { return systemFont; } }
        /// <summary>
        /// Callers pass both translations; Plugin.Russian decides which one is shown.
        /// </summary>
        internal static string Text(string russian, string english)
        {
            return Plugin.Russian ? russian : english;
        }
        /// <summary>
        /// Does nothing outside Russian mode. A failure is only logged, which can leave systemFont
        /// set while cyrillic stays null. The null-conditional skips registration when TMP has no
        /// fallback list.
        /// </summary>
        internal static void InitializeFont()
        {
            if (!Plugin.Russian)
                return;
            try
            {
                systemFont = Font.CreateDynamicFontFromOSFont(new[] { "Arial", "DejaVu Sans", "Liberation Sans" }, 48);
                cyrillic = CyrillicFont.Build();
                TMP_Settings.fallbackFontAssets?.Add(cyrillic);
            }
            catch (Exception error) { Debug.LogWarning("[Grimdark] Cyrillic font: " + error.Message); }
        }
        /// <summary>
        /// True only when the asset exists and contains every letter of the Russian alphabet, upper
        /// and lower case, including Ё and ё.
        /// </summary>
        internal static bool HasCyrillicGlyphs
        {
            get
            {
                if (!cyrillic) return false;
                const string required = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯабвгдеёжзийклмнопрстуфхцчшщъыьэюя";
                for (int index = 0; index < required.Length; index++)
                {
                    char c = required[index];
                    if (!cyrillic.HasCharacter(c)) return false;
                }
                return true;
            }
        }
        internal static void Dispose()
        {
            // The asset is removed from the fallback list before it is destroyed, so TMP is not
            // left holding a destroyed font.
            if (cyrillic) { TMP_Settings.fallbackFontAssets?.Remove(cyrillic); UnityEngine.Object.Destroy(cyrillic); }
            if (systemFont) UnityEngine.Object.Destroy(systemFont);
            CyrillicFont.Dispose();
        }
        /// <summary>
        /// Searches inactive children too and changes only texts that contain at least one Cyrillic
        /// letter. Auto-sizing already set on a text is kept as it is.
        /// </summary>
        static void Fit(Component root)
        {
            foreach (TMP_Text text in root.GetComponentsInChildren<TMP_Text>(true))
            {
                if (string.IsNullOrEmpty(text.text) || !Regex.IsMatch(text.text, "[А-Яа-яЁё]")) continue;
                text.enableWordWrapping = true;
                if (!text.enableAutoSizing)
                {
                    // The current size becomes the maximum, and the minimum is 58 percent of it,
                    // capped at 7. Size 36 gives a range of 7 to 36; size 10 gives 5.8 to 10.
                    float size = text.fontSize;
                    text.fontSizeMax = size;
                    text.fontSizeMin = Mathf.Min(7f, size * 0.58f);
                    text.enableAutoSizing = true;
                }
                text.overflowMode = TextOverflowModes.Ellipsis;
            }
        }
        /// <summary>
        /// Russian faction names in a fixed order, kept for lookup by position.
        /// </summary>
        internal static readonly string[] Factions = { "Космодесант", "Хаос", "Орки", "Некроны", "Тираниды",
            "Астра Милитарум", "Эльдары", "Тау", "Адептус Механикус", "Адепта Сороритас" };
        /// <summary>
        /// Name and description pairs for abilities, in Russian, used by position.
        /// </summary>
        internal static readonly (string name, string detail)[] Legacy =
        {
            ("Император защищает", "+15% здоровья. Раз за бой: если удар оставит менее 30% здоровья, его урон делится пополам. Затем −35% входящего урона на 1,5 с."),
            ("Болтер", "Попадание вызывает взрыв: 8% урона удара, до 14. Взрыв задевает видимых врагов в радиусе 2,2. Перезарядка 1,4 с."),
            ("Протокол «Эгида»", "После блока щит действует 3 с и поглощает до 18% макс. здоровья урона одного удара. Перезарядка 7 с."),
            ("Благословение Хаоса", "Теряешь 2% макс. здоровья в секунду до порога 30%. Чем меньше здоровья, тем выше бонус к попаданию: 8–32%, до 30 урона. Интервал 0,6 с."),
            ("Разлом Варпа", "Активный блок наносит 14 урона видимым врагам в радиусе 4 и отталкивает их. Перезарядка 7 с."),
            ("Мутация плоти", "Два попадания за 2,5 с лечат на 22% урона второго, до 9% макс. здоровья. Перезарядка 2,5 с."),
            ("Больше дакки", "Стрельба на 12% быстрее, но с большей отдачей и разбросом. Каждое третье попадание добавляет 8 урона. Перезарядка 1 с."),
            ("ВАААГХ!", "Три близких попадания с интервалом до 2 с дают ярость на 3 с: +14 урона вблизи раз в 0,75 с. Перезарядка 8 с."),
            ("Броня из лома", "Блок снаряда запасает лом на 5 с. Следующее попадание наносит ещё 12 урона. Сбор раз в 2 с."),
            ("Некродермис", "Через 3 с без урона восстанавливает 3% макс. здоровья в секунду. Шанс 20% отразить 25% урона, до 12, раз в 2 с."),
            ("Фазовый покров", "После 4 с без урона ослабляет следующее вражеское попадание на 40%."),
            ("Гаусс-освежеватель", "Три попадания в одну цель с интервалами до 4 с добавляют 9% её макс. здоровья, до 22 урона. Перезарядка 2 с."),
            ("Адаптивный хитин", "Удары одного врага с интервалом до 4 с дают по 9% сопротивления за прошлый удар, до 27%. Смена врага сбрасывает эффект."),
            ("Рой пожирателей", "Попадание выпускает самонаводящуюся спору на 9 урона. Перезарядка 2,5 с. Окончательное убийство лечит на 10% макс. здоровья."),
            ("Поглощение биомассы", "Попадание по врагу с менее 40% здоровья добавляет 8 урона и лечит на 8% макс. здоровья. Перезарядка 4 с."),
            ("Окопаться", "Блок укрепляет позицию на 2,5 с. В радиусе 1,5 входящий урон снижен на 22%. Перезарядка 6 с."),
            ("Плазмаган", "Заряженное попадание: +22 урона за 5% макс. здоровья. Заряд возвращается через 3 с без попаданий по врагам."),
            ("Первый ряд, огонь!", "Активный блок пополняет магазин. Первое попадание за 3 с добавляет 10 урона. Перезарядка 7 с.")
        };
        [HarmonyPatch(typeof(CardVisuals), "Start")]
        static class CardTextFit
        {
            /// <summary>
            /// Runs only for cards that belong to a GrimdarkCard. It applies the card back,
            /// composes the face for that card's ability, and then fits Cyrillic text.
            /// </summary>
            static void Postfix(CardVisuals __instance)
            {
                if (!__instance.GetComponentInParent<GrimdarkCard>()) return;
                Visuals.ApplyCardBack (__instance);
                Visuals.ComposeFace   (__instance, __instance.GetComponentInParent<GrimdarkCard>().Ability);
                if (Plugin.Russian) Fit(__instance);
            }
        }
        [HarmonyPatch(typeof(CardInfoDisplayer), "DrawCard")]
        static class CardInfoTextFit
        {
            /// <summary>
            /// Text in the card info display is fitted only for GrimdarkCard cards and only in
            /// Russian mode.
            /// </summary>
            static void Postfix(CardInfoDisplayer __instance)
            {
                if (!__instance.GetComponentInParent<GrimdarkCard>()) return;
                if (Plugin.Russian) Fit(__instance);
            }
        }

    }

    [HarmonyPatch(typeof(CharacterSelectionMenu), "PlayerJoined")]
    static class CompanionSelectionPatch
    {
        /// <summary>
        /// Returning false skips PlayerJoined for AI minions, so they take no character-selection
        /// slot. A null player or null data passes through to the normal method.
        /// </summary>
        static bool Prefix(Player __0)
        { return !__0 || !__0.data || !__0.data.GetAdditionalData().isAIMinion; }
    }
    // Companion IDs must match the player that spawned them on every game.
    [HarmonyPatch(typeof(ModdingUtils.AIMinion.AIMinionHandler), "GetNextMinionID")]
    static class CompanionIdPatch
    {
        /// <summary>
        /// Applies only while BattleAlly.NativeIdOwner is set; otherwise the original ID logic
        /// runs. Online, the ID starts at 8 + 4 × the owner's playerID, so owner 2 gives 16.
        /// Offline it starts at 0. The candidate then rises past any ID an existing player already
        /// uses.
        /// </summary>
        static bool Prefix(ref int __result)
        {
            Player owner = BattleAlly.NativeIdOwner;
            if (!owner || !PlayerManager.instance) return true;
            HashSet<int> used = new HashSet<int>();
            foreach (Player player in PlayerManager.instance.players)
                if (player) used.Add(player.playerID);
            __result = Plugin.Online && owner.playerID >= 0 ? 8 + 4 * owner.playerID : 0;
            while (used.Contains(__result)) __result++;
            return false;
        }
    }
    static class NativeCompanionIdentity
    {
        /// <summary>
        /// An online player flagged by ModdingUtils as an AI minion.
        /// </summary>
        static bool IsOnlineMinion(Player player)
        { return Plugin.Online && player && player.data && player.data.GetAdditionalData().isAIMinion; }
        [HarmonyPatch(typeof(Player), "AssignPlayerID")]
        static class AssignMinionId
        { static bool Prefix(Player __instance, int __0) { if (!IsOnlineMinion(__instance)) return true; __instance.playerID = __0; return false; } }
        [HarmonyPatch(typeof(Player), "AssignTeamID")]
        static class AssignMinionTeam
        { static bool Prefix(Player __instance, int __0) { if (!IsOnlineMinion(__instance)) return true; __instance.teamID = __0; return false; } }
        [HarmonyPatch(typeof(Player))]
        static class ReadActorIds
        {
            /// <summary>
            /// One prefix patches both read methods. It returns false for online minions, which
            /// skips these reads so the directly assigned IDs stay in place.
            /// </summary>
            static IEnumerable<MethodBase> TargetMethods() { yield return AccessTools.Method(typeof(Player), "ReadPlayerID"); yield return AccessTools.Method(typeof(Player), "ReadTeamID"); }
            static bool Prefix(Player __instance) { return !IsOnlineMinion(__instance); }
        }
    }

    [HarmonyPatch(typeof(HoldingObject), "Update")]
    static class CompanionHeldObjectPatch
    {
        /// <summary>
        /// Skips HoldingObject.Update unless a CardChoice instance exists and the object has a
        /// holder.
        /// </summary>
        static bool Prefix(HoldingObject __instance)
        {
            return CardChoice.instance && __instance.holder;
        }
    }
}
