/*
 * Declares one sealed card class per ability. Each class only supplies the Ability value for the
 * shared GrimdarkCard base to use, so every other part of a card's behaviour lives in that base.
 * To add a card, add another one-line subclass that returns its own Ability member.
 */
using Photon.Pun;
using Photon.Realtime;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.Networking;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using BepInEx;

namespace CyroTix
{
    /// <summary>
    /// The override is an expression-bodied property that returns a constant. Its value is fixed
    /// for the lifetime of the card instance, and reading it has no side effects.
    /// </summary>
    public sealed class CardRubricArmour : GrimdarkCard { internal override Ability Ability => Ability.RubricArmour; }
    public sealed class CardInfernoBolter : GrimdarkCard { internal override Ability Ability => Ability.InfernoBolter; }
    public sealed class CardForceStaff : GrimdarkCard { internal override Ability Ability => Ability.ForceStaff; }
    public sealed class CardTzeentchEye : GrimdarkCard { internal override Ability Ability => Ability.TzeentchEye; }
    public sealed class CardScarabRelic : GrimdarkCard { internal override Ability Ability => Ability.ScarabRelic; }
    public sealed class CardXV8 : GrimdarkCard { internal override Ability Ability => Ability.XV8; }
    public sealed class CardXV22 : GrimdarkCard { internal override Ability Ability => Ability.XV22; }
    public sealed class CardTauShield : GrimdarkCard { internal override Ability Ability => Ability.TauShield; }
    public sealed class CardFlipBelt : GrimdarkCard { internal override Ability Ability => Ability.FlipBelt; }
    public sealed class CardStarBolas : GrimdarkCard { internal override Ability Ability => Ability.StarBolas; }
    public sealed class CardTormentor : GrimdarkCard { internal override Ability Ability => Ability.Tormentor; }
    public sealed class CardWebwayCompass : GrimdarkCard { internal override Ability Ability => Ability.WebwayCompass; }
    public sealed class CardDistortionAmp : GrimdarkCard { internal override Ability Ability => Ability.DistortionAmp; }
    public sealed class CardResonantChalice : GrimdarkCard { internal override Ability Ability => Ability.ResonantChalice; }
    public sealed class CardChronometricCube : GrimdarkCard { internal override Ability Ability => Ability.ChronometricCube; }
    public sealed class CardPhotonGrenade : GrimdarkCard { internal override Ability Ability => Ability.PhotonGrenade; }
}
