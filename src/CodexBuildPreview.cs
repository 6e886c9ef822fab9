/*
 * Builds a what-if preview of a card build for the codex. The constructor reads the owned
 * abilities once and precomputes what Forecast compares against: distinct and copy counts per
 * legacy faction, crusade faction counts and levels, the visible synergy combinations in display
 * order, and the cards that would finish an enabled synergy. Forecast then recomputes each figure
 * as if one more card were added and turns the differences into text lines. When a faction level
 * rises, it calls FormationDelta to compare stat totals. Combination gives bond rules and two-card
 * codex links one shared shape.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnboundLib;
using UnityEngine;

namespace CyroTix
{
    /// <summary>
    /// All fields are assigned only in the constructor, so a changed build needs a new preview.
    /// </summary>
    internal sealed class CodexBuildPreview
    {
        internal readonly HashSet<Ability> Owned;
        internal readonly Combination[] Combinations;
        internal readonly (Combination Rule, int Count, int Stage)[] Ordered;
        private readonly HashSet<Ability> completes;
        /// <summary>
        /// Both are indexed by Progression faction: legacyCopies counts every copy in the input,
        /// and legacyDistinct counts only distinct abilities.
        /// </summary>
        private readonly int[] legacyDistinct, legacyCopies;
        /// <summary>
        /// Covers crusade factions 0..14 and counts distinct cards only, because it is built from
        /// Owned; factionLevels holds the level each count reaches.
        /// </summary>
        internal readonly int[] FactionCounts;
        private readonly int[] factionLevels;
        private readonly bool factions;
        internal CodexBuildPreview(IEnumerable<Ability> ids)
        {
            // ids is enumerated once. built keeps duplicates for the copy counts, while Owned
            // drops them.
            Ability[] built = ids.ToArray();
            Owned = new HashSet<Ability>(built);
            legacyCopies = new int[Progression.Factions.Length];
            legacyDistinct = new int[legacyCopies.Length];
            foreach (Ability hero in built) legacyCopies[Progression.Faction(hero)]++;
            foreach (Ability hero in Owned) legacyDistinct[Progression.Faction(hero)]++;
            factions = CrusadeSettings.Has(CrusadeFeature.Factions);
            FactionCounts = Enumerable.Range(0, 15)
                .Select(index => CrusadeFormation.CountCards(Owned, index)).ToArray();
            factionLevels = FactionCounts.Select((count, index) => CrusadeFormation.Level(index, count)).ToArray();
            Combinations = VisibleCombinations().ToArray();
            Ordered = Combinations
                .Select(rule => { int present = rule.Count(Owned), left = rule.Required.Length - present;
                    // Rank 4 is secret, 0 is enabled and complete, 1 is one card missing, 2 is
                    // partly owned, and 3 is nothing owned. A complete but disabled rule falls to
                    // 2, because rank 0 also requires Enabled.
                    int rank = rule.Secret ? 4 : rule.Enabled && left == 0 ? 0 : left == 1 ? 1 : present > 0 ? 2 : 3;
                    return (rule, present, rank); })
                .OrderBy(row => row.rank)
                .ThenBy(row => row.rule.Required.Length - row.present)
                .ThenBy(row => row.rule.Name)
                .ToArray();
            // Enabled rules missing exactly one card add that card to completes, which backs
            // CanComplete; secret rules count too.
            completes = new HashSet<Ability>(Ordered.Where(row => row.Rule.Enabled && row.Count == row.Rule.Required.Length - 1)
                .SelectMany(row => row.Rule.Required).Where(id => !Owned.Contains(id)));
        }
        private static IEnumerable<Combination> VisibleCombinations()
        {
            // One setting enables or disables every bond rule, while each link carries its own
            // Enabled flag.
            bool enabled = CrusadeSettings.Has(CrusadeFeature.Bonds);
            for (int i = 0; i < CrusadeBonds.Rules.Length; i++) {
                CrusadeBonds.Rule rule = CrusadeBonds.Rules[i];
                // A bond is shown only when it is visible and every required card can be revealed.
                if (CrusadeBonds.Visible(i) && rule.Required.All(DivineDraft.CanReveal))
                    yield return new Combination(rule.Name, rule.Effect, rule.Required, rule.Secret, enabled);
            }
            CodexData.Link[] links = CodexData.Links();
            for (int i = 0; i < links.Length; i++) {
                CodexData.Link link = links[i];
                if (!DivineDraft.CanReveal(link.A) || !DivineDraft.CanReveal(link.B)) continue;
                yield return new Combination(link.Name, link.Text, new[] { link.A, link.B }, false,
                    link.Enabled, link.Hybrid ? link.A : Ability.Count);
            }
        }
        internal bool CanComplete(Ability id) => completes.Contains(id);
        internal string[] Forecast(Ability id)
        {
            // A card that can't be revealed or isn't in the active deck gets no lines at all, not
            // even the fallback.
            if (!DivineDraft.CanReveal(id) || !ActiveDeck.Includes(id)) return System.Array.Empty<string>();
            bool alreadyOwned = Owned.Contains(id);
            var lines = new List<string>();
            // An owned card skips the synergy, crusade faction and development lines; only this
            // note and the legacy faction branch can follow.
            if (alreadyOwned) lines.Add("Уже в билде. Ещё один экземпляр не увеличит число разных карт.");
            foreach (Combination item in Combinations.Where(combination => !alreadyOwned &&
                combination.Required.Contains(id))) {
                // The +1 counts the previewed card: a three-card bond with two owned shows 3/3
                // and, if enabled, its effect.
                int present = item.Count(Owned) + 1;
                string phase = !item.Enabled ? "Отключено правилами" :
                    present == item.Required.Length ? "Откроется" : "Шаг к синергии";
                lines.Add($"{phase} · {item.Name} {present}/{item.Required.Length}" +
                    (item.Enabled && present == item.Required.Length ? " — " + item.Effect : ""));
            }
            // Legacy rank from distinct cards and total copies: 4 distinct with 6 copies gives 3,
            // and adding a new card makes 5 and 7, so rank 7.
            static int Rank(int distinct, int total) => total >= 7 && distinct >= 5 ? 7
                : distinct >= 5 ? 5 : distinct >= 3 ? 3 : 0;
            // Stays null unless some faction level rises. It is cloned from factionLevels only
            // then, so FormationDelta sees every other faction unchanged.
            int[] nextLevels = null;
            if (factions && !alreadyOwned) {
                for (int faction = 0; faction < FactionCounts.Length; faction++) {
                    if (!CrusadeFactions.CountsFor(id, faction)) continue;
                    int count = FactionCounts[faction], current = CrusadeFormation.Level(faction, count);
                    int next = CrusadeFormation.Level(faction, count + 1);
                    int[] thresholds = CrusadeFormation.Thresholds(faction);
                    // Levels index thresholds from 1, so reaching level next reports
                    // thresholds[next - 1], and the gains cover the level difference. With no
                    // level gained and thresholds left, progress toward thresholds[current] is
                    // shown instead; at the top level nothing is added.
                    if (next > current) {
                        (nextLevels ?? (nextLevels = (int[])factionLevels.Clone()))[faction] = next;
                        lines.Add($"{CrusadeFactions.Name(faction)} · достигнут порог {thresholds[next - 1]}");
                        float healthGain = CrusadeFormation.AbilityBonus(faction, next - current);
                        float ammoGain = CrusadeFormation.AmmoBonus(faction, next - current);
                        if (healthGain > 0)
                            lines.Add($"Профильные навыки фракции +{healthGain:0.#%}");
                        if (ammoGain > 0)
                            lines.Add($"Профильные снаряды фракции +{ammoGain:0.#%}");
                        if (faction == 0 && current == 0) lines.Add("После блока один снаряд на 8% быстрее в течение 3 с.");
                    } else if (current < thresholds.Length)
                        lines.Add($"{CrusadeFactions.Name(faction)} · {count + 1}/{thresholds[current]} разных карт");
                }
            }
            // Stat totals appear only when a level rose. The legacy branch needs crusade factions
            // off, so with them on and no level gained, neither appears.
            if (nextLevels != null) {
                string delta = FormationDelta(nextLevels);
                if (delta.Length > 0) lines.Add("Прирост с учётом общих лимитов · " + delta);
            } else if (!factions && Plugin.FactionSynergy) {
                int faction = Progression.Faction(id), current = legacyDistinct[faction];
                // An owned card adds a copy but no distinct card, so it can still lift the
                // copy-based rank 7.
                int afterDistinct = current + (alreadyOwned ? 0 : 1);
                int copies = legacyCopies[faction], afterCopies = copies + 1;
                int currentRank = Rank(current, copies), nextRank = Rank(afterDistinct, afterCopies);
                // When rank 7 is already held and unchanged, no line is added.
                if (nextRank > currentRank)
                    lines.Add($"{Progression.Factions[faction].Name} · порог {nextRank}\n{Progression.Explain(faction)}");
                else if (nextRank < 7)
                    lines.Add($"{Progression.Factions[faction].Name} · {afterDistinct} разных, {afterCopies} экземпляров");
            }
            // The development path is shown only for a card not yet owned.
            if (!alreadyOwned && CrusadeSettings.Has(CrusadeFeature.Development) && CrusadeDevelopment.TryGet(id, out var path))
                lines.Add($"Путь развития · {path.Goal} × {path.Condition} → {path.Effect}");
            // The fallback can appear only for an unowned card, since an owned one always gets its
            // note.
            return lines.Count > 0 ? lines.ToArray() : new[] { "Состав фракционных бонусов и синергий сохранится." };
        }
        /// <summary>
        /// Totals for the current and next levels come from the same function. Only increases above
        /// .0001 are listed, in percentage points: hp going from .10 to .15 reads +5. Decreases are
        /// dropped, and an empty result makes Forecast skip its line.
        /// </summary>
        private string FormationDelta(int[] next)
        {
            (float hp, float rate, float speed, float regeneration, float jumpScale, float defense) =
                CrusadeFormation.Totals(factionLevels);
            (float nhp, float nrate, float nspeed, float nregeneration, float njumpScale, float ndefense) =
                CrusadeFormation.Totals(next);
            var changes = new List<string>();
            void Percent(string name, float increase) {
                if (increase > .0001f) changes.Add($"{name} +{(increase * 100):0.##} п. п.");
            }
            Percent("здоровье", nhp - hp);
            Percent("скорострельность", nrate - rate);
            Percent("движение", nspeed - speed);
            Percent("прыжок", njumpScale - jumpScale);
            Percent("защита", ndefense - defense);
            float shotSpeed = CrusadeFormation.ShotSpeed(next) - CrusadeFormation.ShotSpeed(factionLevels);
            Percent("скорость снарядов", shotSpeed);
            // Regeneration is printed as a plain HP-per-second difference, not in percentage
            // points.
            if (nregeneration > regeneration) changes.Add($"лечение +{nregeneration - regeneration:0.##} ОЗ/с");
            return string.Join(" · ", changes);
        }
        /// <summary>
        /// Holds either a bond rule or a two-card link.
        /// </summary>
        internal readonly struct Combination
        {
            internal readonly string Name, Effect;
            internal readonly Ability[] Required;
            internal readonly bool Secret, Enabled;
            internal readonly Ability RequiredHero;
            internal Combination(string name, string effect, Ability[] required,
                bool secret, bool enabled, Ability requiredHero = Ability.Count)
            {
                Name = name; Effect = effect; Required = required;
                Secret = secret; Enabled = enabled; RequiredHero = requiredHero;
            }
            /// <summary>
            /// A RequiredHero of Ability.Count matches any hero; otherwise only the named hero
            /// matches.
            /// </summary>
            internal bool InUse(Ability hero) => RequiredHero == Ability.Count || RequiredHero == hero;
            /// <summary>
            /// Counts each required entry found in owned, so a duplicate entry would count twice.
            /// </summary>
            internal int Count(HashSet<Ability> owned) => Required.Count(owned.Contains);
        }
    }
}
