/*
 * Applies hero status afflictions, builds and animates a procedural two-sided wing mesh, sums
 * capped faction-set bonuses with bilingual bonus text, and crops card artwork to fill a UI rect.
 * An affliction starts in Inflict on the client that owns the source player. If that client also
 * owns the target it is applied at once; otherwise it goes by RPC to Receive, which checks it
 * again before calling Apply. BattleWingMesh.Create has to run before Pose, and each Pose call
 * rewrites fixed vertex and colour arrays and then uploads them to the mesh. Progression.Bonuses
 * expects per-faction counts in the same order as Progression.Factions, and ArtworkCrop recomputes
 * its UV crop whenever it is enabled, configured or resized.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnboundLib;
using UnboundLib.Networking;
using System.Collections.Generic;
namespace CyroTix {
/// <summary>
/// Bilingual ultimate description; Name and Detail pick the language through Localization.Text, and
/// the struct also carries the affliction its hits inflict and a radius.
/// </summary>
internal readonly struct Ultimate {
    internal readonly string Ru; internal readonly string En; internal readonly string DetailRu; internal readonly string DetailEn;
    internal readonly Affliction Effect; internal readonly float Radius;
    internal Ultimate(string ru, string en, string detailRu, string detailEn, Affliction effect, float radius) {
        Ru = ru; En = en; DetailRu = detailRu; DetailEn = detailEn; Effect = effect; Radius = radius;
    }
    internal string Name => Localization.Text(Ru, En);
    internal string Detail => Localization.Text(DetailRu, DetailEn);
}

internal static class BattleSystems {
    /// <summary>
    /// Only twenty heroes have an entry, so reading this table with the indexer throws
    /// KeyNotFoundException for any other Ability.
    /// </summary>
    internal static readonly Dictionary<Ability, Ultimate> Ultimates = new Dictionary<Ability, Ultimate>() {
        [Ability.Karamazov] = new Ultimate("Беспощадное правосудие", "Ruthless Judgement", "Три отмеченных удара мультимельты.",
            "Three marked multi-melta strikes.", Affliction.Burn, 2.1f),
        [Ability.Tiberos] = new Ultimate("Алый след", "Red Wake", "Рывок, пять перекрёстных разрезов и заключительный удар.",
            "Charge, five crossing slashes and a finisher.", Affliction.Bleed, 2.0f),
        [Ability.Belakor] = new Ultimate("Тёмный Владыка", "Dark Master", "Теневой переход, гравитационный узел и разрезы с нескольких сторон.",
            "Shadow shift, gravity knot and multi-angle strikes.", Affliction.Warp, 3.4f),
        [Ability.Malcador] = new Ultimate("Последний регент", "Last Regent", "Щит, перехват в заточении и три направленных разряда.",
            "Ward, prison interception and three aimed discharges.", Affliction.Warp, 5.4f),
        [Ability.Lion] = new Ultimate("Приговор Калибана", "Judgement of Caliban", "Щит, шаг и два разреза.",
            "Ward, step and two cuts.", Affliction.Bleed, 6.0f),
        [Ability.Dorn] = new Ultimate("Последний бастион", "Last Bastion", "Щит, перехват в укреплении и два залпа.",
            "Ward, bunker interception and two salvos.", Affliction.Slow, 4.1f),
        [Ability.Perturabo] = new Ultimate("Метод Железного Воина", "Method of Iron", "Три осадных заряда ослабляют защиту.",
            "Three siege charges breach armor.", Affliction.StructuralBreach, 2.1f),
        [Ability.Russ] = new Ultimate("Зимняя охота", "Winter Hunt", "Бросок и восстанавливающий удар.",
            "Pursuit and a recovering strike.", Affliction.Bleed, 5.5f),
        [Ability.Corax] = new Ultimate("Тень над Исстваном", "Shadow over Isstvan", "Переход, поглощение пули и перекрёстная атака.",
            "Shadow step, one intercepted bullet and crossfire.", Affliction.Warp, 8.0f),
        [Ability.Curze] = new Ultimate("Последний кошмар", "Final Nightmare", "Маскировка и удар страха по направлению прицела.",
            "Concealment and an aimed fear strike.", Affliction.Slow, 8.5f),
        [Ability.Fulgrim] = new Ultimate("Безупречный финал", "Flawless Finale", "Три фехтовальные дуги и помеха стрельбе.",
            "Three fencing arcs and weapon disruption.", Affliction.Shock, 10.0f),
        [Ability.Guilliman] = new Ultimate("Воля примарха", "Primarch's Will", "Броня Судьбы, огонь Кодекса и удары Мечом Императора.",
            "Armour of Fate, Codex fire and Emperor's Sword strikes.", Affliction.Burn, 2.0f),
        [Ability.Sanguinius] = new Ultimate("Последнее падение Ангела", "The Angel's Last Descent", "Подъём и удар по отмеченной точке.",
            "Rise and strike the marked point.", Affliction.Bleed, 4.3f),
        [Ability.Mortarion] = new Ultimate("Сад Нургла", "Garden of Nurgle", "Поднимает облако яда в указанной точке.",
            "Raises a poison cloud at the aimed position.", Affliction.Poison, 4.4f),
        [Ability.Vulkan] = new Ultimate("Горнило Ноктюрна", "Nocturne Forge", "Поджигает землю и врагов.",
            "Ignites the ground and enemies.", Affliction.Burn, 3.3f),
        [Ability.Imotekh] = new Ultimate("Гроза Саутеха", "Sautekh Tempest", "Разворачивает поле молний, замедляющее стрельбу.",
            "Creates a lightning field that slows enemy fire.", Affliction.Shock, 4.5f),
        [Ability.Magnus] = new Ultimate("Око Просперо", "Eye of Prospero", "Варп-аномалия стягивает врагов и ослабляет их выстрелы.",
            "A warp anomaly pulls enemies in and weakens their shots.", Affliction.Warp, 4.0f),
        [Ability.SilentKing] = new Ultimate("Погребальный пилон", "Sepulchral Pylon", "Некронское поле разлагает материю и снижает лечение.",
            "A Necron field decays matter and suppresses healing.", Affliction.Decay, 4.0f),
        [Ability.Angron] = new Ultimate("Мясорубка Кхорна", "Khorne's Slaughter", "Кровавая волна ранит и отбрасывает ближайших врагов.",
            "A blood wave wounds and knocks back nearby foes.", Affliction.Bleed, 4.9f),
        [Ability.Trazyn] = new Ultimate("Камера вне времени", "Timeless Vault", "Создаёт поле сильного замедления.",
            "Creates a field of heavy slowing.", Affliction.Slow, 4.0f)
    };
    /// <summary>
    /// Ru, En and Colors are parallel arrays indexed by affliction number, and Receive uses
    /// Ru.Length as the count of valid statuses, so a new status must be added to all three.
    /// </summary>
    internal static readonly string[] Ru = { "Горение", "Яд", "Замедление", "Разряд", "Кровотечение", "Разложение", "Варп-искажение",
        "Дезинтеграция материи", "Гравитационная нестабильность", "Хронологический сбой" };
    internal static readonly string[] En = { "Burn", "Poison", "Slow", "Shock", "Bleed", "Decay", "Warp Distortion",
        "Structural breach", "Gravity instability", "Temporal fault" };
    internal static readonly Color[] Colors = { new Color(1f, .53f, .18f), new Color(.66f, .92f, .15f), new Color(.39f, .85f, 1f), new Color(.46f, .7f, 1f), new Color(1f, .29f, .28f),
        new Color(.27f, 1f, .46f), new Color(.95f, .45f, 1f), new Color(.55f, .96f, 1f), new Color(.31f, .57f, 1f), new Color(.9f, .96f, 1f) };

    /// <summary>
    /// Both the sender's clamp and the receiver's rejection use this cap, so the two sides agree: a
    /// 30-damage Burn is clamped to 12 before sending, and any incoming value above 12 is dropped.
    /// </summary>
    private static float StatusDamageLimit(Ability id, Affliction status) => id == Ability.Nurgle && status == Affliction.Poison ? 48f : 12f;

    /// <summary>
    /// Runs only on the client that owns the source. It returns silently when combat is inactive,
    /// the target is dead, an ally or blocking, or the values are out of range.
    /// </summary>
    internal static void Inflict(Player source, Player target, Ability id, Affliction status, float seconds, float damage = 0f) {
        if (!Combat.Active || !Combat.Owns(source) || !Combat.Alive(target) || !Combat.Enemy(source, target) || target.data.block.IsBlocking()) return;
        // The check is a negated positive test, so NaN seconds or damage fail every comparison and
        // are rejected. Durations of zero or above 4 seconds are also dropped, and the explicit
        // infinity test catches +Infinity damage, which would pass the >= 0 check.
        if (!(seconds > 0f && seconds <= 4f && damage >= 0f && !float.IsInfinity(damage))) return;
        damage = Mathf.Min(damage, StatusDamageLimit(id, status));
        var state = source.GetComponent<CombatState>();
        // Progress is recorded on the source before delivery and counts even when the affliction
        // is applied on another client. A source without CombatState simply skips this step.
        if (state != null) state.RecordDevelopment(id, DevelopmentTrigger.Status);
        // A locally owned target is affected immediately. Otherwise the affliction is broadcast
        // with network view IDs instead of object references, and each receiving client applies it
        // only if it owns the target.
        if (Combat.Owns(target)) Apply(source, target, id, status, seconds, damage);
        else NetworkingManager.RPC(typeof(BattleSystems), nameof(Receive), Plugin.Point, source.data.view.ViewID, target.data.view.ViewID, (int)id, (int)status, seconds, damage);
    }
    /// <summary>
    /// The arguments arrive over the network, so every range is checked again. The point must match
    /// Plugin.Point, the ability must be below 207 and the status below Ru.Length, and damage must
    /// not exceed the same per-status cap the sender applied.
    /// </summary>
    [UnboundRPC] private static void Receive(int point, int sourceId, int targetId, int ability, int status, float seconds, float damage) {
        if (!Combat.Active || point != Plugin.Point || ability < 0 || ability >= (int)Ability.Count || status < 0 || status >= Ru.Length ||
            !(seconds > 0f && seconds <= 4f && damage >= 0f && damage <= StatusDamageLimit((Ability)ability, (Affliction)status))) return;
        // Only abilities with a HeroRules entry may apply an affliction through the network.
        if (!HeroRules.TryGet((Ability)ability, out HeroRule _)) return;
        Player source = Combat.Find(sourceId), target = Combat.Find(targetId);
        // Only the target's owner applies it, and blocking is tested again at arrival time, so a
        // block raised after the send still prevents the effect.
        if (Combat.Owns(target) && Combat.Alive(target) && Combat.Enemy(source, target) && !target.data.block.IsBlocking())
            Apply(source, target, (Ability)ability, (Affliction)status, seconds, damage);
    }
    private static void Apply(Player source, Player target, Ability id, Affliction status, float seconds, float damage) {
        Combat.Attach(target).AddAffliction(source, id, status, seconds, damage);
        // The three statuses that follow the first seven map to visual effects 27, 28 and 29, and
        // every other status maps to 7 plus its number; for example, status 4 gives effect 11.
        int effect = status == Affliction.StructuralBreach ? 27 : status == Affliction.GravityInstability ? 28 : status == Affliction.TemporalFault ? 29 : 7 + (int)status;
        HeroVisuals.Attach(id, target, effect, seconds);
    }
}

/// <summary>
/// Each side has 28 pieces, and each piece is a six-vertex fan, giving 336 vertices that Pose
/// repositions in place.
/// </summary>
internal sealed class BattleWingMesh : MonoBehaviour {
    private const int PiecesPerSide = 28, VerticesPerPiece = 6;
    private Mesh mesh;
    private MeshRenderer surface;
    /// <summary>
    /// These arrays are allocated once and reused on every Pose call; Create assigns them before
    /// the triangles so the mesh already has 336 vertices when the indices are set.
    /// </summary>
    private readonly Vector3[] vertices = new Vector3[PiecesPerSide * 2 * VerticesPerPiece];
    private readonly Color[] colors = new Color[PiecesPerSide * 2 * VerticesPerPiece];
    private Ability identity;
    private Color tint;
    private WingWake wake;
    internal static BattleWingMesh Create(Transform anchor, Ability id, Color hue) {
        var surfaceObject = new GameObject("Grimdark articulated combat surfaces");
        surfaceObject.transform.SetParent(anchor, false);
        var s = surfaceObject.AddComponent<BattleWingMesh>();
        s.identity = id; s.tint = hue;
        s.mesh = new Mesh { name = "Grimdark layered combat silhouette" };
        s.mesh.MarkDynamic();
        s.mesh.vertices = s.vertices;
        // Each piece gets four fan triangles from its first vertex, (0,1,2), (0,2,3), (0,3,4) and
        // (0,4,5); for example, piece 1 with edge 2 writes indices 6, 9 and 10 at offset 18.
        int[] indices = new int[PiecesPerSide * 2 * 12];
        for (int i = 0; i < PiecesPerSide * 2; i++)
            for (int edge = 0; edge < 4; edge++) {
                int o = i * 12 + edge * 3;
                indices[o] = i * VerticesPerPiece; indices[o + 1] = i * VerticesPerPiece + edge + 1; indices[o + 2] = i * VerticesPerPiece + edge + 2;
            }
        // Triangles must come after vertices, because Unity rejects indices beyond the current
        // vertex count.
        s.mesh.triangles = indices;
        // Pose never recalculates bounds, so this fixed 15 by 13 box must enclose the fully opened
        // wings or the renderer may be culled while still on screen.
        s.mesh.bounds = new Bounds(Vector3.zero, new Vector3(15, 13, 2));
        surfaceObject.AddComponent<MeshFilter>().sharedMesh = s.mesh;
        s.surface = surfaceObject.AddComponent<MeshRenderer>();
        s.surface.sharedMaterial = HeroVisuals.Material; s.surface.sortingOrder = 12;
        // DarkAgeHumanity has no wake, which is why Pose calls Emit through a null-conditional.
        if (id != Ability.DarkAgeHumanity) s.wake = new WingWake(surfaceObject.transform, id, hue);
        return s;
    }
    internal void Hide() => surface.enabled = false;
    /// <summary>
    /// At an opacity of .02 or below, the renderer is switched off and the geometry is left
    /// untouched; side 0 mirrors to the left with direction -1.
    /// </summary>
    internal void Pose(float seconds, float open, float opacity, float pitch, int form = 1) {
        surface.enabled = opacity > .02f;
        if (!surface.enabled) return;
        var palette = WingWake.Palette(identity, tint, form);
        Color inner = palette.Item1, edge = palette.Item2;
        wake?.Emit(transform.position, open, opacity, pitch, form);
        for (int side = 0; side < 2; side++) {
            float direction = side == 0 ? -1f : 1f;
            int first = side * PiecesPerSide;
            // DarkAgeHumanity fills the same 28 slots per side with floating modules instead of
            // feathers.
            if (identity == Ability.DarkAgeHumanity) { PaintModules(seconds, opacity, form, direction, first); continue; }
            bool shadow = identity == Ability.DarkKing || identity == Ability.Belakor, silver = identity == Ability.Celestine;
            // Shadow wings flap slower, and silver wings both flap at a middle speed and sag less.
            float speed = shadow ? 3.2f : silver ? 3.8f : 6.4f, gravity = Mathf.Sin(seconds * speed) * (silver ? .14f : .3f);
            float wingspan = shadow ? (form == 3 ? 5.3f : 4.55f) : silver ? 2.85f : 3.75f;
            // Three strands of nine feathers fill slots 0 to 26 on each side, and slot 27 is
            // painted after the loop as the leading edge.
            for (int strand = 0; strand < 3; strand++)
                for (int i = 0; i < 9; i++) {
                    // fraction runs from 0 at the body to 1 at the tip. The phase lags with
                    // fraction and strand, so a wave travels outward, and outward grows feather
                    // reach from .48 to 1.
                    float fraction = i / 8f, moving = Mathf.Sin(seconds * speed - fraction * 1.8f - strand * .33f), outward = Mathf.Lerp(.48f, 1f, fraction);
                    // open scales every horizontal extent, so open 0 folds all roots and tips onto
                    // the centre line.
                    Vector2 root = new Vector2(direction * (.22f + fraction * (1.33f - strand * .2f)) * open, .73f + .63f * fraction - strand * .13f + gravity * fraction);
                    float center = wingspan * outward * (1f - strand * .21f) * open;
                    float lift = (silver ? 1.65f : 1.2f) * Mathf.Sin(fraction * 2.24f) - (1f - fraction) * (shadow ? 1.35f : .86f) + moving * .3f + pitch * (1f + fraction);
                    if (shadow && form == 3) lift += Mathf.Sin(i * 2.3f + seconds * 2.8f) * .22f;
                    Vector2 tip = new Vector2(direction * center, lift + strand * .32f);
                    float width = (shadow ? .29f : silver ? .255f : .31f) * (1f - strand * .12f);
                    Color line = !shadow
                        ? Color.Lerp(edge, inner, strand == 1 ? .35f : strand == 0 ? .16f : .57f)
                        : Color.Lerp(edge, inner, .045f + strand * .027f);
                    Color highlight = Color.Lerp(inner, Color.white, strand == 2 ? .56f : .24f);
                    // In form 3, every third shadow feather starts 30% of the way toward its tip
                    // and gets a near-white highlight.
                    if (shadow && form == 3 && i % 3 == 0) { root = Vector2.Lerp(root, tip, .30f); highlight = new Color(.99f, .94f, 1f); }
                    // For example, side 1, strand 2, feather 4 lands in slot 28 + 18 + 4 = 50.
                    int index = first + strand * 9 + i;
                    Paint(index, root, tip, width, line, highlight, opacity);
                    // Shadow feathers override Paint's colours: vertices 1 and 2 take the line
                    // colour at full opacity, and vertex 3 takes a dimmed highlight, .78 on the
                    // first strand and .52 on the others.
                    if (shadow) {
                        line.a = opacity; colors[index * VerticesPerPiece + 1] = colors[index * VerticesPerPiece + 2] = line;
                        highlight.a = opacity * (strand == 0 ? .78f : .52f); colors[index * VerticesPerPiece + 3] = highlight;
                    }
                }
            Paint(first + 27, new Vector2(direction * .18f, .32f), new Vector2(direction * wingspan * .68f * open, 1.03f + gravity + pitch), .18f, edge, inner, opacity);
        }
        // Unity's mesh setters copy the arrays, so edits only reach the GPU when both are
        // reassigned here.
        mesh.vertices = vertices; mesh.colors = colors;
    }
    /// <summary>
    /// Seven modules of four pieces each fill the side's 28 slots. Form 1 shows two modules, form 2
    /// three and any other form four, and the unused slots collapse to zero-size, fully transparent
    /// pieces.
    /// </summary>
    private void PaintModules(float seconds, float opacity, int form, float side, int first) {
        Color hull = new Color(.12f, .20f, .28f), bright = new Color(.77f, .88f, .96f), glow = new Color(.35f, .94f, 1f);
        int modules = form == 1 ? 2 : form == 2 ? 3 : 4;
        for (int module = 0; module < 7; module++) {
            if (module >= modules) {
                for (int part = 0; part < 4; part++) Paint(first + module * 4 + part, Vector2.zero, Vector2.zero, 0f, hull, hull, 0f);
                continue;
            }
            float phase = seconds * (form == 3 ? 1.6f : .74f) + module * 1.8f;
            // Form 1 stacks modules diagonally downward, while the other forms make them orbit on
            // a circle whose vertical sway grows with the module index.
            Vector2 center = form == 1 ? new Vector2(side * (1.19f + module * .38f), .45f - module * .78f + Mathf.Sin(phase) * .08f)
                : new Vector2(side * (1.55f + form * .42f + Mathf.Cos(phase) * .64f), Mathf.Sin(phase) * (module + 1) * .42f);
            // Only form 3 rotates each module's axis over time; the other forms keep a fixed
            // outward tilt.
            Vector2 axis = form == 3 ? new Vector2(side * Mathf.Cos(phase), Mathf.Sin(phase)) : new Vector2(side, .30f);
            Vector2 normal = Vector2.Perpendicular(axis);
            float half = .51f + form * .1f;
            int pieces = first + module * 4;
            Paint(pieces, center - axis * half, center + axis * half, .28f, hull, bright, opacity);
            Paint(pieces + 1, center - axis * .33f + normal * .17f, center + axis * (half + .15f), .13f, bright, glow, opacity);
            Paint(pieces + 2, center - axis * .33f - normal * .17f, center + axis * (half + .15f), .13f, bright, glow, opacity);
            Paint(pieces + 3, center - axis * (half + .4f), center - axis * .22f, .08f, glow, Color.white, opacity * .68f);
        }
    }
    /// <summary>
    /// Builds a lozenge from root to tip with one side bulging at 29% and 68% and the other at 22%
    /// and 64%. The root and the second side take the inner colour at 94% of opacity, and the first
    /// side and tip take the edge colour.
    /// </summary>
    private void Paint(int index, Vector2 root, Vector2 tip, float width, Color inner, Color edge, float opacity) {
        int v = index * VerticesPerPiece;
        Vector2 perpendicular = Vector2.Perpendicular((tip - root).normalized) * width;
        vertices[v] = root;
        vertices[v + 1] = Vector2.Lerp(root, tip, .29f) + perpendicular;
        vertices[v + 2] = Vector2.Lerp(root, tip, .68f) + perpendicular * .59f;
        vertices[v + 3] = tip;
        vertices[v + 4] = Vector2.Lerp(root, tip, .64f) - perpendicular * .62f;
        vertices[v + 5] = Vector2.Lerp(root, tip, .22f) - perpendicular * .68f;
        inner.a = opacity * .94f; edge.a = opacity;
        colors[v] = colors[v + 4] = colors[v + 5] = inner;
        colors[v + 1] = colors[v + 2] = colors[v + 3] = edge;
    }
    /// <summary>
    /// The mesh was created in code, so it is not freed with the GameObject and has to be destroyed
    /// explicitly.
    /// </summary>
    private void OnDestroy() { if (mesh) UnityEngine.Object.Destroy(mesh); }
}

/// <summary>
/// Hp, Damage, Rate and Speed are fractions such as .08 for +8%, Regen is in HP per second, and
/// Second is only shown as the percentage in the five-card line of Explain.
/// </summary>
internal readonly struct Formation {
    internal readonly string Ru; internal readonly string En;
    internal readonly float Hp, Damage, Rate, Speed, Regen, Second;
    internal Formation(string ru, string en, float hp, float damage, float rate, float speed, float regen, float second) { Ru = ru; En = en; Hp = hp; Damage = damage; Rate = rate; Speed = speed; Regen = regen; Second = second; }
    internal string Name => Localization.Text(Ru, En);
}
internal static class Progression {
    /// <summary>
    /// The index is the faction number from Cards.Specs; Bonuses and Explain give entries 10, 11
    /// and 12 extra five-card effects.
    /// </summary>
    internal static readonly Formation[] Factions = {
        new Formation("Космодесант", "Space Marines", .08f, .04f, 0, 0, 0, .10f),
        new Formation("Хаос", "Chaos", 0, .10f, 0, 0, 0, .16f), new Formation("Орки", "Orks", 0, .06f, .08f, 0, 0, .14f),
        new Formation("Некроны", "Necrons", .12f, 0, 0, 0, 1.5f, .15f), new Formation("Тираниды", "Tyranids", .06f, 0, 0, .08f, 0, .12f),
        new Formation("Астра Милитарум", "Astra Militarum", 0, .06f, .07f, 0, 0, .10f), new Formation("Эльдары", "Aeldari", 0, 0, 0, .13f, 0, .12f),
        new Formation("Тау", "T'au", 0, .07f, .05f, 0, 0, .14f), new Formation("Адептус Механикус", "Adeptus Mechanicus", 0, 0, .10f, 0, .8f, .12f),
        new Formation("Адепта Сороритас", "Adepta Sororitas", .09f, 0, 0, 0, 1, .12f), new Formation("Арлекины", "Harlequins", 0, 0, 0, .10f, 0, .12f),
        new Formation("Друкхари", "Drukhari", 0, .08f, 0, 0, 0, .13f), new Formation("Дети Императора", "Emperor's Children", 0, 0, 0, .09f, 0, .13f),
        new Formation("Человечество ТЭТ", "Dark Age Humanity", 0, 0, 0, 0, 0, 0)
    };
    internal static readonly HashSet<Ability> Evolves = new HashSet<Ability> { Ability.Bolter, Ability.TerminatorArmor, Ability.Necrodermis, Ability.Dakka, Ability.Plasma, Ability.ShurikenCatapult,
        Ability.PulseCarbine, Ability.ArcRifle, Ability.SacredFlamer, Ability.Chitin, Ability.Warp, Ability.Sanguinius, Ability.Magnus, Ability.Mortarion,
        Ability.Ghazghkull, Ability.Imotekh, Ability.SilentKing, Ability.Farsight, Ability.Eldrad, Ability.Cawl, Ability.Celestine, Ability.Yarrick };
    internal static readonly (Ability A, Ability B, string ru, string en)[] Pairs = {
        (Ability.Sanguinius, Ability.Dante, "Крылья Баала", "Wings of Baal"), (Ability.Magnus, Ability.Ahriman, "Архив Просперо", "Prospero Archive"),
        (Ability.Mortarion, Ability.Typhus, "Завет чумы", "Plague Covenant"), (Ability.Ghazghkull, Ability.Grotsnik, "Орочья сварка", "Ork Engineering"),
        (Ability.Trazyn, Ability.Imotekh, "Династический архив", "Dynastic Archive"), (Ability.Yarrick, Ability.Guilliman, "Оборона Империума", "Imperial Defence") };
    /// <summary>
    /// counts holds one entry per faction number in Factions order; a longer array throws inside
    /// the loop. Only three or more cards of a faction unlock its bonuses, and five add the extras.
    /// </summary>
    internal static (float Health, float Damage, float Rate, float Movement, float Heal, float Jump) Bonuses(HashSet<Ability> ids, int[] counts) {
        float hp = 0, damage = 0, rate = 0, speed = 0, regen = 0, definition = 0;
        if (Plugin.FactionSynergy) {
            for (int i = 0; i < counts.Length; i++) if (counts[i] >= 3) {
                Formation f = Factions[i]; hp += f.Hp; damage += f.Damage; rate += f.Rate; speed += f.Speed; regen += f.Regen;
                if (counts[i] >= 5 && i == 10) { speed += .06f; definition += .12f; }
                if (counts[i] >= 5 && (i == 11 || i == 12)) rate += .09f;
            }
            if (ids.Contains(Ability.Lucius) && ids.Contains(Ability.PhoenixBlade)) damage += .08f;
            if (ids.Contains(Ability.Farsight) && ids.Contains(Ability.XV8)) { hp += .07f; definition += .08f; }
            // Holofield grants speed only when some owned ability from faction 10 is also a hero,
            // which is what the HeroRules check tests.
            if (ids.Contains(Ability.Holofield) && ids.Any(id => Faction(id) == 10 && HeroRules.TryGet(id, out _))) speed += .08f;
        }
        // Evolution bonuses apply even with faction synergy off. Each evolving ability needs four
        // cards from its own faction and grants +5% health if defensive or +3.5% damage otherwise.
        foreach (Ability id in Evolves) if (ids.Contains(id) && counts[Faction(id)] >= 4) { if (CombatState.DefensiveEvolution(id)) hp += .05f; else damage += .035f; }
        // Every total is capped except definition; for example, health of .08 + .12 + .15 = .35 is
        // returned as .30.
        return (Mathf.Min(hp, .30f), Mathf.Min(damage, .30f), Mathf.Min(rate, .25f), Mathf.Min(speed, .22f), Mathf.Min(regen, 3f), definition);
    }
    internal static string Title(Ability id) {
        CardSpec spec = Cards.Specs[(int)id];
        // When a card has no Russian title, the first item of the legacy entry is used instead.
        return Localization.Text(spec.RussianTitle ?? Localization.Legacy[(int)id].Item1, spec.Title);
    }
    internal static int Faction(Ability id) => Cards.Specs[(int)id].Faction;
    /// <summary>
    /// Builds the three-tier text for one faction. Only nonzero stats appear in the three-card
    /// line, and the "+0%" format multiplies by 100, so Necrons read health +12% and +1.5 HP/s.
    /// </summary>
    internal static string Explain(int faction) {
        Formation f = Factions[faction]; List<string> stats = new List<string>();
        if (f.Hp > 0) stats.Add(new CardBuff("h", f.Hp * 100).Display().stat + " " + f.Hp.ToString("+0%"));
        if (f.Damage > 0) stats.Add(new CardBuff("d", f.Damage * 100).Display().stat + " " + f.Damage.ToString("+0%"));
        if (f.Rate > 0) stats.Add(new CardBuff("f", f.Rate * 100).Display().stat + " " + f.Rate.ToString("+0%"));
        if (f.Speed > 0) stats.Add(new CardBuff("m", f.Speed * 100).Display().stat + " " + f.Speed.ToString("+0%"));
        if (f.Regen > 0) stats.Add("+" + f.Regen.ToString("0.#") + Localization.Text(" ОЗ/с", " HP/s"));
        return "3: " + string.Join(", ", stats) + "\n5: " + Localization.Text("урон и толчок способностей и особых снарядов ",
            "ability and special ammo damage and force ") + f.Second.ToString("+0%") +
            ((faction == 10) ? Localization.Text(", прыжок +12%, движение +6%", ", jump +12%, movement +6%") : (faction == 11 || faction == 12) ? Localization.Text(", скорострельность +9%", ", fire rate +9%") : "") +
            Localization.Text("\n7 (минимум 5 разных): +8% к силе способности, +20% к её длительности, +9% к силе особых снарядов",
                "\n7 (at least 5 distinct): +8% ability power, +20% duration, +9% special ammo power");
    }
}

public sealed class ArtworkCrop : RawImage {
    [SerializeField] private Rect source; [SerializeField] private Vector2 focalPoint;
    internal void Configure(Texture artwork, Rect tile, Vector2 focal) { source = tile; focalPoint = focal; texture = artwork; Fit(); }
    protected override void OnEnable() { base.OnEnable(); Fit(); }
    protected override void OnRectTransformDimensionsChange() { base.OnRectTransformDimensionsChange(); Fit(); }
    /// <summary>
    /// Without a texture, the UV rect is left as it is.
    /// </summary>
    private void Fit() { if (texture) uvRect = Cover(source, new Vector2(texture.width, texture.height), rectTransform.rect.size, focalPoint); }
    /// <summary>
    /// tile is a UV sub-rect of the texture. One side is shrunk so that, in pixels, the crop
    /// matches the target aspect, and the crop is centred on the focus and clamped inside the tile.
    /// </summary>
    internal static Rect Cover(Rect tile, Vector2 textureSize, Vector2 targetSize, Vector2 focus) {
        // A degenerate target or tile returns the tile uncropped, which also avoids dividing by
        // zero.
        if (targetSize.x <= 0f || targetSize.y <= 0f || tile.width <= 0f || tile.height <= 0f) return tile;
        float target = targetSize.x / targetSize.y, aspect = tile.width * textureSize.x / (tile.height * textureSize.y);
        // For example, tile (0,0,.5,1) on a 1024 by 512 texture has aspect 1, and a 200 by 100
        // target gives width .5 and height .5; with focus (.5,.5), y becomes .25, producing
        // (0,.25,.5,.5).
        float width = tile.width * Mathf.Min(1f, target / aspect), height = tile.height * Mathf.Min(1f, aspect / target);
        float x = Mathf.Clamp(tile.x + focus.x * tile.width - width * .5f, tile.x, tile.xMax - width);
        float y = Mathf.Clamp(tile.y + focus.y * tile.height - height * .5f, tile.y, tile.yMax - height);
        return new Rect(x, y, width, height);
    }
}
}
