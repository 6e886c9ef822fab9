/*
 * Loads an embedded table giving named heroes a cast signature and an ammo signature, and provides
 * Russian detail text for each. HeroRework.Read depends on HeroRules.Read having run: each row
 * must name a hero HeroRules already knows. The total must equal that hero count minus one, so
 * exactly one hero is left without a signature. Lookups go through TryGet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CyroTix {
/// <summary>Cast and ammo signatures of named heroes.</summary>
internal sealed class HeroSignature {
	internal readonly string Skill;
	internal readonly string Ammo;
	internal readonly SignatureCast Cast;
	internal readonly SignatureImpact Impact;

	/// <summary>
	/// Expects "ability|skill|cast|ammo|impact". Field 0 is read by HeroRework.Read, and an unknown
	/// cast or impact name makes Enum.Parse throw.
	/// </summary>
	internal HeroSignature(string[] fields) {
		Skill = fields[1];
		Cast = (SignatureCast)Enum.Parse(typeof(SignatureCast), fields[2]);
		Ammo = fields[3];
		Impact = (SignatureImpact)Enum.Parse(typeof(SignatureImpact), fields[4]);
	}

	/// <summary>
	/// Indexes by the cast value's ordinal into 11 texts in declaration order, so a value outside 0
	/// to 10 throws. Every get allocates a new array.
	/// </summary>
	internal string SkillDetails {
		get { return new[] {
		"Щит на 16 ОЗ на 2,5 с. При разрушении отбрасывает врагов.",
		"Ставит ловушку по прицелу на 2,6 с. Ловушка останавливает первого врага.",
		"Рывок на дистанцию до 4,4. Разрез поражает цели вдоль пути.",
		"Три отдельные атаки по зафиксированному направлению с шагом 0,19 с.",
		"Безопасный скачок по прицелу. Точка ухода через 0,24 с выпускает импульс.",
		"Гравитационный узел притягивает цели и наносит урон в течение 2,7 с.",
		"Расширяющееся облако наносит периодический урон на протяжение 3 с.",
		"Помечает область по прицелу. Через 0,46 с она вспыхивает и обжигает цели.",
		"Разряд поражает ближайшую видимую цель и перескакивает на вторую.",
		"Энергетический захват наносит урон видимой цели и притягивает её.",
			"Удар по ближайшей цели возвращает владельцу до 8 ОЗ."}[(int)Cast]; }
	}

	/// <summary>
	/// Indexes by the impact ordinal into 13 texts, so a value outside 0 to 12 throws.
	/// </summary>
	internal string AmmoDetails {
		get { return new[] {
			"Прямое попадание ненадолго замедляет цель.",
			"После попадания отмечает место и через 0,38 с поражает всех, кто остался рядом.",
		"Оставляет отложенный направленный разрез вдоль траектории.",
		"Рассыпает три короткоживущих осколка, которые не делятся повторно.",
		"Выпускает два слабых осколка, ищущих соседние цели.",
			"Притягивает не более двух врагов к месту удара.",
			"Оставляет небольшое облако заражения на 1,5 с.",
			"Прямое попадание вызывает кровотечение на 1,2 с.",
			"Прямое попадание поджигает цель на 1,2 с.",
			"Прямое попадание пробивает по линии до одной дополнительной цели.",
			"При попадании снижает скорострельность цели электрическим статусом.",
			"Прямое попадание временно ослабляет лечение цели.",
			"Излучает короткую резонансную волну от места попадания."}[(int)Impact]; }
	}
}

internal static class HeroRework {
	private static readonly Dictionary<Ability, HeroSignature> entries = new Dictionary<Ability, HeroSignature>();

	internal static void Read() {
		using (StreamReader reader = new StreamReader(typeof(HeroRework).Assembly.GetManifestResourceStream("Grimdark.HeroRework"))) {
			string line;
			while ((line = reader.ReadLine()) != null) {
				if (string.IsNullOrWhiteSpace(line)) continue;
				string[] fields = line.Split('|');
				Ability ability = (Ability)Enum.Parse(typeof(Ability), fields[0]);
				// A row for an ability without a hero rule aborts loading, and a repeated ability
				// throws from Add.
				if (!HeroRules.TryGet(ability, out _)) throw new InvalidDataException("Signature on ordinary card: " + ability);
				entries.Add(ability, new HeroSignature(fields));
			}
		}
		// Must equal the HeroRules hero count minus one, so exactly one named hero has no row.
		if (entries.Count != HeroRules.NamedCount - 1) throw new InvalidDataException("Incomplete signature roster.");
	}

	internal static bool TryGet(Ability id, out HeroSignature entry) { return entries.TryGetValue(id, out entry); }
}
}
