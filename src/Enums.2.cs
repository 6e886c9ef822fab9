/*
 * Declares the named value sets used across the CyroTix code: abilities, powers, effects,
 * afflictions, ammo impacts, trigger gates, combat signals, ally kinds and orders, and rarity
 * tiers. None of the members has an explicit value, so each enum numbers its members from 0 in
 * declaration order. Inserting, removing or reordering a member changes the number of every member
 * after it.
 */
namespace CyroTix
{
    /// <summary>
    /// Emperor is member 0, so a field or array slot of type Ability that was never assigned reads
    /// as Emperor rather than as "no ability".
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
        /// <summary>
        /// Count is not a real ability. Its value equals the number of members above it, which is
        /// 150 here (Emperor 0 through PhotonGrenade 149), so it must stay last for that to hold.
        /// </summary>
        Count
    }

    /// <summary>
    /// With Decoy as the only member, it is also the default value, so an unassigned ActorRole
    /// already reads as Decoy.
    /// </summary>
    internal enum ActorRole
    {
        Decoy
    }

    internal enum Affliction
    {
        Burn,
        Poison,
        Slow,
        Shock,
        Bleed,
        Decay,
        /// <summary>
        /// Warp also appears in Ability and AmmoImpact, and ShieldDrone appears in both Ability and
        /// AllyKind. These are separate types, and equal names do not make their values
        /// interchangeable.
        /// </summary>
        Warp
    }

    /// <summary>
    /// SummonedUnit.Initialize branches on these kinds. GunDrone and ShieldDrone fly without
    /// gravity and have radius 0.36. Marine and Nob have radius 0.59, Kastelan 0.7 with mass 3.4,
    /// and Gaunt 0.37 with mass 0.57. Every other kind gets radius 0.47.
    /// </summary>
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
        Kastelan
    }

    internal enum AllyOrder
    {
        Escort,
        Attack,
        Hold
    }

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
        Cross
    }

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

    internal enum Gate
    {
        /// <summary>
        /// Any is member 0 and therefore the default gate.
        /// </summary>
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
        BloodDance
    }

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
    /// Declaration order gives Common 0 up to Mythic 5, so any numeric comparison of tiers follows
    /// this listing.
    /// </summary>
    internal enum Tier
    {
        Common,
        Uncommon,
        Rare,
        Epic,
        Legendary,
        Mythic
    }
}
