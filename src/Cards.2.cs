/*
 * Ties each card class to exactly one Ability value; every class here is sealed, derives from
 * GrimdarkCard and only overrides the internal Ability property. Plugin.Register later reads that
 * property from the built card's GrimdarkCard component and casts it to int to index Cards.Specs
 * and, as a fallback, Localization.Legacy. Each value returned here must therefore be a valid
 * position in those arrays. Adding a card takes a class here, matching table entries and a
 * Register call in Plugin.Start.
 */
using System;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;
using Object = UnityEngine.Object;
namespace CyroTix
{
    /// <summary>
    /// The body of each class holds nothing but this override, so the Ability value is the card's
    /// only identity: two classes returning the same value would get the same spec entry and the
    /// same Russian title when the game runs in Russian.
    /// </summary>
    public sealed class CardYarrick : GrimdarkCard { internal override Ability Ability => Ability.Yarrick; }
    public sealed class CardTrazyn : GrimdarkCard { internal override Ability Ability => Ability.Trazyn; }
    public sealed class CardOrikan : GrimdarkCard { internal override Ability Ability => Ability.Orikan; }
    /// <summary>
    /// The value returned is an enum member, and its numeric value is the index used into
    /// Cards.Specs, so reordering the Ability enum changes which spec every card here reads.
    /// </summary>
    public sealed class CardGhazghkull : GrimdarkCard { internal override Ability Ability => Ability.Ghazghkull; }
    public sealed class CardGuilliman : GrimdarkCard { internal override Ability Ability => Ability.Guilliman; }
    public sealed class CardLion : GrimdarkCard { internal override Ability Ability => Ability.Lion; }
    public sealed class CardSanguinius : GrimdarkCard { internal override Ability Ability => Ability.Sanguinius; }
    public sealed class CardAbaddon : GrimdarkCard { internal override Ability Ability => Ability.Abaddon; }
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
    /// <summary>
    /// Plugin.Start registers these classes in the same order they are declared in this file, which
    /// fixes the running number each one gets in the registration log line.
    /// </summary>
    public sealed class CardDorn : GrimdarkCard { internal override Ability Ability => Ability.Dorn; }
    public sealed class CardVulkan : GrimdarkCard { internal override Ability Ability => Ability.Vulkan; }
    public sealed class CardRuss : GrimdarkCard { internal override Ability Ability => Ability.Russ; }
    public sealed class CardCorax : GrimdarkCard { internal override Ability Ability => Ability.Corax; }
    public sealed class CardPerturabo : GrimdarkCard { internal override Ability Ability => Ability.Perturabo; }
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
    /// This class and the six after it follow the identical one-line pattern and are registered
    /// immediately after the last character class, again in declaration order.
    /// </summary>
    public sealed class CardHeavyBolter : GrimdarkCard { internal override Ability Ability => Ability.HeavyBolter; }
    public sealed class CardStormBolter : GrimdarkCard { internal override Ability Ability => Ability.StormBolter; }
    public sealed class CardMeltaGun : GrimdarkCard { internal override Ability Ability => Ability.MeltaGun; }
    public sealed class CardLascannon : GrimdarkCard { internal override Ability Ability => Ability.Lascannon; }
    public sealed class CardChainsword : GrimdarkCard { internal override Ability Ability => Ability.Chainsword; }
    public sealed class CardPowerFist : GrimdarkCard { internal override Ability Ability => Ability.PowerFist; }
    /// <summary>
    /// The last class declared here; Plugin.Start continues straight on to CardTerminatorArmor and
    /// further card classes whose code is not in this file.
    /// </summary>
    public sealed class CardThunderHammer : GrimdarkCard { internal override Ability Ability => Ability.ThunderHammer; }
}
