/*
 * Acts as the plugin's entry point and static settings hub, binding local config entries in Awake
 * and exposing them through clamped static properties with defaults that still answer when no
 * instance exists. Start looks up the rarities registered in Awake, adds the runtime components,
 * subscribes to Photon events, applies Harmony patches and builds each card that the active deck
 * includes. The game-mode hooks keep the shared Point and InBattle state and reset per-player
 * CombatState at match start. Update pushes draft, power and crusade settings about once a second,
 * and OnDestroy undoes the subscriptions, hooks and patches.
 */
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using RarityLib.Utils;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using SoundImplementation;
using System;
using TMPro;
using Photon.Pun;
using System.Reflection;
using Sonigon;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;
using UnityEngine.UI;
using ModdingUtils.GameModes;
using Mathf = UnityEngine.Mathf;
using Object = UnityEngine.Object;
using ModdingUtils.Extensions;

namespace CyroTix
{
    /// <summary>
    /// The three hard dependencies must load before this plugin. The ZenCards dependency is soft,
    /// so the plugin still loads without it.
    /// </summary>
    [BepInPlugin(Id, "CyroTix", Version), BepInProcess("Rounds.exe")]
    [BepInDependency("com.willis.rounds.unbound"), BepInDependency("root.rarity.lib"), BepInDependency("pykess.rounds.plugins.moddingutils")]
    [BepInDependency("com.zen.rounds.zencards", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Id serves as both the BepInEx plugin GUID and the Harmony instance id, so OnDestroy's
        /// UnpatchSelf removes only patches made under this id.
        /// </summary>
        public const string Id = "codex.rounds.grimdark", Version = "6.1.0";
        /// <summary>
        /// These stay at their default value until Start fills them from RarityLib, so code that
        /// runs earlier must not rely on them.
        /// </summary>
        internal static CardInfo.Rarity Divine, Absolute, Epic, Mythic, Legendary;
        /// <summary>
        /// InBattle and Point are shared match state written only by the game-mode hooks below and
        /// by OnDestroy. Point counts point starts since the last game start.
        /// </summary>
        internal static bool InBattle; internal static int Point;
        static Plugin instance; ConfigEntry<bool> factionSynergy, hybridSetting; ConfigEntry<float> soundLevel, effectLevel; ConfigEntry<int> heroLimit;
        ConfigEntry<bool> draftNamed, traceSummons; ConfigEntry<int> allyDifficulty; ConfigEntry<bool>[] factionDraft; ConfigEntry<bool> fx, hud; ConfigEntry<float> hudScale; ConfigEntry<int> hudCorner; ConfigEntry<bool> heraldry; ConfigEntry<string> language;
        internal static bool FxEnabled => instance != null && instance.fx.Value;
        /// <summary>
        /// Falls back to 1 when the plugin or its entry is absent, and clamps any saved value into
        /// 0–2, so a hand-edited value of 5 reads as 2.
        /// </summary>
        internal static int AllyDifficulty => instance != null && instance.allyDifficulty != null ? Mathf.Clamp(instance.allyDifficulty.Value, 0, 2) : 1;
        /// <summary>
        /// When there is no instance, `?? false` turns the null result into false, so nothing is
        /// logged and no null dereference occurs.
        /// </summary>
        internal static void TraceSummon(string message) { if (instance?.traceSummons.Value ?? false) instance.Logger.LogInfo("[Призыв] " + message); }
        internal static int LocalDraftMask
        {
            get
            {
                // Without an instance or bound faction entries, the full fallback mask is returned
                // rather than an empty one, so no faction gets filtered out.
                if (instance == null || instance.factionDraft == null) return 32767;
                // Starts from bit 8192 when named cards are enabled, then ORs in
                // DivineDraft.FactionBit(i) for each enabled faction entry. With named cards off
                // and only faction 0 enabled, the result is exactly FactionBit(0).
                int value = instance.draftNamed.Value ? 8192 : 0; for (int i = 0; i < instance.factionDraft.Length; i++) if (instance.factionDraft[i].Value) value |= DivineDraft.FactionBit(i); return value;
            }
        }
        /// <summary>
        /// registered counts only the cards that were actually built. syncDivineAt holds the next
        /// unscaled time at which Update may synchronize. harmony stays null until Start runs, and
        /// OnDestroy uses that to decide whether to undo the patches and hooks.
        /// </summary>
        Harmony harmony; int registered; float syncDivineAt;
        /// <summary>
        /// Offline mode also reports InRoom, so both checks are needed to tell a real network
        /// session apart from a local one.
        /// </summary>
        internal static bool Online => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
        /// <summary>
        /// Online forces hybrids on, ignoring the local setting. Offline, a missing instance gives
        /// a null bool?, and null != false is true, so the default is also on. Only an explicit
        /// false turns hybrids off.
        /// </summary>
        internal static bool Hybrids => Online || instance?.hybridSetting.Value != false;
        /// <summary>
        /// Uses the same rule as Hybrids: it is forced on online and off only when the local entry
        /// is explicitly false.
        /// </summary>
        internal static bool FactionSynergy => Online || instance?.factionSynergy.Value != false;
        /// <summary>
        /// Online games always allow 63. Locally the entry is clamped to 1–63, so 0 becomes 1 and
        /// 100 becomes 63.
        /// </summary>
        internal static int HeroLimit => Online ? 63 : Mathf.Clamp(instance?.heroLimit.Value ?? 63, 1, 63);
        internal static float AudioLevel => Mathf.Clamp01(instance?.soundLevel.Value ?? 1f);
        internal static float EffectLevel => Mathf.Clamp01(instance?.effectLevel.Value ?? 1f);
        internal static int HudCorner => Mathf.Clamp(instance?.hudCorner.Value ?? 0, 0, 3);
        internal static bool ShowHeraldry => instance?.heraldry.Value ?? true;
        /// <summary>
        /// The setter clamps before writing, so assigning 2 stores 1.15. It does nothing when there
        /// is no instance or entry. The getter clamps again in case the file was edited by hand.
        /// </summary>
        internal static float HudScale { get => Mathf.Clamp(instance?.hudScale?.Value ?? 1f, .65f, 1.15f); set { if (instance != null && instance.hudScale != null) instance.hudScale.Value = Mathf.Clamp(value, .65f, 1.15f); } }
        internal static bool ShowHud => instance != null && instance.hud.Value;
        /// <summary>
        /// Any value other than exactly "en" selects Russian, including a missing instance, "EN" or
        /// a typo.
        /// </summary>
        internal static bool Russian => instance?.language.Value != "en";
        void Awake()
        {
            // instance is set first so that the static accessors see this plugin. HeroRules.Read
            // through DivineDraft.AssignTiers run before the entries below are bound, so they must
            // not read Russian, ShowHud or FxEnabled. Those would dereference a null entry at this
            // point.
            instance = this; HeroRules.Read(); CombatState.BindMusterSettings(Config); HeroRework.Read(); DivineDraft.AssignTiers();
            language=Config.Bind("Localization", "Language", "ru", "Язык карт (ru или en). Перезапустите игру. / Card language (ru or en). Restart the game.");
            hud=Config.Bind("Visuals", "CharacterHUD", true, "Индикаторы персонажей. / Character indicators.");
            hudScale=Config.Bind("Visuals", "CharacterHUDScale", 1f, "Масштаб панели способностей (0,65–1,15).");
            hudCorner=Config.Bind("Visuals", "CharacterHUDCorner", 0, "Положение панели способностей.");
            heraldry=Config.Bind("Visuals", "CombatHeraldry", true, "Индивидуальные боевые знаки.");
            fx=Config.Bind("Visuals", "AbilityEffects", true, "Показывать эффекты способностей. / Display ability effects.");
            soundLevel=Config.Bind("Visuals", "AbilityVolume", 1f, "Громкость способностей от 0 до 1.");
            effectLevel=Config.Bind("Visuals", "EffectIntensity", 1f, "Интенсивность частиц от 0 до 1.");
            factionSynergy=Config.Bind("LocalRules", "FactionSynergy", true, "Классические фракционные бонусы и сочетания с экипировкой в локальной игре.");
            hybridSetting=Config.Bind("LocalRules", "HybridRounds", true, "Гибридные боеприпасы в локальной игре.");
            traceSummons=Config.Bind("Diagnostics", "Summons", false, "Записывать ввод, проверку и жизненный цикл призыва.");
            allyDifficulty=Config.Bind("LocalRules", "AllyDifficulty", 1, "Реакция и точность союзников в локальной игре: 0 — новичок, 1 — солдат, 2 — ветеран.");
            draftNamed=Config.Bind("LocalDraft", "NamedCards", true, "Включить именные карты в раздачу. В сетевой игре применяется настройка хоста.");
            // The array has one entry per faction in Progression.Factions. LocalDraftMask walks
            // this same array by index.
            factionDraft=new ConfigEntry<bool>[Progression.Factions.Length];
            // Keys are numbered from 01 with two digits, so i = 0 becomes Faction01. Index 13 gets
            // a fixed description instead of the faction's Russian name.
            for(int i=0;i<factionDraft.Length;i++) factionDraft[i]=Config.Bind("LocalDraft", "Faction" + (i+1).ToString("00"), true, i==13?"Особая принадлежность":Progression.Factions[i].Ru);
            // The other subsystems bind into the same config file after the plugin's own entries.
            heroLimit=Config.Bind("LocalRules", "SelectableHeroes", 63, "Максимум выбираемых активных способностей в локальной игре."); DivineDraft.Bind(Config); PowerProfiles.Bind(Config); CrusadeSettings.Bind(Config); ZenProjectileIntegration.Bind(Config); ArcanaProjectiles.Bind(Config); AbilityControls.Bind(Config); CollectionScreen.Bind(Config); AdminTerminal.Bind(Config, Logger);
            // Rarities are added in Awake so that Start can fetch them by name. The relative
            // values run from 0.000001 for Absolute up to 0.055 for Epic. The two colors are
            // passed in RarityLib's color and off-color order.
            RarityUtils.AddRarity("Grimdark Absolute", 0.000001f, new Color(1, 0.78f, 0.29f), new Color(.075f, .05f, .09f));
            RarityUtils.AddRarity("Grimdark Divine", 0.001f, new Color(.77f, .98f, 1), new Color(.35f, .17f, .45f));
            RarityUtils.AddRarity("Grimdark Mythic", 0.0075f, new Color(1, .72f, .97f), new Color(.36f, .13f, .31f));
            RarityUtils.AddRarity("Grimdark Epic", 0.055f, new Color(.73f, .43f, 1), new Color(.25f, .12f, .38f));
        }

        void Start()
        {
            // The names must match the AddRarity strings exactly. Legendary is not added above, so
            // it must already be known to RarityLib by that name.
            Absolute = RarityUtils.GetRarity("Grimdark Absolute"); Divine = RarityUtils.GetRarity("Grimdark Divine"); Mythic = RarityUtils.GetRarity("Grimdark Mythic"); Epic = RarityUtils.GetRarity("Grimdark Epic"); Legendary = RarityUtils.GetRarity("Legendary");
            Localization.InitializeFont(); gameObject.AddComponent<CombatHud>(); gameObject.AddComponent<AbilityControls>(); GrimdarkModOptions.Register(Config);
            // This subscription is removed in OnDestroy. Without that removal, the static handler
            // would keep receiving events after unload.
            PhotonNetwork.NetworkingClient.EventReceived += CombatState.ReceiveDevelopment;
            gameObject.AddComponent<AdminTerminal>();
            gameObject.AddComponent<CollectionScreen>();
            gameObject.AddComponent<Rivalries>();
            // Patches every Harmony class in this assembly, then adds the draft compatibility
            // patches on the same instance, so a single UnpatchSelf removes them all.
            harmony = new Harmony(Id); harmony.PatchAll(typeof(Plugin).Assembly); DraftCompatibility.Install(harmony);
            GameModeManager.AddHook(GameModeHooks.HookGameStart, ResetGame);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, ResetPoint);
            GameModeManager.AddHook(GameModeHooks.HookBattleStart, BeginBattle);
            // The point-end hook reuses EndBattle, so InBattle is cleared at the end of every
            // point as well as at game end.
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, EndBattle);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, EndGame);
            // Each Register call is filtered by ActiveDeck.Includes, so the order of these calls
            // sets the registration order and the numbering in the log.
            Register<EmperorProtects>(Ability.Emperor); Register<BolterRounds>(Ability.Bolter); Register<AegisProtocol>(Ability.Aegis); Register<ChaosBoon>(Ability.Chaos); Register<WarpRupture>(Ability.Warp); Register<FleshMutation>(Ability.Mutation); Register<Dakka>(Ability.Dakka); Register<Waaagh>(Ability.Waaagh); Register<ScrapPlate>(Ability.Scrap); Register<Necrodermis>(Ability.Necrodermis); Register<PhaseShroud>(Ability.Phase); Register<GaussFlayer>(Ability.Gauss); Register<AdaptiveChitin>(Ability.Chitin); Register<DevourerSwarm>(Ability.Swarm); Register<Harvest>(Ability.Harvest); Register<Entrench>(Ability.Entrench); Register<PlasmaGun>(Ability.Plasma); Register<FirstRankFire>(Ability.FirstRank);
            Register<CardYarrick>(Ability.Yarrick); Register<CardTrazyn>(Ability.Trazyn); Register<CardOrikan>(Ability.Orikan); Register<CardGhazghkull>(Ability.Ghazghkull); Register<CardGuilliman>(Ability.Guilliman);
            Register<CardLion>(Ability.Lion); Register<CardSanguinius>(Ability.Sanguinius); Register<CardAbaddon>(Ability.Abaddon); Register<CardMagnus>(Ability.Magnus); Register<CardAngron>(Ability.Angron);
            Register<CardMortarion>(Ability.Mortarion); Register<CardCurze>(Ability.Curze); Register<CardHelbrecht>(Ability.Helbrecht); Register<CardCalgar>(Ability.Calgar); Register<CardCain>(Ability.Cain);
            Register<CardCawl>(Ability.Cawl); Register<CardCelestine>(Ability.Celestine); Register<CardImotekh>(Ability.Imotekh); Register<CardSilentKing>(Ability.SilentKing); Register<CardFarsight>(Ability.Farsight);
            Register<CardLoken>(Ability.Loken); Register<CardSigismund>(Ability.Sigismund); Register<CardDorn>(Ability.Dorn); Register<CardVulkan>(Ability.Vulkan); Register<CardRuss>(Ability.Russ); Register<CardCorax>(Ability.Corax);
            Register<CardPerturabo>(Ability.Perturabo); Register<CardFulgrim>(Ability.Fulgrim); Register<CardLorgar>(Ability.Lorgar); Register<CardAhriman>(Ability.Ahriman); Register<CardLucius>(Ability.Lucius);
            Register<CardKharn>(Ability.Kharn); Register<CardTyphus>(Ability.Typhus); Register<CardDante>(Ability.Dante); Register<CardMephiston>(Ability.Mephiston); Register<CardTigurius>(Ability.Tigurius);
            Register<CardEldrad>(Ability.Eldrad); Register<CardYvraine>(Ability.Yvraine); Register<CardUrien>(Ability.Urien); Register<CardGrotsnik>(Ability.Grotsnik); Register<CardSnikrot>(Ability.Snikrot);
            Register<CardShadowsun>(Ability.Shadowsun); Register<CardSwarmlord>(Ability.Swarmlord);Register<CardHeavyBolter>(Ability.HeavyBolter);
            Register<CardStormBolter>(Ability.StormBolter);Register<CardMeltaGun>(Ability.MeltaGun);Register<CardLascannon>(Ability.Lascannon);Register<CardChainsword>(Ability.Chainsword);Register<CardPowerFist>(Ability.PowerFist);Register<CardThunderHammer>(Ability.ThunderHammer);Register<CardTerminatorArmor>(Ability.TerminatorArmor);Register<CardIronHalo>(Ability.IronHalo);Register<CardPuritySeal>(Ability.PuritySeal);Register<CardPhaseBlade>(Ability.PhaseBlade);Register<CardReanimationProtocol>(Ability.ReanimationProtocol);Register<CardPowerKlaw>(Ability.PowerKlaw);Register<CardRedGoesFaster>(Ability.RedGoesFaster);Register<CardFungusBrew>(Ability.FungusBrew);

            Register<CardSynapticLink>(Ability.SynapticLink);
            Register<CardDaemonWeapon>(Ability.DaemonWeapon);
            Register<CardMarkKhorne>(Ability.MarkKhorne);
            Register<CardMarkNurgle>(Ability.MarkNurgle);
            Register<CardMarkTzeentch>(Ability.MarkTzeentch);
            Register<CardMarkSlaanesh>(Ability.MarkSlaanesh);
            Register<CardBlackstone>(Ability.Blackstone);
            Register<CardPsychicBarrier>(Ability.PsychicBarrier);
            Register<CardOmnissiah>(Ability.Omnissiah);
            Register<CardEmperorsBlessing>(Ability.EmperorsBlessing);
            Register<CardGoldenThrone>(Ability.GoldenThrone);
            Register<CardShurikenCatapult>(Ability.ShurikenCatapult);
            Register<CardSpiritStone>(Ability.SpiritStone);
            Register<CardWraithbone>(Ability.Wraithbone);
            Register<CardPulseCarbine>(Ability.PulseCarbine);
            Register<CardShieldDrone>(Ability.ShieldDrone);
            Register<CardMarkerlight>(Ability.Markerlight);
            Register<CardRailRifle>(Ability.RailRifle);
            Register<CardArcRifle>(Ability.ArcRifle);
            Register<CardRadiumCarbine>(Ability.RadiumCarbine);
            Register<CardServoSkull>(Ability.ServoSkull);
            Register<CardSacredFlamer>(Ability.SacredFlamer);
            Register<CardActsOfFaith>(Ability.ActsOfFaith);
            Register<CardRosarius>(Ability.Rosarius);
            Register<CardCegorach>(Ability.Cegorach);
            Register<CardSolitaire>(Ability.Solitaire);
            Register<CardShadowseer>(Ability.Shadowseer);
            Register<CardDeathJester>(Ability.DeathJester);
            Register<CardFabius>(Ability.Fabius);
            Register<CardLelith>(Ability.Lelith);
            Register<CardVect>(Ability.Vect);
            Register<CardDrazhar>(Ability.Drazhar);
            Register<CardAunVa>(Ability.AunVa);
            Register<CardZahndrekh>(Ability.Zahndrekh);
            Register<CardObyron>(Ability.Obyron);
            Register<CardHonsou>(Ability.Honsou);
            Register<CardAstorath>(Ability.Astorath);
            Register<CardBjorn>(Ability.Bjorn);
            Register<CardHarlequinCaress>(Ability.HarlequinCaress);
            Register<CardHarlequinKiss>(Ability.HarlequinKiss);
            Register<CardHarlequinEmbrace>(Ability.HarlequinEmbrace);
            Register<CardHolofield>(Ability.Holofield);
            Register<CardThousandFaces>(Ability.ThousandFaces);
            Register<CardAntigravBelt>(Ability.AntigravBelt);
            Register<CardShriekerCannon>(Ability.ShriekerCannon);
            Register<CardCrystalPistol>(Ability.CrystalPistol);
            Register<CardNeuroDisruptor>(Ability.NeuroDisruptor);
            Register<CardSplinterPistol>(Ability.SplinterPistol);
            Register<CardDarkLance>(Ability.DarkLance);
            Register<CardAgoniser>(Ability.Agoniser);
            Register<CardIncubusArmour>(Ability.IncubusArmour);
            Register<CardShadowField>(Ability.ShadowField);
            Register<CardCommorraghStims>(Ability.CommorraghStims);
            Register<CardSonicBlaster>(Ability.SonicBlaster);Register<CardBlastmaster>(Ability.Blastmaster);Register<CardDoomSiren>(Ability.DoomSiren);Register<CardPhoenixBlade>(Ability.PhoenixBlade);Register<CardMirrorArmour>(Ability.MirrorArmour);Register<CardRubricArmour>(Ability.RubricArmour);
            Register<CardInfernoBolter>(Ability.InfernoBolter);Register<CardForceStaff>(Ability.ForceStaff);Register<CardTzeentchEye>(Ability.TzeentchEye);Register<CardScarabRelic>(Ability.ScarabRelic);Register<CardXV8>(Ability.XV8);Register<CardXV22>(Ability.XV22);Register<CardTauShield>(Ability.TauShield);Register<CardFlipBelt>(Ability.FlipBelt);Register<CardStarBolas>(Ability.StarBolas);Register<CardTormentor>(Ability.Tormentor);Register<CardWebwayCompass>(Ability.WebwayCompass);Register<CardDistortionAmp>(Ability.DistortionAmp);Register<CardResonantChalice>(Ability.ResonantChalice);Register<CardChronometricCube>(Ability.ChronometricCube);Register<CardPhotonGrenade>(Ability.PhotonGrenade);
            Register<CardImperator>(Ability.Imperator);Register<CardKhorne>(Ability.Khorne);Register<CardNurgle>(Ability.Nurgle);Register<CardTzeentch>(Ability.Tzeentch);Register<CardSlaanesh>(Ability.Slaanesh);Register<CardVoidDragon>(Ability.VoidDragon);Register<CardNightbringer>(Ability.Nightbringer);Register<CardDeceiver>(Ability.Deceiver);Register<CardKhaine>(Ability.Khaine);Register<CardYnnead>(Ability.Ynnead);
            Register<CardDarkKing>(Ability.DarkKing);Register<CardDarkAgeHumanity>(Ability.DarkAgeHumanity);Register<CardHorus>(Ability.Horus);Register<CardValdor>(Ability.Valdor);Register<CardMalcador>(Ability.Malcador);Register<CardValoris>(Ability.Valoris);Register<CardNassir>(Ability.Nassir);Register<CardSevatar>(Ability.Sevatar);Register<CardSharrowkyn>(Ability.Sharrowkyn);Register<CardArgelTal>(Ability.ArgelTal);Register<CardErebus>(Ability.Erebus);Register<CardKorPhaeron>(Ability.KorPhaeron);Register<CardMoloc>(Ability.Moloc);Register<CardTiberos>(Ability.Tiberos);Register<CardDraigo>(Ability.Draigo);Register<CardCrowe>(Ability.Crowe);Register<CardZahariel>(Ability.Zahariel);Register<CardProk>(Ability.Prok);Register<CardIllic>(Ability.Illic);Register<CardJainZar>(Ability.JainZar);Register<CardMauganRa>(Ability.MauganRa);Register<CardBaharroth>(Ability.Baharroth);Register<CardMisericordia>(Ability.Misericordia);Register<CardGuardianSpear>(Ability.GuardianSpear);Register<CardAuramite>(Ability.Auramite);
            Register<CardPraetorian>(Ability.Praetorian);Register<CardPsycannon>(Ability.Psycannon);Register<CardNemesis>(Ability.Nemesis);Register<CardInquisitionSeal>(Ability.InquisitionSeal);Register<CardStormShield>(Ability.StormShield);Register<CardVortexGrenade>(Ability.VortexGrenade);Register<CardVolkite>(Ability.Volkite);Register<CardGravCannon>(Ability.GravCannon);Register<CardLivingMetal>(Ability.LivingMetal);Register<CardPhaseGenerator>(Ability.PhaseGenerator);Register<CardBlackstoneCrystal>(Ability.BlackstoneCrystal);Register<CardBoneArmour>(Ability.BoneArmour);Register<CardAvengerCatapult>(Ability.AvengerCatapult);Register<CardWraithguardHelm>(Ability.WraithguardHelm);Register<CardPsychoreactive>(Ability.Psychoreactive);Register<CardDaemonForge>(Ability.DaemonForge);Register<CardThroneShard>(Ability.ThroneShard);Register<CardKaramazov>(Ability.Karamazov);Register<CardBelakor>(Ability.Belakor);Register<CardThunderfang>(Ability.Thunderfang);Register<CardCrookeye>(Ability.Crookeye);Register<CardHorusAscended>(Ability.HorusAscended);
        }

        /// <summary>
        /// Builds one card type through UnboundLib, but only when its ability is in the active
        /// deck. The callback localizes the card, hands it to AdminTerminal and counts it.
        /// </summary>
        void Register<T>(Ability id) where T : CustomCard
        {
            // Excluded cards are never built or counted, so registered can end up lower than the
            // total passed in.
            if (!ActiveDeck.Includes(id)) return;
            CustomCard.BuildCard<T>(card =>
            {
                AdminTerminal.Register(card);
                // Only cards carrying a GrimdarkCard component are renamed. The Russian title
                // comes from the card spec, or from the first item of the legacy localization pair
                // when the spec's title is null.
                if (Russian) { var grim = card.GetComponent<GrimdarkCard>(); if (grim != null) card.cardName = Cards.Specs[(int)grim.Ability].RussianTitle ?? Localization.Legacy[(int)grim.Ability].Item1; }
                registered++;
                Logger.LogInfo($"Card {registered}/88: {card.cardName} ({card.rarity})");
            });
        }

        /// <summary>
        /// Match-wide resets run first, then Point and InBattle are cleared and Combat's player
        /// list is emptied. After that, each living player's CombatState is reset. The player list
        /// is copied so the loop is unaffected if it changes, and destroyed players are skipped by
        /// Unity's null check.
        /// </summary>
        static IEnumerator ResetGame(IGameModeHandler mode) { PowerProfiles.BeginMatch(); CrusadeSettings.BeginMatch(); CollectionScreen.ResetAbsoluteEncounters(); Point = 0; InBattle = false; Combat.ClearPlayers(); if ((bool)PlayerManager.instance) foreach (Player player in PlayerManager.instance.players.ToArray()) if (player) { var state = player.GetComponent<CombatState>(); if (state != null) { state.ResetCrusadeMatch(); state.ResetMusterCooldowns(); state.ResetSelectionForMatch(); state.ResetDarkMatch(); state.ResetTechnologyMatch(); } } yield break; }
        /// <summary>
        /// After a game start sets Point to 0, the first point start makes it 1, the second 2, and
        /// so on.
        /// </summary>
        static IEnumerator ResetPoint(IGameModeHandler mode) { Point++; InBattle = false; yield break; }
        /// <summary>
        /// InBattle is set before Rivalries.Announce runs, so anything the announcement reads
        /// already sees the battle as active.
        /// </summary>
        static IEnumerator BeginBattle(IGameModeHandler mode) { InBattle = true; Rivalries.Announce(); yield break; }
        static IEnumerator EndBattle(IGameModeHandler mode) { InBattle = false; BattleAlly.EndNativePoint(); yield break; }
        static IEnumerator EndGame(IGameModeHandler mode)
        {
            // The nested coroutine runs to completion first, so the point-end cleanup happens
            // before the match-end calls on PowerProfiles and CrusadeSettings.
            yield return EndBattle(mode);
            PowerProfiles.EndMatch(); CrusadeSettings.EndMatch();
        }

        /// <summary>
        /// syncDivineAt starts at 0, so the first Update synchronizes right away, and afterwards at
        /// most once per second. Unscaled time keeps this running while the time scale is paused or
        /// slowed.
        /// </summary>
        void Update() { if (Time.unscaledTime >= syncDivineAt) { syncDivineAt = Time.unscaledTime + 1f; DivineDraft.Synchronize(); PowerProfiles.Synchronize(); CrusadeSettings.Synchronize(); } }
        void OnDestroy()
        {
            // Removes the same static handler that Start added.
            PhotonNetwork.NetworkingClient.EventReceived -= CombatState.ReceiveDevelopment;
            // The hooks are removed only when harmony is set, because Start creates harmony before
            // adding them.
            if (harmony != null) { harmony.UnpatchSelf(); GameModeManager.RemoveHook(GameModeHooks.HookGameStart, ResetGame); GameModeManager.RemoveHook(GameModeHooks.HookPointStart, ResetPoint); GameModeManager.RemoveHook(GameModeHooks.HookBattleStart, BeginBattle); GameModeManager.RemoveHook(GameModeHooks.HookPointEnd, EndBattle); GameModeManager.RemoveHook(GameModeHooks.HookGameEnd, EndGame); }
            // instance is cleared last, so every static property afterwards falls back to its
            // default rather than reading config entries from a destroyed plugin.
            InBattle = false; Combat.ClearPlayers(); Visuals.Dispose(); RoundVisual.Dispose(); HeroVisuals.Dispose(); Localization.Dispose(); instance = null;
        }
    }
}
