/*
 * Draws an immediate-mode GUI overlay with two parts: a card collection browser, and a short "card
 * acquired" toast. OnGUI lazily builds styles, handles F10 and Escape, and draws either the
 * browser or the open button, then the pending toast. The browser lists every ability filtered by
 * faction and search text, colours it by tier, and marks cards owned or evolved by the selected
 * local player; the chosen card's details appear alongside. Acquired reaches the single live
 * component through a static reference to queue the toast. Fill draws every solid shape by tinting
 * the white texture.
 */
using System;
using System.Linq;
using UnityEngine;

namespace CyroTix
{
    public sealed class CollectionScreen : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points here, so destroying an
        /// older copy cannot unset a newer one.
        /// </summary>
        static CollectionScreen instance;
        Vector2 listScroll, detailScroll;
        bool open;
        /// <summary>
        /// -1 means all factions; otherwise an index into Progression.Factions.
        /// </summary>
        int faction = -1;
        string filter = "";
        /// <summary>
        /// prize equal to Ability.Count means no toast is pending.
        /// </summary>
        Ability selection = 0, prize = Ability.Count;
        int localPlayer;
        float received;
        GUIStyle body, detailName, listItem, badge, search;
        /// <summary>
        /// Both rarity tables are indexed by (int)CardTier, so they need one entry per tier.
        /// </summary>
        static readonly string[] rarityRu = { "Обычная", "Необычная", "Редкая", "Эпическая", "Легендарная", "Мифическая" };
        static readonly string[] rarityEn = { "Common", "Uncommon", "Rare", "Epic", "Legendary", "Mythic" };
        static readonly Color panel = new Color(.068f,.077f,.1f,.98f), gold = new Color(1,.77f,.34f);

        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
        internal static void Acquired(Player player, Ability id)
        {
            // Only cards of Rare tier or above, for a player passing Combat.Owns, with effects
            // enabled; a newer card replaces the shown one and restarts its clock.
            if (!instance || !Plugin.FxEnabled || !Combat.Owns(player) || Cards.Specs[(int)id].Tier < CardTier.Rare) return;
            instance.prize = id;
            // Unscaled time keeps toast timing independent of Time.timeScale.
            instance.received = Time.unscaledTime;
        }

        string T(string ru, string en) => Localization.Text(ru, en);
        void Styles()
        {
            // Styles are built once, on the first OnGUI, because GUI.skin is only usable during
            // OnGUI.
            if (body != null) return;
            body = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true };
            if (Plugin.Russian && Localization.HudFont) body.font = Localization.HudFont;
            body.normal.textColor = new Color(.9f,.9f,.93f);
            detailName = new GUIStyle(body) { fontSize = 23 };
            listItem = new GUIStyle(body) { wordWrap = false, clipping = TextClipping.Clip };
            badge = new GUIStyle(body) { alignment = TextAnchor.MiddleCenter, fontSize = 13 };
            search = new GUIStyle(GUI.skin.textField) { font = body.font, fontSize = 15 };
        }

        void OnGUI()
        {
            Styles();
            Event e = Event.current;
            // F10 toggles the browser only outside battle, and the event is consumed so nothing
            // else handles it.
            if (e.type == EventType.KeyDown && e.keyCode == KeyCode.F10 && !Plugin.InBattle)
            {
                open = !open;
                e.Use();
            }
            // Entering battle forces the browser shut on every GUI pass.
            if (Plugin.InBattle) open = false;
            if (open && e.type == EventType.KeyDown && e.keyCode == KeyCode.Escape) { open = false; e.Use(); }
            if (open) DrawCollection();
            else if (!Combat.Active && GUI.Button(new Rect(18, Screen.height - 49, 168, 28), T("Коллекция  ·  F10", "Collection  ·  F10"), badge)) open = true;
            // The toast is hidden while the browser is open, but its clock keeps running; after
            // 2.5 s it is cleared the next time it would be drawn.
            if (prize != Ability.Count && !open) DrawPrize();
        }

        void DrawCollection()
        {
            // The panel is at most 1020×700 and keeps a 14-pixel margin on each side on smaller
            // screens.
            float width = Mathf.Min(Screen.width - 28, 1020), height = Mathf.Min(Screen.height - 28, 700);
            Rect frame = new Rect((Screen.width - width) / 2, (Screen.height - height) / 2, width, height);
            Fill(new Rect(0,0,Screen.width,Screen.height), new Color(0,0,0,.74f));
            Fill(frame, panel);
            Fill(new Rect(frame.x,frame.y,width,3), gold);
            GUILayout.BeginArea(new Rect(frame.x + 16, frame.y + 13, width - 32, height - 24));
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Коллекция CyroTix", "CyroTix Collection"), detailName);
            if (GUILayout.Button("×", GUILayout.Width(40), GUILayout.Height(30))) open = false;
            GUILayout.EndHorizontal();
            // Candidates are the non-null players that pass Combat.Owns; with no PlayerManager the
            // list is empty.
            Player[] owned = PlayerManager.instance ? PlayerManager.instance.players.Where(p => p && Combat.Owns(p)).ToArray() : new Player[0];
            // Clamps the selected player when the list shrinks; Max keeps it at 0 when the list is
            // empty.
            localPlayer = Mathf.Min(localPlayer, Mathf.Max(0, owned.Length - 1));
            // The switch button appears only with two or more players and wraps back to the first.
            if (owned.Length > 1 && GUILayout.Button(T("Игрок ", "Player ") + (localPlayer + 1), badge)) localPlayer = (localPlayer + 1) % owned.Length;
            // state is null with no players, so the later owned and evolved checks all test it
            // first.
            CombatState state = owned.Length == 0 ? null : owned[localPlayer].GetComponent<CombatState>();
            GUILayout.BeginHorizontal();
            GUILayout.Label(T("Поиск", "Search"), body, GUILayout.Width(45));
            filter = GUILayout.TextField(filter, search, GUILayout.MinWidth(80));
            if (GUILayout.Button((faction < 0 ? T("Все фракции", "All factions") : Progression.Factions[faction].Name) + "  ›", badge, GUILayout.Width(168)))
                faction = faction == Progression.Factions.Length - 1 ? -1 : faction + 1;
            GUILayout.EndHorizontal();
            GUILayout.Space(8);
            GUILayout.BeginHorizontal();
            // The list takes 31% of the panel width, bounded to 130..300 pixels.
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Width(Mathf.Clamp(width*.31f, 130, 300)));
            for (int i = 0; i < (int)Ability.Count; i++)
            {
                Ability card = (Ability)i;
                if (faction >= 0 && Progression.Faction(card) != faction) continue;
                string title = Progression.Title(card);
                // Case-insensitive substring match on the title under the current culture; an
                // empty filter shows all cards.
                if (filter.Length > 0 && title.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) < 0) continue;
                // The selected card is drawn gold, the others in their tier colour; contentColor
                // is restored after each button so the colour doesn't carry over to later
                // controls.
                Color ownerColor = card == selection ? gold : Visuals.TierColor(Cards.Specs[i].Tier);
                Color old = GUI.contentColor;
                GUI.contentColor = ownerColor;
                // A "• " prefix marks a card the player holds; a trailing "  II" marks an evolved
                // one.
                if (GUILayout.Button((state && state.Has(card) ? "• " : "") + title + (state && state.Evolved(card) ? "  II" : ""), listItem, GUILayout.Height(26)))
                { selection = card; detailScroll = Vector2.zero; }
                GUI.contentColor = old;
            }
            GUILayout.EndScrollView();
            detailScroll = GUILayout.BeginScrollView(detailScroll, GUILayout.ExpandWidth(true));
            DrawDetail(selection, state, width);
            GUILayout.EndScrollView();
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        void DrawDetail(Ability id, CombatState state, float width)
        {
            CardSpec spec = Cards.Specs[(int)id];
            // unlocked means evolved, which adds "II" to the title and gives the art the gold,
            // shimmering frame.
            bool unlocked = state && state.Evolved(id);
            GUILayout.Label(Progression.Title(id) + (unlocked ? "  II" : ""), detailName);
            GUILayout.Label(T(rarityRu[(int)spec.Tier], rarityEn[(int)spec.Tier]) + "   ·   " + Progression.Factions[spec.Faction].Name, body);
            // Art width is 42% of the panel bounded to 125..400, with height 0.78 of that.
            float art = Mathf.Clamp(width * .42f, 125, 400);
            Art(GUILayoutUtility.GetRect(art, art * 0.78f, GUILayout.Width(art)), id, unlocked);
            foreach (CardBuff buff in HeroRules.Buffs(id))
            {
                CardInfoStat stat = buff.Display();
                GUILayout.Label(stat.stat + "  " + stat.amount, body);
            }
            GUILayout.Space(6);
            GUILayout.Label(HeroRules.Describe(id) + CharacterAmmo.Describe(id) + CombatState.AllyDescription(id), body);
            HeroRule rule;
            if (HeroRules.TryGet(id, out rule))
            {
                // Remaining time appears only for a held card with cooldown left; 3.4 left of an 8
                // s cooldown reads "3.4 / 8 s".
                float remaining = state && state.Has(id) ? state.Cooldown(id) : 0;
                GUILayout.Label(T("Перезарядка ", "Cooldown ") + (remaining > 0 ? remaining.ToString("0.0") + " / " : "") + rule.Cooldown.ToString("0.#") + T(" с", " s"), body);
            }
            Ultimate ultimate;
            if (BattleSystems.Ultimates.TryGetValue(id, out ultimate))
                GUILayout.Label(ultimate.Name + "  ·  " + T("Вверх + блок", "Up + block") + "\n" + ultimate.Detail, body);
            if (Progression.Evolves.Contains(id))
            {
                // Defensive evolutions grant health, others weapon damage; cards with a hero rule
                // also get an ability bonus line.
                string effect = CombatState.DefensiveEvolution(id) ? T("+5% макс. здоровья", "+5% max health") : T("+3,5% урона оружия", "+3.5% weapon damage");
                if (HeroRules.TryGet(id, out rule)) effect += T(" · +12% к силе, дальности и длительности способности", "; +12% ability power, range and duration");
                GUILayout.Label((unlocked ? T("Эволюция II активна", "Evolution II active") : T("Эволюция II · соберите четыре разные карты фракции", "Evolution II · collect four distinct faction cards")) + "\n" + effect, body);
            }
            if (state) GUILayout.Label(T("В колоде ", "In your deck ") + state.CountFaction(spec.Faction) + T(" разных / ", " distinct / ") + state.FactionCopies(spec.Faction), body);
            GUILayout.Label(Progression.Explain(spec.Faction), body);
            if (state && state.ActiveRelics.Any()) GUILayout.Label(T("Активные реликвии: ", "Active relics: ") + string.Join(", ", state.ActiveRelics.ToArray()), body);
            // Lists every pair that includes this card, naming the partner card and noting when
            // the link is active.
            foreach (var pair in Progression.Pairs)
                if (pair.A == id || pair.B == id)
                    GUILayout.Label(T(pair.Name, pair.English) + "  +  " + Progression.Title(pair.A == id ? pair.B : pair.A)
                        + (state && state.Linked(id) ? T("  ·  Активно", "  ·  Active") : "") + "\n" + T("+12% к урону и толчку, +10% к дальности и длительности способности", "+12% damage and force, +10% ability range and duration"), body);
        }

        void DrawPrize()
        {
            // The toast slides from y -106 to 58 over its first 0.34 s with smoothing, then is
            // cleared after 2.5 s.
            float age = Time.unscaledTime - received;
            if (age > 2.5f) { prize = Ability.Count; return; }
            float progress = Mathf.SmoothStep(0, 1, Mathf.Clamp01(age / .34f));
            Color tint = Visuals.TierColor(Cards.Specs[(int)prize].Tier);
            float y = Mathf.Lerp(-106, 58, progress);
            Rect rect = new Rect(Screen.width - 330, y, 308, 92);
            Fill(rect, panel);
            Fill(new Rect(rect.x,rect.y,rect.width,3), tint);
            for (int i = 0; i < 8; i++)
            {
                // Eight sparks drift right along the bottom edge, wrapping within the rect; their
                // alpha falls by 0.53 per second and reaches zero at about 1.9 s.
                float x = rect.x + Mathf.Repeat(i * 39 + age * 37, rect.width - 8);
                Color c = tint; c.a = Mathf.Max(0, 1 - age * .53f);
                Fill(new Rect(x, rect.y + 84, 6, 2), c);
            }
            Art(new Rect(rect.x+8,y+10,91,70), prize, false);
            GUI.Label(new Rect(rect.x+110,y+12,185,24), T("ПОЛУЧЕНА КАРТА", "CARD ACQUIRED"), body);
            GUI.Label(new Rect(rect.x+110,y+39,185,46), Progression.Title(prize), body);
        }

        static void Art(Rect rect, Ability id, bool advanced)
        {
            // Evolved art gets a gold frame and two shimmer bars moving in opposite directions;
            // otherwise the frame uses the tier colour.
            Color tint = advanced ? gold : Visuals.TierColor(Cards.Specs[(int)id].Tier);
            Fill(rect, tint);
            Visuals.DrawCollectionArt(new Rect(rect.x+4,rect.y+4,rect.width-8,rect.height-8), id);
            if (!advanced) return;
            // PingPong keeps the bar offset between 0 and width-16 so both bars stay inside the
            // frame.
            float shimmer = Mathf.PingPong(Time.unscaledTime * rect.width * .7f, rect.width - 16);
            Fill(new Rect(rect.x+8+shimmer,rect.y,12,4), Color.white);
            Fill(new Rect(rect.xMax-20-shimmer,rect.yMax-4,12,4), Color.white);
        }
        internal static void Fill(Rect rect, Color color)
        {
            // Tints the white texture by temporarily setting GUI.color, then restores the previous
            // colour for later drawing.
            Color old = GUI.color; GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }
    }
}
