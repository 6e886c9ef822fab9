/*
 * Draws a read-only overlay on every repaint for at most two local players who are alive, are not
 * native companions and have picked an ability. OnGUI builds the shared text styles on first use,
 * filters the players, works out one scale and one panel width, then calls Draw for each panel
 * inside a try/finally that restores the GUI matrix and color. Draw first adds up the height of
 * every optional section, paints the background, then lays the sections out top to bottom by
 * advancing a running y. CombatHudIcons turns distance functions into one 40×40 alpha mask per
 * skill slot on first request and caches it in a static array.
 */
using System;
using System.Linq;
using UnityEngine;

namespace CyroTix;

public sealed class CombatHud : MonoBehaviour
{
    /// <summary>
    /// This order sets the tile order from left to right; Ultimate, Evolution and Hero are drawn in
    /// their own rows.
    /// </summary>
    private static readonly AbilityAction[] skills = { AbilityAction.Primary, AbilityAction.Secondary, AbilityAction.Special, AbilityAction.Absolute };
    private static readonly Color panel = new Color(0.082f, 0.090f, 0.106f, 0.97f);
    private static readonly Color muted = new Color(0.62f, 0.65f, 0.70f);
    private static readonly Color gold = new Color(0.88f, 0.68f, 0.36f);
    /// <summary>
    /// These are created inside OnGUI because GUI.skin can only be read there. Text overwrites each
    /// style's text color on every call, so the styles are shared and carry no fixed color.
    /// </summary>
    private GUIStyle title, body, centered, right, binding;

    private void OnGUI()
    {
        // Only Repaint events draw, so layout and input passes return at once.
        if (!Plugin.ShowHud || !PlayerManager.instance || !AbilityControls.AcceptsInput(false) || Event.current.type != EventType.Repaint) return;
        // A null title stands for all five styles being unbuilt.
        if (title == null)
        {
            title = Style(19, TextAnchor.MiddleLeft); body = Style(12, TextAnchor.MiddleLeft);
            centered = Style(12, TextAnchor.MiddleCenter); right = Style(12, TextAnchor.MiddleRight);
            binding = Style(14, TextAnchor.MiddleCenter); binding.fontStyle = FontStyle.Bold;
        }
        // A Selected value of Ability.Count is treated as no choice, and such players get no
        // panel.
        var states = PlayerManager.instance.players.Where(player => Combat.Owns(player) && Combat.Alive(player) && !BattleAlly.IsNativeCompanion(player))
            .Select(player => player.GetComponent<CombatState>()).Where(state => state && state.Selected != Ability.Count).ToArray();
        if (states.Length == 0) return;
        // Example with HudScale 1: at 1920×1080, min(1.714, 1.403) is clamped to 0.94; at
        // 1280×720, min(1.143, 0.935) stays at 0.935.
        float scale = Mathf.Clamp(Mathf.Min(Screen.width / 1120f, Screen.height / 770f), 0.56f, 0.94f) * Plugin.HudScale;
        // Width is in unscaled units, so the screen is divided by scale. At 1920 and 0.94 with two
        // panels, (2042.6 − 28) / 2 ≈ 1007 is capped to 464. A lone panel gets the whole share.
        float width = Mathf.Min(464f, (Screen.width / scale - 28f) / Mathf.Min(states.Length, 2));
        Matrix4x4 oldMatrix = GUI.matrix;
        Color oldColor = GUI.color;
        try
        {
            // Putting the scale ahead of the old matrix means every Rect below is given in virtual
            // units.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f)) * oldMatrix;
            // Bit 0 picks the left side and values of 2 or more pick the bottom, so 0 is
            // top-right, 1 top-left, 2 bottom-right and 3 bottom-left.
            bool left = (Plugin.HudCorner & 1) != 0;
            bool bottom = Plugin.HudCorner >= 2;
            for (int i = 0; i < Mathf.Min(2, states.Length); i++)
            {
                // The second panel moves width + 8 away from the chosen edge, so on the right side
                // panels stack leftward.
                float margin = 14f + i * (width + 8f);
                Draw(states[i], left ? margin : Screen.width / scale - width - margin, width, bottom, scale);
            }
        }
        finally { GUI.matrix = oldMatrix; GUI.color = oldColor; }
    }

    private void Draw(CombatState state, float x, float width, bool bottom, float scale)
    {
        Ability id = state.Selected; bool divine = DivineDraft.IsAbsolute(id);
        bool human = id == Ability.DarkAgeHumanity;
        // One form value serves both divine heroes: DarkPhase for DarkKing, TechnologyForm for
        // everyone else.
        int form = id == Ability.DarkKing ? state.DarkPhase : state.TechnologyForm;
        // Any action whose name is empty for this hero and form is left out, so zero to four tiles
        // appear.
        AbilityAction[] available = skills.Where(action => CombatState.ActionName(id, action, form).Length > 0).ToArray();
        string ultimate = CombatState.ActionName(id, AbilityAction.Ultimate, form);
        BattleAlly[] crusade = BattleAlly.Inspect(state.Player);
        bool hasCrusade = crusade.Length != 0 || CombatState.CanSummon(id);
        string statusText = string.Join(" · ", state.StatusIds().Select(index => Localization.Text(BattleSystems.Ru[index], BattleSystems.En[index])));
        string follow = state.CrusadeHudLine();
        string spawnNotice = CrusadeSettings.Indicators ? state.CrusadeNoticeText : null;
        // Each term reserves room for one section drawn below under the same condition, and the
        // base 68 covers the 56-unit header plus padding. A section added or resized below must
        // also change this sum, or the background will not fit.
        float height = (follow.Length > 0 ? 17f : 0) + (spawnNotice != null ? 18f : 0) + 68 + (available.Length > 0 ? 99 : 0) + (ultimate.Length > 0 ? 56 : 0)
            + (divine ? 57 : 0) + (hasCrusade ? 24 : 0) + (statusText.Length > 0 ? 20 : 0)
            + (state.Availability(AbilityAction.Hero).Ready ? 18 : 0);
        // A bottom panel sits 14 units above the lower edge but never closer than 8 to the top; a
        // top panel starts at a fixed 76.
        float y = bottom ? Mathf.Max(8f, Screen.height / scale - height - 14f) : 76f;
        Color accent = human ? new Color(0.53f, 0.87f, 0.96f) : gold;
        // Drawing a lighter rectangle and then an inset panel one unit smaller leaves a one-unit
        // border.
        Round(new Rect(x, y, width, height), new Color(0.24f, 0.25f, 0.27f), 9); Round(new Rect(x + 1f, y + 1f, width - 2f, height - 2f), panel, 8);
        Visuals.DrawCollectionArt(new Rect(x + 12, y + 10f, 35f, 38f), id);
        string name = id == Ability.DarkKing ? "Тёмный Король" : id == Ability.DarkAgeHumanity ? "Человечество эпохи ТЭТ" : Progression.Title(id);
        Text(new Rect(x + 55f, y + 7f, width - 67f, 25f), name, title, accent);
        // A non-empty FollowHint replaces either role line.
        string role = divine ? "Форма " + Roman(form) + " · " + FormName(id, form) : CharacterAmmo.RoundName(state);
        string follow_ = state.FollowHint; if (follow_.Length > 0) role = follow_;
        Text(new Rect(x + 55f, y + 32f, width - 67f, 18f), role, body, muted);
        y += 56f;
        if (available.Length > 0)
        {
            // Example: width 464 with four tiles gives (464 − 24 − 15) / 4 = 106.25 per tile, with
            // 5-unit gaps.
            float tile = (width - 24f - 5 * (available.Length - 1)) / available.Length;
            for (int i = 0; i < available.Length; i++)
            {
                AbilityAction action = available[i];
                string full = CombatState.ActionName(id, action, form);
                Tile(state, action, SkillLabel(id, form, action, full), new Rect(x + 12f + i * (tile + 5f), y, tile, 90));
            }
            y += 99;
        }
        if (ultimate.Length > 0)
        {
            AbilityAvailability ult = Read(state, AbilityAction.Ultimate);
            // War heroes show WarEnergy, gods DivineEnergy and all others UltimateCharge. The
            // value is clamped to 0..1 so the "0%" format reads 0–100%.
            float value = Mathf.Clamp01(CombatState.WarHero(id) ? state.WarEnergy : DivineDraft.IsGod(id) ? state.DivineEnergy : state.UltimateCharge);
            Color c = ult.Ready ? Color.white : muted;
            Frame(new Rect(x + 12f, y + 2f, 34f, 39f), ult.Ready);
            Text(new Rect(x + 13f, y + 3f, 32f, 16f), AbilityControls.Label(state.Player, AbilityAction.Ultimate), centered, c);
            Icon(new Rect(x + 22f, y + 20f, 15f, 15f), AbilityAction.Ultimate, c);
            Text(new Rect(x + 54f, y, width - 108f, 16f), ultimate, body, accent);
            Text(new Rect(x + width - 54f, y, 42f, 16f), value.ToString("0%"), right, c);
            Bar(x + 54f, y + 18, width - 66f, value, accent);
            Text(new Rect(x + 54f, y + 25f, width - 66f, 16f), CombatState.WarHero(id) ? state.WarHint + " · " + ult.Caption : ult.Caption, body, c);
            y += 52;
        }
        if (divine)
        {
            Fill(new Rect(x + 12f, y, width - 24f, 1f), new Color(0.23f, 0.25f, 0.29f)); y += 5;
            // The evolution row, which shows the name of the next form, appears only while form is
            // below 3.
            if (form < 3)
            {
                AbilityAvailability evo = Read(state, AbilityAction.Evolution);
                float cooldown = human ? state.TechnologyEvolution : state.DarkEvolution;
                Frame(new Rect(x + 12f, y, 22f, 21f), evo.Ready);
                Text(new Rect(x + 13f, y + 1f, 20f, 19f), AbilityControls.Label(state.Player, AbilityAction.Evolution), centered, evo.Ready ? Color.white : muted);
                Text(new Rect(x + 40f, y, width - 122f, 21f), FormName(id, form + 1), body, muted);
                string af = cooldown > 0 ? string.Format("{0:0.#} с", cooldown) : evo.Caption;
                Text(new Rect(x + width - 91f, y, 79f, 21f), af, right, accent);
                // The full cooldown counts as 30 seconds in form 1 and 60 otherwise. Example: form
                // 0 with 15 s left fills 1 − 15/60 = 0.75 of the bar.
                Bar(x + 12f, y + 23, width - 24f, 1f - cooldown / (form == 1 ? 30f : 60f), accent); y += 30;
            }
            string energy = human ? "Вычислительная мощность" : "Поклонение";
            // For humanity the rescue count is TechnologyRebuilds; for the other hero it is 3 −
            // form, so form 1 shows 2. Armor is added only for humanity and only when above zero.
            Text(new Rect(x + 12f, y, width - 24f, 18f), $"{energy} {state.DivineEnergy:0%}  ·  Спасения {(human ? state.TechnologyRebuilds : 3 - form)}" + (human && state.TechnologyArmorFraction > 0 ? $"  ·  Броня {state.TechnologyArmorFraction:0%}" : ""), body, muted);
            y += 21;
        }
        if (hasCrusade)
        {
            // The count is shown out of a fixed 4, with each companion's hit points rounded to
            // whole numbers.
            Text(new Rect(x + 12, y, width - 24f, 20), $"Компаньоны {crusade.Length}/4  " + string.Join(" · ", crusade.Select(member => $"{member.HitPoints:0} ОЗ")), body, muted);
            y += 21;
        }
        if (statusText.Length > 0)
        {
            Text(new Rect(x + 12f, y, width - 24f, 19), statusText, body, muted);
            y += 20;
        }
        if (follow.Length > 0)
        {
            Text(new Rect(x + 12f, y, width - 24, 17), follow, body, muted);
            y += 17;
        }
        if (spawnNotice != null)
        {
            Text(new Rect(x + 12f, y, width - 24, 18), spawnNotice, body, accent);
            y += 18;
        }
        // This uses the same Ready test that added 18 units to the height.
        if (state.Availability(AbilityAction.Hero).Ready) Text(new Rect(x + 12f, y, width - 24f, 18f), $"[{AbilityControls.Label(state.Player, AbilityAction.Hero)}] Сменить персонажа", body, muted);
    }

    /// <summary>
    /// Inside a 90-unit tile, the key label sits at +6, a 24-unit icon at +29, the short name at
    /// +56 and the availability caption at +72.
    /// </summary>
    private void Tile(CombatState state, AbilityAction action, string name, Rect rect)
    {
        AbilityAvailability a = Read(state, action);
        Color c = a.Ready ? Color.white : muted;
        // While DarkKing has pending decrees, the Primary tile shows their count in place of its
        // name.
        if (action == AbilityAction.Primary && state.Selected == Ability.DarkKing && state.PendingDecree > 0) name = "Залп ×" + state.PendingDecree;
        Frame(rect, a.Ready);
        Text(new Rect(rect.x + 3f, rect.y + 6, rect.width - 6, 19), AbilityControls.Label(state.Player, action), binding, c);
        Icon(new Rect(rect.center.x - 12, rect.y + 29, 24, 24), action, c);
        Text(new Rect(rect.x + 4f, rect.y + 56, rect.width - 8, 16), name, centered, c);
        Text(new Rect(rect.x + 3f, rect.y + 72, rect.width - 6, 15), a.Caption, centered, c);
    }

    /// <summary>
    /// Gives short tile names. War heroes get fixed names per hero, and Secondary falls through to
    /// the last return. DarkKing in form 2 renames three actions, and absolute heroes rename
    /// Absolute. Anything else keeps the full action name.
    /// </summary>
    private static string SkillLabel(Ability id, int form, AbilityAction action, string full)
    {
        if (CombatState.WarHero(id))
        {
            if (action == AbilityAction.Absolute) return "Скачок";
            if (action == AbilityAction.Special) return id == Ability.Crookeye ? "Зеркало" : id == Ability.Thunderfang ? "Стойка" : "Защита";
            if (action == AbilityAction.Primary) return id == Ability.Crookeye ? "Дротик" : "Кулак";
            return id == Ability.Crookeye ? "Подмена" : "Град";
        }
        if (id == Ability.DarkKing && form == 2)
        {
            if (action == AbilityAction.Primary) return "Власть";
            if (action == AbilityAction.Secondary) return "Кузница";
            if (action == AbilityAction.Special) return "Пожиратель";
        }
        return action == AbilityAction.Absolute && DivineDraft.IsAbsolute(id) ? "Перемещение" : full;
    }

    /// <summary>
    /// When the player's key binding reports an issue, the state's own availability is replaced by
    /// one made from the issue string and three zeros.
    /// </summary>
    private static AbilityAvailability Read(CombatState state, AbilityAction action)
    {
        string issue = AbilityControls.BindingIssue(state.Player, action);
        return issue.Length > 0 ? new AbilityAvailability(issue, 0, 0, 0) : state.Availability(action);
    }

    private static string FormName(Ability id, int form) => id == Ability.DarkKing ? CombatState.DarkFormName(form) : CombatState.TechnologyFormName(form);
    private static string Roman(int form) => form == 2 ? "II" : form == 1 ? "I" : "III";

    private static GUIStyle Style(int size, TextAnchor align)
    {
        // Clipping stays on and padding and margin are zeroed, so text lands exactly inside the
        // given Rect.
        GUIStyle style = new GUIStyle(GUI.skin.label) { fontSize = size, alignment = align, clipping = TextClipping.Clip };
        style.padding = new RectOffset(); style.margin = new RectOffset();
        // Unity's object truthiness check means the custom font is used only when it exists.
        if (Localization.HudFont) style.font = Localization.HudFont;
        return style;
    }

    private static void Frame(Rect rect, bool ready)
    {
        // A ready frame gets a brighter border and fill than a frame that is not ready.
        Round(rect, ready ? new Color(0.75f, 0.77f, 0.81f) : new Color(0.27f, 0.30f, 0.35f), 6);
        Round(new Rect(rect.x + 1, rect.y + 1, rect.width - 2, rect.height - 2), ready ? new Color(0.15f, 0.16f, 0.19f) : new Color(0.10f, 0.11f, 0.13f), 5);
    }
    private static void Bar(float x, float y, float width, float progress, Color color)
    {
        Round(new Rect(x, y, width, 6), new Color(0.23f, 0.23f, 0.25f), 3);
        float fill = width * Mathf.Clamp01(progress);
        // The radius is capped at half the fill width so short fills still draw, and a zero fill
        // is skipped.
        if (fill > 0) Round(new Rect(x, y, fill, 6), color, Mathf.Min(3, fill * .5f));
    }

    /// <summary>
    /// White texture tinted by color, with Unity's border-radius overload of DrawTexture giving the
    /// rounded corners.
    /// </summary>
    private static void Round(Rect area, Color color, float radius) => GUI.DrawTexture(area, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, color, 0, radius);
    private static void Icon(Rect area, AbilityAction action, Color color) => GUI.DrawTexture(area, CombatHudIcons.For(action), ScaleMode.ScaleToFit, true, 0, color, 0, 0);
    private static void Fill(Rect area, Color color) => CollectionScreen.Fill(area, color);

    /// <summary>
    /// Drops characters from the end until the text plus an ellipsis fits the width, or down to the
    /// ellipsis alone. The untrimmed text goes in as the tooltip.
    /// </summary>
    private static void Text(Rect rect, string text, GUIStyle style, Color color)
    {
        string shown = text;
        float available = rect.width;
        if (shown.Length > 0 && style.CalcSize(new GUIContent(shown)).x > available)
        {
            int count = shown.Length - 1;
            while (count > 0 && style.CalcSize(new GUIContent(text.Substring(0, count) + "…")).x > available) count--;
            shown = text.Substring(0, count) + "…";
        }
        style.normal.textColor = color;
        GUI.Label(rect, new GUIContent(shown, text), style);
    }
}

internal static class CombatHudIcons
{
    /// <summary>
    /// Slots 0–3 hold Primary, Secondary, Special and Absolute; slot 4 serves Ultimate and any
    /// other action.
    /// </summary>
    private static readonly Texture2D[] icons = new Texture2D[5];
    /// <summary>
    /// Polylines in unit coordinates, closed by repeating the first point.
    /// </summary>
    private static readonly Vector2[] bolt = { new(.19f, .42f), new(.58f, .87f), new(.51f, .56f), new(.81f, .56f), new(.42f, .12f), new(.48f, .42f), new(.19f, .42f) };
    private static readonly Vector2[] crown = { new(.20f, .68f), new(.34f, .51f), new(.50f, .74f), new(.67f, .51f), new(.80f, .68f), new(.71f, .33f), new(.29f, .33f), new(.20f, .68f) };

    internal static Texture2D For(AbilityAction action)
    {
        int index = action == AbilityAction.Primary ? 0 : action == AbilityAction.Secondary ? 1 : action == AbilityAction.Special ? 2 : action == AbilityAction.Absolute ? 3 : 4;
        // Unity truthiness also rebuilds the texture if a cached one was destroyed.
        if (icons[index]) return icons[index];
        var texture = new Texture2D(40, 40, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp, name = "Grimdark HUD skill icon" };
        var pixels = new Color32[1600];
        for (int y = 0; y < 40; y++) for (int x = 0; x < 40; x++)
        {
            float distance = Shape(new Vector2((x + .5f) / 40, (y + .5f) / 40), index);
            // Distances up to 0.028 are fully opaque and 0.053 or more are transparent; for
            // example 0.0405 gives t = 0.5 and alpha 0.5.
            float alpha = 1 - Mathf.SmoothStep(0, 1, (distance - .028f) / .025f);
            // Pixels are white so the GUI tint alone sets the color. Texture row 0 is the bottom,
            // so shape y runs upward.
            pixels[y * 40 + x] = new Color32(255, 255, 255, (byte)(alpha * 255));
        }
        // No mipmaps are made, and marking the texture non-readable lets Unity drop the CPU copy.
        texture.SetPixels32(pixels); texture.Apply(false, true); return icons[index] = texture;
    }

    /// <summary>
    /// Returns the distance from the point to the nearest stroke centre line of the chosen shape;
    /// smaller means inside the stroke.
    /// </summary>
    private static float Shape(Vector2 at, int icon)
    {
        if (icon == 0) // Primary: a scope ring with a small reticle.
        {
            float outer = Ring(at, .49f, .5f, .31f);
            float bars = Mathf.Min(Ring(at, .49f, .5f, .095f), Ring(at, .75f, .72f, .075f));
            // Returning 1 where x < .37 and y < .38 removes the outer ring from the lower-left
            // quarter, leaving a gap.
            return Mathf.Min(at.x < .37f && at.y < .38f ? 1 : outer, bars);
        }
        if (icon == 1) // Secondary: three small rings.
            return Mathf.Min(Ring(at, .50f, .71f, .12f), Mathf.Min(Ring(at, .29f, .35f, .12f), Ring(at, .71f, .35f, .12f)));
        if (icon == 2) // Special: a ring open at its upper corner.
            return !(at.x < .62f) && !(at.y < .67f) ? 1 : Ring(at, .50f, .5f, .32f);
        if (icon == 3) return Path(at, bolt); // Absolute: a bolt.
        // Distance to a horizontal segment at y = .22 from x = .28 to .72, which forms a bar below
        // the crown outline.
        float jewels = Vector2.Distance(at, new Vector2(Mathf.Clamp(at.x, .28f, .72f), .22f));
        return Mathf.Min(Path(at, crown), jewels); // Ultimate and the rest: a crown.
    }

    /// <summary>
    /// The absolute gap to the circle's radius gives distance to the circle outline, so points
    /// inside and outside are treated alike.
    /// </summary>
    private static float Ring(Vector2 at, float x, float y, float radius) => Mathf.Abs(Vector2.Distance(at, new Vector2(x, y)) - radius);
    /// <summary>
    /// Projects the point onto each segment, clamps it to the endpoints and keeps the smallest
    /// distance. The start value of 1 is larger than any distance that draws.
    /// </summary>
    private static float Path(Vector2 point, Vector2[] vertices)
    {
        float nearest = 1;
        for (int i = 1; i < vertices.Length; i++)
        {
            Vector2 start = vertices[i - 1], delta = vertices[i] - start;
            float amount = Mathf.Clamp01(Vector2.Dot(point - start, delta) / delta.sqrMagnitude);
            nearest = Mathf.Min(nearest, Vector2.Distance(point, start + delta * amount));
        }
        return nearest;
    }
}
