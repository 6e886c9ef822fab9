/*
 * Adds extra cosmetic items to the character creator by appending them to the loader's eyes,
 * mouths and accessories lists after the loader's Awake runs. Each item is an integer id: 0–6 are
 * hand-drawn pieces, and from 100 up the hundreds digit picks a category (eyes, mouths, hats, face
 * pieces, ornaments) while the remainder picks both the display name and the drawing branch.
 * Register builds the id lists, Append turns each id into a template object through Item, and Item
 * paints its 96×96 sprite through Draw, which hands every id above 6 to DrawExpanded. Ids 5, 6 and
 * all ornaments also get a component that pulses their brightness.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CyroTix {
    /// <summary>
    /// Harmony postfix on the loader's Awake that creates every cosmetic, names it and paints its
    /// sprite at runtime.
    /// </summary>
    [HarmonyPatch(typeof(CharacterCreatorItemLoader), "Awake")]
    static class ImperialCosmetics {
        /// <summary>
        /// Array position is the id remainder n, so the order here must match the n-keyed cases in
        /// DrawExpanded. The lengths also set how many ids Register generates per category: 24 eyes
        /// give ids 100–123.
        /// </summary>
        static readonly string[] EyeNames = new[] { "Безумные глаза орка", "Сонные глаза Нургла", "Хитрые глаза Тзинча", "Самодовольный взгляд Слаанеш", "Ярость Кхорна", "Искры некрона", "Золотой взгляд Императора", "Третий глаз псайкера", "Око Магнуса", "Око Яррика", "Оптика техножреца", "Разные зрачки", "Испуганный гвардеец", "Усталые глаза Крига", "Берсерк", "Прищур снайпера", "Милый тиранид", "Генокрад", "Ромбы Арлекина", "Звёзды", "Варп-взгляд", "Крестовидные зрачки", "Датчики сервитора", "Подозрительный инквизитор" };
        static readonly string[] MouthNames = new[] { "Улыбка Арлекина", "Хмурый комиссар", "Демоническая ухмылка", "Вампирские клыки", "Челюсть некрона", "Пасть тиранида", "Самодовольная улыбка", "Испуг", "Крик берсерка", "Щербатая улыбка", "Ухмылка Тразина", "Недовольство", "Удивление", "Усы офицера", "Борода Космического Волка", "Демонический язык", "Металлические зубы", "Орочья нижняя челюсть", "Улыбка Смеющегося Бога" };
        static readonly string[] HatNames = new[] { "Фуражка Яррика", "Каска Кадии", "Шлем Mk VII", "Шлем Mk X", "Шлем Терминатора", "Шлем Кустодес", "Шлем Серого Рыцаря", "Шлем Чёрного Храмовника", "Шлем Кровавого Ангела", "Капюшон техножреца", "Шляпа инквизитора", "Корона Императора", "Нимб Селестины", "Рога Кхорна", "Рога Ангрона", "Корона Тзинча", "Шлем чумного десантника", "Шлем Пожирателя Миров", "Шлем Тысячи Сынов", "Шлем Детей Императора", "Шлем Чёрного Легиона", "Демонический капюшон", "Корона из черепов", "Корона некронского владыки", "Убор Тразина", "Корона Безмолвного Царя", "Орочья каска", "Шлем орка-ноба", "Орочья пиратская шляпа", "Маска Арлекина", "Шлем воина Тау", "Хитиновый гребень" };
        static readonly string[] FaceNames = new[] { "Кибернетический монокль", "Имперский респиратор", "Механические импланты", "Некронская лицевая пластина", "Орочья металлическая челюсть", "Полумаска Арлекина", "Повязка на глаз", "Визор Тау", "Демонические рожки" };
        static readonly string[] OrnamentNames = new[] { "Некронский скарабей", "Сервочереп", "Печать чистоты", "Ангельские крылья", "Демонические крылья", "Тиранидский хвост", "Механический ранец", "Кольцо Варпа", "Руны Тзинча" };
        /// <summary>
        /// Shared palette for every drawing. Pieces are built from these in painter's order, with
        /// Outline usually drawn first, slightly larger, to form a dark rim.
        /// </summary>
        static readonly Color Red = new Color(0.63f, 0.18f, 0.17f), Green = new Color(0.34f, 0.77f, 0.39f), Violet = new Color(0.6f, 0.28f, 0.76f), Bone = new Color(0.93f, 0.83f, 0.63f), Cyan = new Color(0.36f, 0.78f, 0.84f), Outline = new Color(0.1f, 0.12f, 0.14f), Gold = new Color(0.89f, 0.68f, 0.3f), Steel = new Color(0.38f, 0.46f, 0.49f);

        /// <summary>
        /// Maps an id to its name by hundreds band and remainder. For example, 123 picks
        /// EyeNames[23] and 305 picks HatNames[5]. Every id of 500 or more reads OrnamentNames, so
        /// the remainder must stay within that array's length.
        /// </summary>
        static string ExpandedName(int id) => (id < 200 ? EyeNames : id < 300 ? MouthNames : id < 400 ? HatNames : id < 500 ? FaceNames : OrnamentNames)[id % 100];

        /// <summary>
        /// Paints ids 100 and above. n = id % 100 picks the variant, and most sizes and offsets are
        /// derived from n modulo small numbers, so neighbouring ids differ slightly without needing
        /// separate code. Coordinates run from -1 to 1 with y pointing up. layer fills every pixel
        /// its predicate accepts, and ellipse fills an axis-aligned ellipse, so later calls paint
        /// over earlier ones.
        /// </summary>
        static void DrawExpanded(int id, Action<Color, Func<float, float, bool>> layer, Action<Color, float, float, float, float> ellipse) {
            int n = id % 100;
            Color[] bright = { Green, Gold, Red, Violet, Cyan };
            // rect takes half-widths: tx and ty are distances from the centre, not full sizes.
            Action<float, float, float, float, Color> rect = (cx, cy, tx, ty, color) => layer(color, (x, y) => Mathf.Abs(x - cx) < tx && Mathf.Abs(y - cy) < ty);
            // diamond fills the region where the normalised L1 distance is below 1, a rhombus with
            // half-diagonals rx and ry.
            Action<float, float, float, float, Color> diamond = (cx, cy, rx, ry, color) => layer(color, (x, y) => Mathf.Abs(x - cx) / rx + Mathf.Abs(y - cy) / ry < 1f);
            if (id < 200) {
                // Accent cycles through five colours, so n = 7 gives bright[2] = Red.
                Color accent = bright[n % bright.Length];
                // Wide variants (n 8 and 15) draw one centred eye with side 0. All others draw a
                // mirrored pair with side -1 and +1.
                bool wide = n == 8 || n == 15; float[] sides = wide ? new[] { 0f } : new[] { -1f, 1f };
                for (int s = 0; s < sides.Length; s++) {
                    // Worked example for n = 5: cx = ±(0.30 + 0.023·1) = ±0.323 and cy = 0.11 ±
                    // 0.052, so the right eye sits higher than the left.
                    float side = sides[s], cx = side * (0.30f + 0.023f * (n % 4)), cy = 0.11f + side * 0.026f * (n % 3);
                    // For n = 5, rx = 0.24 and ry = 0.26 - 0.11 = 0.15. The largest remainder, 5,
                    // gives the flattest eye.
                    float rx = wide ? 0.42f : 0.24f + 0.018f * (n % 5), ry = 0.26f - 0.022f * (n % 6);
                    // Brow variants get a steel eye body with a horizontal slit in the accent
                    // colour instead of a pupil.
                    bool brow = n == 6 || n == 9 || n == 10 || n == 22;
                    // The rim is drawn before the eye body so the body covers all but a 0.03
                    // border. For n = 18 the rim is a larger violet diamond.
                    if (n == 18) diamond(cx, cy, rx + 0.05f, ry + 0.1f, Violet); else ellipse(Outline, cx, cy, rx + 0.03f, ry + 0.03f);
                    ellipse(brow ? Steel : Bone, cx, cy, rx, ry);
                    // Pupil shift is 0.028·(n%5 - 2), ranging from -0.056 to +0.056, so all pupils
                    // in one pair glance the same way.
                    float iris = cx + 0.028f * (n % 5 - 2);
                    if (brow) rect(iris, cy, 0.12f, 0.035f + 0.01f * (n % 3), accent);
                    else if (n == 19 || n == 21) { rect(iris, cy, 0.13f, 0.035f, accent); rect(iris, cy, 0.035f, 0.13f, accent); }
                    else if (n % 4 == 0 || n == 17) diamond(iris, cy, 0.1f, ry * 0.79f, Outline);
                    else ellipse(n == 20 ? Violet : Outline, iris, cy, 0.095f + 0.007f * (n % 4), ry * 0.67f);
                    // Brow bar is drawn only when n is not a multiple of 3. It is a 0.072-thick
                    // band above the eye whose slope is multiplied by side, so the pair mirrors.
                    // For a wide eye, side 0 makes it level.
                    if (n % 3 != 0) layer(Outline, (x, y) => Mathf.Abs(x - cx) < rx && Mathf.Abs(y - (cy + ry + 0.04f + side * (x - cx) * (0.14f + 0.16f * (n % 4)))) < 0.036f);
                }
                // Drawn after the loop so this forehead gem lies on top of both eyes.
                if (n == 7) { diamond(0, 0.5f, 0.16f, 0.18f, Gold); ellipse(Violet, 0, 0.5f, 0.062f, 0.1f); }
            } else if (id < 300) {
                // Mouth width, height and vertical position step with n. For n = 0: w 0.31, h 0.1,
                // y -0.23.
                float w = 0.31f + 0.036f * (n % 6), h = 0.1f + 0.035f * (n % 5), y = -0.23f + .027f * (n % 4);
                // n 13 and 14 are jaws made of five overlapping blocks, each set lower by
                // 0.03·|tooth| and thickest in the centre. They return before the generic mouth is
                // drawn.
                if (n == 13 || n == 14) {
                    for (int tooth = -2; tooth <= 2; tooth++) rect(tooth * 0.15f, y - 0.03f * Mathf.Abs(tooth), 0.22f, 0.13f + 0.04f * (2 - Mathf.Abs(tooth)), n == 13 ? Outline : Steel);
                    if (n == 14) for (int chip = -2; chip <= 2; chip++) rect(chip * 0.14f, y - .14f, 0.027f, 0.08f, Bone);
                    return;
                }
                // Line mouths trace a parabola of thickness 0.104. The curvature sign flips for n
                // = 6, so its corners bend down rather than up.
                if (n == 1 || n == 6 || n == 11) layer(Outline, (x, v) => Mathf.Abs(x) < w && Mathf.Abs(v - (y + (n == 6 ? -1 : 1) * x * x * (1f + n * 0.15f))) < 0.052f);
                else {
                    // Open mouth: a dark rim ellipse, then a smaller red interior shifted 0.035
                    // down.
                    ellipse(Outline, 0, y, w, h); ellipse(Red, 0, y - 0.035f, w * .82f, h * .66f);
                    // Tongue variants replace the teeth entirely.
                    if (n == 7 || n == 12 || n == 15) ellipse(Violet, 0, y - h * .25f, .1f + .024f * (n % 4), h * .65f);
                    else { int teeth = 2 + n % 5; for (int tooth = 0; tooth < teeth; tooth++) { float tx = ((float)tooth / (teeth - 1) - .5f) * w * 1.35f; if (n == 4 || n == 10 || n == 16) rect(tx, y + h * .39f, w / (teeth + 3), h * .43f, Steel); else diamond(tx, y + h * .46f, w / (teeth + 3), h * (tooth == 0 || tooth == teeth - 1 ? .65f : .38f), Bone); } }
                }
            } else if (id < 400) {
                // Helmet colour cycles through six entries by n % 6.
                Color main = new[] { Steel, Red, new Color(.3f, .43f, .28f), Violet, Outline, Gold }[n % 6];
                float width = .58f + .052f * (n % 5), peak = .69f + .042f * (n % 6);
                // n 12 is a golden elliptic ring with five spikes and no dome. It returns early so
                // none of the shared helmet layers apply.
                if (n == 12) {
                    layer(Gold, (x, y) => Mathf.Abs(Mathf.Pow(x / .83f, 2) + Mathf.Pow((y - .68f) / .27f, 2) - 1) < .12f && y > .43f);
                    for (int spike = -2; spike <= 2; spike++) diamond(spike * .25f, .85f - .035f * Mathf.Abs(spike), .055f, .13f, Gold);
                    return;
                }
                // The antler and coif sets are disjoint and steer every later branch. A coif also
                // gets a centre gold diamond.
                bool antlers = n == 13 || n == 14 || n == 17 || n == 20 || n == 27, coif = n == 11 || n == 15 || n == 18 || n >= 22 && n <= 25 || n == 31;
                bool hood = n == 9 || n == 21;
                // The dome's top edge slopes down by |x|. A hood slopes roughly twice as steeply.
                // The second layer is inset by 0.06 at the bottom and about 0.045 at the sides and
                // top, so the Outline layer shows as a rim.
                layer(Outline, (x, y) => y > .24f && Mathf.Abs(x) < width && y < peak - Mathf.Abs(x) * (hood ? .37f : .18f));
                layer(main, (x, y) => y > .30f && Mathf.Abs(x) < width - .045f && y < peak - .035f - Mathf.Abs(x) * (hood ? .4f : .2f));
                // cy here is the vertical half-size of each side diamond, not a position. The
                // centre piece (side 0) is only drawn for coifs and is 0.07 taller.
                if (antlers || coif) { float cy = .15f + .03f * (n % 6); for (int side = -1; side <= 1; side++) if (coif || side != 0) diamond(side * (width * .77f), .73f - side * side * .04f, .12f + .02f * (n % 3), cy + (side == 0 ? .07f : 0), side == 0 ? Gold : Bone); }
                // A dark diamond is cut over the hood's lower middle, painted after the hood
                // colour so it shows through.
                if (hood) diamond(0, .43f, width * .72f, .24f, Outline);
                // Brimmed caps get a dark brim ellipse and a coloured band. Only helmets with no
                // brim, antlers, coif or hood get the eye slit and n % 4 + 2 grille slits, which
                // are centred on x = 0.
                if (n == 0 || n == 1 || n == 10 || n == 26 || n == 28) { ellipse(Outline, 0, .33f, width + .1f, .077f); rect(0, .44f, width * .87f, .043f, n == 10 ? Gold : Red); }
                else if (!antlers && !coif && !hood) { float eyeY = .39f + .022f * (n % 4); rect(0, eyeY, width * .79f, .063f, Outline); rect(0, eyeY, width * .58f, .021f, n >= 29 ? Cyan : Red); for (int slit = 0; slit < n % 4 + 2; slit++) rect((slit - (n % 4 + 1) * .5f) * .09f, .29f, .019f, .041f, Steel); }
                // Every helmet ends with either a row of five bone ovals (n = 22) or a centred
                // diamond that is green for 23–25 and gold otherwise.
                if (n == 22) { for (int stud = -2; stud <= 2; stud++) { ellipse(Bone, stud * .21f, .53f, .083f, .104f); rect(stud * .21f, .55f, .052f, .019f, Outline); } } else diamond(0, .54f, .1f + .018f * (n % 3), .085f + .012f * (n % 5), n >= 23 && n <= 25 ? Green : Gold);
            } else if (id < 500) switch (n) {
                    case 0: ellipse(Outline, .37f, .14f, .26f, .25f); ellipse(Red, .37f, .14f, .16f, .14f); rect(.69f, .14f, .2f, .032f, Gold); break;
                    case 1: ellipse(Outline, 0, -.23f, .54f, .29f); rect(0, -.22f, .4f, .12f, Steel); for (int bar = -2; bar <= 2; bar++) rect(bar * .13f, -.22f, .025f, .091f, Outline); break;
                    case 2: rect(-.49f, .08f, .17f, .34f, Steel); for (int band = 0; band < 5; band++) rect(-.39f, .29f - band * .095f, .24f, .026f, band % 2 == 0 ? Gold : Red); break;
                    case 3: diamond(0, -.11f, .62f, .46f, Steel); for (int lens = -2; lens <= 2; lens++) rect(lens * .12f, -.14f, .027f, .1f, Green); break;
                    case 4: ellipse(Steel, 0, -.42f, .63f, .23f); for (int tooth = -2; tooth <= 2; tooth++) diamond(tooth * .2f, -.29f, .083f, .15f, Bone); break;
                    case 5: diamond(-.26f, .09f, .41f, .3f, Violet); diamond(.26f, .09f, .41f, .3f, Cyan); ellipse(Outline, 0, .08f, .06f, .051f); break;
                    case 6: layer(Outline, (x, y) => Mathf.Abs(x) < .75f && Mathf.Abs(y - (.1f + .38f * x)) < .04f); ellipse(Outline, -.3f, .03f, .21f, .23f); ellipse(Steel, -.32f, .06f, .12f, .13f); break;
                    case 7: rect(0, .08f, .65f, .19f, Outline); rect(0, .09f, .52f, .079f, Cyan); diamond(.44f, .08f, .08f, .08f, Gold); break;
                    case 8: diamond(-.49f, .57f, .16f, .23f, Red); diamond(.49f, .57f, .16f, .23f, Red); break;
                } else switch (n) {
                        case 0: diamond(.69f, .48f, .16f, .23f, Green); for (int stripe = 0; stripe < 3; stripe++) rect(.67f, .38f + .1f * stripe, .22f, .025f, Steel); break;
                        case 1: ellipse(Bone, .67f, .55f, .19f, .21f); ellipse(Outline, .65f, .57f, .095f, .075f); rect(.8f, .56f, .073f, .053f, Red); break;
                        case 2: rect(.56f, -.39f, .14f, .36f, Bone); ellipse(Red, .56f, -.09f, .2f, .17f); for (int slot = 0; slot < 4; slot++) rect(.58f, -.29f - .085f * slot, .09f, .013f, Outline); break;
                        // Wing pairs: four diamonds per side step outward by 0.08 and down by 0.1,
                        // shrinking each time. Ornament 3 is bone and ornament 4 is red.
                        case 3: case 4: { float[] sides = { -1f, 1f }; for (int s = 0; s < 2; s++) { float side = sides[s]; for (int large = 0; large < 4; large++) diamond(side * (.55f + .08f * large), .26f - large * .1f, .21f, .26f - large * .031f, n == 3 ? Bone : Red); } break; }
                        case 5: for (int link = 0; link < 6; link++) diamond(.22f + link * .12f, -.74f + link * link * .02f, .14f, .13f, link % 2 == 0 ? Violet : Steel); break;
                        case 6: rect(-.59f, -.01f, .28f, .43f, Outline); rect(-.63f, -.02f, .19f, .31f, Steel); for (int vial = 0; vial < 3; vial++) rect(-.65f, .13f - vial * .15f, .13f, .041f, Red); break;
                        case 7: layer(Violet, (x, y) => Mathf.Abs(Mathf.Pow(x / .86f, 2) + Mathf.Pow((y + .26f) / .31f, 2) - 1) < .14f); break;
                        case 8: for (int crest = 0; crest < 5; crest++) diamond(-.67f + crest * .33f, .63f + .085f * (2 - Mathf.Abs(crest - 2)), .085f, .095f, crest % 2 == 0 ? Violet : Cyan); break;
                    }
        }

        /// <summary>
        /// Runs after the loader's own Awake, so the loader's lists already exist when they are
        /// extended.
        /// </summary>
        static void Postfix(CharacterCreatorItemLoader __instance) {
            Register(__instance);
        }

        internal static void Register(CharacterCreatorItemLoader loader) {
            // Each category keeps one hand-drawn id followed by a consecutive id block sized by
            // its name array. Eyes become 0 plus 100–123.
            Append(loader, CharacterItemType.Eyes, "eyes", new[] { 0 }.Concat(Enumerable.Range(100, EyeNames.Length)).ToArray());
            Append(loader, CharacterItemType.Mouth, "mouths", new[] { 1 }.Concat(Enumerable.Range(200, MouthNames.Length)).ToArray());
            // Range(2, 5) yields ids 2–6. Hats, face pieces and ornaments all share the single
            // Detail type.
            Append(loader, CharacterItemType.Detail, "accessories", Enumerable.Range(2, 5).Concat(Enumerable.Range(300, HatNames.Length)).Concat(Enumerable.Range(400, FaceNames.Length)).Concat(Enumerable.Range(500, OrnamentNames.Length)).ToArray());
        }

        static void Append(CharacterCreatorItemLoader loader, CharacterItemType type, string array, int[] ids) {
            // Reads the loader's list by field name through reflection. A null list is treated as
            // empty so the new items still form a valid array.
            var current = (CharacterItem[])AccessTools.Field(typeof(CharacterCreatorItemLoader), array).GetValue(loader) ?? Array.Empty<CharacterItem>();
            // The name prefix set in Item marks items already added. If this list holds any such
            // item, the call adds nothing, so a second Register does not duplicate cosmetics. The
            // Unity bool check skips null or destroyed entries.
            if (current.Any(item => item && item.name.StartsWith("Grimdark · ", StringComparison.Ordinal))) return;
            var root = new GameObject("Grimdark cosmetic templates");
            // Templates hang under a holder parented to the loader, offset 1000 units in local x
            // and y.
            root.transform.SetParent(loader.transform, false); root.transform.localPosition = new Vector3(1000, 1000, 0);
            var added = ids.Select(i => Item(root.transform, type, i)).ToArray();
            // Existing entries keep their order and the new items go after them.
            loader.UpdateItems(type, current.Concat(added).ToArray());
        }

        static CharacterItem Item(Transform root, CharacterItemType type, int id) {
            // Names for the seven hand-drawn ids, indexed directly by id 0–6. Any higher id takes
            // its name from ExpandedName.
            var originals = new[] { "Глаза комиссара", "Орочья улыбка", "Фуражка комиссара", "Каска Крига", "Противогаз Крига", "Колпак Арлекина", "Малый золотой нимб" };
            string name = id < originals.Length ? originals[id] : ExpandedName(id);
            // This prefix is what Append's duplicate check searches for, so both must change
            // together.
            var go = new GameObject("Grimdark · " + name, typeof(SpriteRenderer), typeof(CharacterItem));
            go.transform.SetParent(root, false);
            var sprite = Draw(id, name);
            go.GetComponent<SpriteRenderer>().sprite = sprite;
            var item = go.GetComponent<CharacterItem>(); item.sprite = sprite; item.itemType = type; item.scale = 1;
            // Pulsing applies to ids 5 and 6 and to every ornament.
            if (id == 5 || id == 6 || id >= 500) go.AddComponent<CosmeticShimmer>();
            return item;
        }

        static Sprite Draw(int id, string name) {
            // No mipmaps, since Apply below also skips them.
            var tex = new Texture2D(96, 96, TextureFormat.RGBA32, false) { name = name };
            // 9216 is 96·96. Color defaults to transparent black, so unpainted pixels stay
            // invisible. Each pixel centre maps into the range -1 to 1. Pixel 0 maps to -0.9896
            // and pixel 95 to +0.9896, with rows filled bottom-up as SetPixels expects.
            var pixels = new Color[9216]; void Layer(Color color, Func<float, float, bool> mask) { for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++) { float nx = (x + .5f) / 96f * 2 - 1, ny = (y + .5f) / 96f * 2 - 1; if (mask(nx, ny)) pixels[y * 96 + x] = color; } }
            // Filled ellipse with half-axes rx and ry. The boundary counts as inside.
            void Eye(Color color, float cx, float cy, float rx, float ry) => Layer(color, (x, y) => Mathf.Pow((x - cx) / rx, 2) + Mathf.Pow((y - cy) / ry, 2) <= 1);
            switch (id) {
                // Goffik eyes: pupil and slanted brow each.
                case 0: var eyes = new[] { -.34f, .34f }; for (int e = 0; e < eyes.Length; e++) { float x = eyes[e]; Eye(Outline,x,.13f,.3f,.26f);Eye(Color.white,x,.12f,.25f,.2f);Eye(Outline,x + .045f,.1f,.11f,.13f);Layer(Outline,(nx,ny)=>Mathf.Abs(nx-x)<.26f&&Mathf.Abs(ny-(.36f + (nx-x)*Mathf.Sign(x)*.46f))<.057f);} break;
                // Cutter teeth: flat wide jaw with white fang marks, not chevrons.
                case 1: Eye(Outline,0,-.25f,.52f,.2f);Eye(new Color(.45f,.15f,.21f),0,-.28f,.43f,.13f);Layer(new Color(.96f,.86f,.61f),(x,y)=>Mathf.Abs(Mathf.Abs(x)-.32f)<.1f-(y+.37f)*.3f&&y>-.38f&&y<-.02f); break;
                // Peaked cap and a continuous brim, not a generic painted triangle.
                case 2: Layer(Outline,(x,y)=>y>.3f&&y<.83f-Mathf.Abs(x)*.25f&&Mathf.Abs(x)<.75f-y*.12f);Layer(new Color(.34f,.12f,.12f),(x,y)=>y>.36f&&y<.51f&&Mathf.Abs(x)<.68f);Eye(Outline,0,.32f,.76f,.095f);Layer(Gold,(x,y)=>Mathf.Abs(x)<.24f&&y>.56f&&y<.73f-Mathf.Abs(x)*.63f); break;
                // Krieg armoured headgear: dome and wide brow.
                case 3: Eye(Outline,0,.43f,.8f,.52f);Eye(Steel,0,.47f,.71f,.43f);Layer(Outline,(x,y)=>Mathf.Abs(x)<.86f&&y>.29f&&y<.41f); break;
                // Gas-mask goggles with real lens rims and snout filter.
                case 4: Eye(Outline,0,-.06f,.68f,.43f);Eye(Steel,0,-.06f,.57f,.34f);foreach(float lens in new[]{-.32f,.32f}){Eye(Gold,lens,.06f,.22f,.21f);Eye(Outline,lens,.06f,.17f,.16f);Eye(new Color(.55f,.83f,.84f),lens+.01f,.075f,.13f,.12f);}Eye(Outline,0,-.31f,.24f,.2f);Layer(Steel,(x,y)=>Mathf.Abs(x)<.13f&&y<-.23f&&y>-.43f&&Mathf.Repeat(y+.45f,.07f)<.025f); break;
                // Harlequin cap: two point cones and bells sharing a band.
                case 5: Layer(new Color(.52f,.22f,.71f),(x,y)=>x<.12f&&x>-.78f&&y>.38f&&y<.86f-.84f*Mathf.Abs(x+.42f));Layer(new Color(.18f,.65f,.66f),(x,y)=>x>-.12f&&x<.78f&&y>.38f&&y<.86f-.84f*Mathf.Abs(x-.42f));Layer(Gold,(x,y)=>Mathf.Abs(x)<.66f&&Mathf.Abs(y-(.39f-.16f*x*x))<.07f);Eye(Gold,-.43f,.84f,.1f,.1f);Eye(Gold,.43f,.84f,.1f,.1f); break;
                // Golden ellipse halo, behind the head like a real nimbus.
                case 6: Layer(Gold,(x,y)=>Mathf.Abs(Mathf.Pow(x/.67f,2)+Mathf.Pow((y-.71f)/.17f,2)-1)<.23f); break;
                // Every id above 6 is drawn here, which is why ExpandedName and DrawExpanded must
                // agree on the same n.
                default: DrawExpanded(id, Layer, Eye); break;
            } tex.SetPixels(pixels); tex.Apply(false, true); return Sprite.Create(tex, new Rect(0, 0, 96, 96), new Vector2(.5f, .5f), 48);
        }
    }

    /// <summary>
    /// Pulses the brightness of the sprite on the same object. It relies on a SpriteRenderer being
    /// present when Awake runs.
    /// </summary>
    public sealed class CosmeticShimmer : MonoBehaviour {
        SpriteRenderer art;
        void Awake() => art = GetComponent<SpriteRenderer>();
        /// <summary>
        /// Tint oscillates between 0.78 and 0.98 grey with a period of about 2.09 seconds. Unscaled
        /// time keeps it moving while time scale is 0. Alpha is forced to 1, and any other colour
        /// set on the renderer is replaced every frame.
        /// </summary>
        void LateUpdate() { if (!art) return; float v = .88f + Mathf.Sin(Time.unscaledTime * 3f) * .1f; art.color = new Color(v, v, v, 1); }
    }
}
