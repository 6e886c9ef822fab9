/*
 * Holds the per-hero development table and renders its texts for players. Each Path ties a hero to
 * the trigger that advances it, a goal count, a bonus and a Russian effect template. Paths is the
 * authored list. ByHero re-indexes it by the hero's enum value once at type initialization, so
 * TryGet is a plain array lookup. A hero with no entry, or an id outside the index, yields a
 * default Path whose Goal of 0 makes TryGet return false.
 */
using System.Linq;
using UnityEngine;

namespace CyroTix;

internal static class CrusadeDevelopment
{
    internal const byte ProgressEvent = 181;
    internal const float CreditInterval = 1.4f;

    /// <summary>
    /// The primary-constructor parameters are copied into readonly fields, so a Path never changes
    /// after construction. default(Path) has Goal 0 and a null template, and TryGet treats that as
    /// "no path". Reading Effect on it would pass a null format string to string.Format, so callers
    /// check TryGet first.
    /// </summary>
    internal readonly struct Path(
        Ability hero,
        DevelopmentTrigger trigger,
        byte goal,
        float bonus,
        string effect)
    {
        internal readonly Ability Hero = hero;
        internal readonly DevelopmentTrigger Trigger = trigger;
        internal readonly byte Goal = goal;
        internal readonly float Bonus = bonus;
        /// <summary>
        /// Composite-format template with one {0} slot. Entries without {0}, such as the Ghazghkull
        /// line, simply ignore the argument.
        /// </summary>
        private readonly string effect = effect;

        /// <summary>
        /// Fills {0} with Bonus, except for Sanguinius, whose value is offset by 6: 6 + 2.5 under
        /// "{0:0.#}" reads 8.5, with the decimal separator taken from the current culture. For
        /// Dante, .18 under "{0:0%}" is multiplied by 100 and reads 18%.
        /// </summary>
        internal string Effect => string.Format(
            effect, Hero == Ability.Sanguinius ? 6 + Bonus : Bonus);

        /// <summary>
        /// Maps the trigger to the Russian text of the action that advances the path. The Hit |
        /// Return arm matches only that exact combined value, which Lucius uses, while a plain Hit
        /// takes its own arm. Any value without an arm yields an empty string.
        /// </summary>
        internal string Condition => Trigger switch
        {
            DevelopmentTrigger.Cast => "успешный основной навык или призыв",
            DevelopmentTrigger.Hit => "попадание особым снарядом по врагу",
            DevelopmentTrigger.Block => "штатный блок при активном герое",
            DevelopmentTrigger.Guard => "ослабить входящий удар способностью",
            DevelopmentTrigger.Status => "наложить статус на врага",
            DevelopmentTrigger.Melee => "задеть врага направленным приёмом",
            DevelopmentTrigger.Terrain => "попасть особым снарядом в поверхность",
            DevelopmentTrigger.Hit | DevelopmentTrigger.Return => "попасть клинком или поймать вернувшийся клинок",
            DevelopmentTrigger.Recruit => "призвать отряд",
            DevelopmentTrigger.Swap => "обменяться местом с иллюзией",
            DevelopmentTrigger.Intercept => "перехватить снаряд своим полем",
            _ => "",
        };
    }

    /// <summary>
    /// Order matters only when the index is built: each entry lands at its hero's enum value, so a
    /// hero listed twice would keep the later entry. Goal ranges from 2 to 4 here. Bonus is the raw
    /// number fed to the template, so percentage templates carry fractions, such as .2 for
    /// Mortarion, which reads 20%.
    /// </summary>
    internal static readonly Path[] Paths =
    {
        new(Ability.Sanguinius, DevelopmentTrigger.Cast, 3, 2.5f,
            "Повторный Q с прицелом вниз запускает пикирование до {0:0.#} единицы. В воздушном залпе появляется третье перо."),
        new(Ability.Dante, DevelopmentTrigger.Cast, 3, .18f,
            "Основной полёт длится на {0:0%} дольше."),
        new(Ability.Magnus, DevelopmentTrigger.Cast, 3, 1.6f,
            "Штатный Remote поворачивает психическое ядро на {0:0.#} единицы скорости вращения быстрее."),
        new(Ability.Yarrick, DevelopmentTrigger.Cast, 3, 18f,
            "Успешный призыв кратко защищает владельца щитом до {0:0} ОЗ."),
        new(Ability.Trazyn, DevelopmentTrigger.Cast, 3, .17f, "Стазисный кристалл срабатывает на {0:0.##} с быстрее."),
        new(Ability.Orikan, DevelopmentTrigger.Cast, 3, 1.15f,
            "Прямое попадание вызывает хронологический сбой на {0:0.##} с. Откат 4 с."),
        new(Ability.Mortarion, DevelopmentTrigger.Cast, 3, .2f,
            "Облака следа шире на {0:0%} и держатся на 0,3 с дольше."),
        new(Ability.Eldrad, DevelopmentTrigger.Cast, 3, 14f,
            "Успешный основной навык создаёт краткий личный щит до {0:0} ОЗ."),
        new(Ability.Dorn, DevelopmentTrigger.Cast, 3, 2f, "Поле перехватывает ещё {0:0} вражеских снаряда."),
        new(Ability.Cawl, DevelopmentTrigger.Cast, 3, 20f, "Успешный призыв восстанавливает до {0:0} ОЗ владельца."),
        new(Ability.Ghazghkull, DevelopmentTrigger.Hit, 4, 1f, "Рёв проходит по арене ещё одной ударной волной."),
        new(Ability.Guilliman, DevelopmentTrigger.Block, 3, 1f, "Тактический режим даёт ещё один командный залп."),
        new(Ability.Lion, DevelopmentTrigger.Cast, 3, 3f,
            "Выстрел из оставленного следа проходит на {0:0} единицы дальше."),
        new(Ability.Abaddon, DevelopmentTrigger.Status, 4, .95f,
            "Разлом основного удара замедляет врагов ещё на {0:0.##} с за импульс."),
        new(Ability.Angron, DevelopmentTrigger.Melee, 3, 3f, "Рывок E нацелен до {0:0} единиц дальше."),
        new(Ability.Curze, DevelopmentTrigger.Hit, 4, 1.3f,
            "Удар из охоты подавляет прямой урон цели на {0:0.##} с."),
        new(Ability.Cain, DevelopmentTrigger.Cast, 3, 1.15f,
            "Ложная цель при отходе сохраняется на {0:0.##} с дольше."),
        new(Ability.Celestine, DevelopmentTrigger.Guard, 3, .07f,
            "Вознесение поглощает ещё {0:0%} входящего урона."),
        new(Ability.Imotekh, DevelopmentTrigger.Hit, 4, 1.55f,
            "Грозовые узлы соединяются на {0:0.##} единицы дальше."),
        new(Ability.SilentKing, DevelopmentTrigger.Hit, 4, .85f,
            "Решётка на {0:0.##} с замедляет стрельбу целей в пределах разряда."),
        new(Ability.Farsight, DevelopmentTrigger.Melee, 3, 2f,
            "Возвратный разрез проходит на {0:0} единицы дальше при свободной траектории."),
        new(Ability.Sigismund, DevelopmentTrigger.Block, 3, 1f,
            "Стойка выдерживает ещё одну контратаку, пока есть щит."),
        new(Ability.Vulkan, DevelopmentTrigger.Status, 4, .85f,
            "Огненный конус достаёт на {0:0.##} единицы дальше."),
        new(Ability.Russ, DevelopmentTrigger.Melee, 3, .25f,
            "Остановка цели после заряда длится ещё {0:0.##} с."),
        new(Ability.Corax, DevelopmentTrigger.Cast, 3, .55f,
            "Разрез между позициями шире на {0:0.##} единицы."),
        new(Ability.Perturabo, DevelopmentTrigger.Terrain, 4, .16f,
            "Первый осадный удар приходит на {0:0.##} с раньше."),
        new(Ability.Fulgrim, DevelopmentTrigger.Hit, 4, .55f,
            "Шаг во время оружейного рывка длиннее на {0:0.##} единицы."),
        new(Ability.Ahriman, DevelopmentTrigger.Status, 4, .75f,
            "Первичная цель захватывается в полосе прицела шире на {0:0.##} единицы."),
        new(Ability.Lucius, DevelopmentTrigger.Hit | DevelopmentTrigger.Return, 4, 4f,
            "Пойманный возвращающийся клинок лечит ещё на {0:0} ОЗ."),
        new(Ability.Kharn, DevelopmentTrigger.Status, 3, 1f, "Активная стойка выпускает ещё один фланговый удар."),
        new(Ability.Typhus, DevelopmentTrigger.Status, 4, .65f,
            "Облака его заражения на {0:0.##} с дольше остаются опасными."),
        new(Ability.Mephiston, DevelopmentTrigger.Hit, 4, .7f,
            "Воронка захватывает область шире на {0:0.#} единицы."),
        new(Ability.Yvraine, DevelopmentTrigger.Block, 3, 16f,
            "Активация Милости исцеляет до {0:0} ОЗ без расхода заряда спасения."),
        new(Ability.Snikrot, DevelopmentTrigger.Cast, 3, 1.25f,
            "Отход после засады происходит ещё на {0:0.##} единицы дальше."),
        new(Ability.Shadowsun, DevelopmentTrigger.Recruit, 2, .12f,
            "После выстрела из маскировки ложный залп срабатывает на {0:0.##} с раньше."),
        new(Ability.Swarmlord, DevelopmentTrigger.Hit, 4, .6f,
            "Кислотный след снаряда существует на {0:0.#} с дольше."),
        new(Ability.Cegorach, DevelopmentTrigger.Swap, 2, 14f,
            "Удачный обмен с иллюзией даёт щит на {0:0} ОЗ на 2 с."),
        new(Ability.Solitaire, DevelopmentTrigger.Melee, 3, 1f, "Каждый шаг танца проходит на {0:0} единицу дальше."),
        new(Ability.Shadowseer, DevelopmentTrigger.Status, 4, .55f,
            "Туман ослабляет прямой урон ещё на {0:0.##} с за импульс."),
        new(Ability.DeathJester, DevelopmentTrigger.Terrain, 4, 5f,
            "Пара боковых лучей отклоняется на {0:0}° меньше, концентрируя залп."),
        new(Ability.Lelith, DevelopmentTrigger.Melee, 3, .65f,
            "Боковые точки встречных разрезов расходятся на {0:0.##} единицы дальше."),
        new(Ability.Vect, DevelopmentTrigger.Cast, 3, 1f, "Открытая пара порталов сохраняется на {0:0} с дольше."),
        new(Ability.Drazhar, DevelopmentTrigger.Hit, 4, .45f,
            "Перекрестье останавливает цель в радиусе больше на {0:0.##} единицы."),
        new(Ability.Malcador, DevelopmentTrigger.Intercept, 4, 2f, "Заточение удерживает ещё {0:0} снаряда."),
        new(Ability.Karamazov, DevelopmentTrigger.Guard, 3, .6f, "Трон укрепляется на {0:0.#} с быстрее."),
        new(Ability.Tiberos, DevelopmentTrigger.Melee, 3, 1f, "В комбо добавляется ещё {0:0} перекрёстный разрез."),
        new(Ability.Belakor, DevelopmentTrigger.Status, 4, .75f,
            "Теневой отпечаток сохраняется ещё {0:0.##} с."),
        new(Ability.Draigo, DevelopmentTrigger.Intercept, 4, 12f,
            "Первый перехват в защитном поле даёт щит на {0:0} ОЗ на 2 с."),
    };

    /// <summary>
    /// Must stay below Paths. Static field initializers run in textual order, so if this line were
    /// moved above it, IndexPaths would iterate a still-null Paths and type initialization would
    /// fail.
    /// </summary>
    private static readonly Path[] ByHero = IndexPaths();

    /// <summary>
    /// The uint cast turns a negative id into a large value, so one comparison rejects both
    /// negative and too-large ids. Out-of-range ids and unfilled slots both give default(Path),
    /// whose Goal of 0 returns false. A filled slot returns true because every listed Goal is
    /// nonzero.
    /// </summary>
    internal static bool TryGet(Ability id, out Path path)
    {
        path = (uint)id >= ByHero.Length ? default : ByHero[(int)id];
        return path.Goal != 0;
    }

    private static Path[] IndexPaths()
    {
        // Sized for enum values 0 through 206, the same range CrusadeFormation scans. A listed
        // hero with a value of 207 or more would throw here and break the whole class.
        var paths = new Path[(int)Ability.Count];
        foreach (var path in Paths) paths[(int)path.Hero] = path;
        return paths;
    }
}
