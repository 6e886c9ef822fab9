/*
 * Builds the table of card specs and defines the shared base for every Grimdark card. The first
 * eighteen specs are written inline. The rest are parsed from the embedded "Grimdark.Roster"
 * resource, and each row is checked against the Ability enum so that Specs[(int)ability] always
 * finds that ability's card. GrimdarkCard subclasses only name their ability. Title, theme,
 * rarity, stats and description are all looked up from the spec and from the hero rules, ammo and
 * ally helpers. A Harmony postfix also scales the draft rarity modifier of these cards by a
 * per-ability weight.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using RarityLib.Utils;
using UnboundLib.Cards;
using UnityEngine;

namespace CyroTix
{
    internal static class Cards
    {
        /// <summary>
        /// Must equal the length of Original, because roster row i is checked against Ability value
        /// i + LegacyCount.
        /// </summary>
        internal const int LegacyCount = 18;

        internal static CardSpec[] Expansion()
        {
            // Runs once, from the static initializer of Specs. Any exception here is raised while
            // the Cards type is being initialised.
            using (Stream source = typeof(Cards).Assembly.GetManifestResourceStream("Grimdark.Roster"))
            using (StreamReader reader = new StreamReader(source))
            {
                // Empty entries are removed, so blank lines and CRLF pairs do not shift the row
                // index used in the enum check.
                return reader.ReadToEnd()
                    .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select((row, i) =>
                    {
                        string[] f = row.Split('|');
                        // Rows must appear in enum order. For example, the first row must name
                        // Ability value 18 in field 0, exactly as the enum spells it; otherwise
                        // loading stops with InvalidDataException.
                        if (((Ability)(i + LegacyCount)).ToString() != f[0])
                        {
                            throw new InvalidDataException("Grimdark roster order differs from ability IDs: " + f[0]);
                        }

                        // A six-field row yields a card with empty descriptions in both languages:
                        // field 4 is the English title and field 1 the Russian title. It counts as
                        // Named only when field 5 is exactly "hero".
                        if (f.Length == 6)
                        {
                            return new CardSpec(f[4], "", (Tier)Enum.Parse(typeof(Tier), f[3]),
                                int.Parse(f[2], CultureInfo.InvariantCulture), f[1], "", f[5] == "hero");
                        }

                        // Any other row needs at least seven fields. Field 6 holds
                        // semicolon-separated rules, each parsed by the Rule constructor.
                        Rule[] rules = f[6].Split(';').Select(r => new Rule(r)).ToArray();
                        // The English title is field 0 with a space inserted at each
                        // lower-to-upper case change, so "SilentKing" becomes "Silent King". Both
                        // descriptions are generated from the rules, using field 5 for English and
                        // field 4 for Russian. The card counts as Named when field 4 is not empty.
                        return new CardSpec(Regex.Replace(f[0], "([a-z])([A-Z])", "$1 $2"),
                            RuleText.Describe(f[5], rules, false), (Tier)Enum.Parse(typeof(Tier), f[3]),
                            int.Parse(f[2], CultureInfo.InvariantCulture), f[1],
                            RuleText.Describe(f[4], rules, true), f[4].Length != 0, rules);
                    })
                    .ToArray();
            }
        }

        /// <summary>
        /// Holds thirteen colours, the same count as Themes.
        /// </summary>
        internal static readonly Color[] Palette =
        {
            new Color(1.00f, 0.66f, 0.20f), new Color(0.82f, 0.23f, 0.96f),
            new Color(0.68f, 0.87f, 0.18f), new Color(0.23f, 1.00f, 0.45f),
            new Color(1.00f, 0.27f, 0.48f), new Color(0.85f, 0.55f, 0.24f),
            new Color(0.32f, 0.76f, 0.90f), new Color(0.31f, 0.86f, 1.00f),
            new Color(1.00f, 0.28f, 0.23f), new Color(1.00f, 0.78f, 0.49f),
            new Color(0.36f, 0.94f, 1.00f), new Color(0.27f, 0.87f, 0.57f),
            new Color(1.00f, 0.36f, 0.76f),
        };

        /// <summary>
        /// Indexed by CardSpec.Faction in GrimdarkCard.GetTheme, so every faction value must be
        /// below 13.
        /// </summary>
        internal static readonly CardThemeColor.CardThemeColorType[] Themes =
        {
            CardThemeColor.CardThemeColorType.FirepowerYellow,
            CardThemeColor.CardThemeColorType.EvilPurple,
            CardThemeColor.CardThemeColorType.NatureBrown,
            CardThemeColor.CardThemeColorType.PoisonGreen,
            CardThemeColor.CardThemeColorType.DestructiveRed,
            CardThemeColor.CardThemeColorType.FirepowerYellow,
            CardThemeColor.CardThemeColorType.MagicPink,
            CardThemeColor.CardThemeColorType.ColdBlue,
            CardThemeColor.CardThemeColorType.TechWhite,
            CardThemeColor.CardThemeColorType.DefensiveBlue,
            CardThemeColor.CardThemeColorType.MagicPink,
            CardThemeColor.CardThemeColorType.PoisonGreen,
            CardThemeColor.CardThemeColorType.EvilPurple,
        };

        /// <summary>
        /// Array position here is the legacy Ability value, from 0 to 17, so the order must match
        /// the enum.
        /// </summary>
        private static readonly CardSpec[] Original =
        {
            new CardSpec("The Emperor Protects", "+15% HP. Once per point, when a hit would leave you below 30% HP, halve it and reduce enemy damage by 35% for 1.5s.", Tier.Rare, 0),
            new CardSpec("Mass-Reactive Bolter", "Hits on enemies detonate for 8% of the triggering damage (max 14). The blast also hits visible enemies within 2.2m. 1.4s cooldown.", Tier.Common, 0),
            new CardSpec("Aegis Protocol", "After an active block, for 3s the next enemy hit loses up to 18% of your max HP in damage. 7s cooldown.", Tier.Epic, 0),
            new CardSpec("Blessing of Chaos", "Lose 2% max HP per second down to 30%. Hits on enemies deal 8–32% bonus damage as your health drops (max 30). 0.6s cooldown.", Tier.Epic, 1),
            new CardSpec("Warp Rupture", "An active block deals 14 damage to visible enemies within 4m and pushes them away. 7s cooldown.", Tier.Rare, 1),
            new CardSpec("Flesh Mutation", "Hit twice within 2.5s to siphon 22% of the second hit as healing, up to 9% max HP. 2.5s cooldown.", Tier.Common, 1),
            new CardSpec("More Dakka", "Fire 12% faster with extra spread and recoil. Every third hit on an enemy vents scrap for 8 bonus damage. 1s cooldown.", Tier.Common, 2),
            new CardSpec("WAAAGH!", "Fight within 5m. Three hits less than 2s apart start a 3s frenzy. Close hits deal 14 bonus damage, once per 0.75s. 8s cooldown.", Tier.Legendary, 2),
            new CardSpec("Scrap Plate", "Blocking a projectile catches scrap. Your next enemy hit within 5s fires it back for 12 bonus damage. 2s catch cooldown.", Tier.Rare, 2),
            new CardSpec("Necrodermis", "After 3s without damage, repair 3% max HP per second. Enemy hits have a 20% chance to reflect 25% damage (max 12). 2s reflect cooldown.", Tier.Rare, 3),
            new CardSpec("Phase Shroud", "After 4s without taking damage, phase through 40% of the next enemy hit.", Tier.Common, 3),
            new CardSpec("Gauss Flayer", "Three hits on one target, less than 4s apart, strip 9% of its max HP, up to 22 damage. 2s cooldown.", Tier.Epic, 3),
            new CardSpec("Adaptive Chitin", "Repeated hits from the same enemy within 4s gain 9% resistance per previous hit, up to 27%. A different attacker resets adaptation.", Tier.Common, 4),
            new CardSpec("Devourer Swarm", "Hits on enemies launch a seeking spore for 9 damage on a 2.5s cooldown. A final kill heals you for 10% max HP.", Tier.Legendary, 4),
            new CardSpec("Biomass Harvest", "Your first hit on an enemy below 40% HP each 4s heals 8% max HP and inflicts 8 bonus damage.", Tier.Rare, 4),
            new CardSpec("Entrench", "An active block prepares a firing position for 2.5s. While within 1.5m of it, reduce enemy damage by 22%. 6s cooldown.", Tier.Common, 5),
            new CardSpec("Plasma Incinerator", "Charged hits deal 22 bonus damage and cost 5% max HP. Charge returns after 3s without hitting an enemy.", Tier.Epic, 5),
            new CardSpec("First Rank, Fire!", "An active block orders a reload. The first hit within 3s deals 10 bonus damage. 7s cooldown.", Tier.Rare, 5),
        };

        /// <summary>
        /// Original must stay declared above this field. Static fields initialise in textual order,
        /// so moving Specs above it would make Concat see a null array.
        /// </summary>
        internal static readonly CardSpec[] Specs = Original.Concat(Expansion()).ToArray();
    }

    [HarmonyPatch(typeof(RarityUtils), "GetCardRarityModifier")]
    internal static class DraftConfiguration
    {
        /// <summary>
        /// The postfix runs after RarityLib computes the modifier. Only cards with a GrimdarkCard
        /// component are changed; their result is multiplied by the ability's draft weight.
        /// </summary>
        private static void Postfix(CardInfo __0, ref float __result)
        {
            if (__0) { GrimdarkCard card = __0.GetComponent<GrimdarkCard>(); if (card != null) { __result *= Plugin.DraftWeight(card.Ability); } }
        }
    }

    public abstract class GrimdarkCard : CustomCard
    {
        internal abstract Ability Ability { get; }
        /// <summary>
        /// Relies on Specs being aligned with the enum, as enforced by Original's order and the
        /// roster check.
        /// </summary>
        private CardSpec Spec { get { return Cards.Specs[(int)Ability]; } }

        /// <summary>
        /// Named cards are reported under a separate mod name from the rest.
        /// </summary>
        public override string GetModName() { return Spec.Named ? "Grimdark Legends" : "Grimdark"; }
        protected override string GetTitle() { return Spec.Title; }
        /// <summary>
        /// The description is built from hero rules, then ammo text, then ally text, all at
        /// runtime. The description stored in the spec is not used here.
        /// </summary>
        protected override string GetDescription() { return HeroRules.Describe(Ability) + CharacterAmmo.Describe(Ability) + CombatState.AllyDescription(Ability); }

        protected override CardInfoStat[] GetStats()
        {
            // Each buff from HeroRules appears as one stat line, and SetupCard installs the same
            // list.
            return HeroRules.Buffs(Ability).Select(buff => buff.Display()).ToArray();
        }

        protected override CardThemeColor.CardThemeColorType GetTheme() { return Cards.Themes[Spec.Faction]; }
        protected override GameObject GetCardArt() { return Visuals.CardArt(Ability); }

        /// <summary>
        /// Mythic, Epic and Legendary map to rarities held by Plugin. Common and any unlisted tier
        /// fall back to Common.
        /// </summary>
        protected override CardInfo.Rarity GetRarity()
        {
            switch (Spec.Tier)
            {
                case Tier.Mythic: return Plugin.Mythic;
                case Tier.Uncommon: return CardInfo.Rarity.Uncommon;
                case Tier.Epic: return Plugin.Epic;
                case Tier.Legendary: return Plugin.Legendary;
                case Tier.Rare: return CardInfo.Rarity.Rare;
                default: return CardInfo.Rarity.Common;
            }
        }

        public override void SetupCard(CardInfo card, Gun gun, ApplyCardStats apply, CharacterStatModifiers stats, Block block)
        {
            foreach (CardBuff buff in HeroRules.Buffs(Ability)) { buff.Install(gun, stats, block); }
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo ammo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers stats)
        {
            // Attaches the combat state and also records the card for the collection screen.
            // Reassigning only re-attaches.
            Combat.Attach(player); CollectionScreen.Acquired(player, Ability);
        }

        public override void OnReassignCard(Player player, Gun gun, GunAmmo ammo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers stats)
        {
            Combat.Attach(player);
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo ammo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers stats)
        {
            // Removal hands the player and ability to Combat.Invalidate instead of reattaching.
            Combat.Invalidate(player, Ability);
        }
    }

    /// <summary>
    /// Each concrete card only binds a class to one legacy ability. Everything else is read from
    /// Cards.Specs at that ability's index.
    /// </summary>
    public sealed class EmperorProtects : GrimdarkCard { internal override Ability Ability { get { return Ability.Emperor; } } }
    public sealed class BolterRounds : GrimdarkCard { internal override Ability Ability { get { return Ability.Bolter; } } }
    public sealed class AegisProtocol : GrimdarkCard { internal override Ability Ability { get { return Ability.Aegis; } } }
    public sealed class ChaosBoon : GrimdarkCard { internal override Ability Ability { get { return Ability.Chaos; } } }
    public sealed class WarpRupture : GrimdarkCard { internal override Ability Ability { get { return Ability.Warp; } } }
    public sealed class FleshMutation : GrimdarkCard { internal override Ability Ability { get { return Ability.Mutation; } } }
    public sealed class Dakka : GrimdarkCard { internal override Ability Ability { get { return Ability.Dakka; } } }
    public sealed class Waaagh : GrimdarkCard { internal override Ability Ability { get { return Ability.Waaagh; } } }
    public sealed class ScrapPlate : GrimdarkCard { internal override Ability Ability { get { return Ability.Scrap; } } }
    public sealed class Necrodermis : GrimdarkCard { internal override Ability Ability { get { return Ability.Necrodermis; } } }
    public sealed class PhaseShroud : GrimdarkCard { internal override Ability Ability { get { return Ability.Phase; } } }
    public sealed class GaussFlayer : GrimdarkCard { internal override Ability Ability { get { return Ability.Gauss; } } }
    public sealed class AdaptiveChitin : GrimdarkCard { internal override Ability Ability { get { return Ability.Chitin; } } }
    public sealed class DevourerSwarm : GrimdarkCard { internal override Ability Ability { get { return Ability.Swarm; } } }
    public sealed class Harvest : GrimdarkCard { internal override Ability Ability { get { return Ability.Harvest; } } }
    public sealed class Entrench : GrimdarkCard { internal override Ability Ability { get { return Ability.Entrench; } } }
    public sealed class PlasmaGun : GrimdarkCard { internal override Ability Ability { get { return Ability.Plasma; } } }
    public sealed class FirstRankFire : GrimdarkCard { internal override Ability Ability { get { return Ability.FirstRank; } } }
}
