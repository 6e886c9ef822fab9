/*
 * Defines card classes that bind a GrimdarkCard subclass to a single Ability value through the
 * overridden property, so code reading GrimdarkCard.Ability, such as DivineVisuals.UpdatePlayer,
 * can tell which ability a card grants. None of them adds fields or other behaviour.
 */
using System.Collections.Concurrent;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnboundLib.Cards;
using RarityLib.Utils;
using Sonigon;
using Photon.Pun;
using ModdingUtils.Extensions;
using UnityEngine;

namespace CyroTix
{
    /// <summary>
    /// Cegorach is one of the seven abilities whose illusions EternalActor.Receive accepts over the
    /// network.
    /// </summary>
    public sealed class CardCegorach : GrimdarkCard { internal override Ability Ability => Ability.Cegorach; }
    /// <summary>
    /// Solitaire is also in the set of illusion abilities that Receive accepts.
    /// </summary>
    public sealed class CardSolitaire : GrimdarkCard { internal override Ability Ability => Ability.Solitaire; }
    /// <summary>
    /// Shadowseer is among the abilities whose illusions are mirrored to other clients.
    /// </summary>
    public sealed class CardShadowseer : GrimdarkCard { internal override Ability Ability => Ability.Shadowseer; }
    /// <summary>
    /// DeathJester is among the abilities whose illusions are mirrored to other clients.
    /// </summary>
    public sealed class CardDeathJester : GrimdarkCard { internal override Ability Ability => Ability.DeathJester; }
    public sealed class CardFabius : GrimdarkCard { internal override Ability Ability => Ability.Fabius; }
    public sealed class CardLelith : GrimdarkCard { internal override Ability Ability => Ability.Lelith; }
    public sealed class CardVect : GrimdarkCard { internal override Ability Ability => Ability.Vect; }
    public sealed class CardDrazhar : GrimdarkCard { internal override Ability Ability => Ability.Drazhar; }
    public sealed class CardAunVa : GrimdarkCard { internal override Ability Ability => Ability.AunVa; }
    public sealed class CardZahndrekh : GrimdarkCard { internal override Ability Ability => Ability.Zahndrekh; }
    public sealed class CardObyron : GrimdarkCard { internal override Ability Ability => Ability.Obyron; }
    public sealed class CardHonsou : GrimdarkCard { internal override Ability Ability => Ability.Honsou; }
    public sealed class CardAstorath : GrimdarkCard { internal override Ability Ability => Ability.Astorath; }
    public sealed class CardBjorn : GrimdarkCard { internal override Ability Ability => Ability.Bjorn; }
    public sealed class CardHarlequinCaress : GrimdarkCard { internal override Ability Ability => Ability.HarlequinCaress; }
    /// <summary>
    /// HarlequinKiss is in the illusion set, but HarlequinCaress and HarlequinEmbrace are not.
    /// </summary>
    public sealed class CardHarlequinKiss : GrimdarkCard { internal override Ability Ability => Ability.HarlequinKiss; }
    public sealed class CardHarlequinEmbrace : GrimdarkCard { internal override Ability Ability => Ability.HarlequinEmbrace; }
    /// <summary>
    /// Holofield is among the abilities whose illusions are mirrored to other clients.
    /// </summary>
    public sealed class CardHolofield : GrimdarkCard { internal override Ability Ability => Ability.Holofield; }
    /// <summary>
    /// ThousandFaces completes the seven abilities that Receive accepts.
    /// </summary>
    public sealed class CardThousandFaces : GrimdarkCard { internal override Ability Ability => Ability.ThousandFaces; }
    public sealed class CardAntigravBelt : GrimdarkCard { internal override Ability Ability => Ability.AntigravBelt; }
    public sealed class CardShriekerCannon : GrimdarkCard { internal override Ability Ability => Ability.ShriekerCannon; }
    public sealed class CardCrystalPistol : GrimdarkCard { internal override Ability Ability => Ability.CrystalPistol; }
    public sealed class CardNeuroDisruptor : GrimdarkCard { internal override Ability Ability => Ability.NeuroDisruptor; }
    public sealed class CardSplinterPistol : GrimdarkCard { internal override Ability Ability => Ability.SplinterPistol; }
    public sealed class CardDarkLance : GrimdarkCard { internal override Ability Ability => Ability.DarkLance; }
    public sealed class CardAgoniser : GrimdarkCard { internal override Ability Ability => Ability.Agoniser; }
}
