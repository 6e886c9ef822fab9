/*
 * Reads two embedded, pipe-separated text tables into static lookups: stat modifiers for every
 * card and, for named heroes, a rule record plus their own modifiers. Each modifier is a
 * one-letter kind followed by an amount. CardBuff applies that amount to a gun, a stat block and a
 * block component, and also turns it into a localized stat line for the card. HeroRules.Read must
 * run before Buffs, TryGet, Describe or NamedCount return anything useful, and it throws if either
 * total differs from its fixed count.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CyroTix {

/// <summary>A deterministic duration or refresh-speed modifier from an upgrade card.</summary>
internal readonly struct CardBuff {
	/// <summary>
	/// First character of the table token; Install and Display both switch on it.
	/// </summary>
	internal readonly char Kind;
	internal readonly float Amount;

	/// <summary>
	/// Only the first character of kind is kept, and an empty kind throws.
	/// </summary>
	internal CardBuff(string kind, float amount) {
		Kind = kind[0];
		Amount = amount;
	}

	/// <summary>
	/// Splits a token such as "f-10" into kind 'f' and amount -10. The number is parsed with the
	/// invariant culture, so it must use a dot as its decimal separator.
	/// </summary>
	internal CardBuff(string token) {
		Kind = token[0];
		Amount = HeroRules.Number(token.Substring(1));
	}

	internal void Install(Gun gun, CharacterStatModifiers stats, Block block) {
		// The amount is a percentage: 25 gives a factor of 1.25 and -20 gives 0.8.
		float factor = 1f + Amount / 100f;
		switch (Kind) {
		case 'd': gun.damage *= factor; break;
		case 'h': stats.health *= factor; break;
		case 'm': stats.movementSpeed *= factor; break;
		case 'j': stats.jump *= factor; break;
		case 'p': gun.projectileSpeed *= factor; break;
		// Fire and reload intervals are divided, so a positive amount shortens them: 25 turns 0.5
		// into 0.4.
		case 'f': gun.attackSpeed /= factor; break;
		case 'r': gun.reloadTime /= factor; break;
		case 'k': gun.knockback *= factor; break;
		case 's':
			// A positive spread amount adds a flat 0.003 per point, so 10 adds 0.03. A zero or
			// negative amount scales multiplySpread by the factor instead.
			if (Amount > 0f) gun.spread += Amount * 0.003f;
			else gun.multiplySpread *= factor;
			break;
		// Size, ammo and regen are additive. A size of 50 adds 0.5, and ammo rounds the amount to
		// the nearest whole number.
		case 'z': gun.projectileSize += Amount * 0.01f; break;
		case 'e': gun.recoilMuiltiplier *= factor; break;
		// Block cooldown is divided like the fire and reload intervals, so a positive amount
		// recharges the block sooner.
		case 'b': block.cdMultiplier /= factor; break;
		case 'a': gun.ammo += Mathf.RoundToInt(Amount); break;
		// Regen adds the raw amount. Kinds without a case here, including 'n', leave every stat
		// unchanged.
		case 'g': stats.regen += Amount; break;
		}
	}

	/// <summary>
	/// Builds the card's stat row. Every kind not listed, 'g' included, falls through to the
	/// regeneration label.
	/// </summary>
	internal CardInfoStat Display() {
		string Label(string ru, string en) { return Localization.Text(ru, en); }
		string stat;
		switch (Kind) {
		case 'd': stat = Label("Урон", "Damage"); break;
		case 'h': stat = Label("Макс. здоровье", "Max health"); break;
		case 'm': stat = Label("Скорость движения", "Move speed"); break;
		case 'j': stat = Label("Прыжок", "Jump"); break;
		case 'p': stat = Label("Скорость снарядов", "Projectile speed"); break;
		case 'f': stat = Label("Скорострельность", "Fire rate"); break;
		case 'r': stat = Label("Скорость перезарядки", "Reload speed"); break;
		case 'k': stat = Label("Сила отбрасывания", "Knockback"); break;
		case 'n': stat = Label("Сопр. отбрасыванию", "Knockback resistance"); break;
		case 's': stat = Label("Разброс", "Spread"); break;
		case 'z': stat = Label("Размер снарядов", "Projectile size"); break;
		case 'b': stat = Label("Скорость перезарядки блока", "Block recharge speed"); break;
		case 'a': stat = Label("Магазин", "Magazine capacity"); break;
		case 'e': stat = Label("Отдача", "Recoil"); break;
		default: stat = Label("Регенерация", "Regeneration"); break;
		}
		// Magazine shows a bare count, regen a per-second unit, spread a flat marker, and every
		// other kind a percent.
		string unit = Kind == 'a' ? string.Empty : Kind == 'g' ? Label(" ОЗ/с", " HP/s")
			: Kind == 's' ? Label(" (баз.)", " (flat)") : "%";
		// The format prints an explicit sign and at most two decimals: 12.5 becomes "+12.5" and -3
		// stays "-3". Spread and recoil are shown as positive when they decrease.
		return new CardInfoStat {
			stat = stat,
			amount = Amount.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + unit,
			positive = Kind == 's' || Kind == 'e' ? Amount < 0f : Amount > 0f
		};
	}
}

/// <summary>
/// One named hero's row: power type, duration, cooldown, range and damage, plus a bilingual name
/// and description.
/// </summary>
internal sealed class HeroRule {
	internal Power Power;
	internal float Duration;
	internal float Cooldown;
	internal float Range;
	internal float Damage;
	internal string NameRu;
	internal string NameEn;
	internal string DescRu;
	internal string DescEn;
	internal string Label { get { return Localization.Text(NameRu, NameEn); } }
	/// <summary>
	/// True only for the five flight-style power values listed.
	/// </summary>
	internal bool Flight { get { return Power == Power.Flight || Power == Power.Ascend
			|| Power == Power.Dive || Power == Power.ShadowFlight || Power == Power.GodFlight; } }
}

/// <summary>All card definitions and per-card/hero data have one compact source.</summary>
internal static class HeroRules {
	/// <summary>
	/// Ordinary card rows and hero rows share this map, so an ability that appears in both tables
	/// makes Add throw.
	/// </summary>
	private static readonly Dictionary<Ability, CardBuff[]> buffs = new Dictionary<Ability, CardBuff[]>();
	private static readonly Dictionary<Ability, HeroRule> heroes = new Dictionary<Ability, HeroRule>();

	internal static int NamedCount { get { return heroes.Count; } }

	/// <summary>
	/// Item rows are "ability|modifiers". Hero rows carry the name pair, power, duration, cooldown,
	/// range, damage, modifiers and description pair in fields 1 to 10. A malformed row throws from
	/// Split indexing or from Parse.
	/// </summary>
	internal static void Read() {
		foreach (string line in Lines("Items")) {
			string[] fields = line.Split('|');
			buffs.Add(Key(fields[0]), ParseBuffs(fields[1]));
		}
		foreach (string line in Lines("Heroes")) {
			string[] fields = line.Split('|');
			Ability ability = Key(fields[0]);
			heroes.Add(ability, new HeroRule {
				NameRu = fields[1], NameEn = fields[2],
				Power = (Power)Enum.Parse(typeof(Power), fields[3]),
				Duration = Number(fields[4]), Cooldown = Number(fields[5]),
				Range = Number(fields[6]), Damage = Number(fields[7]),
				DescRu = fields[9], DescEn = fields[10]
			});
			buffs.Add(ability, ParseBuffs(fields[8]));
		}
		// Exactly 207 modifier sets and 94 heroes are required, and any other total aborts
		// loading.
		if (buffs.Count != (int)Ability.Count || heroes.Count != 94)
			throw new InvalidDataException("Grimdark: incomplete card stats or hero roster.");
	}

	private static Ability Key(string value) { return (Ability)Enum.Parse(typeof(Ability), value); }

	internal static float Number(string value) {
		return float.Parse(value, CultureInfo.InvariantCulture);
	}

	private static CardBuff[] ParseBuffs(string value) {
		// Modifiers are separated by single spaces. Two spaces in a row yield an empty token,
		// whose constructor throws.
		return value.Split(' ').Select(x => new CardBuff(x)).ToArray();
	}

	/// <summary>
	/// Throws KeyNotFoundException for an ability without a row.
	/// </summary>
	internal static CardBuff[] Buffs(Ability key) { return buffs[key]; }

	internal static bool TryGet(Ability key, out HeroRule rule) {
		return heroes.TryGetValue(key, out rule);
	}

	internal static string Describe(Ability key) {
		// Ordinary cards get a generic line, while heroes get their name, description and
		// cooldown. The cooldown is concatenated using the current culture's number format.
		if (!TryGet(key, out HeroRule rule)) return Localization.Text("Постоянные характеристики.", "Persistent stats.");
		return Localization.Text(rule.NameRu + ". " + rule.DescRu + " Перезарядка " + rule.Cooldown + " с.",
			rule.NameEn + ". " + rule.DescEn + " Cooldown " + rule.Cooldown + "s.");
	}

	/// <summary>
	/// Lazily yields the non-blank lines of the resource "Grimdark." plus name. The reader is
	/// disposed when enumeration finishes.
	/// </summary>
	private static IEnumerable<string> Lines(string name) {
		Assembly assembly = typeof(HeroRules).Assembly;
		using (StreamReader reader = new StreamReader(assembly.GetManifestResourceStream("Grimdark." + name))) {
			string line;
			while ((line = reader.ReadLine()) != null)
				if (!string.IsNullOrWhiteSpace(line)) yield return line;
		}
	}
}
}
