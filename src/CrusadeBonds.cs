/*
 * Holds a fixed table of card pairings; each pairing names two or more abilities that together
 * grant a bonus effect, and hidden pairings have persisted discovery flags. Bind creates one
 * boolean entry per secret rule under CodexSecrets, keyed by the rule's index, and it must run
 * before Visible or Reveal can report a secret rule as found. Public rules are always visible. A
 * secret rule becomes visible only after Reveal sets its entry, which is saved at once unless the
 * config file already saves on every set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace CyroTix;

internal static class CrusadeBonds {
    /// <summary>
    /// Immutable pairing; Required lists A, B and any extra abilities, and all of them must be
    /// present.
    /// </summary>
    internal readonly struct Rule {
        internal readonly Ability A, B;
        internal readonly string Name, Effect;
        internal readonly bool Secret;
        internal readonly Ability[] Required;
        /// <summary>
        /// more lets a rule demand further abilities; the rule that adds Nurgle, Tzeentch and
        /// Slaanesh ends up with five Required entries.
        /// </summary>
        internal Rule(Ability a, Ability b, string name, string effect, bool secret = false, params Ability[] more) {
            A = a; B = b; Name = name; Effect = effect; Secret = secret;
            Required = new[] { a, b }.Concat(more).ToArray();
        }
        /// <summary>
        /// Every Required entry must be in cards; extra cards do not matter.
        /// </summary>
        internal bool Matches(HashSet<Ability> cards) { foreach (var id in Required) if (!cards.Contains(id)) return false; return true; }
    }

    /// <summary>
    /// Array order matters, because each index is the config key for a secret rule; reordering or
    /// inserting rules would shift which saved flag belongs to which rule.
    /// </summary>
    internal static readonly Rule[] Rules = {
        new Rule(Ability.Imperator, Ability.Malcador, "Последний Совет", "Психическое поле перехватывает ещё два вражеских снаряда."),
        new Rule(Ability.Sanguinius, Ability.Dante, "Наследие Кровавых Ангелов", "Воздушное попадание выпускает два пера. Откат 3 с."),
        new Rule(Ability.Trazyn, Ability.Orikan, "Время принадлежит нам", "Хронологическое попадание по стене запускает стазисный кристалл. Откат 4 с."),
        new Rule(Ability.Nurgle, Ability.Mortarion, "Сад Чумного Бога", "Заражённые области шире на 16% и действуют до 0,65 с дольше."),
        new Rule(Ability.Tzeentch, Ability.Magnus, "Архитекторы судьбы", "При попадании в стену активный психический снаряд выпускает одну управляемую искру. Откат 3 с."),
        new Rule(Ability.Khorne, Ability.Angron, "Кровь для Кровавого Бога", "Прямое попадание возвращает до 0,8 с отката основного навыка. Откат 4 с."),
        new Rule(Ability.Slaanesh, Ability.Lucius, "Совершенство боли", "Клинки Люция накладывают резонанс. На третьей метке возникает разряд. Откат метки 0,5 с."),
        new Rule(Ability.Khaine, Ability.Eldrad, "Пробуждение войны", "Огонь сильнее действует на замедленную цель. Руна Эльдрада замедляет горящего врага дольше."),
        new Rule(Ability.Cawl, Ability.VoidDragon, "Запретное знание", "Технологическое попадание нарушает гравитацию цели на 1,4 с. Откат 2,5 с."),
        new Rule(Ability.Dorn, Ability.Perturabo, "Вечная осада", "Основной навык создаёт личный щит на 3 с. Ёмкость 8% максимального здоровья, до 30 ОЗ."),
        new Rule(Ability.Imperator, Ability.DarkKing, "Отречение от человечности", "Психическое наследие даёт краткий щит при смене активного персонажа. Откат 12 с.", true),
        new Rule(Ability.DarkAgeHumanity, Ability.Cawl, "Утраченное наследие", "Первое технологическое попадание после отката восстанавливает часть наноброни. Откат 5 с.", true),
        new Rule(Ability.DarkKing, Ability.DarkAgeHumanity, "Последнее противоречие", "Смена этих персонажей даёт краткий щит и эффект встречи. Откат 12 с.", true),
        new Rule(Ability.HorusAscended, Ability.Khorne, "Воля Пантеона", "Ультимейт Воителя даёт щит на 8% максимального здоровья и выпускает два боковых разреза в конце. Требуется лимит божественных карт от пяти или игра без лимита.", true, Ability.Nurgle, Ability.Tzeentch, Ability.Slaanesh),
        new Rule(Ability.Thunderfang, Ability.Crookeye, "Великий ВАААГХ!", "Оба орка получают четверть прироста ярости напарника. Блок доворачивает тяжёлые ядра, хитрые выстрелы получают дополнительный импульс.")
    };

    /// <summary>
    /// Indexed like Rules; entries stay null for public rules and until Bind has run.
    /// </summary>
    static readonly ConfigEntry<bool>[] discovered = new ConfigEntry<bool>[Rules.Length];

    internal static void Bind(ConfigFile config) {
        // Only secret rules get a key, here Combination10 through Combination13 for the four
        // hidden rules at indices 10 to 13.
        for (int i = 0; i < Rules.Length; i++) if (Rules[i].Secret)
            discovered[i] = config.Bind("CodexSecrets", "Combination" + i, false, "Открытие скрытой комбинации.");
    }
    /// <summary>
    /// A secret rule with no bound entry counts as hidden.
    /// </summary>
    internal static bool Visible(int index) => !Rules[index].Secret || discovered[index]?.Value == true;
    /// <summary>
    /// Returns true only on the first discovery. It returns false when the rule is public, when
    /// Bind has not run, or when the rule was already found.
    /// </summary>
    internal static bool Reveal(int index) {
        var value = discovered[index];
        if (value == null || value.Value) return false;
        value.Value = true;
        // When the file saves on every set, assigning Value has already written it; otherwise Save
        // persists the flag explicitly.
        if (!value.ConfigFile.SaveOnConfigSet) value.ConfigFile.Save();
        return true;
    }
}
