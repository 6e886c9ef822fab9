/*
 * Turns the number of distinct cards a player holds from each of 15 faction groups into capped
 * stat bonuses. roster and thresholds are built once, when the class is first used, from ability
 * ids 0–206 that ActiveDeck.Includes accepts. Callers count a hand with CountCards and convert it
 * with Level. They then pass the per-group levels to Totals, ShotSpeed, AbilityBonus and
 * AmmoBonus, or to Describe for the text.
 */
using System;
using System.Linq;
using UnityEngine;

namespace CyroTix;

internal static class CrusadeFormation
{
    internal const int Groups = 15;
    /// <summary>
    /// One row per group, indexed by faction number. Row 13 is all zeros and row 14 serves the
    /// Imperium group. Heal is in HP per second; the other columns are fractions.
    /// </summary>
    private static readonly (float Health, float Rate, float Move, float Heal, float Jump, float Guard,
        float Ability, float Ammo)[] bonuses =
    {
        (.015f,.025f,.015f,0,.02f,0,0,0), (0,0,0,0,0,0,.035f,.015f), (.03f,.02f,0,0,0,0,0,0),
        (.025f,0,0,.4f,0,0,0,.015f), (.025f,0,.02f,0,0,.015f,0,0), (0,.04f,0,0,0,0,0,.02f),
        (0,0,.03f,0,.025f,0,.015f,0), (0,.015f,0,0,0,0,0,.045f), (0,0,0,.35f,0,0,.015f,.03f),
        (.025f,0,0,.3f,0,.01f,0,0), (0,0,.025f,0,.055f,0,0,.015f), (0,.025f,.025f,0,0,0,0,0),
        (0,.015f,.02f,0,0,0,.02f,0), default, (.02f,0,0,.25f,0,.02f,0,0)
    };
    private static readonly int[] defaultThresholds = { 2, 3, 5, 7 };

    private static readonly int[] roster = Enumerable.Range(0, Groups).Select(faction =>
        Enumerable.Range(0, (int)Ability.Count).Select(i => (Ability)i).Where(id =>
            ActiveDeck.Includes(id) && CrusadeFactions.CountsFor(id, faction)).Count()).ToArray();

    /// <summary>
    /// Clamps each step to the group's card count, drops steps below 2 and removes repeats. 4
    /// available cards give {2, 3, 4} and 6 give {2, 3, 5, 6}. 1 gives an empty array, so that
    /// group's level stays 0. Relies on roster being initialized first.
    /// </summary>
    private static readonly int[][] thresholds = roster.Select(available =>
        defaultThresholds.Select(threshold => Math.Min(threshold, available)).Where(threshold =>
            threshold >= defaultThresholds[0]).Distinct().ToArray()).ToArray();

    internal static int CountCards(System.Collections.Generic.HashSet<Ability> cards, int faction)
    {
        var count = 0;
        foreach (var id in cards)
            if (ActiveDeck.Includes(id) && CrusadeFactions.CountsFor(id, faction)) count++;
        return count;
    }
    internal static int Available(int faction) => roster[faction];
    internal static int[] Thresholds(int faction) => thresholds[faction];

    internal static int Level(int faction, int distinct)
    {
        var needed = Thresholds(faction);
        var level = 0;
        while (level < needed.Length && distinct >= needed[level]) level++;
        return level;
    }

    /// <summary>
    /// levels is indexed by group and must have at most 15 entries. Each stat is summed across
    /// groups, then capped: faction 2 at level 4 adds .12 health, but total health never passes
    /// .30.
    /// </summary>
    internal static (float Health, float Rate, float Move, float Heal, float Jump, float Guard) Totals(int[] levels)
    {
        float health = 0, rate = 0, move = 0, heal = 0, jump = 0, guard = 0;
        for (var i = 0; i < levels.Length; i++)
            Add(i, levels[i], ref health, ref rate, ref move, ref heal, ref jump, ref guard);
        return (Mathf.Min(.30f, health), Mathf.Min(.24f, rate), Mathf.Min(.22f, move),
            Mathf.Min(2f, heal), Mathf.Min(.24f, jump), Mathf.Min(.16f, guard));
    }

    /// <summary>
    /// Needs at least 9 levels. Level 4 in group 7 plus level 4 in group 8 gives .16 + .14 = .30,
    /// which is capped to .24.
    /// </summary>
    internal static float ShotSpeed(int[] levels) => Mathf.Min(.24f, .035f * levels[8] + .04f * levels[7]);

    private static void Add(int faction, int levels, ref float hp, ref float rate, ref float move,
        ref float heal, ref float jump, ref float guard)
    {
        var x = bonuses[faction];
        hp += x.Health * levels;
        rate += x.Rate * levels;
        move += x.Move * levels;
        heal += x.Heal * levels;
        jump += x.Jump * levels;
        guard += x.Guard * levels;
    }

    /// <summary>
    /// The Ability and Ammo columns are left out of Totals and returned per group, with no cap.
    /// </summary>
    internal static float AbilityBonus(int faction, int levels) => bonuses[faction].Ability * levels;
    internal static float AmmoBonus(int faction, int levels) => bonuses[faction].Ammo * levels;

    internal static string Describe(int faction, int level)
    {
        var x = bonuses[faction];
        var parts = new[]
        {
            x.Health > 0 ? $"здоровье +{x.Health * level:0.#%}" : "",
            x.Rate > 0 ? $"скорострельность +{x.Rate * level:0.#%}" : "",
            x.Move > 0 ? $"скорость бега +{x.Move * level:0.#%}" : "",
            x.Heal > 0 ? $"лечение {x.Heal * level:0.##} ОЗ/с" : "",
            x.Jump > 0 ? $"прыжок +{x.Jump * level:0.#%}" : "",
            x.Guard > 0 ? $"защита от урона {x.Guard * level:0.#%}" : "",
            x.Ability > 0 ? $"сила профильных навыков +{x.Ability * level:0.#%}" : "",
            x.Ammo > 0 ? $"сила профильных снарядов +{x.Ammo * level:0.#%}" : "",
        };
        var text = string.Join(" · ", parts.Where(effect => effect.Length > 0));
        // These clauses come from outside the table. Group 0's text does not scale with level,
        // while groups 7 and 8 repeat the coefficients that ShotSpeed uses.
        if (faction == 0) text += " · после блока один снаряд на 8% быстрее в течение 3 с";
        if (faction == 7) text += $" · скорость снарядов +{.04f * level:0.#%}";
        if (faction == 8) text += $" · скорость снарядов +{.035f * level:0.#%}";
        return text;
    }
}
