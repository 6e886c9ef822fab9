/*
 * Assigns each ability a primary faction group and a set of broader tags, and from both decides
 * which groups count a card. Primary overrides a few ids and otherwise defers to
 * Progression.Faction. Tags derives alliance tags from that group and adds hero-specific ones.
 * CountsFor combines the two and is the rule CrusadeFormation uses for its counts.
 */
using System.Linq;

namespace CyroTix;

internal static class CrusadeFactions
{
    /// <summary>
    /// Imperium (14) is the last group with a bonus row. Unclassified (15) lies outside the 15
    /// groups and is never counted.
    /// </summary>
    internal const int Imperium = 14, Unclassified = 15;

    internal static int Primary(Ability id) => id switch
    {
        Ability.DarkKing or Ability.DarkAgeHumanity => Unclassified,
        Ability.Thunderfang or Ability.Crookeye => 2,
        Ability.Emperor or Ability.GoldenThrone or Ability.Imperator or Ability.Malcador or
            Ability.Auramite or Ability.GravCannon or Ability.ThroneShard or Ability.Karamazov => Imperium,
        Ability.Cegorach => 10,
        _ => Progression.Faction(id)
    };

    internal static CrusadeTag Tags(Ability id)
    {
        var primary = Primary(id);
        // Group 8 receives both the Imperium and the Technology tag.
        var tags = primary is 0 or 5 or 8 or 9 or Imperium ? CrusadeTag.Imperium : CrusadeTag.None;
        tags |= primary is 6 or 10 or 11 ? CrusadeTag.Aeldari : CrusadeTag.None;
        tags |= primary is 1 or 12 ? CrusadeTag.Chaos : CrusadeTag.None;
        tags |= primary is 3 or 7 or 8 ? CrusadeTag.Technology : CrusadeTag.None;
        return id switch
        {
            Ability.Sanguinius or Ability.Dante or Ability.Mephiston => tags | CrusadeTag.BloodAngels,
            Ability.Magnus or Ability.Ahriman => tags | CrusadeTag.ThousandSons | CrusadeTag.Psychic,
            Ability.Mortarion or Ability.Typhus => tags | CrusadeTag.DeathGuard,
            Ability.Eldrad or Ability.Yvraine or Ability.Imperator or Ability.Malcador =>
                tags | CrusadeTag.Psychic,
            Ability.Dorn or Ability.Perturabo => tags | CrusadeTag.Siege,
            Ability.Karamazov => tags | CrusadeTag.Inquisition | CrusadeTag.Siege,
            Ability.Tiberos => tags | CrusadeTag.Carcharodons,
            Ability.HorusAscended => tags | CrusadeTag.SonsOfHorus,
            _ => tags
        };
    }

    /// <summary>
    /// A card counts for its own group and, through its tags, also for the wider Imperium (14),
    /// Aeldari (6) or Chaos (1) group. For example, a card of group 5 counts for both 5 and 14.
    /// Unclassified cards count for no group.
    /// </summary>
    internal static bool CountsFor(Ability id, int faction)
    {
        var primary = Primary(id);
        if (primary == Unclassified) return false;
        if (primary == faction) return true;
        var tags = Tags(id);
        return faction == Imperium && (tags & CrusadeTag.Imperium) != 0 || faction == 6 &&
            (tags & CrusadeTag.Aeldari) != 0 || faction == 1 && (tags & CrusadeTag.Chaos) != 0;
    }

    /// <summary>
    /// Groups 0, 14 and 15 use fixed names; every other group reads its Russian name from
    /// Progression.Factions.
    /// </summary>
    internal static string Name(int faction) => faction == Unclassified ? "Особая принадлежность" :
        faction == Imperium ? "Империум человечества" : faction == 0 ? "Адептус Астартес" :
        Progression.Factions[faction].Ru;

    internal static string TagsText(Ability id)
    {
        var tags = Tags(id);
        (CrusadeTag Flag, string Name)[] all =
        {
            (CrusadeTag.Imperium, "Империум"), (CrusadeTag.Aeldari, "Эльдары"), (CrusadeTag.Chaos, "Хаос"),
            (CrusadeTag.BloodAngels, "Кровавые Ангелы"), (CrusadeTag.ThousandSons, "Тысяча Сынов"),
            (CrusadeTag.DeathGuard, "Гвардия Смерти"), (CrusadeTag.Siege, "Осада"),
            (CrusadeTag.Psychic, "Псайкеры"), (CrusadeTag.Technology, "Технологии"),
            (CrusadeTag.Inquisition, "Ордо Еретикус"), (CrusadeTag.Carcharodons, "Кархародоны"),
            (CrusadeTag.SonsOfHorus, "Сыны Хоруса")
        };
        // Names keep the order of the table above and are joined with " · ". An id with no tags
        // yields an empty string.
        return string.Join(" · ", all.Where(tag => (tags & tag.Flag) != 0).Select(tag => tag.Name));
    }
}
