/*
 * Runs a full-screen IMGUI codex overlay as one MonoBehaviour, with a static instance that other
 * code uses to open a card page or post an acquisition pop-up. Update handles the hotkey and polls
 * rival encounters. OnGUI draws the hint, prize and encounter banners while the overlay is closed;
 * once open, it lays out the navigation plus the filtered card grid, a single card article or a
 * numbered section. Before drawing content each frame it refreshes two caches for the drafting or
 * chosen player: a build preview rebuilt only when the deck or rule flags change, and card chances
 * refreshed at most every 0.6 s. Catalogue results are cached under a key string built from all
 * filter state, and theoretical builds persist in six config slots as an escaped name plus a comma
 * list of card names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CyroTix
{
    /// <summary>
    /// Makes Update run ahead of scripts that keep the default execution order. Awake stores the
    /// instance that the static entry points ShowCard, Acquired and ResetAbsoluteEncounters go
    /// through.
    /// </summary>
    [DefaultExecutionOrder(-900)]
    public sealed class CollectionScreen : MonoBehaviour
    {
        /// <summary>
        /// Creates six string entries, Slot1 to Slot6, under the CodexBuilds section with an empty
        /// default. BuildWorkshop and LoadBuild index saves by saveSlot, so this has to run before
        /// either of them is used.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            for (var index = 0; index < saves.Length; index++)
                saves[index] = config.Bind(
                    "CodexBuilds",
                    "Slot" + (index + 1).ToString(),
                    "",
                    "Именованный теоретический билд.");
        }

        /// <summary>
        /// Opens the codex on one card's page for callers outside the overlay. Unless the request
        /// comes from the admin page, unrevealed cards are refused. It also fails when no instance
        /// exists, the card isn't registered or OverlayInput declines to switch to the codex page.
        /// SelectCard runs only after every check passes, so a false result leaves the current view
        /// untouched.
        /// </summary>
        internal static bool ShowCard(Ability id, OverlayPage from = OverlayPage.None)
        {
            if (from != OverlayPage.Admin && !DivineDraft.CanReveal(id)) return false;
            if (!instance || !AdminTerminal.Registered(id) || !OverlayInput.Open(OverlayPage.Codex, from)) return false;
            instance.SelectCard(id);
            return true;
        }

        /// <summary>
        /// Picks whose build is shown when no draft is running: players owned by this client that
        /// aren't native companions, indexed by playerIndex. The index is clamped rather than
        /// wrapped, so with two eligible players and playerIndex 3 the second player is returned.
        /// With no eligible players the result is null.
        /// </summary>
        private Player LocalPlayer()
        {
            var players = PlayerManager.instance ? PlayerManager.instance.players.Where(p =>
                p && Combat.Owns(p) && !BattleAlly.IsNativeCompanion(p)).ToArray() : Array.Empty<Player>();
            return players.Length == 0 ? null : players[Mathf.Clamp(playerIndex, 0, players.Length - 1)];
        }

        private void RefreshBuildPreview(Player player)
        {
            // Without a player or CombatState, Ability.Count stands in as the no-hero value that
            // the rest of this class checks against.
            var state = player ? player.GetComponent<CombatState>() : null;
            liveHero = state ? state.ActiveHero : Ability.Count;
            // Packs every setting that alters synergy results into one mask. Bits 1 to 64 hold the
            // toggles and the two reveals, and 128 shifted left by the rule index marks each
            // visible secret bond. With faction synergy and bonds on and secret bond 1 visible,
            // the mask is 1 | 4 | 256 = 261.
            var rules = (Plugin.FactionSynergy ? 1 : 0) | (Plugin.Hybrids ? 2 : 0)
                | (CrusadeSettings.Has(CrusadeFeature.Bonds) ? 4 : 0)
                | (CrusadeSettings.Has(CrusadeFeature.Factions) ? 8 : 0)
                | (CrusadeSettings.Has(CrusadeFeature.Development) ? 16 : 0)
                | (DivineDraft.CanReveal(Ability.DarkKing) ? 32 : 0)
                | (DivineDraft.CanReveal(Ability.DarkAgeHumanity) ? 64 : 0);
            for (var index = 0; index < CrusadeBonds.Rules.Length; index++)
                if (CrusadeBonds.Rules[index].Secret && CrusadeBonds.Visible(index)) rules |= 128 << index;
            // A missing player or player data gives a count of 0 and an empty snapshot below.
            var deck = player && player.data ? player.data.currentCards : null;
            var count = deck?.Count ?? 0;
            // The preview is reused when the owner, the mask and the deck length all match and
            // every deck entry is the same object. The (object) cast compares plain references
            // instead of going through Unity's overloaded equality.
            if (buildPreview != null && player == lastBuildOwner && rules == lastRules && lastDeck.Length == count)
            {
                var changed = false;
                for (var index = 0; index < count; index++)
                    if ((object)deck[index] != lastDeck[index]) { changed = true; break; }
                if (!changed) return;
            }
            // Switching to another player collapses any expanded offered card.
            if (player != lastBuildOwner) expandedOffer = Ability.Count;
            lastBuildOwner = player;
            lastRules = rules;
            // Copies the deck so the next comparison sees the list as it was at this rebuild;
            // DrawOwned also reads this snapshot.
            lastDeck = deck?.ToArray() ?? Array.Empty<CardInfo>();
            liveOwned = CodexData.Owned(player);
            buildPreview = new(liveOwned);
            // Clearing searchKey forces DrawCatalog to refilter, because its owned, synergy and
            // completion filters read the new preview. Forecasts are cleared because they were
            // computed from the old one.
            searchKey = null;
            forecastCache.Clear();
        }

        /// <summary>
        /// Returns the local, non-companion player who is picking in the card choice screen, or
        /// null. The private pickerType field decides whether pickrID is compared with a team id or
        /// a player id. For team picks, the first matching owned player of that team is used.
        /// </summary>
        private static Player DraftOwner()
        {
            var choice = CardChoice.instance;
            if (!choice || !choice.IsPicking || choice.pickrID < 0 || !PlayerManager.instance) return null;
            var team = PickerType.GetValue(choice).ToString() == "Team";
            return PlayerManager.instance.players.FirstOrDefault(player =>
                player && Combat.Owns(player) && !BattleAlly.IsNativeCompanion(player)
                && (team ? player.teamID : player.playerID) == choice.pickrID);
        }

        /// <summary>
        /// Lists each card spawned for the current pick. Cards without a GrimdarkCard show only
        /// their plain name, unrevealed ones show a hidden-entry heading, and the rest get an
        /// expand toggle plus a button that opens the card's article.
        /// </summary>
        private void DrawOfferedCards()
        {
            var player = DraftOwner();
            if (!player)
            {
                GUILayout.Label("Здесь появятся карты, предложенные вам в штатной раздаче.", body);
                return;
            }
            foreach (var picked in OfferedCards(CardChoice.instance))
            {
                if (!picked) continue;
                var card = picked.GetComponent<CardInfo>();
                if (!card) continue;
                var grimdark = card.GetComponent<GrimdarkCard>();
                if (!grimdark)
                {
                    GUILayout.Label(card.cardName, body);
                    continue;
                }
                if (!DivineDraft.CanReveal(grimdark.Ability))
                {
                    Heading("Скрытая запись");
                    continue;
                }
                var id = grimdark.Ability;
                var expanded = expandedOffer == id;
                GUILayout.BeginHorizontal();
                var previous = GUI.color;
                // A card that would complete a synergy for the current build is tinted and always
                // shows its forecast, even when collapsed.
                if (buildPreview.CanComplete(id)) GUI.color = OwnedInk;
                // Clicking the expanded card stores Ability.Count, which collapses it, so at most
                // one offer is expanded at a time.
                if (GUILayout.Button((expanded ? "▼ " : "▶ ") + CodexData.Russian(id)
                    + (buildPreview.CanComplete(id) ? " · завершает синергию" : ""), badge))
                    expandedOffer = expanded ? Ability.Count : id;
                GUI.color = previous;
                if (GUILayout.Button("Карточка", badge, GUILayout.Width(88f))) SelectCard(id);
                GUILayout.EndHorizontal();
                if (expanded || buildPreview.CanComplete(id)) DrawForecast(id, false);
            }
        }

        /// <summary>
        /// Shows what adding a card would change, caching Forecast's lines per card id. The cache
        /// is emptied exactly where the preview is replaced, so cached lines always match the
        /// current preview.
        /// </summary>
        private void DrawForecast(Ability id, bool heading = true)
        {
            if (heading) Heading("Если добавить карту в мой билд");
            if (!forecastCache.TryGetValue(id, out var text))
            {
                text = buildPreview.Forecast(id);
                forecastCache.Add(id, text);
            }
            foreach (var line in text)
            {
                var paint = GUI.color;
                // Lines with the Откроется prefix are tinted OwnedInk. The colour is restored
                // after each line so the tint doesn't carry into later labels.
                if (line.StartsWith("Откроется", StringComparison.Ordinal)) GUI.color = OwnedInk;
                GUILayout.Label(line, body);
                GUI.color = paint;
            }
        }

        /// <summary>
        /// Lists synergy rows from the build preview. It can narrow them to rules that include
        /// subject or, with activeOnly, to rules that are enabled, in use for the live hero and
        /// fully collected. Rows are grouped by their Stage value, which indexes the five stage
        /// headings; the active-only view omits the headings.
        /// </summary>
        private void DrawInteractiveSynergies(bool activeOnly = false, Ability subject = Ability.Count)
        {
            var filtered = buildPreview.Ordered.Where(row => (subject == Ability.Count
                || row.Rule.Required.Contains(subject))
                && (!activeOnly || (row.Rule.Enabled && row.Rule.InUse(liveHero) && row.Count == row.Rule.Required.Length))).ToArray();
            if (filtered.Length == 0)
            {
                GUILayout.Label("Подходящих комбинаций пока нет.", body);
                return;
            }
            foreach (var stage in filtered.GroupBy(row => row.Stage))
            {
                if (!activeOnly) Heading(new[]{"Активные", "Одна карта до активации",
                    "Частично собранные", "Известные", "Открытые секретные"}[stage.Key]);
                foreach (var row in stage)
                {
                    var rule = row.Rule;
                    var complete = rule.Enabled && row.Count == rule.Required.Length;
                    var paint = GUI.color;
                    // Green marks a complete rule the live hero can use. Gold marks an enabled
                    // rule exactly one card short, such as 2 of 3 collected.
                    if (complete && rule.InUse(liveHero)) GUI.color = OwnedInk;
                    else if (rule.Enabled && row.Count == rule.Required.Length - 1) GUI.color = gold;
                    GUILayout.Label($"{rule.Name} · {row.Count}/{rule.Required.Length}"
                        + (complete ? (rule.InUse(liveHero) ? " · активно" : " · нужен другой активный герой")
                            : rule.Enabled ? "" : " · отключено настройками"), detailName);
                    GUI.color = paint;
                    // Each required card is a button tinted by whether the preview owns it, and it
                    // opens that card's article.
                    foreach (var cardId in rule.Required)
                    {
                        var ownedCard = buildPreview.Owned.Contains(cardId);
                        paint = GUI.color;
                        GUI.color = ownedCard ? OwnedInk : MissingInk;
                        if (GUILayout.Button((ownedCard ? "✓ " : "○ ") + CodexData.Russian(cardId),
                            badge, GUILayout.ExpandWidth(false))) SelectCard(cardId);
                        GUI.color = paint;
                    }
                    GUILayout.Label(rule.Effect, body);
                }
            }
        }

        /// <summary>
        /// Encounters are polled before the codex input, so rival banners update while the codex is
        /// closed. The codex key toggles the overlay only while no Ctrl, Alt or Shift key is held.
        /// While any other page is active, the ammo preview is torn down every frame.
        /// </summary>
        private void Update()
        {
            TickEncounter();
            OverlayInput.Tick();
            var combo = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)
                || Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)
                || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (Input.GetKeyDown(AbilityControls.CodexKey) && !combo)
            {
                if (OverlayInput.Page == OverlayPage.Codex) CloseCodex();
                else OpenCodex();
            }
            if (OverlayInput.Page != OverlayPage.Codex)
            {
                ClosePreview();
                return;
            }
            // Escape is checked only on the codex page, because the early return above skips it
            // otherwise.
            if (Input.GetKeyDown(KeyCode.Escape))
                CloseCodex();
        }

        /// <summary>
        /// Opening fails when OverlayInput refuses the codex page. On success, lastRules is set to
        /// -1 as an invalid cached mask so the next draw rebuilds the preview, and the header bar
        /// animation restarts. If a draft is running, the view jumps to section 14, the cards
        /// currently on offer.
        /// </summary>
        private bool OpenCodex()
        {
            if (!OverlayInput.Open(OverlayPage.Codex, OverlayPage.None)) return false;
            lastRules = -1;
            shownAt = Time.unscaledTime;
            if (DraftOwner()) SetSection(14);
            return true;
        }

        /// <summary>
        /// Closing the overlay always disposes of the preview rig as well.
        /// </summary>
        private void CloseCodex()
        {
            OverlayInput.Close(OverlayPage.Codex);
            ClosePreview();
        }

        /// <summary>
        /// Styles are built lazily here because GUI.skin can only be used inside OnGUI.
        /// </summary>
        private void OnGUI()
        {
            Styles();
            if (OverlayInput.Page != OverlayPage.Codex)
            {
                // The hint button appears only outside combat and while no other overlay blocks
                // input. A pending prize pop-up takes precedence over an encounter banner.
                if (!OverlayInput.Blocked && !Combat.Active)
                {
                    var hint = new Rect(18f, Screen.height - 49f, 168f, 28f);
                    if (GUI.Button(hint, "Codex Imperialis · " + AbilityControls.CodexKey, badge))
                        OpenCodex();
                }
                if (!OverlayInput.Blocked)
                {
                    if (prize != Ability.Count) DrawPrize();
                    else DrawEncounter();
                }
                return;
            }
            var full = new Rect(0f, 0f, Screen.width, Screen.height);
            Fill(full, new(0.042f, 0.045f, 0.061f, 0.995f));
            Fill(new(0f, 0f, full.width, 3f), gold);
            // The navigation column is 22% of the screen width, clamped to 153–226 px. At 1920 px
            // wide it is 226 px, and at 600 px it is 153 px.
            var width = Mathf.Clamp(full.width * 0.22f, 153f, 226f);
            var nav = new Rect(10f, 58f, width, full.height - 67f);
            var content = new Rect(nav.xMax + 12f, 58f, full.width - nav.xMax - 24f, full.height - 68f);
            Fill(nav, panel);
            Fill(content, new(0.075f, 0.084f, 0.1f, 1f));
            GUI.Label(new(17f, 10f, full.width - 153f, 39f), "✠  CODEX IMPERIALIS", detailName);
            if (GUI.Button(new(full.width - 122f, 12f, 110f, 34f), "Закрыть · Esc", badge))
                CloseCodex();

            // On the catalogue landing view, the status line names each absolute card that is
            // still unrevealed, joined with a separator when both are.
            if (section == 0 && current == Ability.Count)
            {
                var status = "";
                if (!DivineDraft.CanReveal(Ability.DarkKing)) status = "НЕИЗВЕСТНАЯ СУЩНОСТЬ";
                if (!DivineDraft.CanReveal(Ability.DarkAgeHumanity))
                    status += (status.Length == 0 ? "" : "  ·  ") + "НЕИЗВЕСТНАЯ ТЕХНОЛОГИЯ";
                GUI.Label(new(content.x + 7f, 27f, content.width - 128f, 24f), status, body);
            }
            // The gold bar under the header grows from zero to full width about 0.29 s after
            // shownAt, which every page change resets.
            var age = Mathf.Clamp01((Time.unscaledTime - shownAt) * 3.5f);
            Fill(new(content.x, content.y, content.width * age, 2f), gold);
            GUILayout.BeginArea(new(nav.x + 8f, nav.y + 9f, nav.width - 16f, nav.height - 18f));
            navScroll = GUILayout.BeginScrollView(navScroll);
            for (var index = 0; index < sections.Length; index++)
            {
                var paint = GUI.color;
                if (section == index && current == Ability.Count) GUI.color = gold;
                if (GUILayout.Button(sections[index], badge, GUILayout.Height(30f))) SetSection(index);
                GUI.color = paint;
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            // A navigation click marks the event Used. The content pass is then skipped for that
            // event instead of handling it against a section that has just changed.
            if (Event.current.type == EventType.Used) return;
            // A player who is drafting right now takes precedence over the one chosen with
            // playerIndex, so the codex follows the pick in progress.
            var right = DraftOwner() ?? LocalPlayer();
            RefreshBuildPreview(right);
            // Chances are refreshed only for the catalogue sections 0–5, any open card article and
            // section 13.
            if (section <= 5 || current != Ability.Count || section == 13)
                RefreshProbabilities(right);

            // The catalogue lays out its own areas and virtual scroll, so it bypasses the shared
            // page scroll view that articles and the other sections use.
            if (current == Ability.Count && section <= 5)
            {
                DrawCatalog(content);
                return;
            }
            GUILayout.BeginArea(new(content.x + 11f, content.y + 9f,
                content.width - 22f, content.height - 18f));
            pageScroll = GUILayout.BeginScrollView(pageScroll);
            if (current != Ability.Count) DrawArticle(current, right, content.width);
            else DrawSection(right, content.width);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>
        /// Plays a card's sound, the Emperor's by default, at the main camera's position or at the
        /// origin when there is no main camera. Nothing plays while effects are disabled.
        /// </summary>
        private void Sound(Ability id = Ability.Emperor)
        {
            if (Plugin.FxEnabled)
                HeroVisuals.Sound(id, Camera.main ? (Vector2)Camera.main.transform.position : Vector2.zero, 0.12f);
        }

        /// <summary>
        /// Selecting the section already shown with no article open does nothing, which keeps its
        /// scroll and avoids a repeated sound. Otherwise the article closes, both scroll positions
        /// and the header animation reset, and any ammo preview is disposed of.
        /// </summary>
        private void SetSection(int id)
        {
            if (section == id && current == Ability.Count) return;
            section = id;
            current = Ability.Count;
            pageScroll = grid = Vector2.zero;
            shownAt = Time.unscaledTime;
            ClosePreview();
            Sound();
        }

        /// <summary>
        /// Unlike SetSection, this keeps the section and the grid scroll, so the article's back
        /// button returns to the same grid and filters.
        /// </summary>
        private void SelectCard(Ability id)
        {
            current = id;
            pageScroll = Vector2.zero;
            shownAt = Time.unscaledTime;
            ClosePreview();
            Sound(id);
        }

        /// <summary>
        /// Recomputes chances at most every 0.6 s for the same owner, and immediately when the
        /// owner changes. When sorting by chance and the new values differ, searchKey is cleared so
        /// the catalogue order is rebuilt; otherwise the cached order stays.
        /// </summary>
        private void RefreshProbabilities(Player player)
        {
            if (probabilities != null && player == probabilityOwner && Time.unscaledTime < probabilityAt)
                return;
            probabilityAt = Time.unscaledTime + 0.6f;
            var next = CodexData.Chances(player);
            if (sort == 2 && (probabilities == null || !probabilities.SequenceEqual(next)))
                searchKey = null;
            probabilityOwner = player;
            probabilities = next;
        }

        /// <summary>
        /// Draws a 130 px filter bar and then a virtualised grid of matching tiles. The filtered
        /// and sorted list is cached in matches and rebuilt only when the filter key or the
        /// registered catalogue changes.
        /// </summary>
        private void DrawCatalog(Rect area)
        {
            GUILayout.BeginArea(new(area.x + 9f, area.y + 7f, area.width - 18f, 130f));
            GUILayout.Label(sections[section] + "   ·   Поиск по названию на русском или английском", body);
            GUILayout.BeginHorizontal();
            query = GUILayout.TextField(query, 100, search, GUILayout.MinWidth(70f));
            if (GUILayout.Button(faction < 0 ? "Фракция" : CrusadeFactions.Name(faction), badge))
            {
                // Advances to the next faction that has any available cards, skipping empty ones,
                // and wraps past faction 14 to -1, which turns the filter off. From -1, with
                // factions 0 and 1 empty, one click lands on 2.
                do { faction++; }
                while (faction < 15 && CrusadeFormation.Available(faction) == 0);
                if (faction >= 15) faction = -1;
            }
            if (GUILayout.Button(rarity < 0 ? "Редкость" : DivineDraft.TierName((Tier)rarity), badge))
                rarity = rarity == 6 ? -1 : rarity + 1;
            if (GUILayout.Button(kind < 0 ? "Тип" : types[kind], badge))
                kind = kind == types.Length - 1 ? -1 : kind + 1;
            if (GUILayout.Button(new[]{"По названию", "По редкости", "По шансу"}[sort], badge))
                sort = (sort + 1) % 3;
            // Reset restores every filter and the sort to their defaults but keeps the current
            // section.
            if (GUILayout.Button("Сброс", badge))
            {
                faction = rarity = kind = -1;
                sort = 0;
                bits = 0;
                ownedOnly = synergyOnly = completeOnly = false;
                query = "";
            }
            GUILayout.EndHorizontal();
            // Draws the ten filter toggles in two rows of five. Toggle i flips bit i of bits, so
            // toggle 3 adds 1 << 3 = 8.
            for (var row = 0; row < 2; row++)
            {
                GUILayout.BeginHorizontal();
                for (var index = row * 5; index < (row + 1) * 5; index++)
                {
                    var enabled = (bits & 1 << index) != 0;
                    if (GUILayout.Toggle(enabled, filters[index], badge) != enabled)
                        bits ^= 1 << index;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.BeginHorizontal();
            ownedOnly = GUILayout.Toggle(ownedOnly, "Полученные", badge);
            synergyOnly = GUILayout.Toggle(synergyOnly, "В синергиях", badge);
            completeOnly = GUILayout.Toggle(completeOnly, "Завершает синергию", badge);
            GUILayout.EndHorizontal();
            GUILayout.EndArea();

            var registered = CodexData.Registered();
            // The key captures every input that affects the result list. Any filter change
            // produces a different string and triggers a refilter.
            var key = $"{section}/{faction}/{rarity}/{kind}/{sort}/{bits}/{ownedOnly}/{synergyOnly}/{completeOnly}/{query}";
            // A new registered array reference also triggers a refilter. The grid scroll resets
            // only when a previous key existed, so rebuilds forced by clearing searchKey keep the
            // user's scroll position.
            if (key != searchKey || registered != lastCatalogue)
            {
                if (searchKey != null) grid = Vector2.zero;
                searchKey = key;
                lastCatalogue = registered;
                var filtered = registered.Where(Matches);
                // Sort 1 orders by tier descending and sort 2 by offer chance descending, both
                // breaking ties by Russian name; sort 0 is alphabetical by Russian name. Sort 2
                // reads probabilities, which OnGUI has already refreshed for catalogue sections.
                matches = (sort == 1
                    ? filtered.OrderByDescending(id => Cards.Specs[(int)id].Tier).ThenBy(CodexData.Russian)
                    : sort == 2
                        ? filtered.OrderByDescending(id => probabilities[(int)id].Chance).ThenBy(CodexData.Russian)
                        : filtered.OrderBy(CodexData.Russian)).ToArray();
            }
            GUI.Label(new(area.x + 10f, area.y + 130f, area.width - 20f, 24f), $"Найдено {matches.Length} из {registered.Length}", body);
            var rect = new Rect(area.x + 8f, area.y + 154f, area.width - 16f, Mathf.Max(40f, area.height - 161f));
            const float width = 143f;
            const float height = 184f;
            // Virtualised layout example: an 800 px area gives floor(784/143) = 5 columns of 782/5
            // = 156.4 px, with rows 184 px tall. At scroll 400 with a 500 px view, first = 2 × 5 =
            // 10 and last = (ceil(900/184) + 1) × 5 = 30, so rows 2 to 5 are drawn, one more than
            // the visible rows 2 to 4.
            var columns = Mathf.Max(1, Mathf.FloorToInt((rect.width - 16f) / width));
            var cell = (rect.width - 18f) / columns;
            var rows = Mathf.CeilToInt(matches.Length / (float)columns);
            grid = GUI.BeginScrollView(rect, grid, new(0f, 0f, rect.width - 18f, rows * height));
            var first = Mathf.Clamp(Mathf.FloorToInt(grid.y / height) * columns, 0, matches.Length);
            var last = Mathf.Min(matches.Length, (Mathf.CeilToInt((grid.y + rect.height) / height) + 1) * columns);
            for (var index = first; index < last; index++)
                DrawTile(matches[index], new(index % columns * cell + 3f, index / columns * height + 3f, cell - 7f, height - 7f));
            GUI.EndScrollView();
        }

        /// <summary>
        /// Rejects a card at the first failing filter. Section 1 keeps named cards, section 2 keeps
        /// tier 6 and above, and sections 3 to 5 map onto the first three entries of types. Every
        /// set filter bit must then pass CodexData.Filter with its index. Finally, the trimmed
        /// query must match the Russian name under the current culture, or the English title or
        /// enum name ignoring case. An empty query matches every card.
        /// </summary>
        private bool Matches(Ability id)
        {
            var spec = Cards.Specs[(int)id];
            var category = CodexData.Type(id);
            if ((ownedOnly && !buildPreview.Owned.Contains(id))
                || (completeOnly && !buildPreview.CanComplete(id))
                || (synergyOnly && !buildPreview.Combinations.Any(rule => rule.Required.Contains(id)))
                || (faction >= 0 && !CrusadeFactions.CountsFor(id, faction))
                || (rarity >= 0 && (int)spec.Tier != rarity) || (kind >= 0 && types[kind] != category)
                || (section == 1 && !spec.Named) || (section == 2 && (int)spec.Tier < 6)
                || (section >= 3 && section <= 5 && category != types[section - 3]))
                return false;
            for (var index = 0; index < filters.Length; index++)
                if ((bits & 1 << index) != 0 && !CodexData.Filter(id, index)) return false;
            var text = query.Trim();
            return text.Length == 0 || CodexData.Russian(id).IndexOf(text,
                    StringComparison.CurrentCultureIgnoreCase) >= 0
                || spec.Title.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                || id.ToString().IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Draws one tile: a hover highlight, a tier-coloured top strip, the art, the name and a
        /// two-line caption with tier, type and primary faction. Glyphs flag named cards, cards
        /// passing filter 5 and cards that appear in any link. An invisible button covering the
        /// whole tile is drawn last, which makes the entire tile clickable.
        /// </summary>
        private void DrawTile(Ability id, Rect rect)
        {
            var spec = Cards.Specs[(int)id];
            var hover = rect.Contains(Event.current.mousePosition);
            Fill(rect, hover ? new(0.17f, 0.18f, 0.22f) : new(0.09f, 0.102f, 0.13f));
            Fill(new(rect.x, rect.y, rect.width, 2f), Visuals.TierColor(spec.Tier));
            Visuals.DrawCollectionArt(new(rect.x + 4f, rect.y + 4f, rect.width - 8f, 92f), id);
            GUI.Label(new(rect.x + 5f, rect.y + 98f, rect.width - 10f, 35f), CodexData.Russian(id), body);
            GUI.Label(new(rect.x + 5f, rect.y + 132f, rect.width - 10f, 42f),
                DivineDraft.TierName(spec.Tier) + " · " + CodexData.Type(id) + "\n"
                + CrusadeFactions.Name(CrusadeFactions.Primary(id)) + (spec.Named ? "  ◆" : "")
                + (CodexData.Filter(id, 5) ? " ◇" : "")
                + (CodexData.Links().Any(l => l.A == id || l.B == id) ? " ⛓" : ""), body);
            if (GUI.Button(rect, GUIContent.none, GUIStyle.none)) SelectCard(id);
        }

        /// <summary>
        /// Builds a card page in a fixed order: header, art beside chances and stats, the build
        /// button and forecast, the development path, ability text, ammo, synergies and chronicle.
        /// The ability block takes one of four exclusive branches: war heroes, absolute cards,
        /// cards with HeroRules data, and plain stat cards.
        /// </summary>
        private void DrawArticle(Ability id, Player player, float width)
        {
            // The back button returns at once and leaves the grid scroll alone, so the catalogue
            // reopens where it was.
            if (GUILayout.Button("← К разделу", badge, GUILayout.Width(160f)))
            {
                current = Ability.Count;
                pageScroll = Vector2.zero;
                return;
            }
            var spec = Cards.Specs[(int)id];
            Heading(CodexData.Russian(id));
            GUILayout.Label(spec.Title + " · " + CrusadeFactions.Name(CrusadeFactions.Primary(id))
                + " · " + DivineDraft.TierName(spec.Tier) + " · " + CodexData.Type(id), body);
            var tags = CrusadeFactions.TagsText(id);
            if (tags.Length > 0) GUILayout.Label(tags, body);
            GUILayout.BeginHorizontal();
            var artSize = Mathf.Min(width * 0.4f, 330f);
            Art(GUILayoutUtility.GetRect(artSize, artSize * 1.05f, GUILayout.Width(artSize),
                GUILayout.Height(artSize * 1.05f)), id, DivineDraft.IsGod(id));
            GUILayout.BeginVertical();
            // probabilities is indexed by ability value. OnGUI refreshes it before any article is
            // drawn.
            var chance = probabilities[(int)id];
            Heading("Шанс предложения");
            if (DivineDraft.IsAbsolute(id))
                GUILayout.Label("Абсолютная редкость · 0,0001% на доступный слот Grimdark", body);
            GUILayout.Label($"Карта {chance.Chance:P6} · категория {chance.TierChance:P6}\n"
                + $"Доступных в категории {chance.Pool} · вес карты 1. "
                + "Шанс приведён для слота Warhammer.", body);
            Heading("Характеристики");
            foreach (var buff in HeroRules.Buffs(id))
            {
                var item = new CardBuff(buff.Kind.ToString(), PowerProfiles.StatAmount(id, buff)).Display();
                var paint = GUI.color;
                // Positive amounts are tinted green and negative ones red, following the positive
                // flag from CardBuff.Display.
                GUI.color = item.positive ? new(0.71f, 1f, 0.78f) : new(1f, 0.64f, 0.64f);
                GUILayout.Label(item.stat + "  " + item.amount, body);
                GUI.color = paint;
            }
            if (GUILayout.Button("Добавить в теоретический билд", badge)) AddToBuild(id);
            if (buildMessage.Length > 0) GUILayout.Label(buildMessage, body);
            DrawForecast(id);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            if (CrusadeDevelopment.TryGet(id, out var development))
            {
                Heading("Развитие героя");
                DrawDevelopmentPath(development, player ? player.GetComponent<CombatState>() : null);
            }
            if (CombatState.WarHero(id))
            {
                Heading("ВАААГХ!");
                foreach (var action in new[]{AbilityAction.Primary, AbilityAction.Secondary,
                                              AbilityAction.Special, AbilityAction.Ultimate})
                {
                    var name = CombatState.WarName(id, action);
                    if (name.Length > 0) GUILayout.Label("[" + AbilityControls.Label(player, action) + "] " + name, body);
                }
                GUILayout.Label(CombatState.WarDescription(id), body);
            }
            else if (DivineDraft.IsAbsolute(id))
            {
                DrawAbsoluteForms(id, player);
            }
            else if (HeroRules.TryGet(id, out var article))
            {
                Heading("Способности");
                foreach (var action in new[]{AbilityAction.Primary, AbilityAction.Secondary,
                    AbilityAction.Special, AbilityAction.Absolute, AbilityAction.Ultimate})
                {
                    var label = CombatState.ActionName(id, action, 1);
                    if (label.Length == 0) continue;
                    GUILayout.Label("[" + AbilityControls.Label(player, action) + "]  " + label, body);
                }
                GUILayout.Label(article.DescRu, body);
                var recall = CombatState.FollowDescription(id);
                if (recall.Length > 0) GUILayout.Label(recall, body);
                GUILayout.Label(CombatState.SignatureDescription(id), body);
                var ascension = CombatState.AscensionDetails(id);
                if (ascension.Length > 0) GUILayout.Label(ascension, body);
                var combo = CombatState.PrimarchComboDescription(id);
                if (combo.Length > 0) GUILayout.Label(combo, body);
                var projectiles = VanillaProjectileCards.Describe(id);
                if (projectiles.Length > 0) GUILayout.Label(projectiles, body);
                if (BattleSystems.Ultimates.TryGetValue(id, out var rule)) GUILayout.Label(rule.Detail, body);
                if (DivineDraft.IsGod(id) && DivineDraft.Ultimates)
                    GUILayout.Label(CombatState.DivineUltimateDescription(id), body);
                // The cooldown is always listed. Duration, damage and range are added only when
                // positive, and the parts are joined with dots.
                List<string> timed =
                [
                    $"Откат базовой способности {PowerProfiles.Cooldown(article.Cooldown):0.##} с",
                ];
                if (article.Duration > 0f) timed.Add($"длительность {article.Duration:0.##} с");
                if (article.Damage > 0f) timed.Add($"параметр урона {article.Damage:0.##}");
                if (article.Range > 0f) timed.Add($"дальность / радиус {article.Range:0.##}");
                GUILayout.Label(string.Join(" · ", timed), body);
                if (CombatState.CanSummon(id))
                    GUILayout.Label(CombatState.AllyAbilityName(id)
                        + $" · до {CombatState.AllyCapacity(id)} в отряде, до 4 на владельца · откат {CombatState.AllyCooldown(id):0} с. "
                        + "Живые союзники сражаются до конца боя. Повторный призыв доступен после гибели всего отряда.", body);
                if (DivineDraft.IsGod(id))
                    GUILayout.Label(id == Ability.DarkKing
                        ? "Поклонение питает абсолютные способности. Два предотвращения смерти за матч открывают новые фазы."
                        : CombatState.DivineResourceName(id) + " накапливается отдельно для этого бога. Ультимейт требует полной шкалы и доступен один раз за розыгрыш очка.", body);
            }
            else
            {
                GUILayout.Label("Постоянные бонусы к характеристикам.", body);
            }
            // Any card with an ammo profile gets the inline ammo block, which omits the preview
            // camera.
            if (CharacterAmmo.TryGet(id, out _)) DrawAmmo(id, false);

            Heading("Синергии");
            GUILayout.Label(Progression.Explain(spec.Faction), body);
            // Link status uses a freshly computed owned list for the viewed player, not the cached
            // liveOwned.
            var owned = CodexData.Owned(player);
            foreach (var link in CodexData.Links().Where(l => l.A == id || l.B == id))
                DrawLink(link, owned);
            if (Progression.Evolves.Contains(id))
                GUILayout.Label("Эволюция доступна при четырёх разных картах фракции. "
                    + (CombatState.DefensiveEvolution(id) ? "Здоровье формации +5 п. п." : "Урон формации +3,5 п. п.")
                    + " Сила способности +12%.", body);
            if (id == Ability.Sanguinius)
            {
                GUILayout.Label("Рекомендация для билда · карты движения и прыжка дополняют мобильность. "
                    + "Отдельный бонус за Кровавых Ангелов в моде не реализован. "
                    + "Карта учитывается в общей формации Космодесанта.", body);
            }
            if (buildPreview.Combinations.Any(rule => rule.Required.Contains(id)))
            {
                Heading("Связанные карты");
                DrawInteractiveSynergies(subject: id);
            }
            var chronicle = CodexData.Chronicle(id);
            if (chronicle.Length > 0)
            {
                Heading("Хроника");
                GUILayout.Label(chronicle, body);
            }
        }

        private void Heading(string title) => GUILayout.Label(title, detailName);

        private void LinkCard(Ability id)
        {
            if (GUILayout.Button(CodexData.Russian(id), badge, GUILayout.ExpandWidth(false))) SelectCard(id);
        }

        /// <summary>
        /// Describes the three forms of an absolute card. The texts switch on whether id is
        /// DarkAgeHumanity, and every other id gets the DarkKing texts. Each form lists its name,
        /// its teleport note, its passive or ammunition text and every action name that is
        /// non-empty for that form.
        /// </summary>
        private void DrawAbsoluteForms(Ability id, Player player)
        {
            var technology = id == Ability.DarkAgeHumanity;
            if (technology) GUILayout.Label("Вершина человеческой цивилизации", body);
            Heading("Боевые формы");
            GUILayout.Label("30 с боя в форме I и 60 с в форме II. ["
                + AbilityControls.Label(player, AbilityAction.Evolution) + "] — переход. "
                + "Прогресс хранится до конца матча.", body);
            GUILayout.Label(technology
                ? "Вычислительная мощность питает ультимейты. Одна аварийная реконструкция за матч."
                : "Поклонение питает абсолютные способности. "
                + "Аварийное вознесение использует тот же переход, что и ручная эволюция.", body);
            for (var form = 1; form <= 3; form++)
            {
                Heading(form + ". " + (technology ? CombatState.TechnologyFormName(form)
                                                 : CombatState.DarkFormName(form)));
                var recall = technology ? "T переносит к курсору. Повторы в течение 4,4 с: "
                    + (form == 3 ? "два" : form == 1 ? "один" : "нет") + "."
                    : "T переносит к курсору. "
                    + (form == 2 ? "Один повтор за 3,2 с. След отклоняет вражеские выстрелы."
                       : form == 1 ? "Отпечаток атакует вдоль перемещения." : "Два повтора за 4,4 с. След атакует, на выходе появляется вестник.");
                GUILayout.Label(recall, body);
                if (technology)
                {
                    GUILayout.Label(CombatState.TechnologyPassive(form) + "\n"
                        + "Снаряды · " + CombatState.TechnologyAmmunition(form) + "\n"
                        + CombatState.TechnologyAmmoDescription(form), body);
                }
                else
                {
                    if (form == 2) GUILayout.Label("Власть над реальностью · три осколка сразу. "
                        + "Стрельба добавляет до шести за 4 с, максимум один за 0,15 с. "
                        + "Повторное нажатие или конец окна направляет залп в точку в 9 м по прицелу. Базовый откат 9 с.", body);
                    GUILayout.Label((form == 2
                        ? "Искажение реальности · локальное замедление пуль и восстановление."
                        : form == 1 ? "Последняя воля человечества · пассивный барьер и перехваты во время Астрономикона."
                                    : "Конец всего сущего · замедление пуль и временная защита рядом с противником.")
                        + "\nСнаряды · " + CombatState.DarkAmmunition(form), body);
                }
                foreach (var action in new[]{AbilityAction.Primary, AbilityAction.Secondary,
                                              AbilityAction.Special, AbilityAction.Absolute,
                                              AbilityAction.Ultimate})
                {
                    var label = CombatState.ActionName(id, action, form);
                    if (label.Length > 0)
                        GUILayout.Label("[" + AbilityControls.Label(player, action) + "]  " + label, body);
                }
            }
        }

        /// <summary>
        /// Shows a two-card link with a button for each card and a status line. The status reads
        /// disabled by match rules, complete, or the comma-joined Russian names of the cards
        /// missing from owned.
        /// </summary>
        private void DrawLink(CodexData.Link link, Ability[] owned)
        {
            GUILayout.Label(link.Group + " · " + link.Name, body);
            GUILayout.BeginHorizontal();
            LinkCard(link.A);
            LinkCard(link.B);
            GUILayout.EndHorizontal();
            var missing = string.Join(", ", new[]{link.A, link.B}.Where(id =>
                !owned.Contains(id)).Select(CodexData.Russian));
            GUILayout.Label(link.Text + "\n" + (!link.Enabled ? "Отключено правилами матча."
                : missing.Length == 0 ? "Требуемые карты получены."
                : "Не хватает " + missing + "."), body);
        }

        /// <summary>
        /// Dispatches on the index into sections. Sections 0–5 never reach here because OnGUI sends
        /// them to the catalogue.
        /// </summary>
        private void DrawSection(Player player, float width)
        {
            Heading(sections[section]);
            var owned = liveOwned;
            switch (section)
            {
            // The guard sends case 6 here when crusade factions are on, so the classic formations
            // below are listed only when that feature is off.
            case 6 when CrusadeSettings.Has(CrusadeFeature.Factions):
                DrawCrusadeFactions(owned);
                break;
            case 6:
                DrawCrusadeFactions(owned);
                Heading("Классические формации");
                for (var factionId = 0; factionId < Progression.Factions.Length; factionId++)
                    DrawFaction(factionId, owned);
                break;
            case 7:
                DrawInteractiveSynergies();
                break;
            case 8:
                // Only registered cards with an ammo profile are cycled. With none, the section
                // shows just its heading.
                var cartridges = CodexData.Registered()
                    .Where(id => CharacterAmmo.TryGet(id, out _)).ToArray();
                if (cartridges.Length == 0) break;
                ammoIndex = Cycle(ammoIndex, cartridges.Select(CodexData.Russian).ToArray());
                DrawAmmo(cartridges[ammoIndex], true);
                break;
            case 9:
                DrawAllies(player);
                break;
            case 10:
                BuildWorkshop();
                break;
            case 11:
                DrawOwned(player, owned);
                break;
            case 12:
                foreach (AbilityAction action in Enum.GetValues(typeof(AbilityAction)))
                    GUILayout.Label("[" + AbilityControls.Label(player, action) + "]  "
                        + AbilityControls.ActionDescription(action), body);
                GUILayout.Label(AbilityControls.CodexKey + " открывает кодекс. "
                    + "Escape закрывает текущее окно. Прыжок и блок остаются штатными действиями.", body);
                break;
            case 13:
                // Weights are divided by 100 for display, so a weight of 2500 reads as 25%.
                var weights = DivineDraft.CurrentWeights;
                GUILayout.Label("Выбор сначала определяет редкость, затем карту внутри доступной категории. "
                    + "Вес карты внутри категории равен единице. Пустые категории пропускаются.", body);
                for (var index = 0; index < weights.Length; index++)
                    GUILayout.Label(DivineDraft.TierName((Tier)index) + "  ·  " + (weights[index] / 100f).ToString("0.##") + "%", body);
                if (DivineDraft.CanReveal(Ability.DarkKing) || DivineDraft.CanReveal(Ability.DarkAgeHumanity))
                    GUILayout.Label("Абсолютная · 0,0001% на слот для доступной карты", body);
                GUILayout.Label($"Доля Warhammer в смешанном пуле {DivineDraft.MixPercent / 100f:0.##}%. "
                    + "Шансы карточек относятся к слоту Warhammer до исключений конкретного предложения.", body);
                GUILayout.Label("Ультимейты требуют заряда. Божественная энергия набирается в бою. "
                    + "Профиль снарядов определяется активным персонажем. "
                    + "У призывателя действует общий лимит четыре союзника.", body);
                GUILayout.Label("Кодекс приостанавливает локальный ввод. Физика, урон и сетевой матч продолжаются.", body);
                break;
            case 14:
                DrawOfferedCards();
                break;
            case 15:
                DrawCrusadeDevelopment(player);
                break;
            // The when clause itself draws the secret bonds. The fallback message appears only
            // when that call drew none.
            case 16 when !DrawCrusadeBonds(owned, true):
                GUILayout.Label("Секретные комбинации ещё не открыты.", body);
                break;
            }
        }

        /// <summary>
        /// Counts the owned copies and the distinct cards of a classic faction. Thresholds are
        /// tested from the highest down: 5 distinct cards with 7 copies gives threshold 7, 5
        /// distinct with 6 copies gives 5, and 3 or 4 distinct gives 3.
        /// </summary>
        private void DrawFaction(int index, Ability[] owned)
        {
            var formation = Progression.Factions[index];
            Heading(formation.Ru);
            var cards = owned.Where(id => Progression.Faction(id) == index).ToArray();
            var distinct = cards.Distinct().Count();
            GUILayout.Label($"{distinct} разных · {cards.Length} экземпляров · " + (!Plugin.FactionSynergy ? "формации отключены"
                : distinct >= 5 && cards.Length >= 7 ? "порог 7 активен"
                : distinct >= 5 ? "порог 5 активен"
                : distinct >= 3 ? "порог 3 активен" : "порог ещё не достигнут"), body);
            GUILayout.Label(Progression.Explain(index), body);
            // Opens the catalogue filtered to this faction. SetSection runs first, and the filters
            // are set afterwards so nothing resets them.
            if (GUILayout.Button("Карты фракции", badge, GUILayout.Width(150f)))
            {
                SetSection(0);
                faction = index;
                rarity = kind = -1;
                bits = 0;
                query = "";
            }
        }

        /// <summary>
        /// Draws a previous/next selector and returns the new index. The incoming index is clamped
        /// first, so an index left over from a longer list stays valid. Stepping wraps: with 3
        /// options, pressing ‹ at 0 gives (0 + 3 − 1) % 3 = 2. An empty list returns 0 without
        /// drawing anything.
        /// </summary>
        private int Cycle(int selected, string[] options)
        {
            if (options.Length == 0) return 0;
            selected = Mathf.Clamp(selected, 0, options.Length - 1);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("‹", badge, GUILayout.Width(32f))) selected = (selected + options.Length - 1) % options.Length;
            GUILayout.Label(options[selected] + $"   {selected + 1}/{options.Length}", body);
            if (GUILayout.Button("›", badge, GUILayout.Width(32f))) selected = (selected + 1) % options.Length;
            GUILayout.EndHorizontal();
            return selected;
        }

        /// <summary>
        /// Shows an ammo profile. The standalone form used by section 8 also links the card,
        /// renders a live preview keyed as 1000 plus the ability value, and lists hybrid projectile
        /// links against the local player's owned cards.
        /// </summary>
        private void DrawAmmo(Ability id, bool standalone)
        {
            if (!CharacterAmmo.TryGet(id, out var ammo)) return;
            Heading("Особые снаряды");
            if (standalone) LinkCard(id);
            GUILayout.Label(ammo.Russian + ArcanaProjectiles.Describe(id), body);
            // The displayed damage is the profile multiplier times the global projectile damage
            // factor, so 1.5 with a factor of 0.8 shows ×1.2.
            GUILayout.Label($"Базовый профиль · урон ×{ammo.Damage * PowerProfiles.ProjectileDamage:0.##} "
                + $"· скорость ×{ammo.Speed:0.##} · толчок ×{ammo.Push:0.##} · ширина эффекта {ammo.Width:0.##}", body);
            if (standalone)
            {
                var rect = GUILayoutUtility.GetRect(280f, 130f, GUILayout.Width(280f), GUILayout.Height(130f));
                DrawPreview(rect, 1000 + (int)id, id);
                foreach (var link in CodexData.Links().Where(l =>
                    l.Group == "Гибридные снаряды" && (l.A == id || l.B == id))) DrawLink(link,
                    CodexData.Owned(LocalPlayer()));
            }
        }

        /// <summary>
        /// allyIndex is also cast to AllyKind for BattleAlly.MaxHealth, so the order of the allies
        /// array has to follow that enum.
        /// </summary>
        private void DrawAllies(Player player)
        {
            allyIndex = Cycle(allyIndex, allies.Select(x => x.Name).ToArray());
            var ally = allies[allyIndex];
            GUILayout.Label("Здоровье " + BattleAlly.MaxHealth((AllyKind)allyIndex) + " ОЗ", body);
            LinkCard(ally.Hero);
            GUILayout.Label(ally.Description, body);
            if (allyIndex != allies.Length - 1)
                GUILayout.Label($"До гибели или конца боя · пополнение через "
                    + $"{CombatState.AllyCooldown(ally.Hero):0} с · "
                    + $"до {CombatState.AllyCapacity(ally.Hero)} в отряде и 4 на владельца", body);
            else GUILayout.Label("Образец полигона остаётся до гибели или конца боя.", body);
        }

        /// <summary>
        /// Edits the theoretical build: name and slot controls with save, load and clear, a card
        /// picker, grouped entries with removal, estimated multipliers, warnings about match limits
        /// and the build's links.
        /// </summary>
        private void BuildWorkshop()
        {
            GUILayout.BeginHorizontal();
            buildName = GUILayout.TextField(buildName, 48, search);
            if (GUILayout.Button($"Слот {saveSlot + 1}/{saves.Length}", badge)) saveSlot = (saveSlot + 1) % saves.Length;
            if (GUILayout.Button("Сохранить", badge))
            {
                // Names are trimmed and must not be empty. URI escaping turns a '|' inside the
                // name into %7C, so it can't collide with the separator LoadBuild splits on. Cards
                // are stored by enum name.
                var safeName = buildName.Trim();
                if (safeName.Length == 0) buildMessage = "Введите название билда.";
                else
                {
                    saves[saveSlot].Value = Uri.EscapeDataString(safeName) + "|"
                        + string.Join(",", build.Select(id => id.ToString()));
                    buildMessage = "Билд сохранён.";
                }
            }
            if (GUILayout.Button("Загрузить", badge)) LoadBuild();
            if (GUILayout.Button("Очистить", badge)) build.Clear();
            GUILayout.EndHorizontal();
            var plugin = CodexData.Registered().OrderBy(CodexData.Russian).ToArray();
            if (plugin.Length > 0)
            {
                builderIndex = Cycle(builderIndex, plugin.Select(CodexData.Russian).ToArray());
                if (GUILayout.Button("Добавить выбранную карту", badge)) AddToBuild(plugin[builderIndex]);
            }
            GUILayout.Label(buildMessage, body);
            // ToArray materialises the groups before the loop, so removing a card inside the loop
            // doesn't disturb enumeration of build.
            foreach (var group in build.GroupBy(id => id).ToArray())
            {
                GUILayout.BeginHorizontal();
                LinkCard(group.Key);
                GUILayout.Label("×" + group.Count(), body);
                if (GUILayout.Button("Убрать один", badge, GUILayout.Width(105f))) build.Remove(group.Key);
                GUILayout.EndHorizontal();
            }
            Heading("Итоговые множители относительно базового игрока");
            foreach (var line in CodexData.Estimate(build.ToArray())) GUILayout.Label(line, body);
            // A limit of zero or less shows no god-card warning.
            var divineCount = DivineDraft.GodLimit;
            if (divineCount > 0 && build.Count(DivineDraft.IsGod) > divineCount)
                GUILayout.Label($"В матче действует лимит божественных карт на игрока · {divineCount}.", body);
            if (build.Distinct().Count(id => CharacterAmmo.TryGet(id, out _)) > 1)
                GUILayout.Label("Несколько профилей боеприпасов. В бою активен один из них, с учётом доступных гибридов.", body);
            // Compares distinct cards that have HeroRules data against the hero limit, so
            // duplicates of one hero count once.
            if (build.Distinct().Count(id => HeroRules.TryGet(id, out _)) > Plugin.HeroLimit)
                GUILayout.Label($"Число именных карт превышает лимит выбора в бою · {Plugin.HeroLimit}.", body);
            DrawBuildLinks(build.ToArray());
        }

        /// <summary>
        /// Only cards registered with the admin terminal can be added. The list is capped at 200
        /// entries, and a card without allowMultiple may appear only once; both rejections share
        /// one message.
        /// </summary>
        private void AddToBuild(Ability id)
        {
            var card = AdminTerminal.Registered(id);
            if (!card) return;
            if (build.Count >= 200 || (!card.allowMultiple && build.Contains(id)))
                buildMessage = "Карта не допускает повтор или список заполнен.";
            else
            {
                build.Add(id);
                buildMessage = "Добавлено · " + CodexData.Russian(id);
            }
        }

        /// <summary>
        /// Splits only at the first '|'. A value with no separator, including the empty default,
        /// reports an empty slot and leaves the current build untouched. Otherwise the build is
        /// replaced: entries that don't parse are dropped silently, while parsed cards missing from
        /// the active deck are counted as skipped. AddToBuild still applies its own limits, and the
        /// final message overwrites its per-card messages.
        /// </summary>
        private void LoadBuild()
        {
            var parts = saves[saveSlot].Value.Split(new[]{'|'}, 2);
            if (parts.Length != 2) { buildMessage = "Слот пуст."; return; }
            build.Clear();
            buildName = Uri.UnescapeDataString(parts[0]);
            var skipped = 0;
            foreach (var raw in parts[1].Split(','))
                if (Enum.TryParse(raw, out Ability id) && (int)id >= 0 && (int)id < (int)Ability.Count)
                {
                    if (ActiveDeck.Includes(id)) AddToBuild(id);
                    else skipped++;
                }
            buildMessage = "Загружен «" + buildName + "»."
                + (skipped == 0 ? "" : $" Карт из архива пропущено: {skipped}.");
        }

        /// <summary>
        /// Shows the viewed player's live stats, active hero, deck, active synergies and faction
        /// bonuses. It needs a player, and without one it only asks the user to join a match.
        /// </summary>
        private void DrawOwned(Player player, Ability[] owned)
        {
            if (!player)
            {
                GUILayout.Label("Войдите в матч, чтобы увидеть свой билд.", body);
                return;
            }
            var players = PlayerManager.instance.players.Count(p => p && Combat.Owns(p));
            // Steps playerIndex over the number of owned players and wraps to 0. LocalPlayer then
            // clamps the index against its own filtered list.
            if (GUILayout.Button($"Выбран игрок {player.playerID + 1}", badge, GUILayout.Width(180f)))
                playerIndex = players > 0 ? (playerIndex + 1) % players : 0;
            var gun = player.data.weaponHandler.gun;
            var state = player.GetComponent<CombatState>();
            GUILayout.Label($"Текущее здоровье {player.data.health:0.##}/{player.data.maxHealth:0.##} ОЗ · "
                + $"скорость движения {player.data.stats.movementSpeed:0.##} · "
                + $"прыжок {player.data.stats.jump:0.##}", body);
            if (gun)
            {
                var damage = gun.damage;
                // While the hero is acting, the displayed damage folds in its shot, formation and
                // warp multipliers; otherwise the gun's base damage is shown.
                if (state && state.Acting) damage *= state.ShotMultiplier() * state.FormationDamage * state.WarpDamage;
                // Reads Gun's private usedCooldown through the cached getter and divides it by the
                // attack speed multiplier, floored at 0.001. A cooldown of 0.5 with a multiplier
                // of 2 shows 0.25 s.
                var cadence = EffectiveGunCooldown(gun) / Mathf.Max(0.001f, gun.attackSpeedMultiplier);
                var ammo = gun.GetComponentInChildren<GunAmmo>();
                GUILayout.Label($"Урон выстрела до попадания {damage:0.###} · интервал {cadence:0.###} с · "
                    + $"скорость снаряда оружия {gun.projectileSpeed:0.###}", body);
                // The extra reload time is added before the multiplier is applied: (2 + 0.5) × 0.8
                // = 2 s.
                if (ammo) GUILayout.Label($"Магазин {ammo.maxAmmo} · перезарядка {(ammo.reloadTime + ammo.reloadTimeAdd) * ammo.reloadTimeMultiplier:0.###} с", body);
            }
            if (state && state.ActiveHero != Ability.Count && DivineDraft.CanReveal(state.ActiveHero))
            {
                var active = state.ActiveHero;
                // The form comes from DarkPhase for the DarkKing and from TechnologyForm
                // otherwise. It is displayed only for the two absolute cards.
                var form = active == Ability.DarkKing ? state.DarkPhase : state.TechnologyForm;
                Heading("Активный персонаж");
                LinkCard(active);
                if (active == Ability.DarkKing) GUILayout.Label(CombatState.DarkFormName(form), body);
                if (active == Ability.DarkAgeHumanity)
                    GUILayout.Label(CombatState.TechnologyFormName(form) + " · "
                        + CombatState.TechnologyPassive(form), body);
                GUILayout.Label("Особые снаряды · " + CharacterAmmo.RoundName(state), body);
                if (!DivineDraft.IsAbsolute(active) && HeroRules.TryGet(active, out var rule))
                    GUILayout.Label(rule.DescRu, body);
                var detail = CombatState.AscensionDetails(active);
                if (detail.Length > 0) GUILayout.Label(detail, body);
                if (CrusadeDevelopment.TryGet(active, out var marks)) DrawDevelopmentPath(marks, state);
            }

            Heading("Полученные карты");
            // Uses the deck snapshot taken by RefreshBuildPreview, skipping null entries and
            // grouping by display name.
            foreach (var group in lastDeck.Where(card => card)
                .GroupBy(card => card.cardName))
            {
                var grimdark = group.First().GetComponent<GrimdarkCard>();
                if (!grimdark)
                    GUILayout.Label(group.Key + $" ×{group.Count()}", body);
                else if (!DivineDraft.CanReveal(grimdark.Ability))
                    GUILayout.Label("Скрытая запись", body);
                else
                {
                    GUILayout.BeginHorizontal();
                    LinkCard(grimdark.Ability);
                    GUILayout.Label("×" + group.Count(), body);
                    GUILayout.EndHorizontal();
                }
            }
            Heading("Активные синергии");
            DrawInteractiveSynergies(activeOnly: true);

            Heading("Фракционные бонусы");
            // With crusade factions on, each faction's level comes from the preview's counts and
            // only reached levels are listed. Otherwise the classic formations are drawn for the
            // factions of revealed owned cards.
            if (CrusadeSettings.Has(CrusadeFeature.Factions))
            {
                for (var faction = 0; faction < buildPreview.FactionCounts.Length; faction++)
                {
                    var tier = CrusadeFormation.Level(faction, buildPreview.FactionCounts[faction]);
                    if (tier > 0)
                        GUILayout.Label(CrusadeFactions.Name(faction)
                            + " · " + CrusadeFormation.Describe(faction, tier), body);
                }
            }
            else
            {
                foreach (var faction in owned.Where(DivineDraft.CanReveal).Select(Progression.Faction).Distinct()) DrawFaction(faction, owned);
            }
        }

        /// <summary>
        /// Summarises a card list: the primary and secondary action names of each distinct hero
        /// card, every link that touches any of its cards, and each classic faction present.
        /// </summary>
        private void DrawBuildLinks(Ability[] owned)
        {
            Heading("Доступные способности");
            foreach (var id in owned.Distinct().Where(id => HeroRules.TryGet(id, out _)))
            {
                LinkCard(id);
                GUILayout.Label(CombatState.ActionName(id, AbilityAction.Primary, 1) + " · "
                    + CombatState.ActionName(id, AbilityAction.Secondary, 1), body);
            }
            Heading("Синергии и недостающие карты");
            foreach (var link in CodexData.Links().Where(l => owned.Contains(l.A) || owned.Contains(l.B)))
                DrawLink(link, owned);
            foreach (var faction in owned.Select(Progression.Faction).Distinct())
                DrawFaction(faction, owned);
        }

        /// <summary>
        /// Only repaint events build, render or draw the preview, so layout and input passes leave
        /// the rig alone.
        /// </summary>
        private void DrawPreview(Rect rect, int key, Ability ammunition)
        {
            // generated once per view and redrawn off-screen. the capture is
            // isolated from the live battle scene and reuses the same texture.
            if (Event.current.type != EventType.Repaint) return;
            // A new key disposes of the previous rig and builds a fresh one, placed at (500, 500)
            // under a root that ClosePreview destroys as a whole.
            if (key != previewKey)
            {
                ClosePreview();
                previewRoot = new("Codex isolated preview");
                previewRoot.transform.position = new(500f, 500f, 0f);
                previewTexture = new(256, 192, 16, RenderTextureFormat.ARGB32);
                previewCamera = new GameObject("Codex preview camera").AddComponent<Camera>();
                previewCamera.transform.SetParent(previewRoot.transform, false);
                previewCamera.transform.localPosition = new(0f, 0f, -10f);
                // The camera stays disabled so it renders only through the explicit Render call
                // below.
                previewCamera.enabled = false;
                previewCamera.orthographic = true;
                previewCamera.orthographicSize = 1.5f;
                previewCamera.clearFlags = CameraClearFlags.SolidColor;
                previewCamera.backgroundColor = new(0.055f, 0.066f, 0.09f);
                // int.MinValue has only bit 31 set, so the camera sees layer 31 alone, which is
                // where every preview child is moved below.
                previewCamera.cullingMask = int.MinValue;
                previewCamera.targetTexture = previewTexture;
                if (CharacterAmmo.TryGet(ammunition, out var ammo))
                    RoundVisual.Create(previewRoot.transform, ammunition, ammo.Shape, ammo.Width, true);
                foreach (var child in previewRoot.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 31;
                previewKey = key;
            }
            // Renders at most once every 0.055 s, about 18 times a second, while the last texture
            // is drawn on every repaint.
            if (Time.unscaledTime >= previewAt)
            {
                previewAt = Time.unscaledTime + 0.055f;
                previewCamera.Render();
            }
            GUI.DrawTexture(rect, previewTexture, ScaleMode.ScaleToFit);
        }

        /// <summary>
        /// Detaches the camera's target, destroys the rig root and with it the camera parented
        /// under it, and releases and destroys the texture. Each step checks for a live object, so
        /// repeated calls are harmless. A previewKey of -1 makes the next DrawPreview rebuild, and
        /// previewAt 0 makes it render immediately.
        /// </summary>
        private void ClosePreview()
        {
            if (previewCamera) previewCamera.targetTexture = null;
            if (previewRoot) Destroy(previewRoot);
            if (previewTexture)
            {
                previewTexture.Release();
                Destroy(previewTexture);
            }
            previewRoot = null;
            previewTexture = null;
            previewCamera = null;
            previewKey = -1;
            previewAt = 0;
        }

        /// <summary>
        /// Forgets who has seen the rival banner, so each player can be notified again.
        /// </summary>
        internal static void ResetAbsoluteEncounters()
        {
            if (instance) instance.witnessed.Clear();
        }

        /// <summary>
        /// Polls every 0.45 s during combat. It looks for an owned, living player whose selected
        /// card is absolute and who has a living enemy whose active hero is the other absolute
        /// card.
        /// </summary>
        private void TickEncounter()
        {
            if (!Combat.Active || Time.unscaledTime < encounterCheck || !PlayerManager.instance) return;
            encounterCheck = Time.unscaledTime + 0.45f;
            // each participant is notified once when an active rival form appears.
            var players = PlayerManager.instance.players;
            foreach (var player in players)
            {
                if (!Combat.Owns(player) || !Combat.Alive(player) || witnessed.Contains(player)) continue;
                var state = player.GetComponent<CombatState>();
                if (state is null || !DivineDraft.IsAbsolute(state.Selected)) continue;
                // The rival is always the other of the two absolute cards.
                var otherId = state.Selected == Ability.DarkKing ? Ability.DarkAgeHumanity : Ability.DarkKing;
                if (!players.Any(other => Combat.Alive(other) && Combat.Enemy(player, other)
                    && other.GetComponent<CombatState>() is { } enemyState && enemyState.ActiveHero == otherId))
                    continue;
                // Only the first matching player is handled per poll. The message depends on that
                // player's own selection, and the banner stays up for 4 s.
                witnessed.Add(player);
                encounterMessage = state.Selected == Ability.DarkKing
                    ? "Вы покорили материю. Но даже ваши величайшие творения не властны над вечностью"
                    : "Обнаружена сущность неизвестного происхождения. Уровень угрозы превышает допустимые параметры";
                encounterUntil = Time.unscaledTime + 4f;
                return;
            }
        }
        private void Awake() => instance = this;

        /// <summary>
        /// The static instance is cleared only if it still points here, so destroying an older copy
        /// doesn't drop a newer one.
        /// </summary>
        private void OnDestroy()
        {
            OverlayInput.Close(OverlayPage.Codex);
            ClosePreview();
            if (instance == this) instance = null;
        }

        internal static void Acquired(Player player, Ability id)
        {
            // Ignores disabled effects, players not owned here, cards below tier 2 and unrevealed
            // cards. Absolute cards applied through the admin terminal get no pop-up. God cards
            // also play their sound at the player. A newer card replaces any pop-up in progress
            // and restarts its timer.
            if (!instance || !Plugin.FxEnabled || !Combat.Owns(player)
                || (int)Cards.Specs[(int)id].Tier < 2 || !DivineDraft.CanReveal(id)) return;
            if (DivineDraft.IsAbsolute(id) && AdminTerminal.ApplyingCard) return;
            if (DivineDraft.IsGod(id))
                HeroVisuals.Sound(id, player.transform.position, 0.38f);
            instance.prize = id;
            instance.received = Time.unscaledTime;
        }

        private string T(string ru, string en) => Localization.Text(ru, en);

        /// <summary>
        /// A non-null body marks the styles as built, so they are created once. detailName and
        /// badge copy body, so they inherit its font, word wrap and text colour.
        /// </summary>
        private void Styles()
        {
            if (body != null) return;
            body = new(GUI.skin.label)
            {
                fontSize = 15,
                wordWrap = true,
            };
            if (Plugin.Russian && Localization.HudFont) body.font = Localization.HudFont;
            body.normal.textColor = new(0.9f, 0.9f, 0.93f);
            detailName = new(body) { fontSize = 23 };
            badge = new(body) { alignment = TextAnchor.MiddleCenter, fontSize = 13 };
            search = new(GUI.skin.textField) { font = body.font, fontSize = 15 };
        }

        /// <summary>
        /// Draws the encounter banner until its end time, centred near the top and at most 690 px
        /// wide.
        /// </summary>
        private void DrawEncounter()
        {
            if (Time.unscaledTime >= encounterUntil) return;
            var width = Mathf.Min(Screen.width - 30f, 690f);
            var rect = new Rect((Screen.width - width) * 0.5f, 39f, width, 58f);
            Fill(rect, panel);
            GUI.Label(new(rect.x + 13f, rect.y + 5f, rect.width - 26f, rect.height - 10f), encounterMessage, body);
        }

        /// <summary>
        /// Absolute cards get the large banner for 5 s, and other cards slide in and clear after
        /// 2.5 s. An absolute prize past 5 s falls through to that timeout, which clears it at once
        /// because time already exceeds 2.5.
        /// </summary>
        private void DrawPrize()
        {
            var time = Time.unscaledTime - received;
            if (DivineDraft.IsAbsolute(prize) && time < 5f)
            {
                DrawAbsolutePrize(time);
                return;
            }
            if (time > 2.5f)
            {
                prize = Ability.Count;
                return;
            }

            // The panel eases in from y −106 to 58 over 0.34 s. God cards pulse their tint toward
            // white, between 8% and 30%.
            var rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(time / 0.34f));
            var tint = Visuals.TierColor(Cards.Specs[(int)prize].Tier);
            if (DivineDraft.IsGod(prize))
                tint = Color.Lerp(DivineVisuals.Tint(prize), Color.white,
                    0.19f + Mathf.Sin(time * 10f) * 0.11f);
            var y = Mathf.Lerp(-106f, 58f, rise);
            var rect = new Rect(Screen.width - 330f, y, 308f, 92f);
            Fill(rect, panel);
            Fill(new(rect.x, rect.y, rect.width, 3f), tint);
            for (var i = 0; i < 8; i++)
            {
                // Eight specks drift at 37 px/s along the bottom edge, wrapping within the panel,
                // and fade out by about 1.9 s (1 / 0.53).
                var x = rect.x + Mathf.Repeat(i * 39f + time * 37f, rect.width - 8f);
                var color = tint;
                color.a = Mathf.Max(0f, 1f - time * 0.53f);
                Fill(new(x, rect.y + 84f, 6f, 2f), color);
            }
            Art(new(rect.x + 8f, y + 10f, 91f, 70f), prize, false);
            GUI.Label(new(rect.x + 110f, y + 12f, 185f, 24f), T("ПОЛУЧЕНА КАРТА", "CARD ACQUIRED"), body);
            GUI.Label(new(rect.x + 110f, y + 39f, 185f, 46f), Progression.Title(prize), body);
        }

        private void DrawAbsolutePrize(float time)
        {
            // Fades in within about 0.33 s (time × 3) and out over the last 0.45 s ((5 − time) ×
            // 2.2); at 4.8 s the fade is smoothstep(0.44).
            var fade = Mathf.SmoothStep(0f, 1f, Mathf.Min(time * 3f, (5f - time) * 2.2f));
            var width = Mathf.Min(Screen.width - 30f, 690f);
            var rect = new Rect((Screen.width - width) * 0.5f,
                Mathf.Max(30f, Screen.height * 0.12f), width, 204f);
            Fill(rect, new(0.018f, 0.012f, 0.026f, 0.97f * fade));
            Color accent = prize == Ability.DarkAgeHumanity ? new(0.52f, 0.9f, 1f, fade)
                                                            : new(1f, 0.73f, 0.31f, fade);
            Fill(new(rect.x, rect.y, width, 2f), accent);
            if (prize == Ability.DarkAgeHumanity)
            {
                // The technology banner adds a faint scan line that sweeps down the panel at 73
                // px/s and wraps.
                var scan = Mathf.Repeat(time * 73f, rect.height - 2f);
                Fill(new(rect.x + 8f, rect.y + scan, width - 16f, 2f), new(0.52f, 0.9f, 1f, fade * 0.24f));
            }
            // GUI.color carries the fade into the art and labels and is restored before the bottom
            // line is drawn.
            var paint = GUI.color;
            GUI.color = new(1f, 1f, 1f, fade);
            Art(new(rect.x + 14f, rect.y + 13f, 116f, 178f), prize, true);
            GUI.Label(new(rect.x + 151f, rect.y + 31f, width - 169f, 55f), T("АБСОЛЮТНАЯ РЕДКОСТЬ", "ABSOLUTE RARITY"), detailName);
            GUI.Label(new(rect.x + 151f, rect.y + 94f, width - 169f, 96f),
                prize == Ability.DarkAgeHumanity
                    ? T("Когда-то человечество не нуждалось в богах. Оно создавало собственные чудеса",
                        "Humanity once had no need for gods. It made wonders of its own")
                    : T("Десять тысяч лет они молились. И теперь их Бог услышал их",
                        "For ten thousand years they prayed. And now their God has heard them"), body);
            GUI.color = paint;
            // The bottom line grows from the centre to full width over 0.75 s.
            var origin = Mathf.Clamp01(time / 0.75f);
            Fill(new(rect.center.x - width * 0.5f * origin, rect.yMax - 3f,
                width * origin, 3f), new(accent.r, accent.g, accent.b, fade * 0.8f));
        }

        /// <summary>
        /// Frames the art in its tier colour, or in the advanced style in gold, except
        /// DarkAgeHumanity, which uses its divine tint. Advanced frames add two white glints moving
        /// in opposite directions along the top and bottom edges.
        /// </summary>
        private static void Art(Rect rect, Ability id, bool advanced)
        {
            var color = advanced
                ? id == Ability.DarkAgeHumanity ? DivineVisuals.Tint(id) : gold
                : Visuals.TierColor(Cards.Specs[(int)id].Tier);
            Fill(rect, color);
            Visuals.DrawCollectionArt(new(rect.x + 4f, rect.y + 4f, rect.width - 8f, rect.height - 8f), id);
            if (!advanced) return;
            var glint = Mathf.PingPong(Time.unscaledTime * rect.width * 0.7f, rect.width - 16f);
            Fill(new(rect.x + 8f + glint, rect.y, 12f, 4f), Color.white);
            Fill(new(rect.x + rect.width - 20f - glint, rect.yMax - 4f, 12f, 4f), Color.white);
        }

        /// <summary>
        /// Draws a solid rectangle by tinting Unity's white texture with GUI.color, then restores
        /// the previous colour so callers' tints are unaffected.
        /// </summary>
        internal static void Fill(Rect rect, Color color)
        {
            var paint = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = paint;
        }

        /// <summary>
        /// Goes through the 15 crusade factions and skips those with no available cards. The code
        /// treats tier as the number of reached thresholds: thresholds[tier − 1] is the current one
        /// and thresholds[tier] the next. With thresholds 2, 4, 6, tier 1 and count 3, it shows 2
        /// as reached and 4 − 3 = 1 card missing.
        /// </summary>
        private void DrawCrusadeFactions(Ability[] owned)
        {
            var active = CrusadeSettings.Has(CrusadeFeature.Factions);
            if (!active) GUILayout.Label("Пороги крестового похода отключены в настройках матча.", body);
            for (var faction = 0; faction < 15; faction++)
            {
                var available = CrusadeFormation.Available(faction);
                if (available < 1) continue;
                Heading(CrusadeFactions.Name(faction));
                var count = buildPreview.FactionCounts[faction];
                var tier = CrusadeFormation.Level(faction, count);
                var thresholds = CrusadeFormation.Thresholds(faction);
                GUILayout.Label($"Собрано разных карт: {count} из {available}", body);
                // When the crusade setting is off, the label says the threshold is reached rather
                // than active.
                if (tier > 0) GUILayout.Label((active ? "Активный порог " : "Достигнут порог ")
                    + thresholds[tier - 1] + " · " + CrusadeFormation.Describe(faction, tier), body);
                if (tier < thresholds.Length) GUILayout.Label($"Следующий порог {thresholds[tier]} · "
                    + $"не хватает {thresholds[tier] - count} · "
                    + CrusadeFormation.Describe(faction, tier + 1), body);
                GUILayout.Label(string.Join(" · ", CodexData.Registered().Where(id =>
                    CrusadeFactions.CountsFor(id, faction)).Select(CodexData.Russian)), body);
            }
            GUILayout.Label("Ограничения суммируемых бонусов · здоровье +30%, скорострельность +24%, "
                + "движение +22%, прыжок +24%, лечение 2 ОЗ/с, защита 16%.", body);
        }

        /// <summary>
        /// Draws the bonds whose secret flag equals secrets, that are visible and whose required
        /// cards are all revealed, and returns whether any were drawn. A bond is marked active only
        /// when bonds are enabled and owned holds every required card.
        /// </summary>
        private bool DrawCrusadeBonds(Ability[] owned, bool secrets)
        {
            var any = false;
            for (var index = 0; index < CrusadeBonds.Rules.Length; index++)
            {
                var rule = CrusadeBonds.Rules[index];
                if (rule.Secret != secrets || !CrusadeBonds.Visible(index)
                    || rule.Required.Any(id => !DivineDraft.CanReveal(id))) continue;
                any = true;
                Heading(rule.Name);
                var active = CrusadeSettings.Has(CrusadeFeature.Bonds) && rule.Required.All(owned.Contains);
                GUILayout.Label(string.Join(" + ", rule.Required.Select(CodexData.Russian))
                    + (active ? " · активно" : ""), body);
                GUILayout.Label(rule.Effect, body);
            }
            return any;
        }

        /// <summary>
        /// Shows a notice when development is disabled but still lists the paths. Paths are limited
        /// to revealed heroes, and those whose hero the preview owns come first; OrderByDescending
        /// on a bool puts true first and keeps the original order otherwise.
        /// </summary>
        private void DrawCrusadeDevelopment(Player player)
        {
            if (!CrusadeSettings.Has(CrusadeFeature.Development)) GUILayout.Label("Развитие отключено.", body);
            GUILayout.Label("Прогресс хранится до конца матча. Одно действие засчитывается не чаще чем раз в "
                + 1.4f.ToString("0.#") + " с. Для работы улучшения нужна карта героя.", body);
            var state = player ? player.GetComponent<CombatState>() : null;
            foreach (var path in CrusadeDevelopment.Paths.Where(path => DivineDraft.CanReveal(path.Hero))
                .OrderByDescending(path => buildPreview.Owned.Contains(path.Hero)))
            {
                LinkCard(path.Hero);
                DrawDevelopmentPath(path, state);
            }
        }

        /// <summary>
        /// Progress comes from the viewed player's CombatState, or 0 without one. The bar fills
        /// progress / Goal clamped to 1, so 7 of 10 fills 70%.
        /// </summary>
        private void DrawDevelopmentPath(CrusadeDevelopment.Path path, CombatState state)
        {
            var progress = state ? state.DevelopmentProgress(path.Hero) : 0;
            var complete = progress >= path.Goal;
            GUILayout.Label($"Уровень {(complete ? 1 : 0)}/1 · {progress}/{path.Goal} × {path.Condition}"
                + (complete ? "" : $" · осталось {path.Goal - progress}"), body);
            var rect = GUILayoutUtility.GetRect(40f, 5f, GUILayout.ExpandWidth(true));
            Fill(rect, MissingInk * 0.4f);
            Fill(new(rect.x, rect.y, rect.width * Mathf.Clamp01(progress / (float)path.Goal), rect.height), gold);
            GUILayout.Label((complete ? "Получено · " : "Следующее улучшение · ") + path.Effect, body);
        }

        /// <summary>
        /// Together with lastRules and lastDeck, forms the cache key that decides whether
        /// buildPreview is reused.
        /// </summary>
        private Player lastBuildOwner;
        private CodexBuildPreview buildPreview;
        private bool ownedOnly;
        private bool synergyOnly;
        private bool completeOnly;
        /// <summary>
        /// The viewed player's active hero, or Ability.Count when there is none. Synergy rows check
        /// against it whether a rule is in use.
        /// </summary>
        private Ability liveHero;
        /// <summary>
        /// Index into sections. Indices 0–5 are the catalogue grid.
        /// </summary>
        private int section;
        /// <summary>
        /// 0 sorts by name, 1 by rarity, 2 by offer chance.
        /// </summary>
        private int sort;
        /// <summary>
        /// One bit per entry of filters.
        /// </summary>
        private int bits;
        private int saveSlot;
        private int playerIndex;
        private Vector2 grid;
        private Vector2 pageScroll;
        private Vector2 navScroll;
        private float shownAt;
        /// <summary>
        /// Unscaled time after which chances may be recomputed.
        /// </summary>
        private float probabilityAt;
        private Player probabilityOwner;
        /// <summary>
        /// Indexed by ability value: the card's chance, the chance of its tier and the number of
        /// cards available in that tier.
        /// </summary>
        private (float Chance, float TierChance, int Pool)[] probabilities;
        /// <summary>
        /// Compared by reference to detect a changed catalogue.
        /// </summary>
        private Ability[] lastCatalogue;
        /// <summary>
        /// Null forces DrawCatalog to refilter without resetting the grid scroll.
        /// </summary>
        private string searchKey;
        private int allyIndex;
        private int ammoIndex;
        private int builderIndex;
        private GameObject previewRoot;
        private Camera previewCamera;
        private RenderTexture previewTexture;
        private float previewAt;
        private static CollectionScreen instance;
        /// <summary>
        /// Unscaled time when the current prize arrived, which drives its animation.
        /// </summary>
        private float received;
        private float encounterUntil;
        private string encounterMessage;
        /// <summary>
        /// Unscaled time of the next encounter poll.
        /// </summary>
        private float encounterCheck;
        private GUIStyle body;
        private GUIStyle detailName;
        private GUIStyle badge;
        private GUIStyle search;

        /// <summary>
        /// Forecast lines per card, valid only for the current buildPreview.
        /// </summary>
        private readonly Dictionary<Ability, string[]> forecastCache = new();
        private CardInfo[] lastDeck = Array.Empty<CardInfo>();
        private Ability[] liveOwned = Array.Empty<Ability>();
        /// <summary>
        /// The rule mask the preview was built with; -1 marks it as stale.
        /// </summary>
        private int lastRules = -1;
        /// <summary>
        /// Ability.Count means no offered card is expanded.
        /// </summary>
        private Ability expandedOffer = Ability.Count;
        /// <summary>
        /// Field reference to CardChoice's private spawnedCards list, read as the cards on offer in
        /// the current pick.
        /// </summary>
        private static readonly AccessTools.FieldRef<CardChoice, List<GameObject>> OfferedCards =
            AccessTools.FieldRefAccess<CardChoice, List<GameObject>>("spawnedCards");
        /// <summary>
        /// Reflected pickerType field. DraftOwner compares its string form with "Team".
        /// </summary>
        private static readonly System.Reflection.FieldInfo PickerType =
            HarmonyLib.AccessTools.Field(typeof(CardChoice), "pickerType");

        private static readonly Color OwnedInk = new(0.59f, 0.9f, 0.68f);
        private static readonly Color MissingInk = new(0.6f, 0.64f, 0.68f);

        /// <summary>
        /// The theoretical build. AddToBuild caps it at 200 entries and limits duplicates per card.
        /// </summary>
        private readonly List<Ability> build = new();
        /// <summary>
        /// For faction, rarity and kind, -1 turns the filter off.
        /// </summary>
        private int faction = -1;
        private int rarity = -1;
        private int kind = -1;
        private string query = "";
        private string buildName = "";
        private string buildMessage = "";
        /// <summary>
        /// Ability.Count means no article is open.
        /// </summary>
        private Ability current = Ability.Count;
        private Ability[] matches = Array.Empty<Ability>();
        /// <summary>
        /// Key of the rig currently built, or -1 when there is none.
        /// </summary>
        private int previewKey = -1;
        /// <summary>
        /// Card whose acquisition pop-up is showing, or Ability.Count when there is none.
        /// </summary>
        private Ability prize = Ability.Count;
        /// <summary>
        /// Players already shown the rival banner, until ResetAbsoluteEncounters clears the set.
        /// </summary>
        private readonly HashSet<Player> witnessed = new();

        /// <summary>
        /// Order matters: OnGUI, DrawSection, Matches and OpenCodex refer to these entries by
        /// index.
        /// </summary>
        private static readonly string[] sections =
        {
            "Все карты", "Именитые персонажи", "Божественные персонажи", "Оружие", "Броня", "Технологии",
            "Фракции", "Синергии", "Особые снаряды", "Призываемые союзники", "Конструктор билдов", "Мой билд",
            "Управление", "Правила и механики", "Текущий выбор", "Развитие", "Открытые секреты"
        };

        /// <summary>
        /// Index i is passed to CodexData.Filter and maps to bit i of bits.
        /// </summary>
        private static readonly string[] filters =
        {
            "Урон", "Здоровье", "Скорострельность", "Движение", "Способность", "Снаряды", "Призыв",
            "Спасение от смерти", "Полёт", "Телепортация"
        };

        /// <summary>
        /// Filled by Bind; indexed by saveSlot.
        /// </summary>
        private static readonly ConfigEntry<string>[] saves = new ConfigEntry<string>[6];

        /// <summary>
        /// Compared against CodexData.Type strings. Matches uses entries 0–2 for sections 3–5.
        /// </summary>
        private static readonly string[] types =
        {
            "Оружие", "Броня", "Технология", "Персонаж", "Божество", "Абсолютная карта"
        };

        /// <summary>
        /// Open-instance delegate over Gun's non-public usedCooldown getter, built once and called
        /// with each gun.
        /// </summary>
        private static readonly Func<Gun, float> EffectiveGunCooldown =
            (Func<Gun, float>)Delegate.CreateDelegate(typeof(Func<Gun, float>),
                HarmonyLib.AccessTools.PropertyGetter(typeof(Gun), "usedCooldown"));

        /// <summary>
        /// Ally entries for section 9: display name, the hero card linked from the page, and the
        /// description text.
        /// </summary>
        private static readonly (string Name, Ability Hero, string Description)[] allies =
        {
            ("Кадианский гвардеец", Ability.Yarrick,
                "Лазерные очереди и штатный блок. "
                + "По видимой цели на расстоянии 3–8 единиц бросает осколочную гранату. "
                + "Урон 14, радиус 2,25, откат 5,2 с."),
            ("Криговец", Ability.Yarrick,
                "Лазган и агрессивный ИИ. На расстоянии до 3,3 единицы делает штыковой рывок. "
                + "Урон при сближении 13, откат 4,3 с."),
            ("Гормогант", Ability.Swarmlord,
                "Ускоренное передвижение. Хищный прыжок наносит 15 урона, откат 4 с. "
                + "Вблизи когти наносят 8 урона."),
            ("Некронский Бессмертный", Ability.Trazyn,
                "Одна штатная реанимация с восстановлением до 30% здоровья. "
                + "При попадании гаусс может задеть ещё одну цель за первой на 5 урона."),
            ("Космодесантник", Ability.Trazyn,
                "Устойчивость к отбрасыванию, болтерные очереди. "
                + "Взрыв наносит 6 урона остальным целям в радиусе 1,8. "
                + "Прямое попадание получает 3 дополнительного урона."),
            ("Личгвардеец", Ability.Trazyn,
                "Фазовый клинок наносит 11 урона с откатом 1,1 с. "
                + "Поле перехватывает до трёх снарядов и восстанавливается через 4,5 с после попадания."),
            ("Орк-ноб", Ability.Trazyn,
                "Агрессивный ИИ. Силовая клешня наносит 16 урона и отбрасывает цель. Откат 2,2 с."),
            ("Боевой дрон Тау", Ability.Shadowsun,
                "Лётные импульсы через штатную физику. Стреляет очередями импульсных снарядов."),
            ("Щитовой дрон Тау", Ability.Shadowsun,
                "Лётные импульсы через штатную физику. "
                + "Поле перехватывает до трёх снарядов и восстанавливается через 4,5 с после попадания."),
            ("Кастелан", Ability.Cawl,
                "Устойчивость к отбрасыванию. Дальний протокол использует тяжёлые выстрелы. "
                + "В радиусе 2,5 переключается на удары на 19 урона, откат 3,6 с."),
            ("Некронский воин", Ability.Trazyn,
                "Тренировочный боец. Штатное оружие замедляет цель."),
        };

        private static readonly Color panel = new(0.068f, 0.077f, 0.1f, 0.98f);
        private static readonly Color gold = new(1f, 0.77f, 0.34f);
    }
}
