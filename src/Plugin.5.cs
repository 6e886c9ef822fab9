/*
 * Acts as the mod's BepInEx entry point: Awake binds every configuration entry and adds two custom
 * rarities, and Start resolves those rarities, attaches the HUD, collection and rivalry
 * components, applies all Harmony patches, hooks game-mode events and builds every card. The
 * static properties expose the config to the rest of the mod through the single instance; while
 * the game is in an online Photon room they ignore local settings and return fixed values. The
 * hook coroutines keep the shared Point and InBattle statics in step with the game flow, and
 * OnDestroy undoes the hooks and patches and disposes the shared visual and localization state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using RarityLib.Utils;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;
using Object = UnityEngine.Object;

namespace CyroTix
{
    [BepInPlugin(Id, "CyroTix", Version)]
    [BepInProcess("Rounds.exe")]
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("root.rarity.lib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "codex.rounds.grimdark";
        public const string Version = "3.5.7";
        /// <summary>
        /// Filled in Start from RarityLib by name; they hold default values until Start has run.
        /// </summary>
        internal static CardInfo.Rarity Epic, Mythic, Legendary;
        internal static bool InBattle;
        /// <summary>
        /// Zeroed at game start and incremented at each point start, so during the first point it
        /// reads 1.
        /// </summary>
        internal static int Point;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy; every static accessor below checks it, so they
        /// can be called before Awake or after teardown without a null dereference.
        /// </summary>
        static Plugin instance;
        ConfigEntry<bool> factionSynergy,
            hybridSetting,
            draftNamed,
            allyOrderUp,
            fx,
            hud;
        ConfigEntry<float> soundLevel,
            effectLevel,
            legendaryWeight;
        ConfigEntry<int> heroLimit;
        ConfigEntry<string> language;

        Harmony harmony;
        /// <summary>
        /// One toggle per entry of Progression.Factions, indexed by a spec's Faction value in
        /// DraftWeight.
        /// </summary>
        ConfigEntry<bool>[] factionDraft;
        /// <summary>
        /// Counts cards whose build callback has run; it is used only for the log message.
        /// </summary>
        int registered;
        /// <summary>
        /// Defaults to false when there is no instance, unlike Hybrids and FactionSynergy, which
        /// default to true.
        /// </summary>
        internal static bool FxEnabled => instance != null && instance.fx.Value;
        internal static bool AllyOrderUp => instance?.allyOrderUp.Value ?? false;

        /// <summary>
        /// Returns the draft weight for a card. Online it is always 1, so local draft settings
        /// never apply there. Locally a disabled faction, or a named card while NamedCards is off,
        /// gives 0; below Legendary tier it is 1; otherwise it is LegendaryWeight clamped to 0..3,
        /// so a setting of 5 gives 3 and -1 gives 0. The spec's Faction must be a valid index into
        /// factionDraft.
        /// </summary>
        internal static float DraftWeight(Ability id)
        {
            if (Online || !instance) return 1f;
            CardSpec spec = Cards.Specs[(int)id];
            if (!instance.factionDraft[spec.Faction].Value || (spec.Named && !instance.draftNamed.Value)) return 0f;
            if (spec.Tier < Tier.Legendary) return 1f;
            return Mathf.Clamp(instance.legendaryWeight.Value, 0f, 3f);
        }

        /// <summary>
        /// OfflineMode counts as local play even inside a Photon room, so all local settings then
        /// apply.
        /// </summary>
        internal static bool Online => PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
        internal static bool Hybrids => Online || (instance?.hybridSetting.Value ?? true);
        internal static bool FactionSynergy => Online || (instance?.factionSynergy.Value ?? true);
        /// <summary>
        /// Online every player gets the full 57; locally the setting is clamped, so 0 becomes 1 and
        /// 100 becomes 57.
        /// </summary>
        internal static int HeroLimit => Online ? 57 : Mathf.Clamp(instance?.heroLimit.Value ?? 57, 1, 57);
        internal static float AudioLevel => Mathf.Clamp01(instance?.soundLevel.Value ?? 1f);
        internal static float EffectLevel => Mathf.Clamp01(instance?.effectLevel.Value ?? 1f);
        internal static bool ShowHud => instance != null && instance.hud.Value;
        /// <summary>
        /// True for any value other than exactly "en", including "EN" or a missing instance, so
        /// Russian is the fallback.
        /// </summary>
        internal static bool Russian => instance?.language.Value != "en";

        void Awake()
        {
            instance = this;
            // Runs before any config is bound, so HeroRules.Read cannot depend on the entries
            // bound below.
            HeroRules.Read();
            // The language is read during card building in Start, so a change only takes effect
            // after a restart, as the description says.
            language = Config.Bind("Localization", "Language", "ru", "Язык карт (ru или en). Перезапустите игру. / Card language (ru or en). Restart the game.");
            hud = Config.Bind("Visuals", "CharacterHUD", true, "Индикаторы персонажей. / Character indicators.");
            fx = Config.Bind("Visuals", "AbilityEffects", true, "Показывать эффекты способностей. / Display ability effects.");
            soundLevel = Config.Bind("Visuals", "AbilityVolume", 1f, "Громкость способностей от 0 до 1.");
            effectLevel = Config.Bind("Visuals", "EffectIntensity", 1f, "Интенсивность частиц от 0 до 1.");
            factionSynergy = Config.Bind("LocalRules", "FactionSynergy", true, "Фракционные бонусы и реликвии в локальной игре.");
            hybridSetting = Config.Bind("LocalRules", "HybridRounds", true, "Гибридные боеприпасы в локальной игре.");
            allyOrderUp = Config.Bind("Controls", "AllyOrderUp", false, "Переключать приказ сочетанием прыжок + вверх + блок. По умолчанию используется вниз.");
            draftNamed = Config.Bind("LocalDraft", "NamedCards", true, "Включить именные карты в раздачу локальной игры.");
            legendaryWeight = Config.Bind("LocalDraft", "LegendaryWeight", 1f, "Множитель веса легендарных и мифических карт от 0 до 3.");
            factionDraft = new ConfigEntry<bool>[Progression.Factions.Length];
            for (int i = 0; i < factionDraft.Length; i++)
                factionDraft[i] = Config.Bind("LocalDraft", "Faction" + (i + 1).ToString("00"), true, Progression.Factions[i].Ru);
            heroLimit = Config.Bind("LocalRules", "SelectableHeroes", 57, "Максимум выбираемых активных способностей в локальной игре.");

            // The rarities are added in Awake so they already exist when Start looks them up by
            // these exact names; a renamed string here must also change in Start.
            RarityUtils.AddRarity("Grimdark Mythic", 0.0075f, new Color(1f, 0.72f, 0.97f), new Color(0.36f, 0.13f, 0.31f));
            RarityUtils.AddRarity("Grimdark Epic", 0.055f, new Color(0.73f, 0.43f, 1f), new Color(0.25f, 0.12f, 0.38f));
        }

        void Start()
        {
            Mythic = RarityUtils.GetRarity("Grimdark Mythic");
            Epic = RarityUtils.GetRarity("Grimdark Epic");
            Legendary = RarityUtils.GetRarity("Legendary");
            // The font must be initialized before CombatHud and the other screens are attached,
            // because they may style text with it.
            Localization.InitializeFont();
            gameObject.AddComponent<CombatHud>();
            gameObject.AddComponent<CollectionScreen>();
            gameObject.AddComponent<Rivalries>();
            harmony = new Harmony(Id);
            // Patches every Harmony-annotated class in this assembly at once; UnpatchSelf in
            // OnDestroy removes them under the same Id.
            harmony.PatchAll(typeof(Plugin).Assembly);
            GameModeManager.AddHook("GameStart", ResetGame);
            GameModeManager.AddHook("PointStart", ResetPoint);
            GameModeManager.AddHook("BattleStart", BeginBattle);
            // PointEnd and GameEnd share one handler because both only need to clear InBattle.
            GameModeManager.AddHook("PointEnd", EndBattle);
            GameModeManager.AddHook("GameEnd", EndBattle);

            // Register order decides the running number in each log line; the total shown is
            // Cards.Specs.Length, not the number of Register calls.
            Register<EmperorProtects>();
            Register<BolterRounds>();
            Register<AegisProtocol>();
            Register<ChaosBoon>();
            Register<WarpRupture>();
            Register<FleshMutation>();
            Register<Dakka>();
            Register<Waaagh>();
            Register<ScrapPlate>();
            Register<Necrodermis>();
            Register<PhaseShroud>();
            Register<GaussFlayer>();
            Register<AdaptiveChitin>();
            Register<DevourerSwarm>();
            Register<Harvest>();
            Register<Entrench>();
            Register<PlasmaGun>();
            Register<FirstRankFire>();
            Register<CardYarrick>();
            Register<CardTrazyn>();
            Register<CardOrikan>();
            Register<CardGhazghkull>();
            Register<CardGuilliman>();
            Register<CardLion>();
            Register<CardSanguinius>();
            Register<CardAbaddon>();
            Register<CardMagnus>();
            Register<CardAngron>();
            Register<CardMortarion>();
            Register<CardCurze>();
            Register<CardHelbrecht>();
            Register<CardCalgar>();
            Register<CardCain>();
            Register<CardCawl>();
            Register<CardCelestine>();
            Register<CardImotekh>();
            Register<CardSilentKing>();
            Register<CardFarsight>();
            Register<CardLoken>();
            Register<CardSigismund>();
            Register<CardDorn>();
            Register<CardVulkan>();
            Register<CardRuss>();
            Register<CardCorax>();
            Register<CardPerturabo>();
            Register<CardFulgrim>();
            Register<CardLorgar>();
            Register<CardAhriman>();
            Register<CardLucius>();
            Register<CardKharn>();
            Register<CardTyphus>();
            Register<CardDante>();
            Register<CardMephiston>();
            Register<CardTigurius>();
            Register<CardEldrad>();
            Register<CardYvraine>();
            Register<CardUrien>();
            Register<CardGrotsnik>();
            Register<CardSnikrot>();
            Register<CardShadowsun>();
            Register<CardSwarmlord>();
            Register<CardHeavyBolter>();
            Register<CardStormBolter>();
            Register<CardMeltaGun>();
            Register<CardLascannon>();
            Register<CardChainsword>();
            Register<CardPowerFist>();
            Register<CardThunderHammer>();
            Register<CardTerminatorArmor>();
            Register<CardIronHalo>();
            Register<CardPuritySeal>();
            Register<CardPhaseBlade>();
            Register<CardReanimationProtocol>();
            Register<CardPowerKlaw>();
            Register<CardRedGoesFaster>();
            Register<CardFungusBrew>();
            Register<CardSynapticLink>();
            Register<CardDaemonWeapon>();
            Register<CardMarkKhorne>();
            Register<CardMarkNurgle>();
            Register<CardMarkTzeentch>();
            Register<CardMarkSlaanesh>();
            Register<CardBlackstone>();
            Register<CardPsychicBarrier>();
            Register<CardOmnissiah>();
            Register<CardEmperorsBlessing>();
            Register<CardGoldenThrone>();
            Register<CardShurikenCatapult>();
            Register<CardSpiritStone>();
            Register<CardWraithbone>();
            Register<CardPulseCarbine>();
            Register<CardShieldDrone>();
            Register<CardMarkerlight>();
            Register<CardRailRifle>();
            Register<CardArcRifle>();
            Register<CardRadiumCarbine>();
            Register<CardServoSkull>();
            Register<CardSacredFlamer>();
            Register<CardActsOfFaith>();
            Register<CardRosarius>();
            Register<CardCegorach>();
            Register<CardSolitaire>();
            Register<CardShadowseer>();
            Register<CardDeathJester>();
            Register<CardFabius>();
            Register<CardLelith>();
            Register<CardVect>();
            Register<CardDrazhar>();
            Register<CardAunVa>();
            Register<CardZahndrekh>();
            Register<CardObyron>();
            Register<CardHonsou>();
            Register<CardAstorath>();
            Register<CardBjorn>();
            Register<CardHarlequinCaress>();
            Register<CardHarlequinKiss>();
            Register<CardHarlequinEmbrace>();
            Register<CardHolofield>();
            Register<CardThousandFaces>();
            Register<CardAntigravBelt>();
            Register<CardShriekerCannon>();
            Register<CardCrystalPistol>();
            Register<CardNeuroDisruptor>();
            Register<CardSplinterPistol>();
            Register<CardDarkLance>();
            Register<CardAgoniser>();
            Register<CardIncubusArmour>();
            Register<CardShadowField>();
            Register<CardCommorraghStims>();
            Register<CardSonicBlaster>();
            Register<CardBlastmaster>();
            Register<CardDoomSiren>();
            Register<CardPhoenixBlade>();
            Register<CardMirrorArmour>();
            Register<CardRubricArmour>();
            Register<CardInfernoBolter>();
            Register<CardForceStaff>();
            Register<CardTzeentchEye>();
            Register<CardScarabRelic>();
            Register<CardXV8>();
            Register<CardXV22>();
            Register<CardTauShield>();
            Register<CardFlipBelt>();
            Register<CardStarBolas>();
            Register<CardTormentor>();
            Register<CardWebwayCompass>();
            Register<CardDistortionAmp>();
            Register<CardResonantChalice>();
            Register<CardChronometricCube>();
            Register<CardPhotonGrenade>();
        }

        /// <summary>
        /// Builds one card through UnboundLib. The callback runs when the card is built and, when
        /// the language is Russian, replaces its name with the spec's RussianTitle, or with the
        /// first item of the Legacy entry when that title is null. Cards without a GrimdarkCard
        /// component keep their own name.
        /// </summary>
        void Register<T>() where T : CustomCard
        {
            CustomCard.BuildCard<T>(card =>
            {
                if (Russian)
                {
                    GrimdarkCard identity = card.GetComponent<GrimdarkCard>();
                    if (identity != null)
                        card.cardName = Cards.Specs[(int)identity.Ability].RussianTitle ?? Localization.Legacy[(int)identity.Ability].Item1;
                }
                registered++;
                Logger.LogInfo($"Card {registered}/{Cards.Specs.Length}: {card.cardName} ({card.rarity})");
            });
        }

        /// <summary>
        /// Each hook is a coroutine that does its work at once and ends with yield break, since the
        /// hook signature requires an IEnumerator.
        /// </summary>
        static IEnumerator ResetGame(IGameModeHandler mode)
        {
            Point = 0;
            InBattle = false;
            // Clears the tracked combat players so that state from a previous game cannot carry
            // into the new one.
            Combat.ClearPlayers();
            yield break;
        }

        static IEnumerator ResetPoint(IGameModeHandler mode)
        {
            Point++;
            InBattle = false;
            yield break;
        }

        static IEnumerator BeginBattle(IGameModeHandler mode)
        {
            InBattle = true;
            // Called after InBattle is set, so the rivalry check runs at the start of every
            // battle.
            Rivalries.Announce();
            yield break;
        }

        static IEnumerator EndBattle(IGameModeHandler mode)
        {
            InBattle = false;
            yield break;
        }

        void OnDestroy()
        {
            // Harmony is only created in Start, so if Start never ran the hooks were never added
            // and are not removed.
            if (harmony != null)
            {
                harmony.UnpatchSelf();
                GameModeManager.RemoveHook("GameStart", ResetGame);
                GameModeManager.RemoveHook("PointStart", ResetPoint);
                GameModeManager.RemoveHook("BattleStart", BeginBattle);
                GameModeManager.RemoveHook("PointEnd", EndBattle);
                GameModeManager.RemoveHook("GameEnd", EndBattle);
            }
            // Runs unconditionally so the shared statics and cached visuals are released even when
            // Start did not complete.
            InBattle = false;
            Combat.ClearPlayers();
            Visuals.Dispose();
            RoundVisual.Dispose();
            HeroVisuals.Dispose();
            AllySprites.Dispose();
            AllyRig.Dispose();
            SummonedUnit.DisposeSurface();
            Localization.Dispose();
            // Cleared last, so the accessors above fall back to their defaults once the plugin is
            // gone.
            instance = null;
        }
    }
}
