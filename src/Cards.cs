/*
 * Declares the pack's hero cards as sealed subclasses of GrimdarkCard, and each one only overrides
 * the internal Ability property with one fixed Ability value. That value is what the other files
 * compare against, as in RoundOwnedEffect's source.Has(ability) check. No class here holds state.
 * Each class maps to a different value, and none returns Ability.Count, which RoundOwnedEffect
 * treats as bound to no card.
 */
namespace CyroTix;

/// <summary>
/// Every card follows this shape. Sealing stops any further subclass from overriding the Ability
/// mapping again. The expression body returns a constant, so each read gives the same value without
/// a stored field. A new card is one more class like this with a value no other class returns,
/// because two classes returning the same value could not be told apart wherever only the value is
/// compared.
/// </summary>
public sealed class CardImperator : GrimdarkCard {
    /// <summary>
    /// internal keeps the override inside this assembly. Because it is an override, GrimdarkCard
    /// declares Ability as abstract or virtual, so base-class code reading Ability gets this card's
    /// value.
    /// </summary>
    internal override Ability Ability => Ability.Imperator;
}

public sealed class CardKhorne : GrimdarkCard {
    internal override Ability Ability => Ability.Khorne;
}

public sealed class CardNurgle : GrimdarkCard {
    internal override Ability Ability => Ability.Nurgle;
}

public sealed class CardTzeentch : GrimdarkCard {
    internal override Ability Ability => Ability.Tzeentch;
}

public sealed class CardSlaanesh : GrimdarkCard {
    internal override Ability Ability => Ability.Slaanesh;
}

public sealed class CardVoidDragon : GrimdarkCard {
    internal override Ability Ability => Ability.VoidDragon;
}

public sealed class CardNightbringer : GrimdarkCard {
    internal override Ability Ability => Ability.Nightbringer;
}

public sealed class CardDeceiver : GrimdarkCard {
    internal override Ability Ability => Ability.Deceiver;
}

public sealed class CardKhaine : GrimdarkCard {
    internal override Ability Ability => Ability.Khaine;
}

public sealed class CardYnnead : GrimdarkCard {
    internal override Ability Ability => Ability.Ynnead;
}

public sealed class CardDarkAgeHumanity : GrimdarkCard {
    internal override Ability Ability => Ability.DarkAgeHumanity;
}

public sealed class CardDarkKing : GrimdarkCard {
    internal override Ability Ability => Ability.DarkKing;
}

public sealed class CardHorus : GrimdarkCard {
    internal override Ability Ability => Ability.Horus;
}

public sealed class CardValdor : GrimdarkCard {
    internal override Ability Ability => Ability.Valdor;
}

public sealed class CardKaramazov : GrimdarkCard {
    internal override Ability Ability => Ability.Karamazov;
}

public sealed class CardBelakor : GrimdarkCard {
    internal override Ability Ability => Ability.Belakor;
}

public sealed class CardThunderfang : GrimdarkCard {
    internal override Ability Ability => Ability.Thunderfang;
}

public sealed class CardCrookeye : GrimdarkCard {
    internal override Ability Ability => Ability.Crookeye;
}

public sealed class CardHorusAscended : GrimdarkCard {
    internal override Ability Ability => Ability.HorusAscended;
}

public sealed class CardMalcador : GrimdarkCard {
    internal override Ability Ability => Ability.Malcador;
}

public sealed class CardValoris : GrimdarkCard {
    internal override Ability Ability => Ability.Valoris;
}

public sealed class CardNassir : GrimdarkCard {
    internal override Ability Ability => Ability.Nassir;
}

public sealed class CardSevatar : GrimdarkCard {
    internal override Ability Ability => Ability.Sevatar;
}

public sealed class CardSharrowkyn : GrimdarkCard {
    internal override Ability Ability => Ability.Sharrowkyn;
}

public sealed class CardArgelTal : GrimdarkCard {
    internal override Ability Ability => Ability.ArgelTal;
}

public sealed class CardErebus : GrimdarkCard {
    internal override Ability Ability => Ability.Erebus;
}

public sealed class CardKorPhaeron : GrimdarkCard {
    internal override Ability Ability => Ability.KorPhaeron;
}

public sealed class CardMoloc : GrimdarkCard {
    internal override Ability Ability => Ability.Moloc;
}

/// <summary>
/// Ability.Tiberos is the value that ArcanaProjectiles.LaunchChariot binds its spawned chariot
/// effect to. RoundOwnedEffect destroys that effect once the owner's CombatState stops reporting
/// Has(Ability.Tiberos), so changing this value would tie the chariot's lifetime to a different
/// card.
/// </summary>
public sealed class CardTiberos : GrimdarkCard {
    internal override Ability Ability => Ability.Tiberos;
}

public sealed class CardDraigo : GrimdarkCard {
    internal override Ability Ability => Ability.Draigo;
}

public sealed class CardCrowe : GrimdarkCard {
    internal override Ability Ability => Ability.Crowe;
}

public sealed class CardZahariel : GrimdarkCard {
    internal override Ability Ability => Ability.Zahariel;
}

public sealed class CardProk : GrimdarkCard {
    internal override Ability Ability => Ability.Prok;
}

public sealed class CardIllic : GrimdarkCard {
    internal override Ability Ability => Ability.Illic;
}

public sealed class CardJainZar : GrimdarkCard {
    internal override Ability Ability => Ability.JainZar;
}

public sealed class CardMauganRa : GrimdarkCard {
    internal override Ability Ability => Ability.MauganRa;
}

public sealed class CardBaharroth : GrimdarkCard {
    internal override Ability Ability => Ability.Baharroth;
}

public sealed class CardMisericordia : GrimdarkCard {
    internal override Ability Ability => Ability.Misericordia;
}

public sealed class CardGuardianSpear : GrimdarkCard {
    internal override Ability Ability => Ability.GuardianSpear;
}

public sealed class CardAuramite : GrimdarkCard {
    internal override Ability Ability => Ability.Auramite;
}

public sealed class CardPraetorian : GrimdarkCard {
    internal override Ability Ability => Ability.Praetorian;
}

public sealed class CardPsycannon : GrimdarkCard {
    internal override Ability Ability => Ability.Psycannon;
}

public sealed class CardNemesis : GrimdarkCard {
    internal override Ability Ability => Ability.Nemesis;
}

public sealed class CardInquisitionSeal : GrimdarkCard {
    internal override Ability Ability => Ability.InquisitionSeal;
}

public sealed class CardStormShield : GrimdarkCard {
    internal override Ability Ability => Ability.StormShield;
}

public sealed class CardVortexGrenade : GrimdarkCard {
    internal override Ability Ability => Ability.VortexGrenade;
}

public sealed class CardVolkite : GrimdarkCard {
    internal override Ability Ability => Ability.Volkite;
}

public sealed class CardGravCannon : GrimdarkCard {
    internal override Ability Ability => Ability.GravCannon;
}

public sealed class CardLivingMetal : GrimdarkCard {
    internal override Ability Ability => Ability.LivingMetal;
}

public sealed class CardPhaseGenerator : GrimdarkCard {
    internal override Ability Ability => Ability.PhaseGenerator;
}

public sealed class CardBlackstoneCrystal : GrimdarkCard {
    internal override Ability Ability => Ability.BlackstoneCrystal;
}

public sealed class CardBoneArmour : GrimdarkCard {
    internal override Ability Ability => Ability.BoneArmour;
}

public sealed class CardAvengerCatapult : GrimdarkCard {
    internal override Ability Ability => Ability.AvengerCatapult;
}

public sealed class CardWraithguardHelm : GrimdarkCard {
    internal override Ability Ability => Ability.WraithguardHelm;
}

public sealed class CardPsychoreactive : GrimdarkCard {
    internal override Ability Ability => Ability.Psychoreactive;
}

public sealed class CardDaemonForge : GrimdarkCard {
    internal override Ability Ability => Ability.DaemonForge;
}

public sealed class CardThroneShard : GrimdarkCard {
    internal override Ability Ability => Ability.ThroneShard;
}
