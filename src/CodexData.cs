/*
 * Builds the data behind the card codex: which abilities are registered and may be shown, how each
 * is classed and filtered, the draw odds for each card, pairing links and a rough stat multiplier
 * summary for a set of cards. Registered keeps cached arrays and rebuilds them only when the
 * registered count or the reveal state of two divine cards changes. Type and Links are computed
 * lazily on first use and then kept. Chances and Estimate recompute on every call from the current
 * draft weights and buff tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyroTix
{
    internal static class CodexData
    {
        private static Ability[] registered = Array.Empty<Ability>();
        private static Ability[] visible = Array.Empty<Ability>();
        /// <summary>
        /// The value -1 marks "never computed", so the first Registered call rebuilds both arrays;
        /// discovery holds the two-bit reveal mask from the last filtering.
        /// </summary>
        private static int rosterCount = -1, discovery = -1;
        /// <summary>
        /// Falls back to the first item of the legacy localization entry when the spec has no
        /// Russian title; both tables are indexed by the ability's numeric value.
        /// </summary>
        internal static string Russian(Ability id) => Cards.Specs[(int)id].RussianTitle ?? Localization.Legacy[(int)id].Item1;
        internal static Ability[] Registered()
        {
            // Bit 1 is set when DarkKing can be revealed and bit 2 for DarkAgeHumanity, so the
            // mask runs 0 to 3 and changes whenever either reveal state flips.
            int knowledge = (DivineDraft.CanReveal(Ability.DarkKing) ? 1 : 0) | (DivineDraft.CanReveal(Ability.DarkAgeHumanity) ? 2 : 0);
            // Rebuilds only when the registered count differs from the cached count.
            if (rosterCount != AdminTerminal.RegisteredCount)
            {
                rosterCount = AdminTerminal.RegisteredCount;
                registered = Enumerable.Range(0, (int)Ability.Count).Select(i => (Ability)i).Where(id => AdminTerminal.Registered(id)).ToArray();
                // Resetting discovery forces the visible list to be refiltered from the new
                // registered list below, even if the reveal mask is unchanged.
                discovery = -1;
            }
            if (knowledge != discovery)
            {
                discovery = knowledge;
                // Callers receive the cached visible array itself, and it stays the same until a
                // count or mask change triggers a rebuild.
                visible = registered.Where(DivineDraft.CanReveal).ToArray();
            }
            return visible;
        }
        /// <summary>
        /// Unity's bool conversion drops missing cards and missing players, cards without a
        /// GrimdarkCard component are skipped, and a missing player yields an empty array.
        /// </summary>
        internal static Ability[] Owned(Player player) => player
            ? player.data.currentCards.Where(c => c).Select(c => c.GetComponent<GrimdarkCard>()).Where(c => c).Select(c => c.Ability).ToArray()
            : Array.Empty<Ability>();
        /// <summary>
        /// Classifies all 207 ids on the first Type call, so the result reflects DivineDraft and
        /// HeroRules state at that moment.
        /// </summary>
        private static readonly System.Lazy<string[]> types = new System.Lazy<string[]>(() => Enumerable.Range(0, (int)Ability.Count).Select(i => Classify((Ability)i)).ToArray());
        internal static string Type(Ability id) => types.Value[(int)id];
        /// <summary>
        /// Any ability not listed returns an empty string.
        /// </summary>
        internal static string Chronicle(Ability id) => id switch
        {
            Ability.Sanguinius => "Крылатый примарх IX легиона, Кровавых Ангелов. Погиб в поединке с Хорусом на борту флагмана Воителя во время Ереси.",
            Ability.Horus => "Воитель возглавил мятеж против Императора. Последний поединок Сангвиния с ним произошёл на флагмане Воителя.",
            Ability.Dante => "Магистр Кровавых Ангелов на протяжении долгих веков. Его орден ведёт родословную от Сангвиния.",
            Ability.Trazyn => "Владыка Солемнаса собирает свидетельства истории галактики в Призматических галереях.",
            Ability.Orikan => "Некронский прорицатель. Его соперничество с Тразином описано в романе Роберта Рата «Бесконечный и Божественный».",
            Ability.Yarrick => "Комиссар Астра Милитарум прославился обороной улья Аид во Второй войне за Армагеддон.",
            Ability.Ghazghkull => "Орочий военачальник и давний противник Яррика. Нападал на Армагеддон во Второй и Третьей войнах.",
            _ => ""
        };
        /// <summary>
        /// Checks run in priority order: absolute, divine, hero, then keyword matches on the
        /// lowercase Russian title. Armour words are tested before weapon words, so a title that
        /// contains both is classed as armour, and anything that matches neither falls through to
        /// technology.
        /// </summary>
        private static string Classify(Ability id)
        {
            if (DivineDraft.IsAbsolute(id)) return "Абсолютная карта";
            if (DivineDraft.IsDivine(id)) return "Божество";
            if (HeroRules.TryGet(id, out _)) return "Персонаж";
            string t = Russian(id).ToLowerInvariant();
            if (new[] { "брон", "щит", "доспех", "поле", "костюм", "хитин", "шлем" }.Any(t.Contains)) return "Броня";
            if (new[] { "болт", "пуш", "пистолет", "винтов", "карабин", "клин", "копь", "меч", "огнем", "лаз", "гранат", "катапульт", "плазма", "мельта", "молот", "освежеватель", "нейродеструктор", "кавил", "каливер", "кулак", "бластмастер" }.Any(t.Contains)) return "Оружие";
            return "Технология";
        }
        /// <summary>
        /// Bits 0 to 3 pick a buff kind by position in "dhfm" (bit 2 selects 'f') and accept an id
        /// whose buffs include a positive amount of that kind. Bits 4 to 9 test hero status,
        /// character ammo, summoning, a fixed four-id set, flight and movement powers. Any other
        /// bit accepts every id.
        /// </summary>
        internal static bool Filter(Ability id, int bit)
        {
            // rule is read only when hero is true, in bits 8 and 9.
            bool hero = HeroRules.TryGet(id, out HeroRule rule);
            if (bit is >= 0 and < 4) return HeroRules.Buffs(id).Any(b => b.Kind == "dhfm"[bit] && b.Amount > 0f);
            return bit switch
            {
                4 => hero, 5 => CharacterAmmo.TryGet(id, out _),
                6 => CombatState.CanSummon(id), 7 => id is Ability.Lucius or Ability.Celestine or Ability.Yvraine or Ability.Ynnead,
                8 => hero && rule.Flight, 9 => hero && (rule.Power is Power.Portal or Power.GodBlink or Power.Rewind or Power.Mirage
                                                                  || id is Ability.Lion or Ability.Obyron), _ => true,
            };
        }
        /// <summary>
        /// Returns, for each card spec, its own draw chance (zero when the owner may not draw it),
        /// its tier's total chance and the number of allowed cards in that tier. Absolute cards use
        /// a fixed tiny chance each, and regular tiers share the remainder by weight.
        /// </summary>
        internal static (float Chance, float Tier, int Count)[] Chances(Player owner)
        {
            var allowed = DivineDraft.AvailableCards(owner);
            var counts = new int[8];
            // counts[t] is the number of allowed cards in tier t; index 7 holds absolute cards.
            for (int i = 0; i < allowed.Length; i++) if (allowed[i]) counts[(int)Cards.Specs[i].Tier]++;
            var weights = DivineDraft.CurrentWeights;
            // Only tiers with at least one allowed card contribute weight, so an empty tier takes
            // no probability.
            float total = Enumerable.Range(0, 7).Where(i => counts[i] > 0).Sum(i => weights[i]);
            return Cards.Specs.Select((spec, i) =>
            {
                int tier = (int)spec.Tier, count = counts[tier], regular = counts.Take(7).Sum(), absolute = counts[7];
                if (spec.Tier == Tier.Absolute)
                {
                    // Example: three allowed absolute cards and no allowed regular cards give each
                    // absolute card 1/3. With any regular card allowed, each absolute card gets
                    // one in a million.
                    float unit = count == 0 ? 0f : regular == 0 ? 1f / count : 1f / 1000000f;
                    return (allowed[i] ? unit : 0f, count * unit, count);
                }
                // Example: weights 3 and 1 over two non-empty tiers give 0.75 and 0.25. When the
                // total weight is zero, a tier gets its share of the regular card count instead,
                // so 2 of 8 cards gives 0.25.
                float tierChance = total > 0f && count > 0 ? weights[tier] / total : total <= 0f && regular > 0 ? (float)count / regular : 0f;
                // Each allowed absolute card removes one millionth from every regular tier. For an
                // empty tier, count is zero and unitChance is NaN, but no card there is allowed,
                // so the returned chance is zero.
                tierChance *= 1f - absolute / 1000000f;                    float unitChance = tierChance / count;
                return (allowed[i] ? unitChance : 0f, tierChance, count);
            }).ToArray();
        }        internal readonly struct Link
        {
            internal readonly Ability A, B;
            internal readonly string Group, Text, Name;
            internal Link(Ability a, Ability b, string group, string name, string text) { A = a; B = b; Group = group; Name = name; Text = text; }
            internal bool Hybrid => Group == "Гибридные снаряды";
            /// <summary>
            /// Hybrid links follow the hybrid setting, and links that are neither hybrids nor
            /// relics are always enabled. Relics need faction synergy, and while the factions
            /// crusade feature is on, only relics whose first ability is Magnus or Trazyn stay
            /// enabled.
            /// </summary>
            internal bool Enabled => Hybrid ? Plugin.Hybrids : Group != "Реликвии" || (Plugin.FactionSynergy && (A == Ability.Magnus || A == Ability.Trazyn || !CrusadeSettings.Has(CrusadeFeature.Factions)));
        }
        /// <summary>
        /// Built once on first use, keeping only links whose two abilities are both in the active
        /// deck at that moment.
        /// </summary>
        private static readonly System.Lazy<Link[]> links = new System.Lazy<Link[]>(() => ReadLinks().Where(link => ActiveDeck.Includes(link.A) && ActiveDeck.Includes(link.B)).ToArray());
        internal static Link[] Links() => links.Value;
        private static IEnumerable<Link> ReadLinks()
        {
            // Every progression pair becomes a character link with the same fixed bonus text.
            foreach (var pair in Progression.Pairs)
                yield return new Link(pair.Item1, pair.Item2, "Персонажи", pair.Item3, "+12% к силе способностей и связанных попаданий. Дальность и длительность способностей +10%.");
            yield return Relic(Ability.Lucius, Ability.PhoenixBlade, "Клинок Люция", "+8 п. п. к бонусу урона формации.");
            yield return Relic(Ability.Farsight, Ability.XV8, "Костюм Фарсайта", "+7 п. п. к бонусу здоровья, +8% к прыжку.");
            yield return Relic(Ability.Magnus, Ability.ForceStaff, "Посох Магнуса", "+12 п. п. к усилению особых снарядов Магнуса.");
            yield return Relic(Ability.Trazyn, Ability.ScarabRelic, "Экспонаты Тразина", "Перезарядка стазисной ловушки ×0,83. Куб времени даёт тот же эффект.");
            yield return Relic(Ability.Trazyn, Ability.ChronometricCube, "Экспонаты Тразина", "Перезарядка стазисной ловушки ×0,83. Скарабей даёт тот же эффект.");
            // Adds one holofield relic for each hero ability whose faction index is 10.
            foreach (Ability id in Enumerable.Range(0, (int)Ability.Count).Select(i => (Ability)i).Where(id => Progression.Faction(id) == 10 && HeroRules.TryGet(id, out _)))
                yield return Relic(id, Ability.Holofield, "Голографический танец", "+8 п. п. к движению формации. Достаточно одного именного Арлекина.");
            yield return Hybrid(Ability.Magnus, Ability.Ahriman, "Осколки Варпа", "Добавляет три самонаводящихся осколка при попадании. Урон каждого использует ×0,8 от расчётного дополнительного урона.");
            yield return Hybrid(Ability.Mortarion, Ability.Typhus, "Усиленная чума", "Облако на 2,8 с вместо 2,1 с. Параметр дозы 3,2 вместо 2,6.");
            yield return Hybrid(Ability.Lucius, Ability.Fulgrim, "Клинки наслаждений", "Прямое попадание наносит ещё ×0,63 расчётного дополнительного урона.");
            yield return Hybrid(Ability.SilentKing, Ability.Imotekh, "Проводящий гаусс", "Основная и прошитая цели получают электрический статус на 1,25 с.");
            yield return Hybrid(Ability.DeathJester, Ability.Solitaire, "Режущие голограммы", "Множитель дополнительного урона осколков ×1,13 вместо ×0,87.");
        }
        private static Link Relic(Ability a, Ability b, string title, string text) => new Link(a, b, "Реликвии", title, text);
        /// <summary>
        /// Appends a shared closing sentence to every hybrid description.
        /// </summary>
        private static Link Hybrid(Ability a, Ability b, string title, string text) => new Link(a, b, "Гибридные снаряды", title, text + " Гибридные снаряды действуют при выборе первого персонажа.");
        /// <summary>
        /// Multiplies percentage buffs into a factor for each of the ten stat letters and sums
        /// magazine, regeneration and size buffs separately. It then applies Progression bonuses to
        /// five factors and to regeneration. Example: two +20 'd' buffs give 1.2 × 1.2 = 1.44, not
        /// 1.4.
        /// </summary>
        internal static string[] Estimate(Ability[] ids)
        {
            const string stats = "dhfmjprkeb";
            var factors = stats.ToDictionary(c => c, _ => 1f);
            float regen = 0f, pull = 0f; int stock = 0;
            foreach (Ability id in ids) foreach (CardBuff buff in HeroRules.Buffs(id))
                {
                    float value = PowerProfiles.StatAmount(id, buff);
                    // Kinds outside the ten stat letters leave the factors untouched here.
                    if (factors.ContainsKey(buff.Kind)) factors[buff.Kind] *= 1f + value / 100f;
                    if (buff.Kind == 'a') stock += Mathf.RoundToInt(value);
                    if (buff.Kind == 'g') regen += value;
                    if (buff.Kind == 'z') pull += value / 100f;
                }
            // Duplicate ids count once for faction totals and bonuses, but each copy's buffs were
            // already applied above.
            var selected = new HashSet<Ability>(ids);
            int[] factions = new int[Progression.Factions.Length];
            foreach (Ability id in selected) factions[Progression.Faction(id)]++;
            var bonus = Progression.Bonuses(selected, factions);
            // Tuple items map to stats as follows: 1 to 'h', 2 to 'd', 3 to 'f', 4 to 'm' and 6 to
            // 'j', while item 5 is added to regeneration.
            factors['h'] *= 1f + bonus.Item1; factors['d'] *= 1f + bonus.Item2; factors['f'] *= 1f + bonus.Item3;
            factors['m'] *= 1f + bonus.Item4; factors['j'] *= 1f + bonus.Item6; regen += bonus.Item5;
            // Stat labels come from displaying a zero-amount CardBuff, and the magazine line
            // appears only when the summed stock is nonzero.
            return factors.Select(p => $"{new CardBuff(p.Key.ToString(), 0f).Display().stat} ×{p.Value:0.###}")
                .Concat(stock != 0 ? new[] { $"Магазин +{stock}" } : Array.Empty<string>())
                        .Concat(new[] { $"Дополнительное восстановление {regen:0.##} ОЗ/с", $"Добавка к размеру снаряда {pull:+0.##;-0.##;0}" }).ToArray();
        }
    }
}
