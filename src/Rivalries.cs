/*
 * Shows a timed banner when a player holding one card of a listed pair faces an enemy holding the
 * other card. Awake registers the component as the single instance. The static Announce scans the
 * pair table against each player's CombatState, and on the first match it stores a message and a
 * three-second deadline on that instance. OnGUI then draws the banner until the deadline passes.
 */
using UnityEngine;

namespace CyroTix
{
    public sealed class Rivalries : MonoBehaviour
    {
        static Rivalries instance;
        /// <summary>
        /// Each row holds the left and right abilities and Russian and English titles. Rows are
        /// checked in order, and Announce stops at the first match, so earlier rows take priority.
        /// </summary>
        static readonly (Ability Left, Ability Right, string Ru, string En)[] Pairs =
        {
            (Ability.Imperator, Ability.Khorne, "Трон против трона", "Throne Against Throne"),
            (Ability.Imperator, Ability.Tzeentch, "Последняя судьба", "The Last Fate"),
            (Ability.Khorne, Ability.Slaanesh, "Кровь и наслаждение", "Blood and Pleasure"),
            (Ability.Nurgle, Ability.Tzeentch, "Разложение и перемены", "Decay and Change"),
            (Ability.VoidDragon, Ability.Imperator, "Пламя Марса", "Fires of Mars"),
            (Ability.Yarrick, Ability.Ghazghkull, "Голгофа помнит", "Golgotha remembers"),
            (Ability.Trazyn, Ability.Orikan, "Вечность против времени", "Eternity against time"),
            (Ability.Magnus, Ability.Russ, "Пепел Просперо", "Ashes of Prospero"),
            (Ability.Guilliman, Ability.Mortarion, "Войны чумы", "The Plague Wars"),
            (Ability.Sanguinius, Ability.Angron, "Кровь на Терре", "Blood on Terra"),
            (Ability.Fulgrim, Ability.Fabius, "Цена совершенства", "The price of perfection")
        };
        string message; float deadline; GUIStyle headline;
        void Awake() => instance = this;
        /// <summary>
        /// The field is cleared only if it still points at this object, so destroying an older copy
        /// does not unregister a newer one.
        /// </summary>
        void OnDestroy() { if (instance == this) instance = null; }
        internal static void Announce()
        {
            if (!instance || !PlayerManager.instance) return;
            var players = PlayerManager.instance.players;
            foreach (var pair in Pairs)
                foreach (var left in players)
                {
                    if (!left) continue;
                    var leftState = left.GetComponent<CombatState>();
                    if (leftState == null || !leftState.Has(pair.Left)) continue;
                    foreach (var right in players)
                    {
                        // The right-hand player is considered only when Combat.Enemy accepts the
                        // pair.
                        if (!Combat.Enemy(left, right)) continue;
                        var rightState = right.GetComponent<CombatState>();
                        if (rightState == null || !rightState.Has(pair.Right)) continue;
                        // For example, the result is the localized title, a dot separator, and the
                        // two card titles from Progression.
                        instance.message = Localization.Text(pair.Ru, pair.En) + "  ·  " + Progression.Title(pair.Left) + "  /  " + Progression.Title(pair.Right);
                        instance.deadline = Time.unscaledTime + 3f;
                        // The effect is emitted only for players that Combat.Owns reports for this
                        // client, aimed 1.4 units to the right of the player.
                        if (Combat.Owns(left)) HeroVisuals.Emit(pair.Left, left.transform.position, (Vector2)left.transform.position + Vector2.right * 1.4f, 2, 1f);
                        if (Combat.Owns(right)) HeroVisuals.Emit(pair.Right, right.transform.position, (Vector2)right.transform.position + Vector2.right * 1.4f, 2, 1f);
                        // Returning here means only one rivalry is announced per call, even when
                        // several pairs match.
                        return;
                    }
                }
        }
        void OnGUI()
        {
            // Drawing happens only on Repaint events, while the HUD is on and combat is active.
            // The deadline starts at 0, so nothing shows before the first Announce.
            if (!Plugin.ShowHud || !Combat.Active || Time.unscaledTime >= deadline || Event.current.type != EventType.Repaint) return;
            if (headline == null)
            {
                // The style is built lazily inside OnGUI because GUI.skin is only usable there.
                // Russian mode swaps in the HUD font when one is loaded.
                headline = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 18 };
                if (Plugin.Russian && Localization.HudFont) headline.font = Localization.HudFont;
            }
            // This is a centred strip 28 pixels from the top; on a 1920-pixel-wide screen it
            // starts at x 288 and is 1344 wide.
            var box = new Rect(Screen.width * 0.15f, 28, Screen.width * 0.7f, 32);
            CollectionScreen.Fill(box, new Color(.06f, .055f, .075f, .88f));
            GUI.Label(box, message, headline);
        }
    }
}
