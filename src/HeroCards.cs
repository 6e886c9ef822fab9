/*
 * Declares thirty-four sealed GrimdarkCard subclasses, each overriding only the internal Ability
 * property to return one Ability member. All other card behaviour is inherited unchanged from
 * GrimdarkCard. No two classes return the same member, so the Ability value alone tells which
 * class a card instance belongs to.
 */
using UnityEngine;
using UnboundLib;
using UnboundLib.Cards;

namespace CyroTix
{
 /// <summary>
 /// The classes differ only in the member their override returns, and the property is internal, so
 /// only code in this assembly can read it.
 /// </summary>
 public sealed class CardCegorach : GrimdarkCard { internal override Ability Ability => Ability.Cegorach; }
 public sealed class CardSolitaire : GrimdarkCard { internal override Ability Ability => Ability.Solitaire; }
 public sealed class CardShadowseer : GrimdarkCard { internal override Ability Ability => Ability.Shadowseer; }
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
 /// <summary>
 /// These three Harlequin classes return three separate Ability members; nothing in this code ties
 /// them together beyond their names.
 /// </summary>
 public sealed class CardHarlequinCaress : GrimdarkCard { internal override Ability Ability => Ability.HarlequinCaress; }
 public sealed class CardHarlequinKiss : GrimdarkCard { internal override Ability Ability => Ability.HarlequinKiss; }
 public sealed class CardHarlequinEmbrace : GrimdarkCard { internal override Ability Ability => Ability.HarlequinEmbrace; }
 public sealed class CardHolofield : GrimdarkCard { internal override Ability Ability => Ability.Holofield; }
 public sealed class CardThousandFaces : GrimdarkCard { internal override Ability Ability => Ability.ThousandFaces; }
 public sealed class CardAntigravBelt : GrimdarkCard { internal override Ability Ability => Ability.AntigravBelt; }
 public sealed class CardShriekerCannon : GrimdarkCard { internal override Ability Ability => Ability.ShriekerCannon; }
 public sealed class CardCrystalPistol : GrimdarkCard { internal override Ability Ability => Ability.CrystalPistol; }
 public sealed class CardNeuroDisruptor : GrimdarkCard { internal override Ability Ability => Ability.NeuroDisruptor; }
 public sealed class CardSplinterPistol : GrimdarkCard { internal override Ability Ability => Ability.SplinterPistol; }
 public sealed class CardDarkLance : GrimdarkCard { internal override Ability Ability => Ability.DarkLance; }
 public sealed class CardAgoniser : GrimdarkCard { internal override Ability Ability => Ability.Agoniser; }
 public sealed class CardIncubusArmour : GrimdarkCard { internal override Ability Ability => Ability.IncubusArmour; }
 public sealed class CardShadowField : GrimdarkCard { internal override Ability Ability => Ability.ShadowField; }
 public sealed class CardCommorraghStims : GrimdarkCard { internal override Ability Ability => Ability.CommorraghStims; }
 public sealed class CardSonicBlaster : GrimdarkCard { internal override Ability Ability => Ability.SonicBlaster; }
 public sealed class CardBlastmaster : GrimdarkCard { internal override Ability Ability => Ability.Blastmaster; }
 public sealed class CardDoomSiren : GrimdarkCard { internal override Ability Ability => Ability.DoomSiren; }
 public sealed class CardPhoenixBlade : GrimdarkCard { internal override Ability Ability => Ability.PhoenixBlade; }
 /// <summary>
 /// A new card type follows the same pattern, and it needs an Ability member that no other class
 /// here returns if the value is to keep identifying one class.
 /// </summary>
 public sealed class CardMirrorArmour : GrimdarkCard { internal override Ability Ability => Ability.MirrorArmour; }
}
