/*
 * Builds and caches the card add-on's visuals: artwork sprites cut from embedded PNG pages or
 * standalone portraits, procedurally drawn frames and insignia, tier card backs, the text layout
 * of a card face, and short-lived particle, lightning-arc, tone and spore effects. Images are
 * loaded lazily from the assembly's manifest resources and held in static dictionaries. Created
 * textures, sprites and clips are recorded in one list, so Dispose can destroy them and clear the
 * caches for a later rebuild. CardArt builds a per-ability insignia template and, when ReadArt
 * finds artwork, dresses it through ApplyArtwork; ComposeFace and DrawCollectionArt reach ReadArt
 * through the shared gallery cache. Effect entry points draw locally and, in an online room, send
 * an UnboundLib RPC to the other players, whose handlers check the arguments before drawing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnboundLib;
using UnboundLib.Networking;

namespace CyroTix
{
    internal static class Visuals
    {
        /// <summary>
        /// Decoded artwork pages keyed by page number as computed in ReadArt; each page is loaded
        /// once and sliced into many sprites.
        /// </summary>
        private static readonly Dictionary<int, Texture2D> atlases = new Dictionary<int, Texture2D>();
        /// <summary>
        /// Generated frame sprites keyed as in Frame: one per faction and tier pair below Mythic,
        /// and one per ability from Mythic up.
        /// </summary>
        private static readonly Dictionary<int, Sprite> frames = new Dictionary<int, Sprite>();
        /// <summary>
        /// Indexed directly by (int)Tier, so the order of these eight entries must follow the Tier
        /// values; the two name arrays below use the same index.
        /// </summary>
        private static readonly Color[] tierColors = { new Color(.69f,.72f,.75f), new Color(.78f,.52f,.29f), new Color(.35f,.66f,1f), new Color(.75f,.42f,1), new Color(1,.75f,.32f), new Color(1,.76f,.92f), new Color(.7f,.97f,1), new Color(.95f,.68f,.23f) };
        private static readonly string[] tierRu = { "Обычная","Необычная","Редкая","Эпическая","Легендарная","Мифическая","Божественная","Абсолютная" };
        private static readonly string[] tierEn = { "Common","Uncommon","Rare","Epic","Legendary","Mythic","Divine","Absolute" };
        private static readonly string[] factionsEn = { "Space Marines","Chaos","Orks","Necrons","Tyranids","Astra Militarum","Aeldari","T’au","Adeptus Mechanicus","Adepta Sororitas" };
        /// <summary>
        /// Lazily filled through ReadStandalonePortrait's ref parameter; a destroyed sprite tests
        /// false, so after Dispose the next request reloads it.
        /// </summary>
        private static Sprite darkKingPortrait, humanityPortrait, horusPortrait, portraitThunderfang, portraitCrookeye;
        /// <summary>
        /// One-pixel-wide vertical gradient shared by every composed face as its darkening layer.
        /// </summary>
        private static Texture2D faceShade;
        private static Sprite accessoryPlate;
        /// <summary>
        /// Sprite per ability shared by DrawCollectionArt and ComposeFace; it may hold a null entry
        /// when an ability has no artwork.
        /// </summary>
        private static readonly Dictionary<Ability, Sprite> gallery = new Dictionary<Ability,Sprite>();
        /// <summary>
        /// One decoded back texture per tier slot, indexed by (int)Tier.
        /// </summary>
        private static readonly Texture2D[] cardBacks = new Texture2D[8];
        /// <summary>
        /// Sprites/Default material shared by lightning arcs and particle pulses, created on first
        /// use.
        /// </summary>
        private static Material material;
        private static AudioClip[] accents;
        private static GameObject storage;
        /// <summary>
        /// Hidden template objects from CardArt and their insignia sprites, keyed by ability; both
        /// are filled together, so a hit in icons implies an entry in sprites.
        /// </summary>
        private static readonly Dictionary<Ability, GameObject> icons = new Dictionary<Ability, GameObject>();
        private static readonly Dictionary<Ability, Sprite> sprites = new Dictionary<Ability, Sprite>();
        /// <summary>
        /// Everything in this list is destroyed by Dispose, which is how textures and sprites built
        /// here are released.
        /// </summary>
        private static readonly List<UnityEngine.Object> resources = new List<UnityEngine.Object>();
        /// <summary>
        /// Per-frame effect counter for Budget; frame starts at -1 so the first call always resets
        /// the count.
        /// </summary>
        private static int spawned, frame = -1;


        internal static Color TierColor(Tier tier) { return tierColors[(int)tier]; }

        /// <summary>
        /// Returns the cached sprite when present; otherwise decodes
        /// "Grimdark.Art.&lt;ability&gt;.png" into a full-image sprite and stores it through the
        /// ref field, returning null when the resource is missing or fails to decode.
        /// </summary>
        private static Sprite ReadStandalonePortrait(Ability ability, ref Sprite portrait)
        {
            if (portrait) return portrait;
            using (var stream = typeof(Visuals).Assembly.GetManifestResourceStream(string.Format("Grimdark.Art.{0}.png", ability)))
            using (var bytes = new MemoryStream())
            {
                if (stream == null) return null; stream.CopyTo(bytes);
                // The 2×2 size is a placeholder; LoadImage resizes the texture to the PNG, and its
                // last argument drops the CPU-side pixel copy after upload.
                var art = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(art, bytes.ToArray(), true)) { UnityEngine.Object.Destroy(art); return null; }
                art.name = ability + " · Original portrait"; art.wrapMode = TextureWrapMode.Clamp;
                portrait = Sprite.Create(art, new Rect(0, 0, art.width, art.height), new Vector2(.5f,.5f));
                resources.Add(art); resources.Add(portrait);
                return portrait;
            }
        }

        /// <summary>
        /// Five abilities use standalone portraits and three have no artwork at all; every other
        /// ability is a cell on a 4×5 grid page of 20 cells.
        /// </summary>
        private static Sprite ReadArt(Ability ability)
        {
            if (ability == Ability.DarkKing) return ReadStandalonePortrait(ability, ref darkKingPortrait);
            if (ability == Ability.DarkAgeHumanity) return ReadStandalonePortrait(ability, ref humanityPortrait);
            if (ability == Ability.Thunderfang) return ReadStandalonePortrait(ability, ref portraitThunderfang);
            if (ability == Ability.Crookeye) return ReadStandalonePortrait(ability, ref portraitCrookeye);
            if (ability == Ability.Horus) return ReadStandalonePortrait(ability, ref horusPortrait);
            // Null here makes callers fall back: DrawCollectionArt shows the insignia, ComposeFace
            // removes the face it started.
            if (ability == Ability.Karamazov || ability == Ability.Belakor || ability == Ability.HorusAscended) return null;

            // Abilities below 150 fill pages 0, 1, 2…; from 150 the numbering restarts at page 8.
            // For example ability 47 is page 2, ability 173 is page 8 + 23/20 = 9.
            int a = (int)ability, page = a >= 150 ? 8 + (a - 150) / 20 : a / 20;
            Texture2D atlas;
            if (!atlases.TryGetValue(page, out atlas))
            {
                using (var stream = typeof(Visuals).Assembly.GetManifestResourceStream(string.Format("Grimdark.Art.atlas{0}.png", page)))
                using (var bytes = new MemoryStream())
                {
                    if (stream == null) return null; stream.CopyTo(bytes);
                    atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(atlas, bytes.ToArray(), true)) { UnityEngine.Object.Destroy(atlas); return null; }
                }
                atlas.name = string.Format("Grimdark artwork page {0}", page); atlas.wrapMode = TextureWrapMode.Clamp; atlas.filterMode = FilterMode.Bilinear;
                atlases.Add(page, atlas); resources.Add(atlas);
            }
            // Cell index within the page: 47 gives 7, 173 gives 3.
            int i = a >= 150 ? (a - 150) % 20 : a % 20;
            float w = atlas.width / 4f, h = atlas.height / 5f;
            // Cells count left to right and top to bottom, but texture y grows upward, so the row
            // is flipped. Cell 7 is column 3, row 1 from the top, giving y = (4 − 1) × h = 3h.
            float x = i % 4 * w, y = (5 - 1 - i / 4) * h;
            // The 2-pixel inset on every side keeps bilinear filtering from sampling the
            // neighbouring cell; pixels per unit equal the cell width, making the sprite one unit
            // wide.
            return Sprite.Create(atlas, new Rect(x + 2, y + 2, w - 4, h - 4), new Vector2(.5f,.5f), w);
        }

        /// <summary>
        /// IMGUI drawing of an ability's artwork into rect, cropped to fill it while keeping the
        /// focal point.
        /// </summary>
        internal static void DrawCollectionArt(Rect rect, Ability id)
        {
            // OnGUI runs once per event; drawing only on Repaint avoids duplicate work on layout
            // and input passes.
            if (Event.current.type != EventType.Repaint) return;
            Sprite s;
            // A missing entry or a destroyed sprite both cause a reload.
            if (!gallery.TryGetValue(id, out s) || !s)
            {
                s = ReadArt(id);
                // Without artwork the generated insignia from CardArt is used; if even that is
                // absent nothing is drawn.
                if (!s) { gallery[id] = null; s = EchoSprite(id); if (!s) return; }
                else { if (id != Ability.Horus && !DivineDraft.IsAbsolute(id)) resources.Add(s); gallery[id] = s; }
            }
            Texture2D t = s.texture;
            Rect uv = ArtUV(s);
            // Cover receives the sprite's normalised sub-rectangle, the texture's pixel size and
            // the target size, and returns the texture coordinates that fill rect.
            GUI.DrawTextureWithTexCoords(rect, t, ArtworkCrop.Cover(uv, new Vector2(t.width, t.height), rect.size, FocalPoint(id)));
        }

        /// <summary>
        /// Converts the sprite's pixel rectangle into 0–1 texture coordinates. A cell at x 258,
        /// width 252 on a 1024-wide page becomes u 0.252, width 0.246.
        /// </summary>
        private static Rect ArtUV(Sprite art)
        {
            Rect recto = art.textureRect;
            Texture2D t = art.texture;
            return new Rect(recto.x / t.width, recto.y / t.height, recto.width / t.width, recto.height / t.height);
        }

        /// <summary>
        /// Absolute-tier cards and Horus keep a point two thirds up the image in view when cropped;
        /// the rest stay centred.
        /// </summary>
        private static Vector2 FocalPoint(Ability ability)
        {
            return DivineDraft.IsAbsolute(ability) || ability == Ability.Horus ? new Vector2(.5f, .66f) : new Vector2(.5f, .5f);
        }

        /// <summary>
        /// Covers the card's back with a tier-specific image. The named child makes repeated calls
        /// on the same card do nothing, and cards without a GrimdarkCard parent keep the stock
        /// back.
        /// </summary>
        internal static void ApplyCardBack(CardVisuals card)
        {
            Transform back = card.transform.Find("Canvas/Back");
            if (!back || back.Find("Grimdark card back")) return;
            GrimdarkCard runtime = card.GetComponentInParent<GrimdarkCard>();
            if (!runtime) return;
            Tier tier = Cards.Specs[(int)runtime.Ability].Tier;
            Texture2D texture = cardBacks[(int)tier];
            if (!texture)
            {
                using (var stream = typeof(Visuals).Assembly.GetManifestResourceStream(string.Format("Grimdark.Art.back-{0}.png", tier)))
                using (var bytes = new MemoryStream())
                {
                    if (stream == null) return; stream.CopyTo(bytes);
                    // RGB24 with mipmaps and trilinear filtering: the back is opaque and is seen
                    // at many sizes.
                    texture = new Texture2D(2, 2, TextureFormat.RGB24, true);
                    if (!ImageConversion.LoadImage(texture, bytes.ToArray(), true)) { UnityEngine.Object.Destroy(texture); return; }
                    texture.name = "Grimdark back " + tier; texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Trilinear;
                    cardBacks[(int)tier] = texture; resources.Add(texture);
                }
            }
            ArtworkCrop cover = CreateCover(back, "Grimdark card back");
            // The whole texture is used and centred.
            cover.Configure(texture, new Rect(0,0,1,1), new Vector2(.5f,.5f));
        }

        /// <summary>
        /// Adds a child ArtworkCrop stretched over the whole parent; raycasts are off so it never
        /// catches clicks meant for the card.
        /// </summary>
        private static ArtworkCrop CreateCover(Transform parent, string title)
        {
            GameObject go = new GameObject(title, typeof(RectTransform), typeof(ArtworkCrop));
            RectTransform r = go.transform as RectTransform;
            r.SetParent(parent, false);
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
            ArtworkCrop cover = go.GetComponent<ArtworkCrop>();
            cover.raycastTarget = false;
            return cover;
        }

        /// <summary>
        /// Turns an insignia template into an illustrated one: widens it to 2.5%–97.5% of its
        /// parent, hides the insignia image, and stacks cover art, a generated frame and a
        /// faction·rarity badge.
        /// </summary>
        private static void ApplyArtwork(GameObject icon, Image image, Ability ability, Sprite art)
        {
            CardSpec spec = Cards.Specs[(int)ability];
            RectTransform illustration = icon.transform as RectTransform;
            illustration.anchorMin = new Vector2(.025f,.025f);
            illustration.anchorMax = new Vector2(.975f,.975f);
            illustration.offsetMin = illustration.offsetMax = Vector2.zero;
            // The insignia sprite stays assigned and remains in the sprites cache; only this Image
            // stops drawing.
            image.enabled = false;
            CreateCover(icon.transform, "Card illustration").Configure(art.texture, ArtUV(art), FocalPoint(ability));
            Image frame = Overlay(icon.transform, "Filigree");
            frame.sprite = Frame(spec.Faction, spec.Tier, ability);
            frame.color = Color.white;
            string faction = Progression.Factions[spec.Faction].Name, rarity = Localization.Text(tierRu[(int)spec.Tier], tierEn[(int)spec.Tier]);
            Badge(icon.transform, faction + "  ·  " + rarity, TierColor(spec.Tier));
            // Absolute gets the pulse component, Legendary and above the shimmer, with its flag
            // set from Mythic up.
            if (spec.Tier == Tier.Absolute) frame.gameObject.AddComponent<AbsoluteFramePulse>().Set(frame);
            else if (spec.Tier >= Tier.Legendary) frame.gameObject.AddComponent<FrameShimmer>().Set(frame, spec.Tier >= Tier.Mythic);
        }

        /// <summary>
        /// Full-stretch, non-clickable Image child; callers change anchors or sprite afterwards.
        /// </summary>
        private static Image Overlay(Transform parent, string title)
        {
            GameObject go = new GameObject(title, typeof(RectTransform), typeof(Image));
            RectTransform r = go.transform as RectTransform; r.SetParent(parent, false);
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = r.offsetMax = Vector2.zero;
            Image image = go.GetComponent<Image>(); image.raycastTarget = false;
            return image;
        }

        /// <summary>
        /// Dark plate along the bottom 2.5%–14.6% of the parent, with a single-line label
        /// auto-sized between 8 and 30 points.
        /// </summary>
        private static void Badge(Transform parent, string value, Color color)
        {
            Image plate = Overlay(parent, "Faction and rarity");
            RectTransform r = plate.transform as RectTransform;
            r.anchorMin = new Vector2(.05f,.025f); r.anchorMax = new Vector2(.95f,.146f);
            plate.color = new Color(.015f,.02f,.028f,.94f);
            GameObject go = new GameObject("Faction label", typeof(RectTransform), typeof(TextMeshProUGUI));
            RectTransform t = go.transform as RectTransform; t.SetParent(r, false);
            t.anchorMin = new Vector2(.015f,0); t.anchorMax = new Vector2(.985f,1); t.offsetMin = t.offsetMax = Vector2.zero;
            TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
            text.text = value;
            text.color = color;
            text.alignment = TextAlignmentOptions.Center;
            text.enableAutoSizing = true; text.fontSizeMin = 8; text.fontSizeMax = 30; text.enableWordWrapping = false;
            text.raycastTarget = false;
        }

        /// <summary>
        /// Draws a 128×128 frame texture pixel by pixel and caches it.
        /// </summary>
        private static Sprite Frame(int faction, Tier rank, Ability ability)
        {
            // Mythic and above get a frame per ability, since their colours can depend on the
            // ability; lower tiers share one per faction and tier, such as faction 2 at tier index
            // 2 giving 2 × 8 + 2 = 18. The 1000 offset keeps the two ranges apart.
            int key = rank >= Tier.Mythic ? 1000 + (int)ability : faction * tierColors.Length + (int)rank; Sprite cached;
            if (frames.TryGetValue(key, out cached)) return cached;
            var t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            var pixels = new Color32[128*128]; Color e = tierColors[(int)rank], f = Cards.Palette[faction];
            // e is the edge colour and f the accent colour; later assignments win, so Divine tint
            // overrides the earlier cases.
            if (rank == Tier.Absolute) { e = new Color(.16f,.11f,.17f); f = new Color(1,.72f,.24f); }
            if (ability == Ability.DarkAgeHumanity) { e = new Color(.83f,.89f,.94f); f = new Color(.35f,.83f,1); }
            if (rank == Tier.Divine) { f = DivineVisuals.Tint(ability); e = Color.Lerp(f, Color.white, .48f); }
            for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
            {
                // d is the distance to the nearest border, so the bands below run round all four
                // sides; edge and vertical mirror, so corner ornaments appear in all four corners.
                int edge = Mathf.Min(x, 127-x), vertical = Mathf.Min(y,127-y), d = Mathf.Min(edge, vertical);
                // Cheap deterministic texture in about 0.1–1.0 that varies the band colours.
                float noise = .55f + .45f * Mathf.Sin(x*1.71f+y*.52f) * Mathf.Sin(y*.39f+x*.42f); Color c = Color.clear;
                if (d == 0) c = new Color(.04f,.03f,.025f,1);
                // Bands by depth: 0 dark outline, 1 and 4 edge colour, 2 and 3 accent colour, 5–9
                // an inner shadow whose alpha falls from 0.475 at d = 5 to 0.095 at d = 9; deeper
                // pixels stay transparent.
                if (d == 1 || d == 4) c = Color.Lerp(e*.35f, e, noise);
                if (d == 2 || d == 3) c = Color.Lerp(new Color(.04f,.035f,.05f), f*.6f, noise);
                if (d >= 5 && d < 10) c = new Color(.02f,.015f,.026f,(10-d)*.095f);
                // Corner triangle in which arcs and faction sigils are drawn.
                if (edge + vertical < 34 && edge < 23 && vertical < 23)
                {
                    float radius = Mathf.Sqrt((edge-1)*(edge-1)+(vertical-1)*(vertical-1)), angle = Mathf.Atan2(vertical,edge);
                    // Two thin rings at radius 19 and 23 around the corner point (1,1).
                    bool arc = Mathf.Abs(radius - 19) < 1 || Mathf.Abs(radius - 23) < .8f;
                    bool sigil;
                    switch (faction)
                    {
                        case 3: case 7: sigil = (edge % 6 == 2 && vertical % 3 != 0) || (vertical % 6 == 2 && edge % 3 != 0); break;
                        case 2: sigil = ((edge + 2*vertical) % 8) < 2; break;
                        // Other factions get a rotating spoke pattern with 7 to 11 spokes
                        // depending on faction.
                        default: sigil = Mathf.Sin(angle * (7 + faction % 5) + radius * .46f) > .76f; break;
                    }
                    // Blend weight starts at 0.42, or 0.68 from Legendary up, plus up to 0.2 of
                    // noise.
                    if (arc || (edge + vertical < 23 && sigil)) c = Color.Lerp(f, e, (rank >= Tier.Legendary ? .68f : .42f) + noise * .20f);
                }
                // Clock-like tick marks near the border replace the corner sigils for this
                // ability; the Absolute gold work runs in the else branch.
                if (ability == Ability.DarkAgeHumanity && d < 12)
                {
                    bool dial = (edge % 8 == 3 && vertical < 9) || (vertical % 8 == 3 && edge < 9) || (edge + vertical < 20 && Mathf.Abs(edge - vertical) < 1);
                    if (dial) c = Color.Lerp(f, Color.white, noise);
                }
                else if (rank == Tier.Absolute)
                {
                    // Distance to two wavy lines, one near the top and bottom edges and one near
                    // the side edges; within 1.18 it becomes gold, brightest on the line.
                    float gold = Mathf.Min(Mathf.Abs(vertical - 1 - 3.9f * Mathf.Abs(Mathf.Sin(x*.24f))), Mathf.Abs(edge - 1 - 4.8f * Mathf.Abs(Mathf.Sin(y*.21f+.8f))));
                    if (d < 11 && gold < 1.18f) c = Color.Lerp(new Color(.27f,.12f,.025f,1), new Color(1,.82f,.46f,1), 1-gold/1.18f);
                    if (edge + vertical < 26 && Mathf.Abs(edge - vertical - Mathf.Sin((edge+vertical)*.68f)*4) < .85f) c = new Color(.98f,.77f,.35f,1);
                }
                c.a = Mathf.Clamp01(c.a);
                pixels[y*128+x] = c;
            }
            // The second argument drops the CPU copy; the texture is not read back.
            t.SetPixels32(pixels); t.Apply(false,true);
            Sprite result = Sprite.Create(t, new Rect(0,0,128,128), new Vector2(.5f,.5f));
            resources.Add(t); resources.Add(result); frames.Add(key,result);
            return result;
        }

        /// <summary>
        /// Draws the arc here, then asks the other players in an online room to draw the same arc.
        /// </summary>
        internal static void Lightning(Ability ability, Vector2 start, Vector2 end)
        {
            Bolt((int)ability,start,end);
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) NetworkingManager.RPC_Others(typeof(Visuals),"Bolt",new object[]{(int)ability,start,end});
        }

        [UnboundRPC]
        private static void Bolt(int ability,Vector2 start,Vector2 end)
        {
            // Also guards RPC input: indices outside 0–206, arcs longer than √160 ≈ 12.6 units, or
            // an exhausted budget are dropped.
            if (ability<0 || ability>=(int)Ability.Count || (end-start).sqrMagnitude>160 || !Budget()) return;
            if (!material) { Shader s=Shader.Find("Sprites/Default"); if(s) material=new Material(s); }
            if (!material) return;
            GameObject arc = new GameObject("Grimdark arc");
            LineRenderer line = arc.AddComponent<LineRenderer>();
            line.sharedMaterial=material; line.sortingOrder=29; line.useWorldSpace=true;
            line.startWidth=.065f; line.endWidth=.024f; line.startColor=Cards.Palette[Cards.Specs[ability].Faction]; line.endColor=Color.white;
            Vector3[] points=new Vector3[9]; Vector2 side=Vector2.Perpendicular((end-start).normalized);
            // Nine points along the line, pushed sideways by ±0.24 in alternation and scaled by a
            // sine that is zero at both ends, so the bolt zigzags but starts and ends exactly on
            // its points.
            for(int i=0;i<points.Length;i++){float t=i/(float)(points.Length-1);points[i]=Vector2.Lerp(start,end,t)+side*Mathf.Sin(t*Mathf.PI)*(i%2==0?-.24f:.24f);}
            line.positionCount=points.Length; line.SetPositions(points);
            // Arcs live for 0.13 seconds.
            UnityEngine.Object.Destroy(arc,.13f);
        }

        /// <summary>
        /// Short Russian face text for the listed abilities; others use the supplied fallback,
        /// which ComposeFace takes from the rule's Russian description.
        /// </summary>
        private static string Brief(Ability id, string fallback)
        {
            switch (id)
            {
                case Ability.Thunderfang: return "Разгоняет ядра и отвечает ударом на блок";
                case Ability.Crookeye: return "Меняет курс дротиков блоком";
                case Ability.Yarrick: return "Призывает бойца и замедляет врага лучом";
                case Ability.Trazyn: return "Меняется местами с бойцом коллекции";
                case Ability.Orikan: return "Возвращается к прежней позиции во времени";
                case Ability.Ghazghkull: return "Растёт и ускоряется для прорыва";
                case Ability.Guilliman: return "Блок меняет курс летящих болтов";
                case Ability.Lion: return "После переноса скрывается для засады";
                case Ability.Sanguinius: return "Повторное нажатие переводит полёт в пике";
                case Ability.Abaddon: return "Разрез ослабляет встречный огонь";
                case Ability.Magnus: return "Стягивает врагов и пули подвижным полем";
                case Ability.Angron: return "Начинает превращение с разреза";
                case Ability.Mortarion: return "Оставляет за снарядами чумной след";
                case Ability.Curze: return "Скрывается перед внезапной атакой";
                case Ability.Cain: return "Отступает под щитом, оставляя приманку";
                case Ability.Cawl: return "Призывает Кастелана и ставит магнитное поле";
                case Ability.Celestine: return "В полёте получает меньше урона";
                case Ability.Imotekh: return "Связывает узлы электрическим разрядом";
                case Ability.SilentKing: return "Расширяет зону действия узла с каждым импульсом";
                case Ability.Farsight: return "Рассекает врага на рывке";
                case Ability.Sigismund: return "Щит поглощает удар и открывает контратаку";
                case Ability.Dorn: return "Бастион превращает перехват в ответный удар";
                case Ability.Vulkan: return "Снаряд ускоряется по пути к цели";
                case Ability.Russ: return "Рывок оставляет кровоточащие раны";
                case Ability.Corax: return "В полёте оставляет теневого двойника";
                case Ability.Perturabo: return "Осадный снаряд скользит вдоль стены";
                case Ability.Fulgrim: return "Меняет позицию с первыми выстрелами";
                case Ability.Ahriman: return "Выпускает веер доворачивающих зарядов";
                case Ability.Lucius: return "Притягивает цель под серию рывков";
                case Ability.Kharn: return "Открывает комбинацию кровотечением";
                case Ability.Typhus: return "Рой преследует и заражает цель";
                case Ability.Dante: return "Прерывает полёт ударом в пике";
                case Ability.Mephiston: return "Стягивает врагов перед взрывом вихря";
                case Ability.Eldrad: return "Линза отклоняет летящие пули";
                case Ability.Yvraine: return "Может пережить смертельный удар";
                case Ability.Snikrot: return "Атакует первым выстрелом из засады";
                case Ability.Shadowsun: return "Оставляет приманку и вызывает дронов";
                case Ability.Swarmlord: return "Призывает пару охотников для погони";
                case Ability.Cegorach: return "Три двойника имитируют стрельбу";
                case Ability.Solitaire: return "Повторные нажатия связывают рывки";
                case Ability.Shadowseer: return "Прячет двойников в замедляющем тумане";
                case Ability.DeathJester: return "Отмечает линию отложенного удара";
                case Ability.Lelith: return "После рывка бьёт с трёх направлений";
                case Ability.Vect: return "Связывает две точки пути";
                case Ability.Drazhar: return "Сводит два разреза в одной точке";
                case Ability.Imperator: return "Перехватывает пули и лечит в поле";
                case Ability.Khorne: return "Оставляет режущий след при рывках";
                case Ability.Nurgle: return "Заражает врагов на своём пути";
                case Ability.Tzeentch: return "Меняет путь снарядов через порталы";
                case Ability.Slaanesh: return "Связывает рывки с метками резонанса";
                case Ability.VoidDragon: return "Искривляет траектории гравитацией";
                case Ability.Nightbringer: return "Возвращает лезвия на обратный заход";
                case Ability.Deceiver: return "Отвлекает ложными целями и выстрелами";
                case Ability.Khaine: return "Совмещает раскалённую броню и огненные атаки";
                case Ability.Ynnead: return "Переживает смертельный удар раз за очко";
                case Ability.Malcador: return "Запирает цель в психической ловушке";
                case Ability.Tiberos: return "Продолжает разрез второй клешнёй";
                case Ability.Draigo: return "Ослабляет врагов психической волной";
                case Ability.DarkKing: return "Управляет лучом и перехватывает пули";
                case Ability.DarkAgeHumanity: return "Меняет технологии и боеприпасы по стадиям";
                case Ability.Karamazov: return "Удерживает позицию для тяжёлого залпа";
                case Ability.Belakor: return "Искажает пространство направленным разрезом";
                case Ability.HorusAscended: return "Бьёт дважды во время рывка";
                default: return fallback;
            }
        }

        /// <summary>
        /// Builds the custom front once per card over the existing front panel: portrait, shade,
        /// frame, heraldry, then text lines for name, tier and faction, rule and buffs.
        /// </summary>
        internal static void ComposeFace(CardVisuals card, Ability id)
        {
            Transform panel = card.transform.Find("Canvas/Front"); if (!panel || panel.Find("Grimdark face")) return;
            ArtworkCrop left = panel.GetComponentInChildren<ArtworkCrop>(true);
            // Returns early unless the front already has an ArtworkCrop with a texture.
            if (!left || !left.texture) return;
            CardSpec spec = Cards.Specs[(int)id];
            Image backplate = Overlay(panel, "Grimdark face"); backplate.color = new Color(.035f,.033f,.040f);
            ArtworkCrop cover = CreateCover(backplate.transform, "Portrait");
            Sprite portrait;
            // A missing portrait is stored as null, so later faces for this id skip reading and
            // are removed straight away.
            if (!gallery.TryGetValue(id, out portrait)) { portrait = ReadArt(id); if (portrait && !DivineDraft.IsAbsolute(id)) resources.Add(portrait); gallery[id] = portrait; }
            if (!portrait) { UnityEngine.Object.Destroy(backplate.gameObject); return; }
            // War heroes are pinned to the top and end at 81% of the height, leaving the lower
            // area for text.
            if (CombatState.WarHero(id)) { ((RectTransform)cover.transform).anchorMax=new Vector2(1,.81f); cover.Configure(portrait.texture,ArtUV(portrait),new Vector2(.5f,1f)); }
            else cover.Configure(portrait.texture, ArtUV(portrait), FocalPoint(id));
            if (!faceShade)
            {
                faceShade = new Texture2D(1,128,TextureFormat.RGBA32,false); faceShade.wrapMode=TextureWrapMode.Clamp;
                // Shade is max(1 − lower, upper): fully dark below t 0.32, clear from 0.54 to
                // 0.62, dark again above 0.78. At t = 0.43 lower is 0.5, so alpha is 0.465. The
                // text bands below sit in the shaded top and bottom.
                for (int y=0;y<128;y++) { float t=y/127f, lower=Mathf.SmoothStep(0,1,(t-.32f)/.22f), upper=Mathf.SmoothStep(0,1,(t-.62f)/.16f), shade=Mathf.Max(1-lower,upper); faceShade.SetPixel(0,y,new Color(.024f,.028f,.045f,.93f*shade)); }
                faceShade.Apply(false,true); resources.Add(faceShade);
            }
            RawImage ink = new GameObject("Ink", typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
            ((RectTransform)ink.transform).SetParent(backplate.transform,false); ink.rectTransform.anchorMin=Vector2.zero; ink.rectTransform.anchorMax=Vector2.one; ink.rectTransform.offsetMin=ink.rectTransform.offsetMax=Vector2.zero; ink.raycastTarget=false; ink.texture=faceShade;
            Image frame = Overlay(backplate.transform, "Metalwork");
            Heraldry.Attach(backplate.transform, spec.Tier, false);
            frame.sprite = Frame(spec.Faction, spec.Tier, id);
            if (spec.Tier == Tier.Absolute) frame.gameObject.AddComponent<AbsoluteFramePulse>().Set(frame);
            else if (spec.Tier >= Tier.Legendary) frame.gameObject.AddComponent<FrameShimmer>().Set(frame, spec.Tier >= Tier.Mythic);
            // Hides the game's own title without removing it.
            Transform title = panel.Find("Text_Name"); if (title) { var g = title.GetComponent<CanvasGroup>() ?? title.gameObject.AddComponent<CanvasGroup>(); g.alpha = 0; }
            // Moves the shade above the frame and heraldry; inscriptions added after it draw above
            // the shade.
            ink.transform.SetAsLastSibling();
            Color ornament = Color.Lerp(TierColor(spec.Tier), Color.white, .4f);
            FaceLine(backplate.rectTransform, id == Ability.DarkKing ? "Тёмный Король" : Progression.Title(id), .825f, .955f, Color.white, 2);
            // Tier name, then for non-Absolute cards the primary faction name, with a long form
            // shortened.
            FaceLine(backplate.rectTransform, Localization.Text(tierRu[(int)spec.Tier], tierEn[(int)spec.Tier]) + (spec.Tier == Tier.Absolute ? "" : " · " + CrusadeFactions.Name(CrusadeFactions.Primary(id)).Replace("Империум человечества","Империум").Replace("Империум Человечества","Империум")), .763f, .822f, ornament, 1);
            HeroRule rule;
            if (HeroRules.TryGet(id, out rule))
            {
                FaceLine(backplate.rectTransform, Localization.Text(id==Ability.DarkAgeHumanity ? "Адаптивные системы" : rule.NameRu, rule.NameEn), .32f, .39f, ornament);
                string brief = Localization.Text(Brief(id, rule.DescRu), rule.DescEn);
                // Keeps only the first sentence: "A. B." becomes "A."; text without ". " is kept
                // whole.
                int stop = brief.IndexOf(". ", StringComparison.Ordinal);
                FaceLine(backplate.rectTransform, stop < 0 ? brief : brief.Substring(0, stop + 1), .19f, .314f, Color.white, 2);
            }
            // Two buff lines fit under a rule, four when there is none.
            CardBuff[] buffs = HeroRules.Buffs(id); int lines = Mathf.Min(buffs.Length,rule != null ? 2 : 4);
            // Lines stack upward from 0.065 in steps of 0.06, first buff on top: with two lines
            // the bottoms are 0.125 and 0.065, with four they reach 0.245, which stays under the
            // rule band only because rules cap this at two.
            for (int child=0;child<lines;child++) { CardInfoStat value = buffs[child].Display(); float bottom=.065f+(lines-child-1)*.06f; FaceLine(backplate.rectTransform,value.stat.Replace("Скорость движения","Движение").Replace("Макс. здоровье","Здоровье").Replace("Скорость перезарядки блока","Откат блока").Replace("Скорость снарядов","Скорость пуль")+"   "+value.amount,bottom,bottom+.057f,Color.white); }
        }

        /// <summary>
        /// Centred TextMeshPro line spanning 7.5%–92.5% of the width between the given vertical
        /// fractions of parent.
        /// </summary>
        private static void FaceLine(RectTransform parent,string value,float bottom,float top,Color ink,int lines=1)
        {
            TextMeshProUGUI text=new GameObject("Inscription",typeof(RectTransform),typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>(); RectTransform r=text.rectTransform; r.SetParent(parent,false); r.anchorMin=new Vector2(.075f,bottom); r.anchorMax=new Vector2(.925f,top); r.offsetMin=r.offsetMax=Vector2.zero; text.raycastTarget=false;
            // Maximum size is the band height divided by lines, at least 12: a 400-pixel parent
            // with band 0.825–0.955 and two lines gives 26. The minimum is 52% of that, and
            // overflow ends in an ellipsis.
            text.alignment=TextAlignmentOptions.Center; text.enableAutoSizing=true; text.fontSizeMax=Mathf.Max(12,parent.rect.height*(top-bottom)/lines); text.fontSizeMin=text.fontSizeMax*.52f; text.enableWordWrapping=lines>1; text.overflowMode=TextOverflowModes.Ellipsis; text.color=ink; text.text=value;
        }

        internal static Sprite AccessoryPlate()
        {
            // Built once over Unity's shared white texture; FullRect with pixels per unit equal to
            // the width makes it a plain one-unit square.
            if (accessoryPlate) return accessoryPlate;
            Texture2D white=Texture2D.whiteTexture;
            accessoryPlate=Sprite.Create(white,new Rect(0,0,white.width,white.height),Vector2.one*.5f,white.width,0u,SpriteMeshType.FullRect);
            resources.Add(accessoryPlate); return accessoryPlate;
        }

        /// <summary>
        /// Returns the ability's insignia sprite, building the template first if needed.
        /// </summary>
        internal static Sprite EchoSprite(Ability id) { CardArt(id); Sprite s; return sprites.TryGetValue(id,out s)?s:null; }

        /// <summary>
        /// Builds once per ability a hidden template carrying a 64×64 insignia and, when artwork
        /// exists, the full illustration; later calls return the same object.
        /// </summary>
        internal static GameObject CardArt(Ability ability)
        {
            GameObject existing;
            if (icons.TryGetValue(ability, out existing)) return existing;
            if (!storage)
            {
                storage = new GameObject("Grimdark card art templates");
                // The holder survives scene loads and is inactive, so templates never render until
                // copied elsewhere.
                UnityEngine.Object.DontDestroyOnLoad(storage); storage.SetActive(false);
            }
            int faction = Cards.Specs[(int)ability].Faction; Color c=Cards.Palette[faction];
            var texture = new Texture2D(64,64,TextureFormat.RGBA32,false)
            { name = Cards.Specs[(int)ability].Title + " insignia" };
            var colors = new Color[64*64];

            for (int y=0;y<64;y++)
                for (int x=0;x<64;x++)
                {
                    // sx and sy run from about −1 to 1 across the pixel centres; r and a are polar
                    // radius and angle.
                    float sx=(x+.5f-32f)/32f, sy=(y+.5f-32f)/32f, r=Mathf.Sqrt(sx*sx+sy*sy), a=Mathf.Atan2(sy,sx);
                    bool ring = r>.73f && r<.81f, glyph = Glyph(faction,sx,sy,r,a);
                    // One to three marks below the glyph, from the ability index modulo 3.
                    int tally=(int)ability%3+1;
                    // The cosine makes stripes about 0.14 apart; for even counts the 0.07 shift
                    // puts a gap at the centre so two marks straddle it.
                    bool tallyMark = sy<-.51f && sy>-.62f && Mathf.Abs(sx)<.05f+.073f*(tally-1) && Mathf.Cos((sx+(tally%2==0?.07f:0))*45)>.25f;
                    // Priority: glyph in faction colour, then ring or tally in a lightened colour,
                    // then a dark disc inside the ring, transparent outside.
                    colors[y*64+x] = glyph ? c : ring||tallyMark ? Color.Lerp(c,Color.white,.45f) : r<.81f ? new Color(.045f,.036f,.056f,.9f) : Color.clear;
                }
            texture.SetPixels(colors); texture.Apply(false,true);
            Sprite sprite = Sprite.Create(texture, new Rect(0,0,64,64), new Vector2(.5f,.5f), 64);

            var go = new GameObject(texture.name, typeof(RectTransform), typeof(Image));
            RectTransform rt = (RectTransform)go.transform; rt.SetParent(storage.transform, false);
            rt.anchorMin=new Vector2(.25f,.25f); rt.anchorMax=new Vector2(.75f,.75f);
            rt.offsetMin=rt.offsetMax=Vector2.zero;
            Image image=go.GetComponent<Image>(); image.sprite=sprite; image.preserveAspect=true; image.raycastTarget=false; image.color=new Color(1,1,1,.8f);
            // Artwork is optional; without it the template stays a plain insignia.
            Sprite art=ReadArt(ability);
            if(art)
            {
                resources.Add(art);
                ApplyArtwork(go,image,ability,art);
            }
            // The insignia sprite is cached even when artwork covers it, for EchoSprite and
            // spores.
            sprites.Add(ability,sprite); resources.Add(texture); resources.Add(sprite); icons.Add(ability, go);
            return go;
        }

        /// <summary>
        /// Faction emblem test inside radius 0.53; factions 0–4 have their own shapes and every
        /// other faction shares the default.
        /// </summary>
        private static bool Glyph(int faction,float x,float y,float r,float angle)
        {
            if (r>.53f) return false;
            switch (faction)
            {
                case 0: return Mathf.Abs(x)<.09f || Mathf.Abs(y+.4f*Mathf.Abs(x)-.1f)<.07f;
                case 1: return r<.14f || (Mathf.Cos(8*angle)>.7f && r>.19f);
                case 2: return y>-.26f && y<.29f && Mathf.Abs(x)<.37f && (y<-.06f || Mathf.Abs(x)<.11f || Mathf.Abs(x)>.22f);
                case 3: return Mathf.Abs(y-.54f*x)<.07f || Mathf.Abs(x)<.06f || Mathf.Abs(r-.34f)<.04f;
                case 4: return Mathf.Sin(3*angle+9*r)>.32f && r>.14f;
                default: return Mathf.Abs(x+.38f*y)<.08f || Mathf.Abs(y-.25f)<.055f || Mathf.Abs(y+.25f)<.055f;
            }
        }

        /// <summary>
        /// Allows at most ten effects per frame and none when effects are off.
        /// </summary>
        private static bool Budget()
        {
            if (!Plugin.FxEnabled) return false;
            if (frame != Time.frameCount) { spawned = 0; frame = Time.frameCount; }
            // Post-increment lets calls with counts 0 to 9 pass; the eleventh call in a frame and
            // later ones fail.
            return spawned++ < 10;
        }

        /// <summary>
        /// Plays the pulse here and asks the other players in an online room to play it.
        /// </summary>
        internal static void Broadcast(Ability ability, Vector2 position, float radius)
        {
            Pulse(ability, position, radius);
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) NetworkingManager.RPC_Others(typeof(Visuals),"ReceivePulse",new object[]{(int)ability,position,radius});
        }

        [UnboundRPC]
        private static void ReceivePulse(int ability,Vector2 position,float radius)
        {
            // Remote input is limited to known indices and radii above 0 and up to 4.
            if (ability>=0 && ability<(int)Ability.Count && radius>0 && radius<=4) Pulse((Ability)ability,position,radius);
        }

        /// <summary>
        /// One-shot burst of particles tinted by faction or by effect kind, with an optional short
        /// tone.
        /// </summary>
        internal static void Pulse(Ability ability, Vector2 position, float radius)
        {
            if (!Budget()) return;
            Shader shader = Shader.Find("Sprites/Default");
            if (!material && shader) material = new Material(shader);
            if (!material) return;
            int faction=Cards.Specs[(int)ability].Faction; Color c=Cards.Palette[faction];
            bool repair = ability==Ability.Mortarion||ability==Ability.Typhus||ability==Ability.MarkNurgle;
            bool psionic = ability==Ability.Warp||ability==Ability.Magnus||ability==Ability.Ahriman||ability==Ability.MarkTzeentch||ability==Ability.PsychicBarrier;
            bool heavyIon = ability==Ability.Plasma||ability==Ability.RailRifle||ability==Ability.MeltaGun;
            bool radiance = ability==Ability.Celestine||ability==Ability.GoldenThrone||ability==Ability.Sanguinius||ability==Ability.Helbrecht;
            if (repair) c=new Color(.55f,.72f,.25f,.58f);
            if (psionic) c=new Color(.72f,.31f,1f);
            if (heavyIon) c=new Color(.25f,.78f,1f);
            if (radiance) c=new Color(1f,.74f,.23f);
            // Checked last, so these red cases override any earlier colour.
            if (ability==Ability.Kharn || ability==Ability.MarkKhorne || ability==Ability.Angron) c=new Color(.97f,.12f,.13f);
            var owner = new GameObject("Grimdark: " + ability);
            // Kept inactive while configured so the system starts only after every module is set.
            owner.SetActive(false); owner.transform.position = position;
            var system = owner.AddComponent<ParticleSystem>(); var main = system.main;
            // Repair pulses drift slowly with longer life and larger particles; others scale speed
            // with radius, e.g. radius 2 gives 2.8–6.4.
            main.playOnAwake=false; main.loop=false; main.startLifetime=repair?new ParticleSystem.MinMaxCurve(.48f,.78f):new ParticleSystem.MinMaxCurve(.24f,.48f);
            main.startSpeed=repair?new ParticleSystem.MinMaxCurve(.65f,1.55f):new ParticleSystem.MinMaxCurve(radius*1.4f,radius*3.2f);
            main.startSize=repair?new ParticleSystem.MinMaxCurve(.15f,.36f):new ParticleSystem.MinMaxCurve(.05f,radiance?.22f:.14f);
            Color warm = faction==0 ? new Color(1f,.24f,.16f) : Color.Lerp(c,Color.white,.65f);
            main.startColor=new ParticleSystem.MinMaxGradient(c,warm);
            var colour = system.colorOverLifetime; colour.enabled=true;
            var fade = new Gradient(); fade.SetKeys(new GradientColorKey[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)}, new GradientAlphaKey[]{new GradientAlphaKey(.9f,0),new GradientAlphaKey(.8f,.22f),new GradientAlphaKey(0,1)});
            colour.color=fade;
            // Destroy stop action removes the whole object once the burst ends.
            main.maxParticles=36; main.stopAction=ParticleSystemStopAction.Destroy;
            var shape = system.shape; shape.shapeType=ParticleSystemShapeType.Circle; shape.radius=Mathf.Max(.06f,radius*.14f); shape.arc=360;
            // Bursts emit 26 particles above radius 1.5 and 12 otherwise, within the cap of 36.
            var emit = system.emission; emit.rateOverTime=0; emit.SetBursts(new[]{new ParticleSystem.Burst(0, (short)(radius>1.5f?26:12))});
            var rendererComponent = owner.GetComponent<ParticleSystemRenderer>();
            rendererComponent.sharedMaterial = material; rendererComponent.sortingOrder = 30;
            // && binds before ||, so Bolter needs radius above 1.5 and Swarm at least 1.6; the
            // other listed kinds always sound.
            bool needsSound = radiance || heavyIon || ability == Ability.Warp || ability == Ability.Bolter && radius > 1.5f || ability == Ability.Swarm && radius >= 1.6f;
            owner.SetActive(true); system.Play();
            if (needsSound) { var source=owner.AddComponent<AudioSource>(); source.spatialBlend=0; source.PlayOneShot(Accent(faction),.1f); }
        }
        /// <summary>
        /// Synthesises and caches one chirp per faction: 2646 samples at 22050 Hz, about 0.12
        /// seconds.
        /// </summary>
        private static AudioClip Accent(int faction)
        {
            if(accents==null)accents=new AudioClip[Cards.Palette.Length]; if(accents[faction])return accents[faction];
            // Pitch starts at 370 + 48 × faction Hz and falls to 35% by the end, e.g. 370 Hz
            // sliding to about 130 Hz; a weaker overtone at 2.31× is added, the attack ramps over
            // the first 1/35 and the tail fades with (1 − t)².
            float[]d=new float[2646];float ph=0; for(int i=0;i<d.Length;i++){float t=(float)i/d.Length;ph+=(370+48*faction)*(1-.65f*t)*2*Mathf.PI/22050;d[i]=(Mathf.Sin(ph)+.28f*Mathf.Sin(ph*2.31f))*Mathf.Min(1,t*35)*(1-t)*(1-t)*.57f;}
            var clip=AudioClip.Create("Grimdark accent "+faction,d.Length,1,22050,false);clip.SetData(d,0);accents[faction]=clip;resources.Add(clip);return clip;
        }

        // Devourer spore: every machine runs its flight, the launcher's copy is authoritative.
        internal static void LaunchSpore(Player source, Player target, Ability ability = Ability.Swarm)
        {
            // The origin is captured once and sent, so every copy starts from the launcher's
            // position.
            Vector2 origin = (Vector2)source.transform.position;
            CreateSpore(origin,source,target,true,ability);
            // The round point and view IDs let receivers find the same players and ignore spores
            // from another point.
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) NetworkingManager.RPC_Others(typeof(Visuals),"ReceiveSpore",new object[]{Plugin.Point,origin,source.data.view.ViewID,target.data.view.ViewID,(int)ability});
        }

        [UnboundRPC]
        private static void ReceiveSpore(int point,Vector2 origin,int sourceId,int targetId,int ability)
        {
            // Only the receiving side checks the budget; the launcher's own spore is always
            // created.
            if (!Combat.Active || point!=Plugin.Point || !Budget()) return;
            Player source=Combat.Find(sourceId),target=Combat.Find(targetId);
            // Unknown players or a pair that are not enemies produce no spore.
            if (Combat.Enemy(source,target) && ability>=0 && ability<(int)Ability.Count) CreateSpore(origin,source,target,false,(Ability)ability);
        }

        /// <summary>
        /// The flight component is added even with effects off, so the spore's flight still runs
        /// without its sprite.
        /// </summary>
        private static void CreateSpore(Vector2 origin,Player source,Player target,bool authoritative,Ability ability)
        {
            GameObject sporeObject = new GameObject("Grimdark: Devourer spore");
            sporeObject.transform.position=origin;
            if (Plugin.FxEnabled)
            {
                // Ensures the Swarm insignia exists before indexing sprites.
                CardArt(Ability.Swarm);
                SpriteRenderer spite=sporeObject.AddComponent<SpriteRenderer>();
                spite.sprite=sprites[Ability.Swarm];
                spite.sortingOrder = 30;
                sporeObject.transform.localScale=Vector3.one*.37f;
            }
            sporeObject.AddComponent<SporeFlight>().Initialize(source,target,authoritative,ability);
        }
        /// <summary>
        /// Destroys the template holder, the shared material and every tracked resource, then
        /// empties the caches. Fields that are not reset hold destroyed objects, which Unity treats
        /// as false, so they are rebuilt on next use.
        /// </summary>
        internal static void Dispose()
        {
            if (storage) UnityEngine.Object.Destroy(storage);
            if (material) UnityEngine.Object.Destroy(material);
            foreach (var resource in resources) if (resource) UnityEngine.Object.Destroy(resource);
            resources.Clear(); icons.Clear(); atlases.Clear(); frames.Clear(); gallery.Clear(); sprites.Clear(); accents=null;
        }
    }
}
