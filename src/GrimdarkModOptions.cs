/*
 * Builds the mod's settings menu from UnboundLib's menu helpers and binds each control to a
 * BepInEx config entry. Register creates four top-level categories, one nested category and a
 * reset button. Every control registers an update action with the SettingsRefresh component on its
 * parent. That component re-reads the config and re-checks edit permission whenever the panel is
 * enabled, a choice is cycled or a reset runs. Writes are gated by permission checks (host,
 * profile or crusade editability, offline-only) in the control callbacks and in the reset loop,
 * and typed text goes through TrySet before it reaches the config.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using InControl;
using TMPro;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTix
{
    internal static class GrimdarkModOptions
    {
        private const int Size = 34;
        /// <summary>
        /// Bound by reflection to Toggle's non-public Set(value, sendCallback). Refresh actions
        /// pass false so that pushing the stored value into a toggle does not fire onValueChanged
        /// and re-enter the write callback.
        /// </summary>
        private static readonly Action<Toggle, bool, bool> SetToggle = (Action<Toggle, bool, bool>)
            Delegate.CreateDelegate(typeof(Action<Toggle, bool, bool>),
                AccessTools.Method(typeof(Toggle), "Set", new[] { typeof(bool), typeof(bool) }));
        /// <summary>
        /// True offline, and online only on the Photon master client; it gates the shared draft
        /// rules.
        /// </summary>
        private static bool Host => !Plugin.Online || Photon.Pun.PhotonNetwork.IsMasterClient;

        internal static void Register(ConfigFile config)
        {
            // All controls are built inside this callback, so config lookups happen each time
            // UnboundLib constructs the menu under root.
            Unbound.RegisterMenu("CyroTix", null, delegate(GameObject root)
            {
                // Collects each category's refresher so the reset button can redraw every panel
                // after it rewrites values.
                var panels = new List<SettingsRefresh>();
                var general = Category(root, "Общие", panels);
                // Cycles through the four power profile names; clicks are ignored unless
                // PowerProfiles.CanEdit holds at click time.
                Choice(general, Entry<int>(config, "Power", "Preset"),
                    "Профиль мощности", new[] { "Стандарт", "Апокалипсис", "Сдержанный", "Свой" },
                    () => PowerProfiles.CanEdit);
                Choice(general, Entry<int>(config, "Draft", "Preset"),
                    "Распределение редкости", new[] { "Стандарт", "Легенды", "Боги", "Своё" }, () => Host);
                // Nested inside general rather than root, so it opens as a submenu of the general
                // category and has its own refresher.
                var common = Category(general, "Веса редкостей и баланс", panels);
                MenuHandler.CreateText("Веса учитываются в своём пресете раздачи. Коэффициенты мощности действуют в профиле «Свой».",
                    common, out _, 27);
                // Preset keys are skipped here because the two Choice buttons above already cover
                // them.
                foreach (var entry in Entries(config, "Draft", "Power",
                             "Divine", "LocalDraft",
                             "Localization"))
                    if (entry.Definition.Key != "Preset")
                    {
                        // Copied into a local so each permission lambda keeps its own entry's
                        // section.
                        var s = entry.Definition.Section;
                        // Power values follow PowerProfiles.CanEdit, Localization is always
                        // editable, and the draft-related sections need Host.
                        Setting(common, entry, () => s == "Power"
                            ? PowerProfiles.CanEdit
                            : s == "Localization" || Host,
                            changed =>
                            {
                                // Editing any draft percentage except WarhammerPercent switches
                                // the draft preset to Custom, so the hand-tuned weights take
                                // effect. Other Draft keys leave the preset alone.
                                if (changed.Definition.Section == "Draft"
                                    && changed.Definition.Key.EndsWith("Percent")
                                    && changed.Definition.Key != "WarhammerPercent")
                                    Entry<int>(config, "Draft", "Preset").Value =
                                        (int)DrawDistribution.Custom;
                            });
                }
                // The three Flag toggles below share one int entry, each flipping its own
                // CrusadeFeature bit.
                var mechanics = Category(root, "Боевые механики", panels);
                var systems = Entry<int>(config, "GreatCrusade", "Systems");
                Flag(mechanics, systems, CrusadeFeature.Factions, "Фракционные бонусы");
                Flag(mechanics, systems, CrusadeFeature.Bonds, "Синергии персонажей");
                Flag(mechanics, systems, CrusadeFeature.Development, "Развитие героев");
                // These local sections can be edited only while not online.
                foreach (var entry in Entries(config, "LocalRules", "CompanionCooldowns",
                             "Integrations", "ExperimentalSandbox"))
                    Setting(mechanics, entry, () => !Plugin.Online);
                var visuals = Category(root, "Интерфейс", panels);
                Choice(visuals, Entry<int>(config, "Visuals", "CharacterHUDCorner"),
                    "Положение HUD", new[] { "Сверху справа", "Сверху слева", "Снизу справа", "Снизу слева" },
                    () => true);
                // Excludes CharacterHUDCorner, shown as a Choice above, and Systems, shown as the
                // bit toggles in mechanics.
                foreach (var entry in Entries(config, "Visuals", "GreatCrusade")
                             .Where(e => e.Definition.Key != "CharacterHUDCorner" && e.Definition.Key != "Systems"))
                    Setting(visuals, entry, () => true);
                var controls = Category(root, "Управление", panels);
                MenuHandler.CreateText("Введите название клавиши или кнопки и нажмите Enter. None отключает назначение.", controls, out _, 27);
                foreach (var entry in Entries(config, "AbilityKeys", "AbilityController"))
                    Setting(controls, entry, () => true);
                MenuHandler.CreateButton("Восстановить настройки Grimdark по умолчанию", root, delegate
                {
                    // Covers every section that appears in the menu, including the Preset and
                    // Systems keys, which go back to their defaults too.
                    foreach (var entry in Entries(config, "Power", "Draft",
                                 "Divine", "LocalDraft",
                                 "Localization", "GreatCrusade",
                                 "LocalRules", "CompanionCooldowns",
                                 "Integrations", "ExperimentalSandbox",
                                 "Visuals", "AbilityKeys",
                                 "AbilityController"))
                    {
                        var section = entry.Definition.Section;
                        // Skips the same entries the player could not edit through the controls,
                        // so a reset cannot bypass host, profile, crusade or offline restrictions.
                        if (section == "Power" && !PowerProfiles.CanEdit
                            || section == "GreatCrusade" && entry.Definition.Key == "Systems" && !CrusadeSettings.CanEdit
                            || (section == "Draft" || section == "Divine"
                                || section == "LocalDraft") && !Host
                            || (section == "LocalRules" || section == "CompanionCooldowns"
                                || section == "Integrations" || section == "ExperimentalSandbox") && Plugin.Online) continue;
                        // BoxedValue is used because the entries are of mixed types; it writes to
                        // the config without any control callback running.
                        entry.BoxedValue = entry.DefaultValue;
                    }
                    // The config was changed directly, so each panel's refresh actions re-sync the
                    // visible controls.
                    foreach (var panel in panels) panel.Refresh();
                }, Size);
            }, null, true);
        }

        /// <summary>
        /// Returns the new submenu object, which already carries a SettingsRefresh, so later
        /// RefreshFor calls on it reuse that same component.
        /// </summary>
        private static GameObject Category(GameObject root, string title, List<SettingsRefresh> panels)
        {
            SettingsRefresh presenter = null;
            // The lambda captures presenter while it is still null. This works only because the
            // menu's open callback runs after the assignment below.
            var category = MenuHandler.CreateMenu(title, delegate { presenter.Refresh(); }, root, Size, false, true,
                root.transform.parent.gameObject, true, -1);
            presenter = category.AddComponent<SettingsRefresh>();
            panels.Add(presenter);
            return category;
        }

        private static ConfigEntry<T> Entry<T>(ConfigFile config, string section, string key) =>
            (ConfigEntry<T>)config[new ConfigDefinition(section, key)];

        /// <summary>
        /// Keeps the order of config.Keys. Sections are matched by exact name, and a name that
        /// matches nothing yields no entries.
        /// </summary>
        private static IEnumerable<ConfigEntryBase> Entries(ConfigFile config, params string[] sections) =>
            config.Keys.Where(key => sections.Contains(key.Section)).Select(key => config[key]);

        /// <summary>
        /// Lets controls added to a plain parent still get a refresher, while category objects keep
        /// their single shared one.
        /// </summary>
        private static SettingsRefresh RefreshFor(GameObject parent) =>
            parent.GetComponent<SettingsRefresh>() ?? parent.AddComponent<SettingsRefresh>();

        private static void Flag(GameObject parent, ConfigEntry<int> entry, CrusadeFeature bit, string title)
        {
            // The initial state comes from CrusadeSettings.Has(bit), not from reading entry
            // directly.
            var toggle = MenuHandler.CreateToggle(CrusadeSettings.Has(bit), title, parent, delegate(bool value)
            {
                if (!CrusadeSettings.CanEdit) return;
                // Sets or clears only this feature's bit. For example, with Value 5 (bits 1 and
                // 4), clearing bit 4 gives 5 & ~4 = 1.
                entry.Value = value ? entry.Value | (int)bit : entry.Value & ~(int)bit;
                CrusadeSettings.Synchronize();
            }, Size).GetComponentInChildren<Toggle>(true);
            // The refresh action re-derives both the interactable state and the checked state, so
            // a rejected click or an external change is reverted on the next refresh.
            RefreshFor(parent).Add(() =>
            {
                toggle.interactable = CrusadeSettings.CanEdit;
                SetToggle(toggle, CrusadeSettings.Has(bit), false);
            });
        }

        private static void Choice(GameObject parent, ConfigEntry<int> setting, string title, string[] choices, Func<bool> allow)
        {
            var obj = MenuHandler.CreateButton(title, parent, delegate
            {
                if (!allow()) return;
                // Advances to the next choice and wraps, clamping out-of-range stored values
                // first. With four choices: 3 gives 0, 9 is clamped to 3 and also gives 0, and -2
                // is clamped to 0 and gives 1.
                setting.Value = (Mathf.Clamp(setting.Value, 0, choices.Length - 1) + 1) % choices.Length;
                // Refreshes the whole parent panel so this label and any sibling controls show the
                // new value.
                RefreshFor(parent).Refresh();
            }, Size);
            var button = obj.GetComponentInChildren<Button>(true);
            // Names the object "Section:Key" so it can be found by that name in the hierarchy.
            obj.name = setting.Definition.Section + ":" + setting.Definition.Key;
            var label = obj.GetComponentInChildren<TMP_Text>(true);
            RefreshFor(parent).Add(delegate
            {
                button.interactable = allow();
                // The same clamp as the click handler, so a corrupt stored value still indexes a
                // valid label.
                label.text = title + " · " + choices[Mathf.Clamp(setting.Value, 0, choices.Length - 1)];
            });
        }

        private static void Setting(GameObject parent, ConfigEntryBase entry, Func<bool> allow, Action<ConfigEntryBase> changed = null)
        {
            TextMeshProUGUI label;
            var key = entry.Definition.Key;
            // The title is the description up to the first '.', '/' or newline. For example, "Rare
            // weight. Used in drafts" gives "Rare weight". An empty first segment falls back to
            // the key.
            var title = entry.Description.Description.Split('.', '/', '\n')[0];
            if (title.Length == 0) title = key;
            // Bool entries become toggles; every other type becomes a text label plus an input
            // field validated by TrySet.
            if (entry is ConfigEntry<bool> flag)
            {
                var obj = MenuHandler.CreateToggle(flag.Value, title, parent, delegate(bool value)
                {
                    if (allow()) flag.Value = value;
                }, Size);
                obj.name = entry.Definition.Section + ":" + key;
                var toggle = obj.GetComponentInChildren<Toggle>(true);
                RefreshFor(parent).Add(delegate
                {
                    toggle.interactable = allow();
                    SetToggle(toggle, flag.Value, false);
                });
                return;
            }
            var rows = RefreshFor(parent);
            MenuHandler.CreateText(title, parent, out label, 28);
            // The field's own change callback is a no-op because values are committed only in
            // onEndEdit below.
            var box = MenuHandler.CreateInputField(key, Size, parent, delegate { });
            box.name = entry.Definition.Section + ":" + key;
            var field = box.GetComponentInChildren<TMP_InputField>(true);
            field.onEndEdit.AddListener(delegate(string text)
            {
                // On success, any earlier rejection note is cleared and the optional changed hook
                // runs, such as the draft preset switch. On failure, the note is appended to the
                // label.
                if (allow() && TrySet(entry, text)) { label.text = title; changed?.Invoke(entry); }
                else label.text = title + " · значение отклонено";
                // Always rewrites the box with the stored value, so clamped input shows its
                // clamped result and rejected input is replaced.
                field.SetTextWithoutNotify(Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
            });
            rows.Add(delegate
            {
                field.interactable = allow();
                field.SetTextWithoutNotify(Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
            });
        }

        /// <summary>
        /// Parses text by the entry's runtime type and writes it only when valid. It returns false
        /// for unsupported types, so those entries cannot be edited through the menu.
        /// </summary>
        private static bool TrySet(ConfigEntryBase entry, string text)
        {
            if (entry is ConfigEntry<KeyCode> key)
            {
                // Parsing ignores case. IsDefined also rejects numeric strings such as "9999",
                // which Enum.TryParse accepts even when no member has that value.
                if (!Enum.TryParse(text, true, out KeyCode code) || !Enum.IsDefined(typeof(KeyCode), code) || !AbilityControls.CanBind(key, code)) return false;
                key.Value = code;
            }
            else if (entry is ConfigEntry<InputControlType> control)
            {
                if (!Enum.TryParse(text, true, out InputControlType type) || !Enum.IsDefined(typeof(InputControlType), type) || !AbilityControls.CanBind(control, type)) return false;
                control.Value = type;
            }
            else if (entry is ConfigEntry<int> integer)
            {
                if (!int.TryParse(text, out var value)) return false;
                // Power values are clamped rather than rejected: "500" stores 300 and "10" stores
                // 25.
                if (entry.Definition.Section == "Power") value = Mathf.Clamp(value, 25, 300);
                integer.Value = value;
            }
            else if (entry is ConfigEntry<float> number)
            {
                // A comma is treated as the decimal separator, so "12,5" parses to 12.5 under the
                // invariant culture. NaN, infinities and negatives are refused.
                if (!float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                    || float.IsNaN(value) || float.IsInfinity(value) || value < 0f) return false;
                // Draft floats are clamped to 0–100, so 140 stores 100; other sections keep any
                // non-negative value.
                number.Value = entry.Definition.Section == "Draft" ? Mathf.Clamp(value, 0f, 100f) : value;
            }
            else if (entry is ConfigEntry<string> textEntry)
            {
                // String entries accept only the two exact language codes, with case significant.
                if (text != "ru" && text != "en") return false;
                textEntry.Value = text;
            }
            else return false;
            return true;
        }
    }

    /// <summary>
    /// Holds the update actions for the controls under one menu object and replays them to keep the
    /// UI in step with the config.
    /// </summary>
    internal sealed class SettingsRefresh : MonoBehaviour
    {
        private readonly List<Action> controls = new();

        internal void Add(Action update)
        {
            // Each action runs once immediately, so a control shows the current value and
            // permission as soon as it is created.
            controls.Add(update);
            update();
        }

        /// <summary>
        /// Runs on each enable, so a reopened panel picks up changes made elsewhere, for example
        /// after a host change online.
        /// </summary>
        private void OnEnable() => Refresh();

        internal void Refresh()
        {
            foreach (var update in controls) update();
        }
    }
}
