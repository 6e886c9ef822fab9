/*
 * Declares the shared enumerations that the rest of the mod switches on and passes around; there
 * is no logic or state here. Most are plain enums numbered from zero in the order written, and
 * three are bit flags meant to be combined with bitwise OR and tested with AND. Some member names
 * appear in several enums (Warp, Poison, Absolute, Primary), but each belongs to its own type with
 * its own number. Values convert between enums only by explicit cast, and a cast maps by number,
 * not by name. The System import supplies the Flags attribute.
 */
using System;

namespace CyroTix
{
    /// <summary>
    /// Members are numbered from zero in the order written, so Emperor is 0, Chaos is 3 and Warp is
    /// 4; inserting or reordering a member shifts the number of every member after it.
    /// </summary>
    internal enum Ability
    {
        Emperor,
        Bolter,
        Aegis,
        Chaos,
        Warp,
        Mutation,
        Dakka,
        Waaagh,
        Scrap,
        Necrodermis,
        Phase,
        Gauss,
        Chitin,
        Swarm,
        Harvest,
        Entrench,
        Plasma,
        FirstRank,
        Yarrick,
        Trazyn,
        Orikan,
        Ghazghkull,
        Guilliman,
        Lion,
        Sanguinius,
        Abaddon,
        Magnus,
        Angron,
        Mortarion,
        Curze,
        Helbrecht,
        Calgar,
        Cain,
        Cawl,
        Celestine,
        Imotekh,
        SilentKing,
        Farsight,
        Loken,
        Sigismund,
        Dorn,
        Vulkan,
        Russ,
        Corax,
        Perturabo,
        Fulgrim,
        Lorgar,
        Ahriman,
        Lucius,
        Kharn,
        Typhus,
        Dante,
        Mephiston,
        Tigurius,
        Eldrad,
        Yvraine,
        Urien,
        Grotsnik,
        Snikrot,
        Shadowsun,
        Swarmlord,
        HeavyBolter,
        StormBolter,
        MeltaGun,
        Lascannon,
        Chainsword,
        PowerFist,
        ThunderHammer,
        TerminatorArmor,
        IronHalo,
        PuritySeal,
        PhaseBlade,
        ReanimationProtocol,
        PowerKlaw,
        RedGoesFaster,
        FungusBrew,
        SynapticLink,
        DaemonWeapon,
        MarkKhorne,
        MarkNurgle,
        MarkTzeentch,
        MarkSlaanesh,
        Blackstone,
        PsychicBarrier,
        Omnissiah,
        EmperorsBlessing,
        GoldenThrone,
        ShurikenCatapult,
        SpiritStone,
        Wraithbone,
        PulseCarbine,
        ShieldDrone,
        Markerlight,
        RailRifle,
        ArcRifle,
        RadiumCarbine,
        ServoSkull,
        SacredFlamer,
        ActsOfFaith,
        Rosarius,
        Cegorach,
        Solitaire,
        Shadowseer,
        DeathJester,
        Fabius,
        Lelith,
        Vect,
        Drazhar,
        AunVa,
        Zahndrekh,
        Obyron,
        Honsou,
        Astorath,
        Bjorn,
        HarlequinCaress,
        HarlequinKiss,
        HarlequinEmbrace,
        Holofield,
        ThousandFaces,
        AntigravBelt,
        ShriekerCannon,
        CrystalPistol,
        NeuroDisruptor,
        SplinterPistol,
        DarkLance,
        Agoniser,
        IncubusArmour,
        ShadowField,
        CommorraghStims,
        SonicBlaster,
        Blastmaster,
        DoomSiren,
        PhoenixBlade,
        MirrorArmour,
        RubricArmour,
        InfernoBolter,
        ForceStaff,
        TzeentchEye,
        ScarabRelic,
        XV8,
        XV22,
        TauShield,
        FlipBelt,
        StarBolas,
        Tormentor,
        WebwayCompass,
        DistortionAmp,
        ResonantChalice,
        ChronometricCube,
        PhotonGrenade,
        Imperator,
        Khorne,
        Nurgle,
        Tzeentch,
        Slaanesh,
        VoidDragon,
        Nightbringer,
        Deceiver,
        Khaine,
        Ynnead,
        Horus,
        Valdor,
        Malcador,
        Valoris,
        Nassir,
        Sevatar,
        Sharrowkyn,
        ArgelTal,
        Erebus,
        KorPhaeron,
        Moloc,
        Tiberos,
        Draigo,
        Crowe,
        Zahariel,
        Prok,
        Illic,
        JainZar,
        MauganRa,
        Baharroth,
        Misericordia,
        GuardianSpear,
        Auramite,
        Praetorian,
        Psycannon,
        Nemesis,
        InquisitionSeal,
        StormShield,
        VortexGrenade,
        Volkite,
        GravCannon,
        LivingMetal,
        PhaseGenerator,
        BlackstoneCrystal,
        BoneArmour,
        AvengerCatapult,
        WraithguardHelm,
        Psychoreactive,
        DaemonForge,
        ThroneShard,
        DarkKing,
        DarkAgeHumanity,
        Karamazov,
        Belakor,
        HorusAscended,
        Thunderfang,
        Crookeye,
        /// <summary>
        /// Count is not an ability: its value equals the number of members above it, 207 here, so
        /// it bounds the real abilities only while new members are inserted before it.
        /// </summary>
        Count,
        /// <summary>Ekrund has no card in this version; standing after Count keeps the 207 numbers.</summary>
        Ekrund
    }

    /// <summary>The Dark King's phases, as CombatState.DarkPhase numbers them from 1.</summary>
    internal enum DarkPhase { Interdict = 1, Decree, Reversal }

    /// <summary>The Dark Age hero's forms, as CombatState.TechnologyForm numbers them from 1.</summary>
    internal enum TechnologyForm { Civilized = 1, Networked, Unchained }

    /// <summary>The Draft/Preset entry: 0 balanced, 1 legends, 2 gods, 3 own percentages.</summary>
    internal enum DrawDistribution { Balanced, Legends, Gods, Custom }

    /// <summary>
    /// Primary is 0 and so is the value of an unset field of this type; Evolution, last, is 6.
    /// </summary>
    internal enum AbilityAction
    {
        Primary,
        Secondary,
        Ultimate,
        Hero,
        Special,
        Absolute,
        Evolution
    }

    /// <summary>
    /// With a single member, Decoy is 0 and is also the default value of any ActorRole field.
    /// </summary>
    internal enum ActorRole
    {
        Decoy
    }

    /// <summary>
    /// Primary, Secondary and Ultimate repeat names from AbilityAction but are 7, 8 and 9 here
    /// against 0, 1 and 2 there, so a cast between the two enums would not carry the meaning
    /// across.
    /// </summary>
    internal enum AdminAction
    {
        Grant,
        Remove,
        Clear,
        Load,
        Heal,
        Cooldowns,
        Energy,
        Primary,
        Secondary,
        Ultimate,
        Fire,
        Transform,
        Flight,
        Teleport,
        Muster,
        Purge,
        Select,
        Spawn,
        ClearAllies
    }

    /// <summary>
    /// Affliction.Warp is 6, distinct from Ability.Warp (4) and AmmoImpact.Warp (0); comparing them
    /// needs a cast and would match numbers, not names.
    /// </summary>
    internal enum Affliction
    {
        Burn,
        Poison,
        Slow,
        Shock,
        Bleed,
        Decay,
        Warp,
        StructuralBreach,
        GravityInstability,
        TemporalFault
    }

    internal enum AllyKind
    {
        Cadian,
        Krieg,
        Gaunt,
        Immortal,
        Marine,
        Lychguard,
        Nob,
        GunDrone,
        ShieldDrone,
        Kastelan,
        Warrior
    }

    /// <summary>
    /// Signature is 19 and Absolute is 20, while Tier.Absolute is 7 and AbilityAction.Absolute is
    /// 5, so the shared names carry no shared value.
    /// </summary>
    internal enum AmmoImpact
    {
        Warp,
        Gauss,
        Plague,
        Scrap,
        Rupture,
        Angel,
        Rail,
        Acid,
        Chain,
        Rune,
        Lunge,
        Flame,
        Crystal,
        Delight,
        Shrieker,
        Cross,
        Fates,
        Crown,
        Wave,
        Signature,
        Absolute
    }

    internal enum CrusadeBond
    {
        Council,
        Baal,
        Chronology,
        Garden,
        Fate,
        Blood,
        Pain,
        War,
        Knowledge,
        Siege,
        Renunciation,
        Heritage,
        Contradiction,
        Pantheon,
        WarCry
    }

    /// <summary>
    /// Each member is a single bit, so several features fit in one value: Factions | Development is
    /// 1 + 8 = 9, and (value &amp; Bonds) != 0 tests for Bonds.
    /// </summary>
    [Flags]
    internal enum CrusadeFeature
    {
        Factions = 1,
        Bonds = 2,
        Development = 8
    }

    /// <summary>
    /// Each tag is a distinct power of two, letting one value carry several tags: Imperium |
    /// Psychic | Inquisition is 1 + 128 + 512 = 641.
    /// </summary>
    [Flags]
    internal enum CrusadeTag
    {
        /// <summary>
        /// None is zero and marks an empty set; HasFlag(None) is true for every value, so test for
        /// None by equality instead.
        /// </summary>
        None = 0,
        Imperium = 1,
        Aeldari = 2,
        Chaos = 4,
        BloodAngels = 8,
        ThousandSons = 16,
        DeathGuard = 32,
        Siege = 64,
        Psychic = 128,
        Technology = 256,
        Inquisition = 512,
        Carcharodons = 1024,
        SonsOfHorus = 2048
    }

    /// <summary>
    /// There is no zero member, so a default or empty value is 0 and prints as a number rather than
    /// a name; Hit | Melee is 2 + 32 = 34, and its ToString gives "Hit, Melee".
    /// </summary>
    [Flags]
    internal enum DevelopmentTrigger
    {
        Cast = 1,
        Hit = 2,
        Block = 4,
        Guard = 8,
        Status = 16,
        Melee = 32,
        Terrain = 64,
        Return = 128,
        Recruit = 256,
        Swap = 512,
        Intercept = 1024
    }

    /// <summary>
    /// Stand is 0 and the default; several names here (Poison, Bleed, Rail, Purge) also occur in
    /// other enums with different numbers.
    /// </summary>
    internal enum Effect
    {
        Stand,
        Copy,
        Rewind,
        Frenzy,
        RageStrike,
        Grit,
        Command,
        Imperial,
        Blink,
        Armed,
        Lift,
        Strike,
        Ward,
        Chaos,
        Blast,
        Pull,
        Sacrifice,
        Poison,
        Reduce,
        Fear,
        Fire,
        Hammer,
        Escape,
        Heal,
        Upgrade,
        Prototype,
        Saint,
        Storm,
        Dynasty,
        Repair,
        Duel,
        Leech,
        Bastion,
        Reload,
        Mine,
        Arm,
        Cloud,
        Mark,
        Reflect,
        RevivalGift,
        Mutate,
        Surgery,
        Fade,
        Spore,
        Adapt,
        BurnThrough,
        Rail,
        Bleed,
        Armor,
        Dash,
        Purge
    }

    /// <summary>
    /// Any is 0, so an unset Gate field reads as Any.
    /// </summary>
    internal enum Gate
    {
        Any,
        Close,
        Far,
        Air,
        Ground,
        Heavy,
        Critical,
        Foe,
        Ambush
    }

    /// <summary>
    /// None is 0, so an unset field of this type reads as None.
    /// </summary>
    internal enum OverlayPage
    {
        None,
        Codex,
        Admin
    }

    /// <summary>
    /// The members starting with God sit at the end, from GodAura onward, so inserting a member
    /// earlier shifts their numbers as well.
    /// </summary>
    internal enum Power
    {
        Beam,
        Trap,
        Rewind,
        Roar,
        Tactics,
        Veil,
        Flight,
        Slash,
        Orb,
        Berserk,
        Gas,
        Hunt,
        Flame,
        Twin,
        Escape,
        Forge,
        Ascend,
        Storm,
        Lattice,
        Duel,
        Anchor,
        Counter,
        Barrier,
        Cone,
        Charge,
        ShadowFlight,
        Artillery,
        Rush,
        Rift,
        Fan,
        Return,
        Combo,
        Infect,
        Dive,
        Vortex,
        MindWard,
        Fate,
        Grace,
        Surgery,
        Implants,
        Ambush,
        Drones,
        Hive,
        Mirage,
        Dance,
        Mist,
        Encore,
        Mutant,
        Arena,
        Portal,
        CrossCut,
        Dome,
        Constructs,
        Ghost,
        Turret,
        Dread,
        ShadowDrones,
        Homunculus,
        BloodDance,
        GodAura,
        GodDance,
        GodGarden,
        GodGravity,
        GodReap,
        GodFlame,
        GodGhost,
        GodBerserk,
        GodPrison,
        GodTime,
        GodBlink,
        GodFlight,
        GodRune,
        GodOrbit,
        GodPurge,
        LordFear,
        LordScorn
    }

    /// <summary>
    /// Hit, Block and Guard are 0, 1 and 3 here but 2, 4 and 8 in DevelopmentTrigger, since this
    /// enum counts up by one while that one doubles.
    /// </summary>
    internal enum Signal
    {
        Hit,
        Block,
        Hurt,
        Guard,
        Catch,
        Tick,
        Kill,
        Dot,
        Lethal
    }

    /// <summary>
    /// Eleven members numbered 0 to 10, from Guard to Leech, in a type separate from
    /// SignatureImpact, so Pull-style names in one never equal members of the other.
    /// </summary>
    internal enum SignatureCast
    {
        Guard,
        Snare,
        Dash,
        Volley,
        Blink,
        Rift,
        Cloud,
        Brand,
        Arc,
        Hook,
        Leech
    }

    /// <summary>
    /// Poison, Bleed and Burn here are 6, 7 and 8, unrelated to Affliction.Poison (1), Bleed (4)
    /// and Burn (0).
    /// </summary>
    internal enum SignatureImpact
    {
        Pin,
        Mark,
        Echo,
        Flak,
        Seek,
        Pull,
        Poison,
        Bleed,
        Burn,
        Pierce,
        Shock,
        Decay,
        Rattle,
        StatusAoE
    }

    /// <summary>
    /// Order runs from Common (0) to Absolute (7), so ordinary comparisons such as tier &gt;=
    /// Tier.Rare follow the order written here, and reordering members changes those results.
    /// </summary>
    internal enum Tier
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary,
        Mythic,
        Divine,
        Absolute
    }
}
