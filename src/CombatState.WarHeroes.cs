/*
 * Runs the Thunderfang and Crookeye hero styles on a per-player MonoBehaviour and declares the
 * wider per-player state that the class's other parts share. WarCast starts an ability and sets
 * its cooldown. WarTick advances the flying dart and the five-pulse ultimate each frame. WarShot,
 * WarBlock, WarImpact and WarBullet react to the player's own shots, blocks, hits and fired
 * rounds. Most effects end in Strike for cone melee hits or Echo for fragment shots, and most feed
 * the ultimate charge through WarGain. Fired rounds are kept in warRounds so TurnRounds can steer
 * them later, and Crookeye wards register in the static warGuards set that GuardWarRound scans.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyroTix;

public sealed partial class CombatState : MonoBehaviour
{
    private struct HeroField
    { internal Ability Ability; internal Power Power; internal Vector2 Position; internal Vector2 Axis; internal float Born, Expires, Next, Radius, Damage, Interval; internal int Pulses; internal Player Target; }
    private struct TimedStatus
    { internal Ability Id; internal Player Source; internal float Until, Tick, Damage; }
    public CombatState() { }
    /// <summary>
    /// Launches one fragment from start along axis. It does nothing if the axis is near zero
    /// (squared length under 0.001) or if a wall lies within 0.4 units ahead, so fragments never
    /// spawn inside geometry.
    /// </summary>
    private void Echo(Vector2 start, Vector2 axis, float damage = 18)
    { if (axis.sqrMagnitude < .001f || Combat.FindWall(start, start + axis.normalized * .4f).collider) return; HeroMissile.LaunchFragment(Player, Selected, start, axis, null, damage); }
    private void TurnRounds(bool split)
    {
        // Caps how many of the player's rounds one call redirects; afterwards, count below 5 means
        // at least one round was turned.
        int count = 5;
        foreach (MoveTransform m in warRounds)
            if (m && m.gameObject.activeInHierarchy)
            {
                ProjectileHit own = m.transform.root.GetComponentInChildren<ProjectileHit>();
                // Tracked rounds owned by someone else are skipped without using up the cap.
                if (!own || own.ownPlayer != Player) continue;
                // Points the round along Aim and keeps its speed, but never slower than 12. A
                // round moving at 8 leaves at 12, while one at 20 keeps 20.
                m.velocity = (Vector3)(Aim * Mathf.Max(12, m.velocity.magnitude));
                if (split) Echo(m.transform.position, Quaternion.Euler(0, 0, 17) * (Vector3)Aim);
                if (--count == 0) break;
            }
        // If any round was turned, Crookeye gains charge. If none was, at least one empowered shot
        // is granted instead, so the call is never wasted.
        if (count < 5) { if (Selected == Ability.Crookeye) WarGain(.09f); }
        else imbued = Mathf.Max(imbued, 1);
    }
    /// <summary>
    /// Melee hit on every enemy that Combat.Nearby returns, limited to those roughly in front of
    /// Aim and with no wall in between. Each foe hit adds 0.12 charge, so hitting three foes gives
    /// 0.36.
    /// </summary>
    private void Strike(Vector2 origin, float reach)
    {
        Vector2 dir = Aim;
        foreach (Player foe in Combat.Nearby(Player, origin, reach))
        {
            // Keeps only foes whose direction has a dot product of at least 0.4 with Aim, a
            // forward cone.
            if (Vector2.Dot(((Vector2)foe.transform.position - origin).normalized, dir) < .4f) continue;
            if (Combat.FindWall(origin, foe.transform.position).collider) continue;
            Combat.Bonus(Player, foe, 46, Selected, 14); WarGain(.12f);
        }
        HeroVisuals.Emit(Selected, origin, ForwardPoint(origin, dir, reach), 16, .33f);
    }
    /// <summary>
    /// Point 2.4 units to one side of pos, perpendicular to Aim; sign picks the side.
    /// </summary>
    private Vector2 Flank(Vector2 pos, int sign) => ForwardPoint(pos, Vector2.Perpendicular(Aim) * sign, 2.4f);
    /// <summary>
    /// Decoy visual toward one flank, then a 20-damage fragment from the opposite flank aimed at
    /// the point 5 units ahead of pos, giving a crossfire.
    /// </summary>
    private void Trick(Vector2 pos, int sign) { Vector2 flank = Flank(pos, sign); HeroVisuals.Emit(Selected, pos, Flank(pos, -sign), 18, .35f); Echo(flank, pos + Aim * 5 - flank, 20); }
    /// <summary>
    /// Counter-shot after an intercept. It tries to fire from a side flank at the shooter, falls
    /// back to a direct shot, and falls back to Trick when there is no usable target or line.
    /// </summary>
    private void MirrorReply(Player shooter)
    {
        Vector2 me = (Vector2)transform.position;
        if (!Combat.Alive(shooter)) { Trick(me, -1); return; }
        Vector2 target = shooter.transform.position; Vector2 away = target - me;
        if (away.sqrMagnitude < .01f) { Trick(me, -1); return; }
        Vector2 side = Vector2.Perpendicular(away.normalized);
        // Flank offset scales with distance and is capped. A shooter 3 units away gives 1.44, and
        // one 10 units away gives 2.4.
        float reach = Mathf.Min(2.4f, away.magnitude * .48f);
        for (int sign = -1; sign <= 1; sign += 2)
        {
            Vector2 start = ForwardPoint(me, side * sign, reach);
            // Rejects a flank whose point barely moved sideways (under 0.2), or that has no clear
            // line to the shooter; the other sign is tried next.
            if (Vector2.Dot(start - me, side * sign) < .2f || Combat.FindWall(start, target).collider) continue;
            HeroVisuals.Emit(Selected, me, ForwardPoint(me, -side * sign, reach), 18, .35f);
            Echo(start, target - start, 20);
            return;
        }
        if (!Combat.FindWall(me, target).collider) Echo(me, away, 20);
        else Trick(me, -1);
    }
    private void WarCast(Ability id, AbilityAction action)
    {
        Vector2 me = (Vector2)transform.position;
        // A reprise recast does not restart the cooldown.
        bool reprise = Reprise(id, action);
        // Ability.Count is the "no hero active" sentinel.
        if (warActive == Ability.Count) warActive = id;
        // warReady holds the time when each hero and action can be used again, indexed by WarIndex
        // and then by action to match warCD.
        if (!reprise) warReady[WarIndex(id), (int)action] = Now + warCD[(int)action];
        switch (action)
        {
            case AbilityAction.Primary:
                if (id == Ability.Thunderfang) Strike(me, 6);
                else if (id == Ability.Crookeye)
                {
                    // Recast: redirects a live dart to the current Aim, or plays a trick if no
                    // dart is flying. It then turns rounds and zeroes warRepeat, which stops the
                    // dart's wobble.
                    if (reprise) { if (dartFlying) { dartAxis = Aim; WarGain(.09f); } else Trick(me, -1); TurnRounds(false); warRepeat = 0; }
                    else { dartFlying = true; dartPosition = me; dartAxis = Aim; dartStart = Now; warRepeat = 1.35f + Now; }
                }
                break;
            // Thunderfang's secondary loads four empowered shots that WarShot spends one by one.
            case AbilityAction.Secondary: if (id == Ability.Thunderfang) imbued = 4; else if (id == Ability.Crookeye) { Trick(me, 1); WarGain(.12f); } break;
            // Thunderfang gets one intercept, which WarBlock spends. Other heroes get three and
            // join warGuards so GuardWarRound can use them on enemy rounds.
            case AbilityAction.Special: AscensionWard(id, .12f, 3.5f); intercepts = id == Ability.Thunderfang ? 1 : 3; wardEnd = Now + 3.5f; if (id != Ability.Thunderfang) warGuards.Add(this); break;
            // Empties the charge and queues five pulses. warPulse = Now lets the next WarTick fire
            // the first pulse at once.
            case AbilityAction.Ultimate: warFuel[WarIndex(id)] = 0; sequence = 5; warPulse = Now; if (id == Ability.Thunderfang) imbued = 5; break;
        }
    }
    /// <summary>
    /// Moves the dart one frame and resolves any hit. The dart either stops on the first enemy
    /// along its path or bounces off walls.
    /// </summary>
    private void AdvanceDart()
    {
        float age = Now - dartStart;
        if (age > 1.35f) { dartFlying = false; return; }
        // While warRepeat is in the future, the dart turns by cos(age*8)*dt*130 degrees per frame.
        // At 60 fps that is at most about 2.2 degrees, enough to weave.
        if (warRepeat > Now) dartAxis = (Vector2)(Quaternion.Euler(0, 0, Mathf.Cos(age * 8) * Time.deltaTime * 130) * (Vector3)dartAxis);
        Vector2 start = dartPosition; Vector2 end = start + dartAxis * (Time.deltaTime * 13);
        // The dart moves 13 units per second along dartAxis and is clipped at the first wall.
        RaycastHit2D wall = Combat.FindWall(start, end); if (wall.collider) end = wall.point;
        Vector2 segment = end - start; float nearest = 2; Player strike = null;
        foreach (Player foe in PlayerManager.instance.players) if (Combat.Alive(foe) && Combat.Enemy(Player, foe))
        {
            // Fraction of the segment closest to the foe, clamped to 0..1. nearest starts at 2, so
            // the first foe that qualifies always wins.
            Vector2 pos = foe.transform.position; float amount = Mathf.Clamp01(Vector2.Dot(pos - start, segment) / Mathf.Max(.00001f, segment.sqrMagnitude));
            // Skips foes further along than the current best, more than about 0.82 units off the
            // path (0.68 squared), or behind a wall.
            if (amount >= nearest || (pos - start - segment * amount).sqrMagnitude > .68f || Combat.FindWall(start, pos).collider) continue;
            nearest = amount; strike = foe;
        }
        // On a hit, the dart stops at the foe's point on the segment. Otherwise a wall reflects
        // the axis, and a 0.08 push along the normal keeps the dart out of the wall on the next
        // frame.
        if (strike) { end = start + segment * nearest; Combat.Bonus(Player, strike, 36, Selected, 5); dartFlying = false; }
        else if (wall.collider) { dartAxis = Vector2.Reflect(dartAxis, wall.normal); end += wall.normal * .08f; }
        dartPosition = end;
        // The trail is drawn at most every 0.055 s, plus once more when the dart stops.
        if (Now >= nextInk || !dartFlying)
        {
            nextInk = Now + .055f;
            HeroVisuals.Emit(Selected, end - dartAxis * .8f, end, 18, .16f);
        }
    }
    private void WarTick()
    {
        // Switching heroes clears the old hero's state before the new one is adopted.
        if (warActive != Selected)
        {
            if (warActive != Ability.Count) ClearWar();
            if (!WarHero(Selected)) return;
            warActive = Selected;
        }
        if (!WarHero(Selected) || Frozen) return;
        // Losing the selected ability mid-fight clears all war state.
        if (!Has(Selected)) { ClearWar(); return; }
        if (dartFlying) AdvanceDart();
        Vector2 me = (Vector2)transform.position;
        if (sequence <= 0 || Now < warPulse) return;
        // Pulses come 0.38 s apart, so five pulses span about 1.5 s.
        warPulse = Now + .38f; sequence--;
        if (Selected == Ability.Thunderfang)
        {
            // Thunderfang lunges 1.7 units and teleports only if it moved more than 0.2. The final
            // pulse (sequence 0) strikes with reach 8 instead of 4.
            Vector2 moved = TravelPoint(me, Aim, 1.7f);
            if ((moved - me).sqrMagnitude > .04f) TeleportTo(moved);
            Strike(moved, sequence == 0 ? 8 : 4);
        }
        else
        {
            // After the decrement, sequence runs 4 to 0, so the trick sides alternate +1, -1, +1,
            // -1, +1. Only the last pulse splits the turned rounds.
            Trick(me, sequence % 2 == 0 ? 1 : -1);
            TurnRounds(sequence == 0);
        }
    }

    /// <summary>
    /// Block reaction for the war heroes, active only while Acting and when the selected hero is
    /// one of them.
    /// </summary>
    internal void WarBlock()
    {
        if (!Acting || !WarHero(Selected)) return;
        WarGain(Selected == Ability.Crookeye ? .22f : .08f);
        if (Selected == Ability.Crookeye && dartFlying) dartAxis = Aim;
        if (Selected == Ability.Crookeye || HasCrusadeBond(CrusadeBond.WarCry)) TurnRounds(false);
        // Marks the next empowered WarShot as a converging volley instead of a fan.
        if (Selected == Ability.Thunderfang && imbued > 0) focusedVolley = true;
        // Thunderfang's single ward intercept is spent here as a reach-7 strike while the ward
        // lasts.
        if (Selected == Ability.Thunderfang && intercepts > 0 && wardEnd > Now) { intercepts = 0; Strike(transform.position, 7); }
    }
    private void WarShot()
    {
        // Throttles shot reactions to one every 0.12 s.
        if (Now < nextShot) return;
        nextShot = Now + .12f;
        WarGain(Selected == Ability.Crookeye ? .03f : .07f);
        Vector2 me = (Vector2)transform.position;
        if (imbued <= 0) return;
        imbued--;
        // Fires one fragment on each side. The default is a ±12° fan around Aim.
        for (int side = -1; side <= 1; side += 2)
            if (!focusedVolley) Echo(me, Quaternion.Euler(0, 0, side * 12) * (Vector3)Aim);
            else
            {
                // Focused volley: both fragments start 1.1 units to each side and aim at the point
                // 5 units ahead. If a side point did not move outward or its line is walled, that
                // fragment starts from the player.
                Vector2 at = ForwardPoint(me, Vector2.Perpendicular(Aim) * side, 1.1f), anchor = me + Aim * 5;
                if (Vector2.Dot(at - me, Vector2.Perpendicular(Aim) * side) <= 0 || Combat.FindWall(at, anchor).collider) at = me;
                Echo(at, anchor - at);
            }
        // Focus lasts for a single volley.
        focusedVolley = false;
    }
    /// <summary>
    /// Hit feedback from the player's own projectiles. It is throttled to one every 0.12 s, and
    /// hits on players only add charge.
    /// </summary>
    internal void WarImpact(Ability id, Vector2 p, Vector2 velocity, Player target)
    {
        if (id != Selected || !Has(id) || !Acting || Now < nextIncome) return;
        nextIncome = Now + .12f;
        if (target) { WarGain(id == Ability.Thunderfang ? .16f : .07f); return; }
        Vector2 before = p - velocity.normalized * .25f;
        if (id == Ability.Thunderfang)
        {
            // Probes 0.25 units behind to 0.35 units past the impact for a wall. The two fragments
            // then spread along the wall surface, or sideways to the velocity if no wall is found.
            RaycastHit2D hit = Combat.FindWall(before, p + velocity.normalized * .35f);
            Vector2 side = Vector2.Perpendicular(hit.collider ? hit.normal : velocity).normalized;
            Echo(before, side); Echo(before, -side);
        }
    }
    internal void WarBullet(MoveTransform move, ProjectileHit hit)
    {
        if (!Acting || Selected != WeaponHero || !WarHero(Selected)) return;
        // Destroyed rounds compare as null in Unity and are pruned first. The list is then capped
        // at 32 by dropping the oldest entry.
        for (int i = warRounds.Count - 1; i >= 0; i--) if (!warRounds[i]) warRounds.RemoveAt(i);
        if (warRounds.Count >= 32) warRounds.RemoveAt(0);
        warRounds.Add(move);
        if (Selected == Ability.Crookeye && HasCrusadeBond(CrusadeBond.WarCry)) hit.force *= 1.6f;
    }
    /// <summary>
    /// Tries each guarding player in turn. It returns true once one intercepts the round, and false
    /// if none do.
    /// </summary>
    internal static bool GuardWarRound(Player shooter, Vector2 p, MoveTransform m, ProjectileHit hit)
    {
        foreach (CombatState state in warGuards)
        {
            // Guards that are stale, inactive, out of charges, past wardEnd or not enemies of the
            // shooter are skipped.
            if (!state || !state.Acting || state.Selected != state.warActive || !state.Has(state.Selected) || state.intercepts <= 0 || state.wardEnd <= state.Now || !Combat.Enemy(shooter, state.Player)) continue;
            Vector2 away = (Vector2)state.transform.position - p;
            // The round must be within about 3.16 units (squared distance 10), moving toward the
            // guard, with a clear line.
            if (away.sqrMagnitude > 10 || Vector2.Dot(away, m.velocity) <= 0 || Combat.FindWall(p, state.transform.position).collider) continue;
            // If the round could not be removed, the next guard gets a chance.
            if (!AllyBulletInterceptor.RemoveRound(hit)) continue;
            state.intercepts--; state.WarGain(.14f);
            if (state.Selected == Ability.Crookeye) state.MirrorReply(shooter);
            return true;
        }
        return false;
    }

    private readonly float[] secondaryReady = new float[(int)Ability.Count];
    private Ability followHero = Ability.Count;
    private readonly float[] godCharge = new float[(int)Ability.Count];
    private readonly float[] godRechargeAt = new float[(int)Ability.Count];
    private readonly bool[] godOpened = new bool[(int)Ability.Count];
    private readonly bool[] spentGod = new bool[(int)Ability.Count];
    private Ability fieldId = Ability.Count;
    private readonly float[] musterReady = new float[(int)Ability.Count];
    private Ability sampleHero = Ability.Count;
    private int lastBlessing = -1;
    private int celestineWardPoint = -1;
    /// <summary>
    /// Sized to BattleSystems.Ru so each entry lines up with one status kind.
    /// </summary>
    private readonly TimedStatus[] statuses = new TimedStatus[BattleSystems.Ru.Length];
    private Ability ultimateId = Ability.Count;
    private readonly HashSet<Ability> deck = new HashSet<Ability>();
    private readonly int[] factions = new int[Progression.Factions.Length];
    private readonly int[] factionCopies = new int[Progression.Factions.Length];
    private readonly bool[] evolved = new bool[(int)Ability.Count];
    private readonly bool[] linked = new bool[(int)Ability.Count];
    private float appliedJump = 1;
    private readonly List<string> activeRelics = new List<string>();
    private float appliedMovement = 1;
    private readonly bool[] shownEvolution = new bool[(int)Ability.Count];
    private readonly float[] ready = new float[(int)Ability.Count];
    private readonly List<Ability> choices = new List<Ability>();
    private int point = -1;
    private Ability active = Ability.Count;
    private readonly Queue<(float, Vector2, float)> history = new Queue<(float, Vector2, float)>();
    private float movementFactor = 1;
    private float sizeFactor = 1;
    private Ability flightAppearance = Ability.Count;
    private readonly List<HeroField> fields = new List<HeroField>();
    private readonly bool[] crusadeBonds = new bool[CrusadeBonds.Rules.Length];
    private readonly float[] crusadeBondReady = new float[CrusadeBonds.Rules.Length];
    private readonly HashSet<Ability> naturalCrusadePicks = new HashSet<Ability>();
    private Ability crusadeWardHero = Ability.Count;
    private readonly byte[] developmentCasts = new byte[(int)Ability.Count];
    private readonly float[] developmentNext = new float[(int)Ability.Count];
    private readonly int[] crusadeCounts = new int[15];
    private readonly int[] crusadeLevels = new int[15];
    private readonly float[] technologyReady = new float[6];
    private readonly Dictionary<Player, float> technologyMarks = new Dictionary<Player, float>();
    private readonly List<TechRound> trackedTechnologyRounds = new List<TechRound>();
    private readonly List<Vector2> technologyNodes = new List<Vector2>(4);
    private readonly List<Vector2> technologyPlatforms = new List<Vector2>(3);
    internal int TechnologyForm { get; private set; } = 1;
    private readonly float[] darkReady = new float[6];
    internal int DarkPhase { get; private set; } = 1;
    private int remoteDarkPhase = 1;
    private readonly float[] divinePassiveReady = new float[(int)Ability.Count];
    private readonly Dictionary<Player, (int, float, float)> resonance = new Dictionary<Player, (int, float, float)>();
    private readonly List<EternalActor> summons = new List<EternalActor>();
    private readonly List<(float At, Ability Ability, Vector2 Origin, Vector2 Aim, float Radius, float Amount, bool Beam)> sequences = new List<(float, Ability, Vector2, Vector2, float, float, bool)>();
    private readonly float[] specialReady = new float[(int)Ability.Count];
    private readonly List<(Vector2, float)> stormNodes = new List<(Vector2, float)>();
    private int guillimanRallyPoint = -1;
    private readonly float[] signatureReady = new float[(int)Ability.Count];
    private readonly float[] signatureRoundReady = new float[(int)Ability.Count];
    private Ability sharedChoice = Ability.Count;
    private Ability primarchComboHero = Ability.Count;
    /// <summary>
    /// Ultimate charge per war hero, indexed by WarIndex; WarCast resets it on ultimate.
    /// </summary>
    private readonly float[] warFuel = new float[2];
    private readonly float[,] warReady = new float[2, 7];
    /// <summary>
    /// Initial capacity matches the 32-round cap kept by WarBullet.
    /// </summary>
    private readonly List<MoveTransform> warRounds = new List<MoveTransform>(32);
    /// <summary>
    /// Ability.Count means no war hero is currently active.
    /// </summary>
    private Ability warActive = Ability.Count;

    internal static string LastSpawnResult { get; private set; } = "Диагностика призыва ещё не запускалась.";
    private static readonly HashSet<CombatState> arcFields = new HashSet<CombatState>();
    private static readonly Ability[] Summoners = { Ability.Yarrick, Ability.Swarmlord, Ability.Shadowsun, Ability.Trazyn, Ability.Cawl };
    /// <summary>
    /// Parallel to Summoners; entry i is the default for Summoners[i].
    /// </summary>
    private static readonly int[] DefaultMusterSeconds = { 30, 35, 30, 45, 50 };
    private static readonly ConfigEntry<int>[] musterSettings = new ConfigEntry<int>[Summoners.Length];
    /// <summary>
    /// Reused buffer with room for 20 colliders.
    /// </summary>
    private static readonly Collider2D[] landingHits = new Collider2D[20];
    private static readonly int landingLayers = LayerMask.GetMask("Default", "IgnorePlayer");
    /// <summary>
    /// Field reference for reading and writing PlayerVelocity's non-public "velocity" field through
    /// HarmonyX's AccessTools.
    /// </summary>
    private static readonly AccessTools.FieldRef<PlayerVelocity, Vector2> PlayerMotion = AccessTools.FieldRefAccess<PlayerVelocity, Vector2>("velocity");
    private static readonly HashSet<CombatState> activeTechnologyNodes = new HashSet<CombatState>();
    private static readonly string[] technologyForms = { "Золотой век человечества", "Господство машин", "Технологическая сингулярность" };
    private static readonly string[][] technologyNames =
    {
        new[] { "Адаптивный оружейный комплекс", "Нанорой", "Абсолютная военная доктрина", "", "Адаптивный щит", "Квантовый скачок" },
        new[] { "Реконструкция материи", "Оружие Людей Железа", "Протокол уничтожения цивилизаций", "", "Гравитационный инвертор", "Пространственная декомпозиция" },
        new[] { "Хронологический конструктор", "Кузница звёзд", "Последний протокол человечества", "", "Перепрограммирование материи", "Пространственно-временной переход" }
    };
    /// <summary>
    /// One row per technology form and one column per slot, aligned with technologyNames.
    /// </summary>
    private static readonly float[][] technologyCooldowns =
    {
        new float[] { 11, 9, 24, 0, 10, 7 },
        new float[] { 10, 12, 28, 0, 9, 7 },
        new float[] { 12, 13, 30, 0, 11, 8 }
    };
    /// <summary>
    /// Rows are the two war heroes and columns are the seven action slots, matching warReady and
    /// warCD.
    /// </summary>
    private static readonly string[,] warNames =
    {
        { "Грозовой кулак", "Град металла", "Громовой марш", "", "Стойка грома", "", "" },
        { "Ломаный выстрел", "Подмена", "Зеркальная охота", "", "Кривое зеркало", "", "" }
    };
    private static readonly string[] warTips =
    {
        "Попадания питают ВАААГХ! Q сбивает врагов перед собой. E добавляет серии к четырём выстрелам. Блок с зарядами сводит следующий залп с двух сторон по прицелу вместо веера. F даёт защиту и один ответ на блок. R ведёт вперёд серией ударов и заканчивается сокрушительным толчком.",
        "Блок, смена курса и перехват питают ВАААГХ! Q запускает дротик, повтор меняет курс. E оставляет приманку и стреляет с фланга. F за 3,5 с перехватывает до трёх пуль и отвечает по стрелку со свободного фланга. R чередует ложные атаки и настоящий перекрёстный огонь."
    };
    /// <summary>
    /// Cooldown in seconds per action slot, indexed by (int)AbilityAction.
    /// </summary>
    private static readonly float[] warCD = { 4, 6, 14, 0, 8, 5, 0 };
    /// <summary>
    /// Players whose ward can intercept enemy rounds; GuardWarRound's checks skip entries that no
    /// longer qualify.
    /// </summary>
    private static readonly HashSet<CombatState> warGuards = new HashSet<CombatState>();
}
