/*
 * Routes status afflictions between players and holds static data for ultimates, factions,
 * evolutions and faction bonus text. Inflict runs where the attacker is owned. It applies the
 * affliction directly when that machine also owns the target. Otherwise it broadcasts an RPC,
 * whose Receive handler checks every value again and lets only the target's owner call Apply.
 * Afflictions are indexes into the parallel Ru, En and Colors arrays. Progression reads
 * Cards.Specs for titles and faction indexes, and turns a Formation's fractional bonuses into
 * localized tier 3, 5 and 7 text.
 */
using System.Collections.Generic;
using HarmonyLib;
using Sonigon;
using UnboundLib;
using UnboundLib.Networking;
using UnityEngine;

namespace CyroTix
{
    internal static class BattleSystems
    {
        internal static void Inflict(Player source, Player target, Ability id, Affliction status, float seconds, float damage)
        {
            // Only the owner of the source may start an affliction, so each hit is sent once. A
            // blocking, dead or friendly target ends the call with nothing sent.
            if (!Combat.Active || !Combat.Owns(source) || !Combat.Alive(target) || !Combat.Enemy(source, target) || target.data.block.IsBlocking()) return;
            // A locally owned target is afflicted at once; any other target's owner is reached by
            // RPC with view IDs, since Player references cannot cross the network.
            if (Combat.Owns(target)) Apply(source, target, id, status, seconds, damage);
            else NetworkingManager.RPC(typeof(BattleSystems), nameof(Receive), Plugin.Point, source.data.view.ViewID, target.data.view.ViewID, (int)id, (int)status, seconds, damage);
        }
        /// <summary>
        /// Runs on every client that gets the broadcast, with the enum values sent as ints.
        /// </summary>
        [UnboundRPC] private static void Receive(int point, int sourceId, int targetId, int ability, int status, float seconds, float damage)
        {
            // The negated comparisons also reject NaN, which fails every comparison. Seconds must
            // lie in (0, 4] and damage in [0, 12]. The status must index the seven-entry name
            // array, and the ability must be known to HeroRules. A message carrying another Point
            // value is dropped.
            if (!Combat.Active || point != Plugin.Point || ability < 0 || ability >= 150 || status < 0 || status >= Ru.Length || !(seconds > 0f) || !(seconds <= 4f) || !(damage >= 0f) || !(damage <= 12f) || !HeroRules.TryGet((Ability)ability, out _)) return;
            var source = Combat.Find(sourceId);
            var target = Combat.Find(targetId);
            // Only the client that owns the target applies the affliction. Aliveness, hostility
            // and blocking are checked again here, because they may have changed while the message
            // was in transit.
            if (Combat.Owns(target) && Combat.Alive(target) && Combat.Enemy(source, target) && !target.data.block.IsBlocking()) Apply(source, target, (Ability)ability, (Affliction)status, seconds, damage);
        }

        private static void Apply(Player source, Player target, Ability id, Affliction status, float seconds, float damage)
        {
            // The affliction component is attached to the target, and the hit is recorded with its
            // source and ability.
            Combat.Attach(target).AddAffliction(source, id, status, seconds, damage);
            // The visual index is the status offset by 7, so status 0 gives 7 and status 6 gives
            // 13.
            HeroVisuals.Attach(id, target, 7 + (int)status, seconds);
        }

        /// <summary>
        /// Seven abilities have an ultimate. Each one carries Russian and English names and
        /// descriptions, the affliction it inflicts and a float value.
        /// </summary>
        internal static readonly Dictionary<Ability, Ultimate> Ultimates = new Dictionary<Ability, Ultimate>
        {
            [Ability.Mortarion] = new Ultimate("Сад Нургла", "Garden of Nurgle", "Поднимает облако яда в указанной точке.", "Raises a poison cloud at the aimed position.", Affliction.Poison, 4.4f),
            [Ability.Vulkan] = new Ultimate("Горнило Ноктюрна", "Nocturne Forge", "Поджигает землю и врагов.", "Ignites the ground and enemies.", Affliction.Burn, 3.3f),
            [Ability.Imotekh] = new Ultimate("Гроза Саутеха", "Sautekh Tempest", "Разворачивает поле молний, замедляющее стрельбу.", "Creates a lightning field that slows enemy fire.", Affliction.Shock, 4.5f),
            [Ability.Magnus] = new Ultimate("Око Просперо", "Eye of Prospero", "Варп-аномалия стягивает врагов и ослабляет их выстрелы.", "A warp anomaly pulls enemies in and weakens their shots.", Affliction.Warp, 4.0f),
            [Ability.SilentKing] = new Ultimate("Погребальный пилон", "Sepulchral Pylon", "Некронское поле разлагает материю и снижает лечение.", "A Necron field decays matter and suppresses healing.", Affliction.Decay, 4.0f),
            [Ability.Angron] = new Ultimate("Мясорубка Кхорна", "Khorne's Slaughter", "Кровавая волна ранит и отбрасывает ближайших врагов.", "A blood wave wounds and knocks back nearby foes.", Affliction.Bleed, 4.9f),
            [Ability.Trazyn] = new Ultimate("Камера вне времени", "Timeless Vault", "Создаёт поле сильного замедления.", "Creates a field of heavy slowing.", Affliction.Slow, 4.0f)
        };
        /// <summary>
        /// Ru, En and Colors are parallel arrays of seven entries, indexed by affliction status.
        /// Receive uses Ru.Length as its upper bound for status.
        /// </summary>
        internal static readonly string[] Ru = { "Горение", "Яд", "Замедление", "Разряд", "Кровотечение", "Разложение", "Варп-искажение" };
        internal static readonly string[] En = { "Burn", "Poison", "Slow", "Shock", "Bleed", "Decay", "Warp Distortion" };
        internal static readonly Color[] Colors = { new Color(1.00f, 0.53f, 0.18f), new Color(0.66f, 0.92f, 0.15f), new Color(0.39f, 0.85f, 1.00f), new Color(0.46f, 0.70f, 1.00f), new Color(1.00f, 0.29f, 0.28f), new Color(0.27f, 1.00f, 0.46f), new Color(0.95f, 0.45f, 1.00f) };
    }

    /// <summary>
    /// Fractional stat bonuses for one faction. For example, 0.08 in Hp is shown as +8%, while
    /// Regen is an absolute amount shown as HP/s.
    /// </summary>
    internal readonly struct Formation
    {
        internal readonly string Ru;
        internal readonly string En;
        internal readonly float Hp;
        internal readonly float Damage;
        internal readonly float Rate;
        internal readonly float Speed;
        internal readonly float Regen;
        /// <summary>
        /// The bonus granted at the 5 tier, which Explain prints as "+N%".
        /// </summary>
        internal readonly float Second;

        internal Formation(string ru, string en, float hp, float damage, float rate, float speed, float regen, float second)
        {
            Ru = ru;
            En = en;
            Hp = hp;
            Damage = damage;
            Rate = rate;
            Speed = speed;
            Regen = regen;
            Second = second;
        }

        /// <summary>
        /// Picks the Russian or English name through Localization.Text.
        /// </summary>
        internal string Name => Localization.Text(Ru, En);
    }

    internal static class Progression
    {
        /// <summary>
        /// There are thirteen entries. Their position is the faction index taken from Cards.Specs
        /// and passed to Explain.
        /// </summary>
        internal static readonly Formation[] Factions =
        {
            new Formation("Космодесант", "Space Marines", .08f, .04f, 0f, 0f, 0f, .10f),
            new Formation("Хаос", "Chaos", 0f, .10f, 0f, 0f, 0f, .16f),
            new Formation("Орки", "Orks", 0f, .06f, .08f, 0f, 0f, .14f),
            new Formation("Некроны", "Necrons", .12f, 0f, 0f, 0f, 1.5f, .15f),
            new Formation("Тираниды", "Tyranids", .06f, 0f, 0f, .08f, 0f, .12f),
            new Formation("Астра Милитарум", "Astra Militarum", 0f, .06f, .07f, 0f, 0f, .10f),
            new Formation("Эльдары", "Aeldari", 0f, 0f, 0f, .13f, 0f, .12f),
            new Formation("Тау", "T'au", 0f, .07f, .05f, 0f, 0f, .14f),
            new Formation("Адептус Механикус", "Adeptus Mechanicus", 0f, 0f, .10f, 0f, .8f, .12f),
            new Formation("Адепта Сороритас", "Adepta Sororitas", .09f, 0f, 0f, 0f, 1f, .12f),
            new Formation("Арлекины", "Harlequins", 0f, 0f, 0f, .10f, 0f, .12f),
            new Formation("Друкхари", "Drukhari", 0f, .08f, 0f, 0f, 0f, .13f),
            new Formation("Дети Императора", "Emperor's Children", 0f, 0f, 0f, .09f, 0f, .13f),
        };

        /// <summary>
        /// The set of abilities that can evolve.
        /// </summary>
        internal static readonly HashSet<Ability> Evolves = new HashSet<Ability>
        {
            Ability.Bolter,Ability.TerminatorArmor,Ability.Necrodermis,Ability.Dakka,Ability.Plasma,
            Ability.ShurikenCatapult,Ability.PulseCarbine,Ability.ArcRifle,Ability.SacredFlamer,Ability.Chitin,Ability.Warp,
            Ability.Sanguinius,Ability.Magnus,Ability.Mortarion,
            Ability.Ghazghkull,Ability.Imotekh,Ability.SilentKing,Ability.Farsight,Ability.Eldrad,
            Ability.Cawl,Ability.Celestine,Ability.Yarrick,
        };

        /// <summary>
        /// Each entry maps a current ability to its successor, with a localized name for the
        /// pairing.
        /// </summary>
        internal static readonly (Ability Current, Ability Next, string Ru, string En)[] Pairs =
        {
            (Ability.Sanguinius, Ability.Dante, "Крылья Баала", "Wings of Baal"),
            (Ability.Magnus, Ability.Ahriman, "Архив Просперо", "Prospero Archive"),
            (Ability.Mortarion, Ability.Typhus, "Завет чумы", "Plague Covenant"),
            (Ability.Ghazghkull, Ability.Grotsnik, "Орочья сварка", "Ork Engineering"),
            (Ability.Trazyn, Ability.Imotekh, "Династический архив", "Dynastic Archive"),
            (Ability.Yarrick, Ability.Guilliman, "Оборона Империума", "Imperial Defence"),
        };
        /// <summary>
        /// A spec with no Russian title falls back to the Russian entry in Localization.Legacy at
        /// the same index.
        /// </summary>
        internal static string Title(Ability id) { var s = Cards.Specs[(int)id]; return Localization.Text(s.RussianTitle ?? Localization.Legacy[(int)id].Ru, s.Title); }
        internal static int Faction(Ability id) { return Cards.Specs[(int)id].Faction; }
        /// <summary>
        /// An index outside 0 to 12 throws, because it goes straight into Factions.
        /// </summary>
        internal static string Explain(int faction)
        {
            var f = Factions[faction];
            var bonus = new List<string>();
            // Only nonzero bonuses are listed. Space Marines give a health label followed by
            // "+8%", because the "+0%" format multiplies 0.08 by 100.
            if (f.Hp > 0f) bonus.Add(new CardBuff("h", f.Hp * 100f).Display().stat + " " + f.Hp.ToString("+0%"));
            if (f.Damage > 0f) bonus.Add(new CardBuff("d", f.Damage * 100f).Display().stat + " " + f.Damage.ToString("+0%"));
            if (f.Rate > 0f) bonus.Add(new CardBuff("f", f.Rate * 100f).Display().stat + " " + f.Rate.ToString("+0%"));
            if (f.Speed > 0f) bonus.Add(new CardBuff("m", f.Speed * 100f).Display().stat + " " + f.Speed.ToString("+0%"));
            // Regen is shown without a percentage. For example, Necrons' 1.5 becomes "+1.5 HP/s"
            // and 1f becomes "+1 HP/s".
            if (f.Regen > 0f) bonus.Add("+" + f.Regen.ToString("0.#") + Localization.Text(" ОЗ/с", " HP/s"));
            // Builds three lines. Faction 10 (Harlequins) adds jump and movement text at tier 5,
            // and factions 11 and 12 add fire rate text. For Necrons the text starts "3: <health>
            // +12%, +1.5 HP/s" and then "5: ... +15%".
            return "3: " + string.Join(", ", bonus) + "\n5: " + Localization.Text("урон и толчок способностей и особых снарядов ", "ability and special ammo damage and force ") + f.Second.ToString("+0%") + (faction == 10 ? Localization.Text(", прыжок +12%, движение +6%", ", jump +12%, movement +6%") : faction == 11 || faction == 12 ? Localization.Text(", скорострельность +9%", ", fire rate +9%") : "") + Localization.Text("\n7 (минимум 5 разных): +8% к силе способности, +20% к её длительности, +9% к силе особых снарядов", "\n7 (at least 5 distinct): +8% ability power, +20% duration, +9% special ammo power");
        }
    }
}
