/*
 * Builds and caches the card artwork, frames, particle effects and sounds used by the mod, and
 * spawns short-lived combat effects. CardArt draws a 64x64 insignia for each ability. When an
 * embedded atlas page holds art for that ability, the insignia is replaced through ApplyArtwork
 * with the atlas cell, a generated Frame and a faction and rarity Badge. Bolt arcs, Pulse bursts
 * and spores are drawn locally and mirrored to other clients through Unbound RPCs, whose receivers
 * re-check ranges and share the per-frame Budget. Every generated texture, sprite and clip goes
 * into resources, so Dispose can destroy them all and empty every cache.
 */
using BepInEx;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Photon.Pun;
using System.IO;
using System.Collections.Generic;

namespace CyroTix
{
    internal static class Visuals
    {
        /// <summary>
        /// Shared by Bolt and Pulse and created lazily from the Sprites/Default shader. If that
        /// shader cannot be found, both effects quietly skip.
        /// </summary>
        private static Material material;
        /// <summary>
        /// Synthesized accent clips indexed by faction. The array is sized to Cards.Palette on
        /// first use and reset to null by Dispose.
        /// </summary>
        private static AudioClip[] accents;
        /// <summary>
        /// Inactive, scene-persistent parent of the icon templates built by CardArt, so the
        /// templates never render themselves.
        /// </summary>
        private static GameObject storage;
        /// <summary>
        /// Count of effects spawned during the frame stored in frame; Budget resets it whenever
        /// Time.frameCount changes.
        /// </summary>
        private static int spawned;
        /// <summary>
        /// Decoded atlas pages keyed by page number, which is the ability index divided by 20.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> atlases = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Generated frame sprites keyed by faction * 6 + tier.
        /// </summary>
        private static readonly Dictionary<int, Sprite> frames = new Dictionary<int, Sprite>();
        /// <summary>
        /// Indexed by (int)Tier. Its length of six is also the stride of the frame cache key.
        /// </summary>
        private static readonly Color[] tierColors = { new Color(.69f,.72f,.75f), new Color(.78f,.52f,.29f), new Color(.35f,.66f,1f), new Color(.75f,.42f,1f), new Color(1f,.75f,.32f), new Color(1f,.76f,.92f) };
        /// <summary>
        /// Russian rarity names, paired by index with tierEn and chosen through Localization.Text.
        /// </summary>
        private static readonly string[] tierRu = { "Обычная", "Необычная", "Редкая", "Эпическая", "Легендарная", "Мифическая" };
        private static readonly string[] tierEn = { "Common", "Uncommon", "Rare", "Epic", "Legendary", "Mythic" };
        private static readonly string[] factionsEn = { "Space Marines","Chaos","Orks","Necrons","Tyranids","Astra Militarum","Aeldari","T’au","Adeptus Mechanicus","Adepta Sororitas" };
        /// <summary>
        /// gallery holds atlas sprites for IMGUI drawing, icons holds the template objects, and
        /// sprites holds the procedural insignia sprites.
        /// </summary>
        private static readonly Dictionary<Ability,Sprite> gallery = new Dictionary<Ability,Sprite>();
        private static readonly Dictionary<Ability,GameObject> icons = new Dictionary<Ability,GameObject>();
        private static readonly Dictionary<Ability,Sprite> sprites = new Dictionary<Ability,Sprite>();
        /// <summary>
        /// Every Unity object created here, destroyed in one pass by Dispose.
        /// </summary>
        private static readonly List<Object> resources = new List<Object>();
        private static int frame = -1;

        internal static Color TierColor(Tier tier) { return tierColors[(int)tier]; }

        private static Sprite ReadArt(Ability ability)
        {
            // Each atlas page holds 20 cells. For example, ability 47 reads page 2, slot 7.
            int index = (int)ability, page = index / 20;
            if (!atlases.TryGetValue(page, out Texture2D atlas)) {
                using (Stream source = typeof(Visuals).Assembly.GetManifestResourceStream("Grimdark.Art.atlas" + page + ".png")) {
                    if (source == null) return null;
                    using (MemoryStream data = new MemoryStream()) {
                        source.CopyTo(data);
                        // The 2x2 size is only a placeholder, because LoadImage resizes the
                        // texture. Passing true leaves it non-readable once it is uploaded.
                        atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        // A failed decode is not cached, so the next call tries the page again.
                        if (!atlas.LoadImage(data.ToArray(), true)) { Object.Destroy(atlas); return null; }
                    }
                    atlas.name = "Grimdark artwork page " + page;
                    atlas.wrapMode = TextureWrapMode.Clamp;
                    atlas.filterMode = FilterMode.Bilinear;
                    atlases.Add(page, atlas);
                    resources.Add(atlas);
                }
            }
            // Cells sit in 4 columns and 5 rows counted from the top, while texture y counts from
            // the bottom. Slot 7 is column 3, row 1, so y = (4 - 1) * cellHeight.
            int slot = index % 20;
            float cellWidth = atlas.width / 4f;
            float cellHeight = atlas.height / 5f;
            float x = (slot % 4) * cellWidth;
            float y = (4 - slot / 4) * cellHeight;
            // Insetting by 2 pixels on every side keeps bilinear filtering from sampling
            // neighbouring cells. Using cellWidth as pixels-per-unit makes the sprite one unit
            // wide.
            return Sprite.Create(atlas, new Rect(x + 2, y + 2, cellWidth - 4, cellHeight - 4), new Vector2(.5f, .5f), cellWidth);
        }

        internal static void DrawCollectionArt(Rect rect, Ability id)
        {
            // IMGUI calls this for every event, but drawing only matters during Repaint.
            if (Event.current.type != EventType.Repaint) return;
            // The Unity null check also rebuilds an entry whose sprite was destroyed.
            if (!gallery.TryGetValue(id, out Sprite art) || !art) {
                art = ReadArt(id);
                if (!art) return;
                gallery[id] = art;
                resources.Add(art);
            }
            Texture2D atlas = art.texture;
            Rect r = art.textureRect;
            // DrawTextureWithTexCoords needs coordinates from 0 to 1. A cell at x = 258 in a
            // 1024-wide atlas maps to u of about .252.
            Rect uv = new Rect(r.x / atlas.width, r.y / atlas.height, r.width / atlas.width, r.height / atlas.height);
            GUI.DrawTextureWithTexCoords(rect, atlas, uv);
        }

        /// <summary>
        /// Turns an insignia template into full card art. It stretches the image to 95% of its
        /// parent, swaps in the atlas sprite at full opacity, and layers the frame and badge over
        /// it.
        /// </summary>
        private static void ApplyArtwork(GameObject icon, Image image, Ability ability, Sprite art)
        {
            CardSpec spec = Cards.Specs[(int)ability];
            RectTransform body = (RectTransform)icon.transform;
            body.anchorMin = new Vector2(.025f, .025f); body.anchorMax = new Vector2(.975f, .975f);
            body.offsetMin = body.offsetMax = Vector2.zero;
            image.sprite = art; image.preserveAspect = false; image.color = Color.white;

            Image filigree = Overlay(icon.transform, "Filigree");
            filigree.sprite = Frame(spec.Faction, spec.Tier); filigree.color = Color.white;
            string faction = Progression.Factions[spec.Faction].Name;
            string rank = Localization.Text(tierRu[(int)spec.Tier], tierEn[(int)spec.Tier]);
            Badge(icon.transform, faction + "  ·  " + rank, TierColor(spec.Tier));
            // Compares the integer values, so this relies on Mythic being ordered after Legendary.
            // Those two tiers get an animated frame.
            if ((int)spec.Tier >= (int)Tier.Legendary)
                filigree.gameObject.AddComponent<FrameShimmer>().Set(filigree, spec.Tier == Tier.Mythic);
        }

        /// <summary>
        /// Creates a child Image that fills its parent and ignores raycasts, so overlays never
        /// block clicks on the card.
        /// </summary>
        private static Image Overlay(Transform parent, string title)
        {
            GameObject go = new GameObject(title, typeof(RectTransform), typeof(Image));
            RectTransform r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            Image image = go.GetComponent<Image>(); image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Dark strip across the bottom eighth of the card. The text sizes itself between 8 and 30
        /// points and stays on a single line.
        /// </summary>
        private static void Badge(Transform parent, string value, Color color)
        {
            Image box = Overlay(parent, "Faction and rarity");
            RectTransform rect = (RectTransform)box.transform;
            rect.anchorMin = new Vector2(.05f, .025f); rect.anchorMax = new Vector2(.95f, .146f);
            box.color = new Color(.015f, .02f, .028f, .94f);

            GameObject go = new GameObject("Faction label", typeof(RectTransform), typeof(TextMeshProUGUI));
            RectTransform label = (RectTransform)go.transform;
            label.SetParent(rect, false);
            label.anchorMin = new Vector2(.015f, 0f); label.anchorMax = new Vector2(.985f, 1f);
            label.offsetMin = label.offsetMax = Vector2.zero;
            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            text.text = value; text.color = color; text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = true; text.fontSizeMin = 8; text.fontSizeMax = 30;
            text.enableWordWrapping = false; text.raycastTarget = false;
        }

        /// <summary>
        /// Draws a 128px frame procedurally, once for each faction and tier pair.
        /// </summary>
        private static Sprite Frame(int faction, Tier rank)
        {
            // For example, faction 3 at tier 2 gives 3 * 6 + 2 = 20.
            int key = faction * tierColors.Length + (int)rank;
            if (frames.TryGetValue(key, out Sprite cached)) return cached;
            const int size = 128;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[size * size];
            Color tier = tierColors[(int)rank];
            Color faith = Cards.Palette[faction];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) {
                    // inset and bottom are the distances to the nearest vertical and horizontal
                    // borders, so every pattern is mirrored into all four corners. edge is the
                    // distance to the closest border.
                    int inset = Mathf.Min(x, size - 1 - x), bottom = Mathf.Min(y, size - 1 - y), edge = Mathf.Min(inset, bottom);
                    // Varies between .1 and 1 to give the bands a hammered-metal shimmer.
                    float metal = .55f + .45f * Mathf.Sin(x * 1.71f + y * .52f) * Mathf.Sin(y * .39f + x * .42f);
                    Color c = Color.clear;
                    // Bands from the outside in: 0 is a dark outline, 1 and 4 use the tier colour,
                    // and 2 and 3 the faction colour. 5 to 9 form an inner shadow whose alpha
                    // fades from .475 to .095.
                    if (edge == 0) c = new Color(.04f, .03f, .025f);
                    if (edge == 1 || edge == 4) c = Color.Lerp(tier * .35f, tier, metal);
                    if (edge == 2 || edge == 3) c = Color.Lerp(new Color(.04f, .035f, .05f), faith * .6f, metal);
                    if (edge >= 5 && edge < 10) c = new Color(.02f, .015f, .026f, (10 - edge) * .095f);
                    // Restricts corner ornaments to a triangle of about 23px in each corner. They
                    // overwrite the bands beneath them.
                    if (inset + bottom < 34 && inset < 23 && bottom < 23) {
                        // Distance and angle are measured from the point (1, 1) just inside the
                        // corner, which gives the rings at radii 19 and 23.
                        float radial = Mathf.Sqrt((inset - 1) * (inset - 1) + (bottom - 1) * (bottom - 1));
                        float angle = Mathf.Atan2(bottom, inset);
                        bool medallion = Mathf.Abs(radial - 19) < 1f || Mathf.Abs(radial - 23) < .8f;
                        // Factions 3 and 7 get a dashed grid and faction 2 diagonal stripes. All
                        // others get radial spokes numbering 7 + faction % 5.
                        bool ornate = inset + bottom < 23 && (faction == 3 || faction == 7
                            ? (inset % 6 == 2 && bottom % 3 != 0) || (bottom % 6 == 2 && inset % 3 != 0)
                            : faction == 2 ? (inset + 2 * bottom) % 8 < 2
                            : Mathf.Sin(angle * (7 + faction % 5) + radial * .46f) > .76f);
                        // Legendary and Mythic frames lean further toward the tier colour.
                        if (medallion || ornate) c = Color.Lerp(faith, tier, ((int)rank >= (int)Tier.Legendary ? .68f : .42f) + metal * .2f);
                    }
                    c.a = Mathf.Clamp01(c.a);
                    pixels[y * size + x] = c;
                }
            // Uploads without mipmaps and releases the CPU copy of the pixels.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f));
            resources.Add(texture); resources.Add(sprite); frames.Add(key, sprite);
            return sprite;
        }

        internal static void Lightning(Ability ability, Vector2 start, Vector2 end)
        {
            Bolt((int)ability, start, end);
            // Remote clients only receive the call when in a real online room; offline play stays
            // local.
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) NetworkingManager.RPC_Others(typeof(Visuals), nameof(Bolt), (int)ability, start, end);
        }

        [UnboundRPC]
        private static void Bolt(int ability, Vector2 start, Vector2 end)
        {
            // Rejects out-of-range ability ids and arcs longer than about 12.6 units (a squared
            // length over 160). It also drops the arc when this frame's budget is spent.
            if (ability < 0 || ability >= 150 || (end - start).sqrMagnitude > 160 || !Budget()) return;
            if (!material) { Shader shader = Shader.Find("Sprites/Default"); if (shader) material = new Material(shader); }
            if (!material) return;
            GameObject go = new GameObject("Grimdark arc");
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.sharedMaterial = material; line.sortingOrder = 29; line.useWorldSpace = true;
            line.startWidth = .065f; line.endWidth = .024f; line.startColor = Cards.Palette[Cards.Specs[ability].Faction]; line.endColor = Color.white;
            Vector3[] points = new Vector3[9];
            Vector2 normal = Vector2.Perpendicular((end - start).normalized);
            // Nine points alternate sides of the line. The sine envelope keeps both ends on start
            // and end, with the full .24 offset only at mid-span.
            for (int i = 0; i < points.Length; i++) { float p = (float)i / (points.Length - 1); points[i] = Vector2.Lerp(start, end, p) + normal * Mathf.Sin(p * Mathf.PI) * ((i & 1) == 0 ? -.24f : .24f); }
            line.positionCount = points.Length; line.SetPositions(points);
            // The arc is a flash that lasts about 0.13 seconds.
            Object.Destroy(go, .13f);
        }

        /// <summary>
        /// Only returns the procedural insignia sprite, never the atlas art. Building the template
        /// first guarantees the entry exists.
        /// </summary>
        internal static Sprite EchoSprite(Ability id) { CardArt(id); return sprites.TryGetValue(id, out var sprite) ? sprite : null; }

        /// <summary>
        /// Builds each ability's template once and returns the cached object afterwards.
        /// </summary>
        internal static GameObject CardArt(Ability ability)
        {
            if (icons.TryGetValue(ability, out GameObject cached)) return cached;
            if (!storage) { storage = new GameObject("Grimdark card art templates"); Object.DontDestroyOnLoad(storage); storage.SetActive(false); }

            int faction = Cards.Specs[(int)ability].Faction; Color c = Cards.Palette[faction];
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            texture.name = Cards.Specs[(int)ability].Title + " insignia";
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    // nx and ny map pixel centres to the range -1 to 1, with r and a as polar
                    // coordinates around the middle.
                    float nx = (x + .5f - 32) / 32f, ny = (y + .5f - 32) / 32f, r = Mathf.Sqrt(nx*nx + ny*ny), a = Mathf.Atan2(ny, nx);
                    bool frameRing = r > .73f && r < .81f;
                    bool mark = Glyph(faction, nx, ny, r, a);
                    // Gives one to three pips depending on ability % 3.
                    int value = (int)ability % 3 + 1;
                    // A thin band below the centre whose width grows with the pip count. The
                    // cosine term breaks it into separate dots, shifted for even counts.
                    bool stars = ny < -.51f && ny > -.62f && Mathf.Abs(nx) < .05f + .073f*(value-1) && Mathf.Cos((nx + (value%2==0 ? .07f : 0)) * 45) > .25f;
                    // In order of priority: faction glyph, then ring and pips, then a dark disc
                    // inside the ring, then transparent outside it.
                    pixels[y * 64 + x] = mark ? c : frameRing || stars ? Color.Lerp(c, Color.white, .45f) : r < .81f ? new Color(.045f,.036f,.056f,.9f) : Color.clear;
                }
            texture.SetPixels(pixels); texture.Apply(false, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 64);
            GameObject icon = new GameObject(texture.name, typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)icon.transform;
            rect.SetParent(storage.transform, false);
            rect.anchorMin = new Vector2(.25f, .25f); rect.anchorMax = new Vector2(.75f, .75f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            Image image = icon.GetComponent<Image>();
            image.sprite = sprite; image.preserveAspect = true; image.raycastTarget = false;
            image.color = new Color(1, 1, 1, .8f);
            // When atlas art exists it replaces the insignia on the template. The insignia sprite
            // is still stored for EchoSprite and spores.
            Sprite artwork = ReadArt(ability);
            if (artwork) {
                resources.Add(artwork);
                ApplyArtwork(icon, image, ability, artwork);
            }
            sprites.Add(ability, sprite); resources.Add(texture); resources.Add(sprite); icons.Add(ability, icon);
            return icon;
        }

        /// <summary>
        /// Glyph shapes all stay inside radius .53. Factions 0 to 4 have their own shapes, and
        /// every other faction shares the last one.
        /// </summary>
        private static bool Glyph(int faction, float x, float y, float r, float angle)
        {
            if (r > .53f) return false;
            if (faction == 0) return Mathf.Abs(x) < .09f || Mathf.Abs(y + .4f * Mathf.Abs(x) - .1f) < .07f;
            if (faction == 1) return r < .14f || (Mathf.Cos(8f * angle) > .7f && r > .19f);
            if (faction == 2) return y > -.26f && y < .29f && Mathf.Abs(x) < .37f && (y < -.06f || Mathf.Abs(x) < .11f || Mathf.Abs(x) > .22f);
            if (faction == 3) return Mathf.Abs(y - .54f * x) < .07f || Mathf.Abs(x) < .06f || Mathf.Abs(r - .34f) < .04f;
            if (faction == 4) return Mathf.Sin(3*angle + 9*r) > .32f && r > .14f;
            return Mathf.Abs(x + .38f*y) < .08f || Mathf.Abs(y - .25f) < .055f || Mathf.Abs(y + .25f) < .055f;
        }
        /// <summary>
        /// Returns false when effects are disabled. Otherwise it allows at most 10 spawns per
        /// frame, counting from zero after each frame change.
        /// </summary>
        private static bool Budget()
        {
            if (!Plugin.FxEnabled) return false;
            if (frame != Time.frameCount) { frame = Time.frameCount; spawned = 0; }
            return spawned++ < 10;
        }

        internal static void Broadcast(Ability ability, Vector2 position, float radius)
        {
            Pulse(ability, position, radius);
            // Mirrors the pulse to the other clients, as Lightning does for arcs.
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) NetworkingManager.RPC_Others(typeof(Visuals), nameof(ReceivePulse), (int)ability, position, radius);
        }

        /// <summary>
        /// Remote data is range-checked: ids from 0 to 149 and radii from 0 to 4.
        /// </summary>
        [UnboundRPC] private static void ReceivePulse(int ability, Vector2 position, float radius)
        { if (ability >= 0 && ability < 150 && radius > 0 && radius <= 4) Pulse((Ability)ability, position, radius); }

        internal static void Pulse(Ability ability, Vector2 position, float radius)
        {
            // Pulse draws from the same per-frame budget as Bolt and ReceiveSpore.
            if (!Budget()) return;
            Shader shader = Shader.Find("Sprites/Default");
            if (!material && shader) material = new Material(shader);
            if (!material) return;

            int faction = Cards.Specs[(int)ability].Faction;
            Color c = Cards.Palette[faction];
            // These special colours override the faction colour. The Khorne check comes last, so
            // it wins any overlap.
            bool grox = ability == Ability.Mortarion || ability == Ability.Typhus || ability == Ability.MarkNurgle;
            bool psyker = ability == Ability.Warp || ability == Ability.Magnus || ability == Ability.Ahriman || ability == Ability.MarkTzeentch || ability==Ability.PsychicBarrier;
            bool las = ability == Ability.Plasma || ability == Ability.RailRifle || ability == Ability.MeltaGun;
            bool golden = ability == Ability.Celestine || ability == Ability.GoldenThrone || ability == Ability.Sanguinius || ability == Ability.Helbrecht;
            if (grox) c = new Color(.55f,.72f,.25f,.58f);
            if (psyker) c = new Color(.72f,.31f,1f);
            if (las) c = new Color(.25f,.78f,1f);
            if (golden) c = new Color(1f,.74f,.23f);
            if (ability == Ability.Kharn || ability == Ability.MarkKhorne || ability == Ability.Angron) c = new Color(.97f,.12f,.13f);
            GameObject go = new GameObject("Grimdark: " + ability);
            // Kept inactive while the particle system is configured, so nothing plays with default
            // settings.
            go.SetActive(false);
            go.transform.position = position;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            var main = ps.main; main.playOnAwake = false; main.loop = false;
            main.startLifetime = grox ? new ParticleSystem.MinMaxCurve(.48f, .78f) : new ParticleSystem.MinMaxCurve(.24f, .48f);
            // Non-grox speed scales with radius. Radius 2 gives speeds from 2.8 to 6.4.
            main.startSpeed = grox ? new ParticleSystem.MinMaxCurve(.65f, 1.55f) : new ParticleSystem.MinMaxCurve(radius * 1.4f, radius * 3.2f);
            main.startSize = grox ? new ParticleSystem.MinMaxCurve(.15f, .36f) : new ParticleSystem.MinMaxCurve(.05f, golden ? .22f : .14f);
            // Faction 0 blends toward red; the others blend toward a pale version of their colour.
            Color tint = faction == 0 ? new Color(1,.24f,.16f) : Color.Lerp(c, Color.white, .65f);
            main.startColor = new ParticleSystem.MinMaxGradient(c, tint);
            var fade = ps.colorOverLifetime; fade.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(.9f, 0), new GradientAlphaKey(.8f, .22f), new GradientAlphaKey(0, 1) });
            fade.color = gradient;
            // Destroy as the stop action removes the whole object once the burst ends, along with
            // any AudioSource added below.
            main.maxParticles = 36; main.stopAction = ParticleSystemStopAction.Destroy;
            var shape = ps.shape; shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = Mathf.Max(.06f, radius * .14f); shape.arc = 360;
            var emission = ps.emission; emission.rateOverTime = 0;
            // A single burst of 26 particles when the radius is over 1.5, and 12 otherwise.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0, (short)(radius > 1.5f ? 26 : 12)) });
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = material; r.sortingOrder = 30;
            // && binds tighter than ||, so the radius tests apply only to Bolter and Swarm.
            bool dramatic = golden || las || ability == Ability.Warp || ability == Ability.Bolter && radius > 1.5f || ability == Ability.Swarm && radius >= 1.6f;
            go.SetActive(true); ps.Play();
            if (dramatic) {
                AudioSource voice = go.AddComponent<AudioSource>();
                // A spatial blend of 0 plays the sound in 2D, at the same volume wherever the
                // pulse is.
                voice.spatialBlend = 0; voice.PlayOneShot(Accent(faction), .1f);
            }
        }

        /// <summary>
        /// Synthesizes a short tone for each faction and caches it.
        /// </summary>
        private static AudioClip Accent(int faction)
        {
            if (accents == null) accents = new AudioClip[Cards.Palette.Length];
            if (accents[faction]) return accents[faction];
            // 2646 samples at 22050 Hz last 0.12 seconds.
            int sample = 2646;
            float[] buffer = new float[sample]; float phase = 0;
            for (int i = 0; i < sample; i++) {
                // The base pitch is 370 + 48 * faction Hz, for example 514 Hz for faction 3. It
                // glides down to 35% of that by the end.
                float p = (float)i / sample, frequency = 370 + 48*faction;
                phase += frequency * (1 - .65f*p) * 2*Mathf.PI / 22050;
                // A detuned overtone at 2.31 times the pitch is added. The volume rises over the
                // first 1/35 of the clip, then decays quadratically.
                buffer[i] = (Mathf.Sin(phase) + .28f*Mathf.Sin(phase*2.31f)) * Mathf.Min(1,p*35) * (1-p)*(1-p) * .57f;
            }
            AudioClip clip = AudioClip.Create("Grimdark accent " + faction, sample, 1, 22050, false);
            clip.SetData(buffer, 0);
            accents[faction] = clip; resources.Add(clip);
            return clip;
        }

        /// <summary>
        /// The local copy is authoritative. Remote copies carry Plugin.Point and view ids so each
        /// receiver can resolve the players.
        /// </summary>
        internal static void LaunchSpore(Player source, Player target, Ability ability = Ability.Swarm)
        {
            Vector2 origin = source.transform.position;
            CreateSpore(origin, source, target, true, ability);
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) NetworkingManager.RPC_Others(typeof(Visuals), nameof(ReceiveSpore), Plugin.Point, origin,
                source.data.view.ViewID, target.data.view.ViewID, (int)ability);
        }

        [UnboundRPC]
        private static void ReceiveSpore(int point, Vector2 origin, int sourceId, int targetId, int ability)
        {
            // Drops messages when combat is inactive or when the point value differs from the
            // local one.
            if (!Combat.Active || point != Plugin.Point || !Budget()) return;
            Player source = Combat.Find(sourceId), target = Combat.Find(targetId);
            // Only spawns between players that Combat.Enemy accepts, and only for ability ids from
            // 0 to 149.
            if (Combat.Enemy(source, target) && ability >= 0 && ability < 150) CreateSpore(origin, source, target, false, (Ability)ability);
        }

        private static void CreateSpore(Vector2 origin, Player source, Player target, bool authoritative, Ability ability)
        {
            GameObject body = new GameObject("Grimdark: Devourer spore");
            body.transform.position = origin;
            // The sprite is only attached when effects are on, but SporeFlight is added either
            // way.
            if (Plugin.FxEnabled) {
                // Calling CardArt first makes sure the Swarm entry exists in sprites before it is
                // indexed.
                CardArt(Ability.Swarm);
                SpriteRenderer renderer = body.AddComponent<SpriteRenderer>();
                renderer.sprite = sprites[Ability.Swarm]; renderer.sortingOrder = 30;
                body.transform.localScale = Vector3.one * .37f;
            }
            body.AddComponent<SporeFlight>().Initialize(source, target, authoritative, ability);
        }

        /// <summary>
        /// Destroys the template root, the shared material and every tracked object, then empties
        /// all caches so later calls rebuild them.
        /// </summary>
        internal static void Dispose()
        {
            if (storage) Object.Destroy(storage);
            if (material) Object.Destroy(material);
            foreach (Object o in resources) if (o) Object.Destroy(o);
            resources.Clear(); icons.Clear(); atlases.Clear(); frames.Clear(); gallery.Clear(); sprites.Clear(); accents = null;
        }
    }

    /// <summary>
    /// Pulses the frame overlay between a dim tint and white for Legendary and Mythic cards.
    /// </summary>
    public sealed class FrameShimmer : MonoBehaviour
    {
        [SerializeField] private Image layer;
        [SerializeField] private bool mythic;
        internal void Set(Image image, bool isMythic) { layer = image; mythic = isMythic; }
        private void Update()
        {
            if (!layer || !Plugin.FxEnabled) return;
            // Unscaled time keeps the shimmer moving while the time scale is zero. Mythic cards
            // pulse at 3.5 radians per second, others at 2.
            float light = .5f + .5f * Mathf.Sin(Time.unscaledTime * (mythic ? 3.5f : 2f));
            layer.color = Color.Lerp(new Color(.69f,.65f,.71f,.79f), Color.white, light);
        }
    }
}
