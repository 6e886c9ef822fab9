/*
 * Binds one configurable keyboard key and one controller button per ability action, plus a
 * separate codex key, then polls them each frame to call CombatState.PerformAction for locally
 * owned players. Index i in every per-action array is the AbilityAction value, and Bind must run
 * before anything reads keys or buttons, since those slots stay null until then. A binding fires
 * only when BindingIssue returns an empty string. All input is dropped while AcceptsInput is
 * false.
 */
using BepInEx.Configuration;
using System;
using System.Linq;
using InControl;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyroTix
{
	/// <summary>Remappable ability controls for keyboard and controller users.</summary>
	public sealed class AbilityControls : MonoBehaviour
	{
		/// <summary>
		/// Defaults, ids and labels are parallel: the same index names one action in each array.
		/// </summary>
		private static readonly KeyCode[] defaults = { KeyCode.Q, KeyCode.E, KeyCode.R, KeyCode.X, KeyCode.F, KeyCode.T, KeyCode.G };
		private static readonly string[] ids = { "Primary", "Secondary", "Ultimate", "Character", "Special", "Absolute", "Evolution" };
		private static readonly string[] labels = { "Основная способность", "Дополнительная способность", "Ультимативная способность", "Переключение персонажа", "Особая способность", "Абсолютная способность", "Следующая абсолютная форма" };
		private static readonly ConfigEntry<KeyCode>[] keys = new ConfigEntry<KeyCode>[ids.Length];
		private static readonly ConfigEntry<InputControlType>[] buttons = new ConfigEntry<InputControlType>[ids.Length];
		private static readonly InputControlType[] padControls = Enum.GetValues(typeof(InputControlType)).Cast<InputControlType>().Distinct().Where(x => x != InputControlType.None).ToArray();
		private static readonly KeyCode[] fixedKeys = { KeyCode.Escape };
		internal static ConfigEntry<KeyCode> CodexBinding { get; private set; }
		/// <summary>
		/// Falls back to F10 until Bind has created the entry.
		/// </summary>
		internal static KeyCode CodexKey => CodexBinding?.Value ?? KeyCode.F10;

		internal static void Bind(ConfigFile cfg)
		{
			CodexBinding = cfg.Bind("AbilityKeys", "Codex", KeyCode.F10, "Открыть Codex Imperialis");
			for (var i = 0; i < ids.Length; i++)
			{
				keys[i] = cfg.Bind("AbilityKeys", ids[i], defaults[i], labels[i]);
				// Controller bindings default to None, so pads report no assignment until the
				// player sets one.
				buttons[i] = cfg.Bind("AbilityController", ids[i], InputControlType.None, labels[i]);
			}
		}

		internal static string ActionDescription(AbilityAction action) => labels[(int)action];

		internal static string Label(Player p, AbilityAction action)
		{
			var i = (int)action;
			// A player with an attached device sees the pad button name; anyone else sees the key
			// name, or a dash for None.
			return Controller(p) == null
				? keys[i].Value != KeyCode.None ? keys[i].Value.ToString() : "—"
				: PadName(buttons[i].Value);
		}

		/// <summary>
		/// Returns an empty string when the binding can fire, otherwise a reason. A slot clashes
		/// when its value is reserved or equals any other slot, so with Q on both Primary and
		/// Special both report a clash and neither fires.
		/// </summary>
		internal static string BindingIssue(Player player, AbilityAction action)
		{
			var i = (int)action;
			if (Controller(player) != null)
				return buttons[i].Value == InputControlType.None ? "Нет назначения"
					: !ReservedButton(buttons[i].Value, player) && buttons.Where((_, slot) => slot != i).All(other => other.Value != buttons[i].Value) ? ""
					: "Конфликт кнопок";
			return keys[i].Value == KeyCode.None ? "Нет назначения"
				: !ReservedKey(keys[i].Value, player) && keys.Where((_, slot) => slot != i).All(other => other.Value != keys[i].Value) ? ""
				: "Конфликт клавиш";
		}

		private static string PadName(InputControlType pad) => pad == InputControlType.None ? "—" : pad.ToString();

		private static InputDevice Controller(Player p)
		{
			var d = p?.data?.playerActions?.Device;
			// InputDevice.Null and detached devices count as no controller, which routes the
			// player to the keyboard path.
			return d == null || d == InputDevice.Null || !d.IsAttached ? null : d;
		}

		internal static bool UsesKeyboard(Player player) => Controller(player) == null;

		private static Player[] Locals()
		{
			// Sorted by playerID so Update gives the keyboard to the lowest id; empty when no
			// PlayerManager exists.
			return PlayerManager.instance
				? PlayerManager.instance.players.Where(p => p && Combat.Owns(p) && !BattleAlly.IsNativeCompanion(p)).OrderBy(p => p.playerID).ToArray()
				: Array.Empty<Player>();
		}

		private static bool TextEntry()
		{
			var target = EventSystem.current ? EventSystem.current.currentSelectedGameObject : null;
			return target && (target.GetComponentInParent<InputField>() ||
				target.GetComponentInParent<TMP_InputField>());
		}

		internal static bool AcceptsInput(bool menuOpen) => Combat.Active && !menuOpen && !OverlayInput.Blocked &&
			!EscapeMenuHandler.isEscMenu &&
			(!CardChoice.instance || !CardChoice.instance.IsPicking) && !TextEntry();

		/// <summary>
		/// None is never reserved. Besides the fixed keys, codex key, Space, both main mouse
		/// buttons and WASD, a key is reserved when any of the player's game key bindings has the
		/// same name, compared without case.
		/// </summary>
		internal static bool ReservedKey(KeyCode key, Player p)
			=> key != KeyCode.None && (fixedKeys.Contains(key) || key == CodexKey || key == KeyCode.Space ||
				key == KeyCode.Mouse0 || key == KeyCode.Mouse1 ||
				key == KeyCode.W || key == KeyCode.A || key == KeyCode.S || key == KeyCode.D ||
				p?.data?.playerActions is { } actions &&
				actions.Actions.Any(action => action.Bindings.OfType<KeyBindingSource>().Any(
					binding => string.Equals(binding.Name, key.ToString(), StringComparison.OrdinalIgnoreCase))));

		internal static bool ReservedButton(InputControlType value, Player p)
			=> value != InputControlType.None && (value == InputControlType.Command ||
				p?.data?.playerActions is { } actions &&
				actions.Actions.Any(action => action.Bindings.OfType<DeviceBindingSource>().Any(binding => binding.Control == value)));

		internal static void Keyboard(Player player, Func<KeyCode, bool> pressed)
		{
			// The pressed delegate lets the caller decide what counts as a press.
			if (!AcceptsInput(false) || player.GetComponent<CombatState>() is not { Acting: true } state)
				return;
			for (var i = 0; i < keys.Length; i++)
			{
				var key = keys[i].Value;
				// Slots are tried in action order and only the first pressed, issue-free one fires
				// per call.
				if (key != KeyCode.None && pressed(key) && BindingIssue(player, (AbilityAction)i).Length == 0)
				{
					state.PerformAction((AbilityAction)i);
					return;
				}
			}
		}

		/// <summary>
		/// None is always accepted so a slot can be cleared. The codex key is refused only for
		/// entries other than the codex binding itself, and a key held by another ability slot or
		/// by any local player's game bindings is refused.
		/// </summary>
		internal static bool CanBind(ConfigEntry<KeyCode> entry, KeyCode value)
			=> value == KeyCode.None || !(value == CodexKey && entry != CodexBinding ||
				(value == KeyCode.Escape || value == KeyCode.Space || value == KeyCode.Mouse0 ||
				value == KeyCode.Mouse1 || value == KeyCode.W || value == KeyCode.A ||
				value == KeyCode.S || value == KeyCode.D) ||
				keys.Any(key => key != entry && key.Value == value)) && !Locals().Any(player =>
				player.data.playerActions is { } actions && actions.Actions.Any(action =>
					action.Bindings.OfType<KeyBindingSource>().Any(binding =>
						string.Equals(binding.Name, value.ToString(), StringComparison.OrdinalIgnoreCase))));

		/// <summary>
		/// Passing null first rejects Command for everyone, then each local player's device
		/// bindings and the other ability slots are checked.
		/// </summary>
		internal static bool CanBind(ConfigEntry<InputControlType> entry, InputControlType value)
			=> value == InputControlType.None || !ReservedButton(value, null) && !Locals().Any(player => ReservedButton(value, player)) &&
				!buttons.Any(button => button != entry && button.Value == value);

		private void Update()
		{
			if (!AcceptsInput(false)) return;
			var keyboardUsed = false;
			foreach (var player in Locals())
			{
				var pad = Controller(player);
				if (pad == null)
				{
					// Keyboard players share one keyboard, so only the first living one in
					// playerID order is polled each frame; if the lowest id is dead, the next
					// keyboard player takes over.
					if (!keyboardUsed && Combat.Alive(player))
					{
						Keyboard(player, Input.GetKeyDown);
						keyboardUsed = true;
					}
					continue;
				}
				if (player.GetComponent<CombatState>() is not { Acting: true } state) continue;
				for (var i = 0; i < ids.Length; i++)
				{
					var value = buttons[i].Value;
					// Each controller player fires at most one action per frame: the first pressed
					// slot without a binding issue.
					if (value != InputControlType.None && pad.GetControl(value).WasPressed &&
						BindingIssue(player, (AbilityAction)i).Length == 0)
					{
						state.PerformAction((AbilityAction)i);
						break;
					}
				}
			}
		}
	}
}
