/*
 * Loads the card stat bonuses and hero ability rules from two embedded text resources, then serves
 * them by Ability. Read parses pipe-separated lines into a buff table and a hero table, and checks
 * their final sizes against the expected counts. CardBuff turns one compact token such as "d25"
 * into a stat change on the gun, stats or block, and into the text shown on the card. Read has to
 * run once before Buffs, TryGet or Describe give any results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CyroTix
{
internal sealed class HeroRule
{
    internal Power Power;
    internal float Duration, Cooldown, Range, Damage;
    internal string NameRu, NameEn, DescRu, DescEn;
    internal string Label => Localization.Text(NameRu, NameEn);
    /// <summary>
    /// Four Power values count as flight-type abilities.
    /// </summary>
    internal bool Flight => Power == Power.Flight || Power == Power.Ascend || Power == Power.Dive || Power == Power.ShadowFlight;
}

internal readonly struct CardBuff
{
    internal readonly char Kind;
    internal readonly float Amount;
    /// <summary>
    /// Only the first character of kind is kept as the buff code.
    /// </summary>
    internal CardBuff(string kind, float amount) { Kind = kind[0]; Amount = amount; }
    /// <summary>
    /// A token is a one-letter code followed by an invariant-culture number, for example "d25"
    /// gives Kind 'd' and Amount 25. An empty token throws on token[0].
    /// </summary>
    internal CardBuff(string token) { Kind = token[0]; Amount = HeroRules.Number(token.Substring(1)); }
    internal void Install(Gun gun, CharacterStatModifiers stats, Block block)
    {
        // Percent amounts become factors, for example 25 gives 1.25 and -20 gives 0.8.
        float multiplier = 1f + Amount / 100f;
        switch (Kind)
        {
            case 'd': gun.damage *= multiplier; break;
            case 'h': stats.health *= multiplier; break;
            case 'm': stats.movementSpeed *= multiplier; break;
            case 'j': stats.jump *= multiplier; break;
            case 'p': gun.projectileSpeed *= multiplier; break;
            // Fire rate, reload and block recharge divide their value, because a smaller delay is
            // faster. For example, f25 turns attackSpeed 1 into 0.8.
            case 'f': gun.attackSpeed /= multiplier; break;
            case 'r': gun.reloadTime /= multiplier; break;
            case 'k': gun.knockback *= multiplier; break;
            // A positive spread amount adds flat spread (s10 adds 0.03), while a negative one
            // scales multiplySpread by the factor instead.
            case 's': if (Amount > 0f) gun.spread += Amount * .003f; else gun.multiplySpread *= multiplier; break;
            case 'z': gun.projectileSize += Amount * .01f; break;
            case 'e': gun.recoilMuiltiplier *= multiplier; break;
            case 'b': block.cdMultiplier /= multiplier; break;
            case 'g': stats.regen += Amount; break;
        }
    }
    internal CardInfoStat Display()
    {
        static string Label(string ru, string en) { return Localization.Text(ru, en); }
        string stat = Kind switch
        {
            'd' => Label("Урон", "Damage"),
            'h' => Label("Макс. здоровье", "Max health"),
            'm' => Label("Скорость движения", "Move speed"),
            'j' => Label("Прыжок", "Jump"),
            'p' => Label("Скорость снарядов", "Projectile speed"),
            'f' => Label("Скорострельность", "Fire rate"),
            'r' => Label("Скорость перезарядки", "Reload speed"),
            'k' => Label("Сила отбрасывания", "Knockback"),
            'n' => Label("Сопр. отбрасыванию", "Knockback resistance"),
            's' => Label("Разброс", "Spread"),
            'z' => Label("Размер снарядов", "Projectile size"),
            'b' => Label("Скорость перезарядки блока", "Block recharge speed"),
            'e' => Label("Отдача", "Recoil"),
            _ => Label("Регенерация", "Regeneration"),
        };
        string suffix = Kind == 'g' ? Label(" ОЗ/с", " HP/s") : Kind == 's' ? Label(" (баз.)", " (flat)") : "%";
        // Amounts are formatted with an explicit sign, for example +25% or -12.5%. Spread and
        // recoil count as positive when they go down, and every other kind when it goes up.
        return new CardInfoStat { stat = stat, amount = Amount.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + suffix, positive = Kind == 's' || Kind == 'e' ? Amount < 0f : Amount > 0f };
    }
}

internal static class HeroRules
{
    private static readonly Dictionary<Ability, CardBuff[]> buffs = new Dictionary<Ability, CardBuff[]>();
    private static readonly Dictionary<Ability, HeroRule> heroes = new Dictionary<Ability, HeroRule>();
    internal static int NamedCount => heroes.Count;

    internal static void Read()
    {
        foreach (string line in Lines("Items"))
        {
            string[] part = line.Split('|');
            // An Items line is the ability name, a pipe, and space-separated buff tokens.
            // Dictionary.Add throws if an ability appears twice.
            buffs.Add(Key(part[0]), ParseBuffs(part[1]));
        }
        foreach (string line in Lines("Heroes"))
        {
            string[] part = line.Split('|');
            Ability key = Key(part[0]);
            // A Heroes line has at least eleven fields: key, two names, Power, duration, cooldown,
            // range, damage, buff tokens, and two descriptions. A hero's buffs go into the same
            // buff table, so a key that is also listed in Items throws.
            heroes.Add(key, new HeroRule { NameRu = part[1], NameEn = part[2], Power = (Power)Enum.Parse(typeof(Power), part[3]),
                Duration = Number(part[4]), Cooldown = Number(part[5]), Range = Number(part[6]), Damage = Number(part[7]), DescRu = part[9], DescEn = part[10] });
            buffs.Add(key, ParseBuffs(part[8]));
        }
        // The final counts must be exactly 150 buff entries and 57 heroes. Otherwise loading fails
        // instead of leaving some cards without data.
        if (buffs.Count != 150 || heroes.Count != 57) throw new InvalidDataException("Grimdark: incomplete card stats or hero roster.");
    }
    private static Ability Key(string value) { return (Ability)Enum.Parse(typeof(Ability), value); }
    /// <summary>
    /// The invariant culture keeps a decimal point such as "1.5" valid on systems that use a comma
    /// separator.
    /// </summary>
    internal static float Number(string value) { return float.Parse(value, CultureInfo.InvariantCulture); }
    /// <summary>
    /// The tokens are split on single spaces, so doubled spaces create an empty token and the
    /// CardBuff constructor throws.
    /// </summary>
    private static CardBuff[] ParseBuffs(string value) { return value.Split(' ').Select(x => new CardBuff(x)).ToArray(); }
    internal static CardBuff[] Buffs(Ability key) { return buffs[key]; }
    internal static bool TryGet(Ability key, out HeroRule rule) { return heroes.TryGetValue(key, out rule); }
    internal static string Describe(Ability key)
    {
        // Abilities without a hero rule get the generic persistent-stats text.
        return TryGet(key, out HeroRule rule) ? Localization.Text(rule.NameRu + ". Блок: " + rule.DescRu + " Перезарядка " + rule.Cooldown + " с.", rule.NameEn + ". Block: " + rule.DescEn + " Cooldown " + rule.Cooldown + "s.") : Localization.Text("Постоянные характеристики.", "Persistent stats.");
    }
    private static IEnumerable<string> Lines(string name)
    {
        // The resource name is "Grimdark." plus the given name. The reader is disposed when the
        // caller's foreach finishes or stops early, because the iterator runs the using block
        // lazily.
        using (StreamReader reader = new StreamReader(typeof(HeroRules).Assembly.GetManifestResourceStream("Grimdark." + name)))
        {
            string value;
            while ((value = reader.ReadLine()) != null) if (!string.IsNullOrWhiteSpace(value)) yield return value;
        }
    }
}
}
