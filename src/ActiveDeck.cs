/*
 * Describes whether an ability action is ready and formats that as a caption, and keeps the fixed
 * set of catalogue abilities that are playable now, queried through Includes. The set is built
 * once in the static constructor and is not changed afterwards.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyroTix
{
	/// <summary>Readiness of an ability action, with its wait and repeat caption.</summary>
	internal readonly struct AbilityAvailability
	{
		internal readonly string Reason;
		internal readonly float Wait;
		/// <summary>
		/// A null or empty reason means ready; any other text is the blocking reason.
		/// </summary>
		internal bool Ready => string.IsNullOrEmpty(Reason);
		internal readonly float RepeatTime;
		internal readonly int Repeats;
		internal AbilityAvailability(string reason = "", float wait = 0f, int repeats = 0, float repeatWindow = 0f)
		{
			this.Reason = reason;
			this.Wait = wait;
			this.Repeats = repeats;
			this.RepeatTime = repeatWindow;
		}
		/// <summary>
		/// Ready with repeats shows the count and repeat time, ready without shows the ready text;
		/// otherwise the reason, followed by the wait when it is positive. Times use the 0.#
		/// format, so 1.5 keeps one decimal and 2.0 prints as 2.
		/// </summary>
		internal string Caption => Ready
			? Repeats > 0 ? $"×{Repeats} · {RepeatTime:0.#} с" : "Готово"
			: Wait > 0f ? $"{Reason} {Wait:0.#} с" : Reason;
	}

	/// <summary>The Warhammer catalogue can extend beyond the released roster; only these entries are playable now.</summary>
	internal static class ActiveDeck
	{
		/// <summary>
		/// The set lists 25 entries up to ForceStaff and 63 from Yarrick on, 88 in all; these
		/// constants match that split only by hand, as nothing derives them from the set.
		/// </summary>
		internal const int ItemCount = 25;
		internal const int Count = 88;
		internal const int NamedCount = 63;
		private static readonly HashSet<Ability> included;

		static ActiveDeck()
		{
			included = new HashSet<Ability>
			{
				Ability.Bolter, Ability.HeavyBolter, Ability.Plasma, Ability.MeltaGun,
				Ability.Lascannon, Ability.RailRifle, Ability.Gauss, Ability.ShurikenCatapult,
				Ability.ArcRifle, Ability.SacredFlamer, Ability.Chainsword, Ability.PowerFist,
				Ability.ThunderHammer, Ability.PhoenixBlade, Ability.TerminatorArmor,
				Ability.Necrodermis, Ability.StormShield, Ability.XV8, Ability.Chitin,
				Ability.Dakka, Ability.Holofield, Ability.Omnissiah, Ability.Markerlight,
				Ability.ThroneShard, Ability.ForceStaff,
				Ability.Yarrick, Ability.Trazyn, Ability.Orikan, Ability.Ghazghkull,
				Ability.Guilliman, Ability.Lion, Ability.Sanguinius, Ability.Abaddon,
				Ability.Magnus, Ability.Angron, Ability.Mortarion, Ability.Curze,
				Ability.Cain, Ability.Cawl, Ability.Celestine, Ability.Imotekh,
				Ability.SilentKing, Ability.Farsight, Ability.Sigismund, Ability.Dorn,
				Ability.Vulkan, Ability.Russ, Ability.Corax, Ability.Perturabo,
				Ability.Fulgrim, Ability.Ahriman, Ability.Lucius, Ability.Kharn,
				Ability.Typhus, Ability.Dante, Ability.Mephiston, Ability.Eldrad,
				Ability.Yvraine, Ability.Snikrot, Ability.Shadowsun, Ability.Swarmlord,
				Ability.Cegorach, Ability.Solitaire, Ability.Shadowseer, Ability.DeathJester,
				Ability.Lelith, Ability.Vect, Ability.Drazhar, Ability.Malcador, Ability.Draigo,
				Ability.Imperator, Ability.Khorne, Ability.Nurgle, Ability.Tzeentch,
				Ability.Slaanesh, Ability.VoidDragon, Ability.Nightbringer, Ability.Deceiver,
				Ability.Khaine, Ability.Ynnead,
				Ability.DarkKing, Ability.DarkAgeHumanity, Ability.Karamazov,
				Ability.Tiberos, Ability.Belakor, Ability.HorusAscended,
				Ability.Thunderfang, Ability.Crookeye,
			};
		}
		/// <summary>
		/// Any ability not in the set is treated as not playable.
		/// </summary>
		internal static bool Includes(Ability id) => included.Contains(id);
	}
}
