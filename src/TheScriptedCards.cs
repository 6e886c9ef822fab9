/*
 * Defines Rule, a fixed record parsed from one comma-separated text row, and one card class per
 * Ability. Each card class only overrides Ability and inherits everything else from GrimdarkCard.
 * That Ability value is what PowerProfiles.Card and the pair table in Rivalries key on.
 */
using System;
using System.Globalization;
using UnboundLib.Cards;

namespace CyroTix
{
    /// <summary>
    /// Rule holds a signal, a gate, a streak count, a cooldown, an effect and a numeric value.
    /// </summary>
    internal readonly struct Rule
    {
        /// <summary>
        /// All fields are readonly and set only by the constructor, so a parsed Rule cannot change.
        /// </summary>
        internal readonly Signal Signal; internal readonly Gate Gate; internal readonly int Streak;
        internal readonly float Cooldown; internal readonly Effect Effect; internal readonly float Value;
        /// <summary>
        /// Fields are read by position. Enum names are matched without regard to case, and a second
        /// field of exactly "0" becomes Gate.Any without parsing. Numbers use the invariant
        /// culture, so in "x,0,3,2.5,y,10" the "2.5" becomes 2.5 even on a comma-decimal system,
        /// giving Streak 3 and Value 10. A row with fewer than six fields, an unknown enum name or
        /// a malformed number throws; extra fields are ignored.
        /// </summary>
        internal Rule(string row) { var p = row.Split(','); Signal = (Signal)Enum.Parse(typeof(Signal), p[0], true); Gate = p[1] == "0" ? Gate.Any : (Gate)Enum.Parse(typeof(Gate), p[1], true); Streak = int.Parse(p[2], CultureInfo.InvariantCulture); Cooldown = float.Parse(p[3], CultureInfo.InvariantCulture); Effect = (Effect)Enum.Parse(typeof(Effect), p[4], true); Value = float.Parse(p[5], CultureInfo.InvariantCulture); }
    }
    /// <summary>
    /// The Ability value returned here sets which power factor scales the card: PowerProfiles.Card
    /// picks index 3, 2, 1 or 0 through DivineDraft and HeroRules. Yarrick is also the left side of
    /// the Rivalries pair against Ghazghkull.
    /// </summary>
    public sealed class CardYarrick : GrimdarkCard { internal override Ability Ability => Ability.Yarrick; }
    /// <summary>
    /// Trazyn is the left side, and Orikan on the next line the right side, of one Rivalries pair.
    /// </summary>
    public sealed class CardTrazyn : GrimdarkCard { internal override Ability Ability => Ability.Trazyn; }
    public sealed class CardOrikan : GrimdarkCard { internal override Ability Ability => Ability.Orikan; }
    /// <summary>
    /// Ghazghkull is the right side of the pair led by Yarrick.
    /// </summary>
    public sealed class CardGhazghkull : GrimdarkCard { internal override Ability Ability => Ability.Ghazghkull; }
    /// <summary>
    /// Guilliman is the left side of a Rivalries pair against Mortarion, declared further down.
    /// </summary>
    public sealed class CardGuilliman : GrimdarkCard { internal override Ability Ability => Ability.Guilliman; }
    public sealed class CardLion : GrimdarkCard { internal override Ability Ability => Ability.Lion; }
    /// <summary>
    /// Sanguinius is paired on the left against Angron, whose class follows shortly.
    /// </summary>
    public sealed class CardSanguinius : GrimdarkCard { internal override Ability Ability => Ability.Sanguinius; }
    public sealed class CardAbaddon : GrimdarkCard { internal override Ability Ability => Ability.Abaddon; }
    /// <summary>
    /// Magnus is the left side of the pair against Russ, whose class appears later in this file.
    /// </summary>
    public sealed class CardMagnus : GrimdarkCard { internal override Ability Ability => Ability.Magnus; }
    public sealed class CardAngron : GrimdarkCard { internal override Ability Ability => Ability.Angron; }
    public sealed class CardMortarion : GrimdarkCard { internal override Ability Ability => Ability.Mortarion; }
    public sealed class CardCurze : GrimdarkCard { internal override Ability Ability => Ability.Curze; }
    public sealed class CardHelbrecht : GrimdarkCard { internal override Ability Ability => Ability.Helbrecht; }
    public sealed class CardCalgar : GrimdarkCard { internal override Ability Ability => Ability.Calgar; }
    public sealed class CardCain : GrimdarkCard { internal override Ability Ability => Ability.Cain; }
    public sealed class CardCawl : GrimdarkCard { internal override Ability Ability => Ability.Cawl; }
    public sealed class CardCelestine : GrimdarkCard { internal override Ability Ability => Ability.Celestine; }
    public sealed class CardImotekh : GrimdarkCard { internal override Ability Ability => Ability.Imotekh; }
    public sealed class CardSilentKing : GrimdarkCard { internal override Ability Ability => Ability.SilentKing; }
    public sealed class CardFarsight : GrimdarkCard { internal override Ability Ability => Ability.Farsight; }
    public sealed class CardLoken : GrimdarkCard { internal override Ability Ability => Ability.Loken; }
    public sealed class CardSigismund : GrimdarkCard { internal override Ability Ability => Ability.Sigismund; }
    public sealed class CardDorn : GrimdarkCard { internal override Ability Ability => Ability.Dorn; }
    public sealed class CardVulkan : GrimdarkCard { internal override Ability Ability => Ability.Vulkan; }
    /// <summary>
    /// Russ is the right side of the pair led by Magnus.
    /// </summary>
    public sealed class CardRuss : GrimdarkCard { internal override Ability Ability => Ability.Russ; }
    public sealed class CardCorax : GrimdarkCard { internal override Ability Ability => Ability.Corax; }
    public sealed class CardPerturabo : GrimdarkCard { internal override Ability Ability => Ability.Perturabo; }
    /// <summary>
    /// Fulgrim is the left side of a Rivalries pair whose right side is Fabius.
    /// </summary>
    public sealed class CardFulgrim : GrimdarkCard { internal override Ability Ability => Ability.Fulgrim; }
    public sealed class CardLorgar : GrimdarkCard { internal override Ability Ability => Ability.Lorgar; }
    public sealed class CardAhriman : GrimdarkCard { internal override Ability Ability => Ability.Ahriman; }
    public sealed class CardLucius : GrimdarkCard { internal override Ability Ability => Ability.Lucius; }
    public sealed class CardKharn : GrimdarkCard { internal override Ability Ability => Ability.Kharn; }
    public sealed class CardTyphus : GrimdarkCard { internal override Ability Ability => Ability.Typhus; }
    public sealed class CardDante : GrimdarkCard { internal override Ability Ability => Ability.Dante; }
    public sealed class CardMephiston : GrimdarkCard { internal override Ability Ability => Ability.Mephiston; }
    public sealed class CardTigurius : GrimdarkCard { internal override Ability Ability => Ability.Tigurius; }
    public sealed class CardEldrad : GrimdarkCard { internal override Ability Ability => Ability.Eldrad; }
    public sealed class CardYvraine : GrimdarkCard { internal override Ability Ability => Ability.Yvraine; }
    public sealed class CardUrien : GrimdarkCard { internal override Ability Ability => Ability.Urien; }
    public sealed class CardGrotsnik : GrimdarkCard { internal override Ability Ability => Ability.Grotsnik; }
    public sealed class CardSnikrot : GrimdarkCard { internal override Ability Ability => Ability.Snikrot; }
    public sealed class CardShadowsun : GrimdarkCard { internal override Ability Ability => Ability.Shadowsun; }
    public sealed class CardSwarmlord : GrimdarkCard { internal override Ability Ability => Ability.Swarmlord; }
    /// <summary>
    /// Any card in this file whose Ability is neither absolute, god nor found by HeroRules is
    /// scaled by the ordinary factor, index 0.
    /// </summary>
    public sealed class CardHeavyBolter : GrimdarkCard { internal override Ability Ability => Ability.HeavyBolter; }
    public sealed class CardStormBolter : GrimdarkCard { internal override Ability Ability => Ability.StormBolter; }
    public sealed class CardMeltaGun : GrimdarkCard { internal override Ability Ability => Ability.MeltaGun; }
    public sealed class CardLascannon : GrimdarkCard { internal override Ability Ability => Ability.Lascannon; }
    public sealed class CardChainsword : GrimdarkCard { internal override Ability Ability => Ability.Chainsword; }
    public sealed class CardPowerFist : GrimdarkCard { internal override Ability Ability => Ability.PowerFist; }
    public sealed class CardThunderHammer : GrimdarkCard { internal override Ability Ability => Ability.ThunderHammer; }
    public sealed class CardTerminatorArmor : GrimdarkCard { internal override Ability Ability => Ability.TerminatorArmor; }
    public sealed class CardIronHalo : GrimdarkCard { internal override Ability Ability => Ability.IronHalo; }
    public sealed class CardPuritySeal : GrimdarkCard { internal override Ability Ability => Ability.PuritySeal; }
    public sealed class CardPhaseBlade : GrimdarkCard { internal override Ability Ability => Ability.PhaseBlade; }
    public sealed class CardReanimationProtocol : GrimdarkCard { internal override Ability Ability => Ability.ReanimationProtocol; }
    public sealed class CardPowerKlaw : GrimdarkCard { internal override Ability Ability => Ability.PowerKlaw; }
    public sealed class CardRedGoesFaster : GrimdarkCard { internal override Ability Ability => Ability.RedGoesFaster; }
    public sealed class CardFungusBrew : GrimdarkCard { internal override Ability Ability => Ability.FungusBrew; }
    public sealed class CardSynapticLink : GrimdarkCard { internal override Ability Ability => Ability.SynapticLink; }
    public sealed class CardDaemonWeapon : GrimdarkCard { internal override Ability Ability => Ability.DaemonWeapon; }
    public sealed class CardMarkKhorne : GrimdarkCard { internal override Ability Ability => Ability.MarkKhorne; }
    public sealed class CardMarkNurgle : GrimdarkCard { internal override Ability Ability => Ability.MarkNurgle; }
    public sealed class CardMarkTzeentch : GrimdarkCard { internal override Ability Ability => Ability.MarkTzeentch; }
    public sealed class CardMarkSlaanesh : GrimdarkCard { internal override Ability Ability => Ability.MarkSlaanesh; }
    public sealed class CardBlackstone : GrimdarkCard { internal override Ability Ability => Ability.Blackstone; }
    public sealed class CardPsychicBarrier : GrimdarkCard { internal override Ability Ability => Ability.PsychicBarrier; }
    public sealed class CardOmnissiah : GrimdarkCard { internal override Ability Ability => Ability.Omnissiah; }
    public sealed class CardEmperorsBlessing : GrimdarkCard { internal override Ability Ability => Ability.EmperorsBlessing; }
    public sealed class CardGoldenThrone : GrimdarkCard { internal override Ability Ability => Ability.GoldenThrone; }
    public sealed class CardShurikenCatapult : GrimdarkCard { internal override Ability Ability => Ability.ShurikenCatapult; }
    public sealed class CardSpiritStone : GrimdarkCard { internal override Ability Ability => Ability.SpiritStone; }
    public sealed class CardWraithbone : GrimdarkCard { internal override Ability Ability => Ability.Wraithbone; }
    public sealed class CardPulseCarbine : GrimdarkCard { internal override Ability Ability => Ability.PulseCarbine; }
    public sealed class CardShieldDrone : GrimdarkCard { internal override Ability Ability => Ability.ShieldDrone; }
    public sealed class CardMarkerlight : GrimdarkCard { internal override Ability Ability => Ability.Markerlight; }
    public sealed class CardRailRifle : GrimdarkCard { internal override Ability Ability => Ability.RailRifle; }
    public sealed class CardArcRifle : GrimdarkCard { internal override Ability Ability => Ability.ArcRifle; }
    public sealed class CardRadiumCarbine : GrimdarkCard { internal override Ability Ability => Ability.RadiumCarbine; }
    public sealed class CardServoSkull : GrimdarkCard { internal override Ability Ability => Ability.ServoSkull; }
    /// <summary>
    /// Every class here has this same one-line shape, so a new card of this form needs its own
    /// Ability member for the override to return.
    /// </summary>
    public sealed class CardSacredFlamer : GrimdarkCard { internal override Ability Ability => Ability.SacredFlamer; }
}
