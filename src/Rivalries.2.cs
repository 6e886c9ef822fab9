/*
 * Shows a three-second banner when a battle starts with one player holding the first ability of a
 * listed rivalry and an enemy holding the second. Plugin calls Announce at BattleStart; Announce
 * fills the message and deadline of the single live component, and OnGUI draws them while the HUD
 * is enabled and combat is active. Only the first matching pair and player combination is
 * announced, and the effect bursts are emitted only for players this client owns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Networking;
using ExitGames.Client.Photon;
using Photon.Pun;
using SoundImplementation;
using UnboundLib.GameModes;
using UnityEngine;
using Random = UnityEngine.Random;
namespace CyroTix
{
    public sealed class Rivalries : MonoBehaviour
    {
        /// <summary>
        /// The match is ordered: A must belong to a player and B to that player's enemy. Earlier
        /// rows take priority because Announce stops at the first match.
        /// </summary>
        static readonly (Ability A, Ability B, string Ru, string En)[] Pairs =
        {
            (Ability.Yarrick, Ability.Ghazghkull, "Голгофа помнит", "Golgotha remembers"),
            (Ability.Trazyn, Ability.Orikan, "Вечность против времени", "Eternity against time"),
            (Ability.Magnus, Ability.Russ, "Пепел Просперо", "Ashes of Prospero"),
            (Ability.Guilliman, Ability.Mortarion, "Войны чумы", "The Plague Wars"),
            (Ability.Sanguinius, Ability.Angron, "Кровь на Терре", "Blood on Terra"),
            (Ability.Fulgrim, Ability.Fabius, "Цена совершенства", "The price of perfection")
        };
        static Rivalries instance;
        string message;
        /// <summary>
        /// Unscaled time, so slow motion or a paused time scale does not stretch or freeze the
        /// banner.
        /// </summary>
        float deadline;
        GUIStyle headline;
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
        internal static void Announce()
        {
            // Returns without effect before this component's Awake or when no player manager
            // exists yet.
            if (!instance || !PlayerManager.instance) return;
            List<Player> all = PlayerManager.instance.players;
            foreach ((Ability a, Ability b, string ru, string en) in Pairs)
                foreach (Player x in all)
                {
                    if (!x) continue;
                    CombatState first = x.GetComponent<CombatState>();
                    // Players without a CombatState or without ability A are skipped; a null entry
                    // is skipped first.
                    if (first == null || !first.Has(a)) continue;
                    foreach (Player y in all)
                    {
                        if (!Combat.Enemy(x, y)) continue;
                        CombatState second = y.GetComponent<CombatState>();
                        if (second == null || !second.Has(b)) continue;
                        instance.message = Localization.Text(ru, en) + "  ·  " + Progression.Title(a) + "  /  " + Progression.Title(b);
                        instance.deadline = Time.unscaledTime + 3f;
                        // Each side emits only for its owner, so on a networked game each burst is
                        // produced on one client; it runs from the player towards a point 1.4
                        // units to the right.
                        if (Combat.Owns(x)) HeroVisuals.Emit(a, x.transform.position, (Vector2)x.transform.position + Vector2.right * 1.4f, 2, 1f);
                        if (Combat.Owns(y)) HeroVisuals.Emit(b, y.transform.position, (Vector2)y.transform.position + Vector2.right * 1.4f, 2, 1f);
                        // Returns after the first rivalry found, so at most one banner and one
                        // pair of bursts per battle start.
                        return;
                    }
                }
        }
        void OnGUI()
        {
            // Draws only during Repaint events, so the plaque is filled and labelled once per
            // frame rather than once per GUI event.
            if (!Plugin.ShowHud || !Combat.Active || Time.unscaledTime >= deadline || Event.current.type != EventType.Repaint) return;
            if (headline == null)
            {
                // Built lazily because GUI.skin is only usable inside OnGUI; the Russian font is
                // applied once, at creation.
                headline = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18 };
                if (Plugin.Russian && Localization.HudFont) headline.font = Localization.HudFont;
            }
            // Centered horizontally: at 1920 pixels wide it starts at x 288 and is 1344 wide, 28
            // pixels from the top.
            Rect plaque = new Rect(Screen.width * .15f, 28, Screen.width * .7f, 32);
            CollectionScreen.Fill(plaque, new Color(.06f, .055f, .075f, .88f));
            GUI.Label(plaque, message, headline);
        }
    }
}
