/*
 * Defines the card data, the card base class and its concrete cards, two frame colour effects and
 * a Harmony patch that carries recoil buffs through stat application. Cards.Specs joins eighteen
 * built-in specs with rows read from an embedded resource, and each card finds its spec by using
 * its ability's integer value as the array index, so the order of Specs must match the ability
 * numbering. The Harmony prefix records the gun's recoil multiplier before ApplyStats runs and
 * hands it to the postfix through __state. The two frame components recolour an assigned Image
 * every frame and check Plugin.FxEnabled.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using InControl;
using TMPro;
using UnboundLib;
using ModdingUtils.Extensions;
using UnboundLib.Cards;
using UnboundLib.GameModes;

namespace CyroTix
{
    /// <summary>
    /// Blends the frame between a warm tint and white with sharp flashes: raising 0.5+0.5·sin(2.4t)
    /// to the sixth power gives 1 at the crest but 0.5⁶ ≈ 0.016 at the midpoint, so the frame stays
    /// tinted most of each period of about 2.6s. Unscaled time keeps it pulsing when the time scale
    /// changes.
    /// </summary>
    public sealed class AbsoluteFramePulse : MonoBehaviour
    {
        /// <summary>
        /// Assigned through Set. Unity's overloaded truth test on it also skips an Image that has
        /// been destroyed.
        /// </summary>
        [SerializeField] UnityEngine.UI.Image layer;
        internal void Set(UnityEngine.UI.Image image) { layer = image; }
        /// <summary>
        /// When effects are off, pulse is 0, so the colour is reset to the base tint rather than
        /// left where it was.
        /// </summary>
        void Update() { if (!layer) { return; } float time = UnityEngine.Time.unscaledTime, pulse = Plugin.FxEnabled ? Mathf.Pow(0.5f + 0.5f * Mathf.Sin(time * 2.4f), 6f) : 0f; layer.color = Color.Lerp(new Color(0.88f, 0.72f, 0.55f, 0.94f), Color.white, pulse); }
    }

    /// <summary>
    /// Plain sine shimmer between a grey-violet tint and white, at 3.5 rad/s for mythic frames and
    /// 2 rad/s otherwise.
    /// </summary>
    public sealed class FrameShimmer : MonoBehaviour
    {
        [SerializeField] UnityEngine.UI.Image layer;
        [SerializeField] bool mythic;
        internal void Set(UnityEngine.UI.Image image, bool isMythic) { layer = image; mythic = isMythic; }
        /// <summary>
        /// Unlike AbsoluteFramePulse, turning effects off returns early and leaves the last colour
        /// written.
        /// </summary>
        void Update() { if (!layer || !Plugin.FxEnabled) { return; } float time = UnityEngine.Time.unscaledTime, pulse = 0.5f + 0.5f * Mathf.Sin(time * (mythic ? 3.5f : 2f)); layer.color = Color.Lerp(new Color(0.69f, 0.65f, 0.71f, 0.79f), Color.white, pulse); }
    }
    // ===== HARMONY HOOKS =====
    [HarmonyPatch(typeof(ApplyCardStats), "ApplyStats")]
    static class CardRecoilTransfer
    {
        /// <summary>
        /// Harmony fills ___playerToUpgrade from the private field and passes __state on to
        /// Postfix. NaN marks a missing player so that Postfix does nothing.
        /// </summary>
        static void Prefix(Player ___playerToUpgrade, out float __state) => __state = ___playerToUpgrade ? ___playerToUpgrade.data.weaponHandler.gun.recoilMuiltiplier : float.NaN;
        static void Postfix(ApplyCardStats __instance, Player ___playerToUpgrade, float __state)
        {
            // No snapshot or no player means there is nothing to compare against.
            if (float.IsNaN(__state) || !___playerToUpgrade) { return; }
            // Only cards derived from GrimdarkCard are handled. Every other card passes through
            // unchanged.
            GrimdarkCard card = __instance.GetComponent<GrimdarkCard>(); if (ReferenceEquals(card, null)) { return; }
            Gun gun = ___playerToUpgrade.data.weaponHandler.gun;
            // If ApplyStats already changed recoil, the multiplier is left alone and no second
            // adjustment is made.
            if (!Mathf.Approximately(gun.recoilMuiltiplier, __state)) { return; }
            // Each buff of kind 'e' scales recoil by 1 + amount/100, and several such buffs
            // compound. For example, amounts of 20 and −10 give ×1.2 × 0.9 = ×1.08.
            foreach (CardBuff buff in HeroRules.Buffs(card.Ability)) { if (buff.Kind == 'e') { gun.recoilMuiltiplier *= 1f + PowerProfiles.StatAmount(card.Ability, buff) / 100f; } }
        }
    }
    // ===== DATA =====
    internal sealed class CardSpec
    {
        internal readonly string Title, Description; internal Tier Tier; internal readonly int Faction;
        internal readonly string RussianTitle, RussianDescription; internal readonly bool Named; internal readonly Rule[] Rules;
        /// <summary>
        /// The Russian texts default to null, and rules default to an empty array when none are
        /// passed.
        /// </summary>
        internal CardSpec(string title, string description, Tier tier, int faction, string russianTitle = null, string russianDescription = null, bool named = false, params Rule[] rules)
        { Title = title; Description = description; Tier = tier; Faction = faction; RussianTitle = russianTitle; RussianDescription = russianDescription; Named = named; Rules = rules; }
    }
    internal static class Cards
    {
        /// <summary>
        /// Equals the number of entries in Original. Rows from the roster resource take ability
        /// values from 18 onward.
        /// </summary>
        internal const int LegacyCount = 18;
        internal static CardSpec[] Expansion()
        {
            // A missing resource yields a null stream, and the StreamReader constructor throws on
            // it.
            using (Stream stream = typeof(Cards).Assembly.GetManifestResourceStream("Grimdark.Roster"))
            using (StreamReader reader = new StreamReader(stream))
            return reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select((row, i) =>
            {
                // Fields are ability name, Russian title, faction index and tier name, then either
                // English title and a "hero" flag (six fields) or a Russian template, an English
                // template and ';'-separated rules.
                string[] field = row.Split('|');
                // Row i must carry the name of ability value i+18. The first row, for example,
                // must name the ability numbered 18, so a reordered file fails loading instead of
                // giving cards the wrong spec.
                if (((Ability)(i + LegacyCount)).ToString() != field[0]) { throw new InvalidDataException("Grimdark roster order differs from ability IDs: " + field[0]); }
                // Short rows get empty descriptions and no rules. They count as Named only when
                // the sixth field is exactly "hero".
                if (field.Length == 6) { return new CardSpec(field[4], "", (Tier)Enum.Parse(typeof(Tier), field[3]), int.Parse(field[2], CultureInfo.InvariantCulture), field[1], "", field[5] == "hero"); }
                Rule[] rules = field[6].Split(';').Select(r => new Rule(r)).ToArray();
                // The English title comes from the identifier by splitting at
                // lowercase-to-uppercase joins, so "DarkReaper" becomes "Dark Reaper". A non-empty
                // Russian template makes the card Named.
                return new CardSpec(Regex.Replace(field[0], "([a-z])([A-Z])", "$1 $2"), RuleText.Describe(field[5], rules, false), (Tier)Enum.Parse(typeof(Tier), field[3]), int.Parse(field[2], CultureInfo.InvariantCulture), field[1], RuleText.Describe(field[4], rules, true), field[4].Length != 0, rules);
            }).ToArray();
        }
        /// <summary>
        /// One colour per faction index, fourteen entries.
        /// </summary>
        internal static readonly Color[] Palette =
        {
            new Color(1f,0.66f,0.2f),new Color(0.82f,0.23f,0.96f),new Color(0.68f,0.87f,0.18f),new Color(0.23f,1f,0.45f),
            new Color(1f,0.27f,0.48f),new Color(0.85f,0.55f,0.24f),new Color(0.32f,0.76f,0.9f),new Color(0.31f,0.86f,1f),
            new Color(1f,0.28f,0.23f),new Color(1f,0.78f,0.49f),new Color(0.36f,0.94f,1f),new Color(0.27f,0.87f,0.57f),new Color(1f,0.36f,0.76f),new Color(0.52f,0.9f,1f)
        };
        /// <summary>
        /// Indexed by CardSpec.Faction in GetTheme, so a faction must lie in 0–13.
        /// </summary>
        internal static readonly CardThemeColor.CardThemeColorType[] Themes =
        {
            CardThemeColor.CardThemeColorType.FirepowerYellow,CardThemeColor.CardThemeColorType.EvilPurple,CardThemeColor.CardThemeColorType.NatureBrown,
            CardThemeColor.CardThemeColorType.PoisonGreen,CardThemeColor.CardThemeColorType.DestructiveRed,CardThemeColor.CardThemeColorType.FirepowerYellow,
            CardThemeColor.CardThemeColorType.MagicPink,CardThemeColor.CardThemeColorType.ColdBlue,CardThemeColor.CardThemeColorType.TechWhite,
            CardThemeColor.CardThemeColorType.DefensiveBlue,CardThemeColor.CardThemeColorType.MagicPink,CardThemeColor.CardThemeColorType.PoisonGreen,CardThemeColor.CardThemeColorType.EvilPurple,CardThemeColor.CardThemeColorType.TechWhite
        };
        /// <summary>
        /// Positions 0–17 must line up with the abilities of the card classes below, because Spec
        /// reads Specs[(int)Ability].
        /// </summary>
        static readonly CardSpec[] Original =
        {
            new CardSpec("The Emperor Protects","+15% HP. Once per point, when a hit would leave you below 30% HP, halve it and reduce enemy damage by 35% for 1.5s.",Tier.Rare,0),
            new CardSpec("Mass-Reactive Bolter","Hits on enemies detonate for 8% of the triggering damage (max 14). The blast also hits visible enemies within 2.2m. 1.4s cooldown.",Tier.Common,0),
            new CardSpec("Aegis Protocol","After an active block, for 3s the next enemy hit loses up to 18% of your max HP in damage. 7s cooldown.",Tier.Epic,0),
            new CardSpec("Blessing of Chaos","Lose 2% max HP per second down to 30%. Hits on enemies deal 8–32% bonus damage as your health drops (max 30). 0.6s cooldown.",Tier.Epic,1),
            new CardSpec("Warp Rupture","An active block deals 14 damage to visible enemies within 4m and pushes them away. 7s cooldown.",Tier.Rare,1),
            new CardSpec("Flesh Mutation","Hit twice within 2.5s to siphon 22% of the second hit as healing, up to 9% max HP. 2.5s cooldown.",Tier.Common,1),
            new CardSpec("More Dakka","Fire 12% faster with extra spread and recoil. Every third hit on an enemy vents scrap for 8 bonus damage. 1s cooldown.",Tier.Common,2),
            new CardSpec("WAAAGH!","Fight within 5m. Three hits less than 2s apart start a 3s frenzy. Close hits deal 14 bonus damage, once per 0.75s. 8s cooldown.",Tier.Legendary,2),
            new CardSpec("Scrap Plate","Blocking a projectile catches scrap. Your next enemy hit within 5s fires it back for 12 bonus damage. 2s catch cooldown.",Tier.Rare,2),
            new CardSpec("Necrodermis","After 3s without damage, repair 3% max HP per second. Enemy hits have a 20% chance to reflect 25% damage (max 12). 2s reflect cooldown.",Tier.Rare,3),
            new CardSpec("Phase Shroud","After 4s without taking damage, phase through 40% of the next enemy hit.",Tier.Common,3),
            new CardSpec("Gauss Flayer","Three hits on one target, less than 4s apart, strip 9% of its max HP, up to 22 damage. 2s cooldown.",Tier.Epic,3),
            new CardSpec("Adaptive Chitin","Repeated hits from the same enemy within 4s gain 9% resistance per previous hit, up to 27%. A different attacker resets adaptation.",Tier.Common,4),
            new CardSpec("Devourer Swarm","Hits on enemies launch a seeking spore for 9 damage on a 2.5s cooldown. A final kill heals you for 10% max HP.",Tier.Legendary,4),
            new CardSpec("Biomass Harvest","Your first hit on an enemy below 40% HP each 4s heals 8% max HP and inflicts 8 bonus damage.",Tier.Rare,4),
            new CardSpec("Entrench","An active block prepares a firing position for 2.5s. While within 1.5m of it, reduce enemy damage by 22%. 6s cooldown.",Tier.Common,5),
            new CardSpec("Plasma Incinerator","Charged hits deal 22 bonus damage and cost 5% max HP. Charge returns after 3s without hitting an enemy.",Tier.Epic,5),
            new CardSpec("First Rank, Fire!","An active block orders a reload. The first hit within 3s deals 10 bonus damage. 7s cooldown.",Tier.Rare,5)
        };
        /// <summary>
        /// Built during static initialisation of Cards. An exception in Expansion therefore
        /// surfaces as a TypeInitializationException on first use of Cards.
        /// </summary>
        internal static readonly CardSpec[] Specs = Original.Concat(Expansion()).ToArray();
    }

    /// <summary>
    /// Each subclass supplies only its Ability. Title, theme, rarity, art, stats and text all come
    /// from the spec and the helper classes keyed by that value.
    /// </summary>
    public abstract class GrimdarkCard : CustomCard
    {
        /// <summary>
        /// Stops repeated SetupCard calls from installing the buffs twice. Being serialized, it is
        /// copied along when Unity instantiates the card object.
        /// </summary>
        [SerializeField] bool statsInstalled;
        internal abstract Ability Ability { get; }
        CardSpec Spec => Cards.Specs[(int)Ability];
        internal static string ModName(CardSpec spec) => spec.Named ? "Grimdark Legends" : "Grimdark";
        public override string GetModName() => ModName(Spec);
        protected override string GetTitle() => Spec.Title;
        /// <summary>
        /// The faction line is left out for absolute abilities, and the ascension and combo lines
        /// appear only when their text is non-empty, each on its own line.
        /// </summary>
        protected override string GetDescription()
            => HeroRules.Describe(Ability) + CharacterAmmo.Describe(Ability) + CombatState.AllyDescription(Ability) + (DivineDraft.IsAbsolute(Ability) ? "" : "\n" + CrusadeFactions.Name(CrusadeFactions.Primary(Ability)))
                + (CombatState.AscensionDetails(Ability).Length == 0 ? "" : "\n" + CombatState.AscensionDetails(Ability))
                + (CombatState.PrimarchComboDescription(Ability).Length == 0 ? "" : "\n" + CombatState.PrimarchComboDescription(Ability));
        protected override CardInfoStat[] GetStats() => HeroRules.Buffs(Ability).Select(buff => buff.Display()).ToArray();
        protected override CardThemeColor.CardThemeColorType GetTheme() => Cards.Themes[Spec.Faction];
        protected override GameObject GetCardArt() => Visuals.CardArt(Ability);
        protected override CardInfo.Rarity GetRarity()
        {
            // Custom tiers map to the rarities held by Plugin. Any tier not listed falls back to
            // Common.
            switch (Spec.Tier) { case Tier.Absolute: return Plugin.Absolute; case Tier.Divine: return Plugin.Divine; case Tier.Mythic: return Plugin.Mythic; case Tier.Uncommon: return CardInfo.Rarity.Uncommon; case Tier.Epic: return Plugin.Epic; case Tier.Legendary: return Plugin.Legendary; case Tier.Rare: return CardInfo.Rarity.Rare; default: return CardInfo.Rarity.Common; }
        }
        public override void SetupCard(CardInfo card, Gun gun, ApplyCardStats apply, CharacterStatModifiers stats, Block block)
        {
            if (statsInstalled) { return; }
            foreach (CardBuff buff in HeroRules.Buffs(Ability)) { buff.Install(gun, stats, block); }
            statsInstalled = true;
        }
        /// <summary>
        /// Attaches combat state, records the pick, registers discovery only for absolute
        /// abilities, then updates the collection.
        /// </summary>
        public override void OnAddCard(Player player, Gun gun, GunAmmo ammo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers stats)
        { Combat.Attach(player).RecordCrusadePick(Ability); if (DivineDraft.IsAbsolute(Ability)) { DivineDraft.DiscoverAbsolute(player, Ability); } CollectionScreen.Acquired(player, Ability); }
        /// <summary>
        /// Reassignment only reattaches combat state, so a pick is not recorded again.
        /// </summary>
        public override void OnReassignCard(Player player, Gun gun, GunAmmo ammo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers stats) { Combat.Attach(player); }
        public override void OnRemoveCard(Player player, Gun gun, GunAmmo ammo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers stats) { Combat.Invalidate(player, Ability); }
    }

    /// <summary>
    /// Each sealed card fixes one ability, and that ability's integer value selects the card's
    /// spec.
    /// </summary>
    public sealed class EmperorProtects : GrimdarkCard { internal override Ability Ability => Ability.Emperor; }
    public sealed class BolterRounds : GrimdarkCard { internal override Ability Ability => Ability.Bolter; }
    public sealed class AegisProtocol : GrimdarkCard { internal override Ability Ability => Ability.Aegis; }
    public sealed class ChaosBoon : GrimdarkCard { internal override Ability Ability => Ability.Chaos; }
    public sealed class WarpRupture : GrimdarkCard { internal override Ability Ability => Ability.Warp; }
    public sealed class FleshMutation : GrimdarkCard { internal override Ability Ability => Ability.Mutation; }
    public sealed class Dakka : GrimdarkCard { internal override Ability Ability => Ability.Dakka; }
    public sealed class Waaagh : GrimdarkCard { internal override Ability Ability => Ability.Waaagh; }
    public sealed class ScrapPlate : GrimdarkCard { internal override Ability Ability => Ability.Scrap; }
    public sealed class Necrodermis : GrimdarkCard { internal override Ability Ability => Ability.Necrodermis; }
    public sealed class PhaseShroud : GrimdarkCard { internal override Ability Ability => Ability.Phase; }
    public sealed class GaussFlayer : GrimdarkCard { internal override Ability Ability => Ability.Gauss; }
    public sealed class AdaptiveChitin : GrimdarkCard { internal override Ability Ability => Ability.Chitin; }
    public sealed class DevourerSwarm : GrimdarkCard { internal override Ability Ability => Ability.Swarm; }
    public sealed class Harvest : GrimdarkCard { internal override Ability Ability => Ability.Harvest; }
    public sealed class Entrench : GrimdarkCard { internal override Ability Ability => Ability.Entrench; }
    public sealed class PlasmaGun : GrimdarkCard { internal override Ability Ability => Ability.Plasma; }
    public sealed class FirstRankFire : GrimdarkCard { internal override Ability Ability => Ability.FirstRank; }

    /// <summary>
    /// Immutable bundle of projectile settings with Russian and English labels. The integer shape
    /// is stored as given.
    /// </summary>
    internal sealed class AmmoSpec
    {
        internal readonly AmmoImpact Impact; internal readonly float Damage, Speed, Width, Push; internal readonly int Shape; internal readonly string Russian, English;
        internal AmmoSpec(AmmoImpact impact, float damage, float speed, float width, float push, int shape, string ru, string en) { Impact = impact; Damage = damage; Speed = speed; Width = width; Push = push; Shape = shape; Russian = ru; English = en; }
    }
}
