// Stand-in for UnboundLib: CustomCard and BuildCard, game-mode hooks, RPCs delivered locally,
// the mod options menu builders and the Unbound instance that runs coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UnboundLib
{
    public static class ExtensionMethods
    {
        /// <summary>Replaces each character that is not a letter, digit or underscore with an underscore.</summary>
        public static string Sanitize(this string text) => new string(text.Select(c => char.IsLetterOrDigit(c) || c == '_' ? c : '_').ToArray());
    }
    public class Unbound : MonoBehaviour
    {
        static Unbound instance;
        public static Unbound Instance { get { if (!instance) instance = new GameObject("Unbound").AddComponent<Unbound>(); return instance; } }
        internal static readonly List<(string name, Action<GameObject> build)> Menus = new List<(string, Action<GameObject>)>();
        /// <summary>
        /// Only the name and the builder are kept, and onOpen, parent and showInPauseMenu are
        /// ignored, while UnboundLib adds a button for the mod to the options menu.
        /// </summary>
        public static void RegisterMenu(string name, UnityEngine.Events.UnityAction onOpen, Action<GameObject> build, GameObject parent = null, bool showInPauseMenu = false) => Menus.Add((name, build));
        /// <summary>Builds each registered mod menu under a fresh root, as opening the options menu does.</summary>
        public static GameObject OpenMenu(string name)
        {
            var menu = Menus.FirstOrDefault(m => m.name == name); if (menu.build == null) return null;
            var frame = new GameObject("Options"); var root = new GameObject(name); root.transform.SetParent(frame.transform);
            menu.build(root); return root;
        }
    }
}

namespace UnboundLib.Utils.UI
{
    public static class MenuHandler
    {
        static GameObject Child(string name, GameObject parent) { var g = new GameObject(name); if (parent) g.transform.SetParent(parent.transform, false); return g; }
        static TextMeshProUGUI Label(GameObject g, string text, int size) { var t = g.AddComponent<TextMeshProUGUI>(); t.text = text; t.fontSize = size; return t; }
        /// <summary>
        /// These builders ignore font, material, alignment and forceUpper, while UnboundLib styles
        /// its menu items with them.
        /// </summary>
        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI label, int fontSize = 60, bool forceUpper = true, Color? color = null, TMP_FontAsset font = null, Material material = null, TextAlignmentOptions? alignment = null)
        { var g = Child("Text", parent); label = Label(g, text, fontSize); if (color.HasValue) label.color = color.Value; return g; }
        public static GameObject CreateButton(string text, GameObject parent, UnityEngine.Events.UnityAction onClick = null, int fontSize = 60, bool forceUpper = true, Color? color = null, TMP_FontAsset font = null, Material material = null, TextAlignmentOptions? alignment = null)
        { var g = Child("Button", parent); var b = g.AddComponent<Button>(); if (onClick != null) b.onClick.AddListener(() => onClick()); Label(Child("Text", g), text, fontSize); return g; }
        public static GameObject CreateToggle(bool value, string text, GameObject parent, UnityEngine.Events.UnityAction<bool> onValueChanged = null, int fontSize = 60, bool forceUpper = true, Color? color = null, TMP_FontAsset font = null, Material material = null, TextAlignmentOptions? alignment = null)
        { var g = Child("Toggle", parent); var t = g.AddComponent<Toggle>(); t.SetIsOnWithoutNotify(value); if (onValueChanged != null) t.onValueChanged.AddListener(v => onValueChanged(v)); Label(Child("Text", g), text, fontSize); return g; }
        public static GameObject CreateInputField(string placeholder, int fontSize, GameObject parent, UnityEngine.Events.UnityAction<string> onValueChanged)
        { var g = Child("InputField", parent); var f = g.AddComponent<TMP_InputField>(); if (onValueChanged != null) f.onValueChanged.AddListener(v => onValueChanged(v)); Label(Child("Placeholder", g), placeholder, fontSize); return g; }
        public static GameObject CreateMenu(string name, UnityEngine.Events.UnityAction onClick, GameObject parent, int size = 60, bool forceUpper = true, bool setBarHeight = false, GameObject parentForMenu = null, bool setFontSize = true, int siblingIndex = -1)
        { var menu = Child(name, parentForMenu ?? parent); var b = CreateButton(name, parent, onClick, size); b.name = name; return menu; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg);
}

namespace UnboundLib.Cards
{
    public abstract class CustomCard : MonoBehaviour
    {
        public CardInfo cardInfo; public Gun gun; public ApplyCardStats cardStats; public CharacterStatModifiers statModifiers; public Block block;
        /// <summary>Every card built so far, as the game's card list holds them.</summary>
        public static readonly List<CardInfo> cards = new List<CardInfo>();
        public virtual string GetModName() => "Modded";
        protected abstract string GetTitle();
        protected abstract string GetDescription();
        protected abstract CardInfoStat[] GetStats();
        protected abstract CardInfo.Rarity GetRarity();
        protected abstract CardThemeColor.CardThemeColorType GetTheme();
        protected abstract GameObject GetCardArt();
        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers) { }
        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block) => SetupCard(cardInfo, gun, cardStats, statModifiers);
        public abstract void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats);
        public virtual void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
        public virtual void OnReassignCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
        public virtual bool GetEnabled() => true;

        /// <summary>Builds the card's object with its stat components, runs SetupCard and adds it to the card list.</summary>
        public static void BuildCard<T>(Action<CardInfo> callback = null) where T : CustomCard
        {
            // This builds a bare inactive object with default components, while UnboundLib builds
            // each card from the game's card template, so its art and layout come from that.
            var go = new GameObject("__" + typeof(T).Name + "__"); go.SetActive(false);
            var info = go.AddComponent<CardInfo>(); var gun = go.AddComponent<Gun>(); gun.attackSpeed = 1f; var apply = go.AddComponent<ApplyCardStats>();
            var stats = go.AddComponent<CharacterStatModifiers>(); var block = go.AddComponent<Block>(); var card = go.AddComponent<T>();
            card.cardInfo = info; card.gun = gun; card.cardStats = apply; card.statModifiers = stats; card.block = block;
            info.cardName = card.GetTitle(); info.cardDestription = card.GetDescription(); info.cardStats = card.GetStats() ?? new CardInfoStat[0];
            info.rarity = card.GetRarity(); info.colorTheme = card.GetTheme(); info.cardArt = card.GetCardArt(); info.sourceCard = info;
            go.name = ("__" + card.GetModName() + "__" + info.cardName).Sanitize();
            card.SetupCard(info, gun, apply, stats, block);
            cards.Add(info);
            callback?.Invoke(info);
        }
    }
}

namespace UnboundLib.GameModes
{
    public struct TeamScore { public int points, rounds; public TeamScore(int points, int rounds) { this.points = points; this.rounds = rounds; } }
    public interface IGameModeHandler
    {
        string Name { get; }
        TeamScore GetTeamScore(int teamID);
        void SetTeamScore(int teamID, TeamScore score);
    }
    /// <summary>The Arms Race game mode's handler: keeps each team's points and rounds.</summary>
    public class ArmsRaceHandler : IGameModeHandler
    {
        readonly Dictionary<int, TeamScore> scores = new Dictionary<int, TeamScore>();
        public string Name => "Arms Race";
        public TeamScore GetTeamScore(int teamID) => scores.TryGetValue(teamID, out var s) ? s : default;
        public void SetTeamScore(int teamID, TeamScore score) { scores[teamID] = score; }
    }
    public static class GameModeHooks
    {
        public const string HookGameStart = "GameStart", HookGameEnd = "GameEnd", HookPointStart = "PointStart", HookPointEnd = "PointEnd", HookBattleStart = "BattleStart", HookRoundStart = "RoundStart", HookRoundEnd = "RoundEnd", HookPickStart = "PickStart", HookPickEnd = "PickEnd", HookPlayerPickStart = "PlayerPickStart", HookPlayerPickEnd = "PlayerPickEnd", HookInitStart = "InitStart", HookInitEnd = "InitEnd";
    }
    public static class GameModeManager
    {
        static readonly Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>> hooks = new Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>>();
        public static IGameModeHandler CurrentHandler { get; set; }
        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action) { if (!hooks.TryGetValue(key, out var list)) hooks[key] = list = new List<Func<IGameModeHandler, IEnumerator>>(); list.Add(action); }
        public static void RemoveHook(string key, Func<IGameModeHandler, IEnumerator> action) { if (hooks.TryGetValue(key, out var list)) list.RemoveAll(a => a.Method == action.Method && a.Target == action.Target); }
        public static int HookCount(string key) => hooks.TryGetValue(key, out var list) ? list.Count : 0;
        /// <summary>Runs every hook under the key in order, each to its end, as the game mode does.</summary>
        public static IEnumerator TriggerHook(string key)
        {
            if (!hooks.TryGetValue(key, out var list)) yield break;
            foreach (var hook in list.ToArray()) yield return hook(CurrentHandler);
        }
    }
}

namespace UnboundLib.Networking
{
    [AttributeUsage(AttributeTargets.Method)] public sealed class UnboundRPC : Attribute { public string EventID { get; set; } }
    public static class NetworkingManager
    {
        static MethodInfo Find(Type type, string method) => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => m.Name == method && m.GetCustomAttribute<UnboundRPC>() != null)
            ?? throw new MissingMethodException(type.FullName, method);
        /// <summary>Runs the RPC on this client; offline there is no other client to reach.</summary>
        public static void RPC(Type type, string method, params object[] data) => Find(type, method).Invoke(null, data);
        /// <summary>Other clients only: offline there are none, so only the target's existence is checked.</summary>
        public static void RPC_Others(Type type, string method, params object[] data) => Find(type, method);
    }
}
