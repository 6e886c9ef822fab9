/*
 * Runs a gated test console that edits a player's cards and triggers abilities, either directly
 * offline or through Photon events online. Bind reads the config entries, Register fills the card
 * catalog, and ConnectNative resolves ModdingUtils and ROUNDS members by reflection before any
 * deck edit. A UI button goes through Run, then Submit, then Execute, either directly or through
 * the ActionEvent payload handled in Receive. Deck edits rebuild the whole card list through
 * Rebuild and Assign. Access needs the developer flag, and online it also needs a private room,
 * the master client, a room stamp matching HostStamp and a matching version on every player, all
 * refreshed in Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

namespace CyroTix
{
    /// <summary>
    /// A single live instance is held in the static instance field, which static helpers such as
    /// Report use to push text into the on-screen feedback line.
    /// </summary>
    [DefaultExecutionOrder(-900)]
    public sealed class AdminTerminal : MonoBehaviour
    {
        /// <summary>
        /// Photon event code for the action payload built in Submit and checked in Receive.
        /// </summary>
        private const byte ActionEvent = 179;
        /// <summary>
        /// Photon event code for the diagnostic text a target's owner sends back after a Spawn
        /// action.
        /// </summary>
        private const byte SpawnResultEvent = 180;
        /// <summary>
        /// Room property key. The master writes HostStamp here while test mode is on, and an empty
        /// string otherwise.
        /// </summary>
        private const string RoomFlag = "grimdark.inquisition.test";
        /// <summary>
        /// Player property key. Each client publishes its version string here, and CompatibleRoom
        /// compares these values.
        /// </summary>
        private const string ClientFlag = "grimdark.inquisition.client";
        /// <summary>
        /// Upper bound on deck size, snapshot length and expected-deck length. Grant and Load are
        /// both checked against it.
        /// </summary>
        private const int MaxBuild = 256;
        /// <summary>
        /// Three persisted snapshot slots. Each value is "1|" followed by card names joined with
        /// '|', or empty when unused.
        /// </summary>
        private static readonly ConfigEntry<string>[] builds = new ConfigEntry<string>[3];
        /// <summary>
        /// Registered cards indexed by the integer value of their Ability. Empty slots stay null
        /// and are skipped by every lookup through Catalog.
        /// </summary>
        private static readonly CardInfo[] catalog = new CardInfo[(int)Ability.Count];
        private static AdminTerminal instance;
        /// <summary>
        /// Indexed by the AdminAction integer value, so its 19 entries match the 0–18 range that
        /// Receive accepts.
        /// </summary>
        private static readonly string[] actionNames = { "выдача карты", "удаление карты", "очистка колоды", "загрузка снимка", "лечение", "сброс откатов", "заряд", "основная способность", "дополнительная способность", "ультимейт", "выстрел", "трансформация", "полёт", "телепортация", "вызов отряда", "очистка эффектов", "выбор персонажа", "диагностический призыв", "удаление союзников" };
        private static ConfigEntry<bool> developer, online;
        private static ConfigEntry<KeyboardShortcut> shortcut;
        private static ManualLogSource log;
        /// <summary>
        /// Built on first use. Every catalog index whose Ability is not in ActiveDeck contributes
        /// the sanitized key "__" + ModName + "__" + Title, and IsArchivedCardName tests saved
        /// names against this set with ordinal comparison.
        /// </summary>
        private static readonly Lazy<HashSet<string>> archivedCardNames = new Lazy<HashSet<string>>(() => new HashSet<string>(Enumerable.Range(0, (int)Ability.Count).Where(i => !ActiveDeck.Includes((Ability)i)).Select(i => { var spec = Cards.Specs[i]; return ("__" + GrimdarkCard.ModName(spec) + "__" + spec.Title).Sanitize(); }), StringComparer.Ordinal));

        /// <summary>
        /// Must run before Update or Authorized reads these entries. Until then developer is null,
        /// which makes Authorized false.
        /// </summary>
        internal static void Bind(ConfigFile config, ManualLogSource logger)
        {
            log = logger;
            developer = config.Bind("Developer", "Enabled", true, "Разрешить терминал в локальной игре.");
            online = config.Bind("Developer", "PrivateHostTestMode", false, "Хост приватной комнаты объявляет режим тестирования. Требуется одна версия мода у всех игроков.");
            shortcut = config.Bind("Developer", "Shortcut", new KeyboardShortcut(KeyCode.F10, KeyCode.LeftControl, KeyCode.LeftShift), "Комбинация открытия терминала Инквизиции.");
            for (int i = 0; i < builds.Length; i++) builds[i] = config.Bind("DeveloperBuilds", "Slot" + (i + 1), "", "Локальный снимок карт Warhammer.");
        }

        /// <summary>
        /// Cards without a GrimdarkCard component are ignored. A card's slot comes from its
        /// marker's Ability value.
        /// </summary>
        internal static void Register(CardInfo card)
        {
            if (!card) return;
            var marker = card.GetComponent<GrimdarkCard>();
            if (marker == null) return;
            int i = (int)marker.Ability;
            // The count goes up only when an empty slot is filled, so registering the same Ability
            // again replaces the card without counting it twice.
            if (!catalog[i]) RegisteredCount++;
            catalog[i] = card;
        }
        internal static CardInfo Registered(Ability id) => Catalog((int)id);
        internal static int RegisteredCount { get; private set; }
        /// <summary>
        /// True only when an instance exists, its open flag is set, access is currently allowed and
        /// the overlay's active page is the admin page.
        /// </summary>
        internal static bool IsOpen => instance && instance.open && Authorized && OverlayInput.Page == OverlayPage.Admin;

        /// <summary>
        /// Offline the developer flag alone is enough. Online the host must also enable test mode,
        /// be master client, have the matching room stamp published, and every player must report
        /// the same version.
        /// </summary>
        private static bool Authorized => developer != null && developer.Value
            && (!Plugin.Online || (online.Value && PhotonNetwork.IsMasterClient && Announced && CompatibleRoom));

        /// <summary>
        /// Actor number and version joined by '/'. For example, master actor 3 gives "3/" followed
        /// by the version string, so a stamp left by an earlier master no longer matches after the
        /// master changes.
        /// </summary>
        private static string HostStamp => $"{PhotonNetwork.MasterClient?.ActorNumber}/{Plugin.Version}";
        private static bool PrivateRoom => Plugin.Online && !PhotonNetwork.CurrentRoom.IsVisible;
        private static bool Announced => PrivateRoom && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomFlag, out var stamp) && stamp is string s && s == HostStamp;
        /// <summary>
        /// Every entry in PlayerList must carry the client flag. One player without it, or with
        /// another version, makes this false and blocks the terminal.
        /// </summary>
        private static bool CompatibleRoom => Plugin.Online && PhotonNetwork.PlayerList.All(p => p.CustomProperties.TryGetValue(ClientFlag, out var v) && Plugin.Version.Equals(v));

        private void OnEnable()
        {
            instance = this;
            // Receive is subscribed only while the component is enabled. OnDisable removes it and
            // clears the shared instance reference only if it still points here.
            PhotonNetwork.NetworkingClient.EventReceived += Receive;
        }

        private void OnDisable()
        {
            PhotonNetwork.NetworkingClient.EventReceived -= Receive;
            OverlayInput.Close(OverlayPage.Admin);
            if (instance == this) instance = null;
        }

        private void Update()
        {
            // Handshake runs at most every 0.7 seconds of unscaled time, so it keeps working while
            // game time is paused.
            if (Plugin.Online && Time.unscaledTime >= nextHandshake)
            {
                nextHandshake = Time.unscaledTime + 0.7f;
                var me = PhotonNetwork.LocalPlayer;
                // The property is written only when it is missing or differs, which avoids sending
                // a network update every handshake.
                if (!me.CustomProperties.TryGetValue(ClientFlag, out var f) || !Plugin.Version.Equals(f))
                {
                    me.SetCustomProperties(new Hashtable { { ClientFlag, Plugin.Version } });
                }
                if (PhotonNetwork.IsMasterClient)
                {
                    // An empty string is written when test mode is off, so a stamp published
                    // earlier is withdrawn rather than left behind.
                    string expected = PrivateRoom && developer.Value && online.Value ? HostStamp : "";
                    if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomFlag, out var actual) || !expected.Equals(actual))
                    {
                        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RoomFlag, expected } });
                    }
                }
            }
            // Checked every frame, so losing authorization, for example when a player with another
            // version joins, closes the terminal right away.
            if (!Authorized) { open = false; OverlayInput.Close(OverlayPage.Admin); return; }
            if (!shortcut.Value.IsDown()) return;
            // The shortcut toggles the terminal. Opening only succeeds when OverlayInput grants
            // the admin page, otherwise open stays false.
            if (IsOpen) CloseTerminal();
            else if (OverlayInput.Open(OverlayPage.Admin)) open = true;
        }

        private void CloseTerminal() { open = false; OverlayInput.Close(OverlayPage.Admin); }

        private static bool apiReady;
        private static MethodInfo find, clearBar, fullReset, cardStart, cardApply, addBar;
        private static FieldInfo cardPlayer;
        private static object nativeCards, nativeBar;

        /// <summary>
        /// Resolves all reflected members once. apiReady is set only after the required checks
        /// pass, so a failed attempt throws and is tried again on the next deck edit.
        /// </summary>
        private static void ConnectNative()
        {
            if (apiReady) return;
            var cardsType = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == "ModdingUtils")?.GetType("ModdingUtils.Utils.Cards");
            var barType = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == "ModdingUtils")?.GetType("ModdingUtils.Utils.CardBarUtils");
            // Both ModdingUtils types are required, and missing ones abort every deck action
            // through Execute's catch.
            if (cardsType == null || barType == null) throw new InvalidOperationException("Требуется ModdingUtils 0.4.8.");
            cardStart = AccessTools.Method(typeof(ApplyCardStats), "Start", Type.EmptyTypes);
            cardApply = AccessTools.Method(typeof(ApplyCardStats), "ApplyStats", Type.EmptyTypes);
            cardPlayer = AccessTools.Field(typeof(ApplyCardStats), "playerToUpgrade");
            addBar = AccessTools.Method(cardsType, "SilentAddToCardBar", new[] { typeof(int), typeof(CardInfo), typeof(string), typeof(float), typeof(float) });
            find = AccessTools.Method(cardsType, "GetCardWithObjectName", new[] { typeof(string) });
            clearBar = AccessTools.Method(barType, "PlayersCardBar", new[] { typeof(Player) });
            fullReset = AccessTools.Method(typeof(Player), "FullReset", Type.EmptyTypes);
            nativeCards = AccessTools.Field(cardsType, "instance")?.GetValue(null);
            nativeBar = AccessTools.Field(barType, "instance")?.GetValue(null);
            // addBar and nativeBar are not required. PlayerBar returns null without a bar
            // instance, and Assign checks addBar before calling it.
            if (cardStart == null || cardApply == null || cardPlayer == null || find == null || clearBar == null || fullReset == null || nativeCards == null)
                throw new InvalidOperationException("Обнаружена несовместимая версия API карт.");
            apiReady = true;
        }

        /// <summary>
        /// Edits need a live player who is still listed by PlayerManager, an active combat, and no
        /// card pick in progress.
        /// </summary>
        private static bool Available(Player p) => Combat.Alive(p) && Combat.Active && PlayerManager.instance && PlayerManager.instance.players.Contains(p) && (!CardChoice.instance || !CardChoice.instance.IsPicking);

        /// <summary>
        /// Returns whether the command ran (offline) or was handed to Photon (online). A true
        /// result online does not mean the remote edit succeeded.
        /// </summary>
        internal static bool Submit(Player target, AdminAction action, int id = 0, int amount = 1, string[] build = null)
        {
            if (!Authorized || !Available(target)) return false;
            // Deck actions (values 0–3: grant, remove, clear, load) carry the caller's view of the
            // deck so Execute can reject the edit if the deck changed before it runs.
            var old = (int)action <= 3 ? Deck(target) : Array.Empty<string>();
            // Payload layout is point, target view ID, action, id, amount, expected deck, build.
            // Receive checks exactly these seven slots and types.
            var data = new object[] { Plugin.Point, target.data.view.ViewID, (int)action, id, amount, old, build ?? Array.Empty<string>() };
            if (!Plugin.Online) return Execute(target, action, id, amount, old, (string[])data[6]);
            // The reliable event goes to every client in the room, the master included.
            return PhotonNetwork.RaiseEvent(ActionEvent, data, new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        }


        private void Receive(EventData evt)
        {
            // Spawn diagnostics are accepted only by an authorized host in an online game, and
            // only when the reply's Point matches this client's.
            if (evt.Code == SpawnResultEvent)
            {
                if (!Authorized || !Plugin.Online) return;
                if (!(evt.CustomData is object[] res) || res.Length != 3 || !(res[0] is int resultPoint)
                    || resultPoint != Plugin.Point || !(res[1] is int targetId) || !(res[2] is string text) || text.Length > 280) return;
                var owner = Combat.Find(targetId);
                // Text is shown only if the sender owns the reported player's view, so another
                // client cannot report on behalf of that player.
                if (owner && owner.data.view.OwnerActorNr == evt.Sender)
                    Report($"Диагностика игрока {owner.playerID + 1} · {text}");
                return;
            }
            // An action is executed only when it comes from the current master, the room is
            // announced and version-compatible, and each payload slot has the expected type. The
            // action must lie within 0–18 and Point must match.
            if (evt.Code != ActionEvent || !Announced || !CompatibleRoom || evt.Sender != PhotonNetwork.MasterClient?.ActorNumber || !(evt.CustomData is object[] data) || data.Length != 7
                || !(data[0] is int point) || point != Plugin.Point || !(data[1] is int viewId)
                || !(data[2] is int rawAction) || rawAction is < 0 or > 18 || !(data[3] is int id)
                || !(data[4] is int amount) || !(data[5] is string[] expected) || !(data[6] is string[] build)) return;
            var target = Combat.Find(viewId);
            // An unknown or dataless target is logged and dropped without changing anything.
            if (!target || !target.data) { log.LogWarning($"[Инквизиция] Команда {rawAction} отклонена: игрок {viewId} недоступен."); return; }
            var action = (AdminAction)rawAction;
            Execute(target, action, id, amount, expected, build);
            // After a Spawn, the client owning the target player, unless it is the master, sends
            // the last spawn result back to the sender. It is cut to 280 characters so it passes
            // the length check in the spawn-result branch.
            if (action == AdminAction.Spawn && Combat.Owns(target) && !PhotonNetwork.IsMasterClient)
            {
                var result = CombatState.LastSpawnResult;
                PhotonNetwork.RaiseEvent(SpawnResultEvent, new object[] { point, viewId, result.Substring(0, Mathf.Min(result.Length, 280)) }, new RaiseEventOptions { TargetActors = new[] { evt.Sender } }, SendOptions.SendReliable);
            }
        }


        /// <summary>
        /// Gives the name used for every deck comparison. Clones are mapped to their source card,
        /// and Grimdark cards are mapped to the registered catalog card's object name, so copies of
        /// one ability compare equal.
        /// </summary>
        private static string CardName(CardInfo card)
        {
            var source = card.sourceCard ? card.sourceCard : card;
            var marker = source.GetComponent<GrimdarkCard>();
            if (marker != null)
            {
                var perk = Registered(marker.Ability);
                if (perk) return perk.gameObject.name;
            }
            return source.gameObject.name;
        }
        /// <summary>
        /// Null entries are skipped and order is kept. Execute compares this sequence with the
        /// expected snapshot element by element.
        /// </summary>
        private static string[] Deck(Player p) => p.data.currentCards.Where(c => c).Select(CardName).ToArray();

        /// <summary>
        /// Counts copies by CardName, not by reference, so clones and the registered card count as
        /// the same card.
        /// </summary>
        private static int Owned(CardInfo card, Player p) => p.data.currentCards.Count(c => c && CardName(c) == CardName(card));
        private static CardInfo Catalog(int i) => i < 0 || i >= catalog.Length ? null : catalog[i];

        /// <summary>
        /// Runs one action locally. Errors thrown anywhere inside are caught and turned into a
        /// false result plus an error line in the feedback and log.
        /// </summary>
        private static bool Execute(Player p, AdminAction action, int id, int count, string[] expected, string[] build)
        {
            try
            {
                // Rejects oversized payloads before any work. Neither array may exceed 256
                // entries, and no build key may be null or longer than 192 characters.
                if (!p || !p.data || expected.Length > MaxBuild || build.Length > MaxBuild || build.Any(key => key == null || key.Length > 192)) return false;

                if ((int)action <= 3)
                {
                    // A mismatch means the deck changed between sending and running. The throw
                    // lands in the catch below, so nothing is edited.
                    if (!expected.SequenceEqual(Deck(p))) throw new InvalidOperationException("Колода уже изменилась. Повторите операцию.");
                    ConnectNative();
                    EditDeck(p, action, id, count, build);
                }
                else if (action == AdminAction.Heal) { p.data.health = p.data.maxHealth; }
                else if (action == AdminAction.Purge && !Combat.Owns(p))
                {
                    var state = Combat.Attach(p);
                    state.CleanupAdminObjects(Ability.Count);
                    state.ResetState(false, false);
                    state.RefreshAdminBuild();
                }
                else if (Combat.Owns(p) && !Combat.Attach(p).DeveloperAction(action, id))
                {
                    Report("Действие недоступно для текущего игрока или состояния."); return false;
                }

                // Only grant and remove with a registered id get the card title appended to the
                // report.
                string ability = (int)action is 0 or 1 && Catalog(id) ? " · " + Progression.Title((Ability)id) : "";
                Report($"Игрок {p.playerID + 1} · {actionNames[(int)action]}{ability}");
                return true;
            }
            catch (Exception error)
            {
                // GetBaseException unwraps reflection wrappers, so the message from the invoked
                // game method is shown instead of the TargetInvocationException text.
                string message = error.GetBaseException().Message;
                if (instance) instance.feedback = "Ошибка: " + message;
                log.LogError($"[Инквизиция] {action}, игрок {p.playerID}: {error}");
                return false;
            }
        }

        /// <summary>
        /// Applies a deck action and rolls back to the previous deck if applying fails. Health is
        /// saved first and restored afterwards, because rebuilding and resetting the player changes
        /// it.
        /// </summary>
        private static void EditDeck(Player player, AdminAction action, int id, int count, string[] build)
        {
            var state = Combat.Attach(player);
            float health = player.data.health;
            var before = player.data.currentCards.Where(c => c).ToArray();
            var candidate = Catalog(id);

            if (action == AdminAction.Grant)
            {
                // Grants need a registered card and 1 to 10 copies that keep the deck within 256
                // cards. For example, 250 cards plus 7 copies is 257 and is refused. A card
                // without allowMultiple needs exactly one copy and none already owned.
                if (!candidate || count < 1 || count > 10 || before.Length + count > MaxBuild
                    || (!candidate.allowMultiple && (count != 1 || Owned(candidate, player) > 0)))
                    throw new InvalidOperationException("Карта не допускает такое число экземпляров.");
                try { for (int i = 0; i < count; i++) Assign(player, candidate); }
                catch
                {
                    // If an Assign fails midway, the cards added so far are rebuilt back to the
                    // original list before the error is rethrown.
                    var partial = player.data.currentCards.Where(c => c).ToArray();
                    if (partial.Length != before.Length) Rebuild(player, state, partial, before);
                    // The lower bound of 0.01 keeps a deck edit from leaving the player at zero
                    // health.
                    player.data.health = Mathf.Clamp(health, 0.01f, player.data.maxHealth);
                    throw;
                }
            }
            else
            {
                CardInfo[] keep;
                if (action == AdminAction.Remove)
                {
                    // Removes the last matching copy. For deck [A, B, A], removing A picks index 2
                    // and keeps [A, B].
                    int index = Array.FindLastIndex(before, c => candidate && CardName(c) == CardName(candidate));
                    if (index < 0) throw new InvalidOperationException("У игрока нет этой карты.");
                    keep = before.Where((_, i) => i != index).ToArray();
                }
                else if (action == AdminAction.Load)
                {
                    // Load keeps the player's current non-Grimdark cards and appends the
                    // snapshot's cards, skipping archived names. A key that does not resolve to a
                    // Grimdark card aborts the whole load.
                    keep = before.Where(c => !c.GetComponent<GrimdarkCard>()).Concat(build.Where(key => !IsArchivedCardName(key)).Select(key =>
                    {
                        var resolved = Resolve(key);
                        if (!resolved || !resolved.GetComponent<GrimdarkCard>()) throw new InvalidOperationException("Снимок содержит неизвестную карту.");
                        return resolved;
                    })).ToArray();
                }
                else keep = Array.Empty<CardInfo>();

                // Duplicate names are allowed only when the first card of the group has
                // allowMultiple.
                if (keep.Length > MaxBuild || keep.GroupBy(CardName).Any(g => g.Count() > 1 && !g.First().allowMultiple))
                    throw new InvalidOperationException("Снимок превышает лимит или содержит запрещённые повторы.");
                // Both lists are re-resolved by name through ModdingUtils, so Rebuild and Assign
                // work with the registered cards rather than clones held by the player.
                before = before.Select(c => Resolve(CardName(c))).ToArray();
                keep = keep.Select(c => Resolve(CardName(c))).ToArray();
                try { Rebuild(player, state, before, keep); }
                catch
                {
                    // On failure the player is rebuilt from an empty list back to the original
                    // cards, so removal hooks are not run a second time.
                    Rebuild(player, state, Array.Empty<CardInfo>(), before);
                    player.data.health = Mathf.Clamp(health, 0.01f, player.data.maxHealth);
                    throw;
                }
            }
            player.data.health = Mathf.Clamp(health, 0.01f, player.data.maxHealth);
            // Runs only on success. Both failure paths rethrow before reaching it.
            state.RefreshAdminBuild();
        }
        /// <summary>
        /// Strips the trailing "(Clone)" (7 characters) only from names starting with "__Grimdark".
        /// For example, "__GrimdarkX(Clone)" becomes "__GrimdarkX", and other names pass through
        /// unchanged.
        /// </summary>
        private static string SavedCardKey(string name) => name.StartsWith("__Grimdark", StringComparison.Ordinal)
            && name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7) : name;

        internal static bool IsArchivedCardName(string name) => archivedCardNames.Value.Contains(SavedCardKey(name));

        /// <summary>
        /// Requires ConnectNative to have run, because find and nativeCards are filled there.
        /// Unknown names throw instead of returning null.
        /// </summary>
        private static CardInfo Resolve(string name)
        {
            var card = (CardInfo)find.Invoke(nativeCards, new object[] { SavedCardKey(name) });
            if (!card) throw new InvalidOperationException("Карта не зарегистрирована: " + name);
            return card;
        }
        /// <summary>
        /// True only while Assign is applying a card's stats. The finally block resets it even when
        /// applying throws.
        /// </summary>
        internal static bool ApplyingCard { get; private set; }

        /// <summary>
        /// Applies a card the way ROUNDS does by running ApplyCardStats on a temporary inactive
        /// copy. It then swaps the appended entry for the given card so the deck holds the
        /// registered card and not the copy that is destroyed.
        /// </summary>
        private static void Assign(Player p, CardInfo card)
        {
            int before = p.data.currentCards.Count;
            GameObject helper = UnityEngine.Object.Instantiate(card.gameObject);
            // The copy is deactivated right away and its Start is invoked by reflection below, so
            // the player is set only after Start has run.
            helper.SetActive(false);
            ApplyingCard = true;
            try
            {
                var apply = helper.GetComponentInChildren<ApplyCardStats>(true);
                cardStart.Invoke(apply, Array.Empty<object>());
                cardPlayer.SetValue(apply, p);
                cardApply.Invoke(apply, Array.Empty<object>());
                // Exactly one new entry must appear. Any other count throws, and the caller's
                // rollback runs.
                if (p.data.currentCards.Count != before + 1) throw new InvalidOperationException("ROUNDS не добавил карту.");
                p.data.currentCards[before] = card;
                // The card bar is updated only when both the reflected method and the player's bar
                // are found. Otherwise the stats still apply without a bar entry.
                if (addBar != null && PlayerBar(p)) addBar.Invoke(null, new object[] { p.playerID, card, "", 0f, 0f });
            }
            finally
            {
                ApplyingCard = false;
                UnityEngine.Object.Destroy(helper);
            }
        }

        /// <summary>
        /// Rebuilds a player from scratch. It runs removal hooks for cards in old that are not in
        /// remaining, fully resets the player, then reapplies every card in remaining in order.
        /// </summary>
        private static void Rebuild(Player p, CombatState state, CardInfo[] old, CardInfo[] remaining)
        {
            // Works as a multiset difference by name. For old [A, A, B] and remaining [A], the
            // first A uses up the single wanted A, while the second A and B count as removed.
            var wanted = remaining.Select(CardName).ToList();
            foreach (var card in old)
            {
                if (!wanted.Remove(CardName(card)))
                {
                    var marker = card.GetComponent<GrimdarkCard>();
                    // Grimdark side objects and allies are cleared only when no copy of that card
                    // stays. In the example above, the second A runs its card removal hook but
                    // keeps its objects, while B clears them.
                    if (marker != null && !remaining.Any(c => CardName(c) == CardName(card)))
                    {
                        state.CleanupAdminObjects(marker.Ability);
                        BattleAlly.Clear(p, marker.Ability);
                    }
                    if (card.GetComponent<CustomCard>() is { } custom)
                    {
                        var gun = p.data.weaponHandler.gun;
                        custom.OnRemoveCard(p, gun, gun.GetComponentInChildren<GunAmmo>(), p.data, p.data.healthHandler, p.GetComponent<Gravity>(), p.data.block, p.data.stats);
                    }
                }
            }

            // State and player are reset before the card list is cleared, so every remaining card
            // is reapplied to a clean base through Assign.
            state.ResetState(false, true);
            fullReset.Invoke(p, Array.Empty<object>());
            p.data.currentCards.Clear();
            PlayerBar(p)?.ClearBar();
            foreach (var card in remaining) Assign(p, card);
        }

        private static CardBar PlayerBar(Player player)
        {
            // Returns null when the bar instance is missing or the reflected lookup throws an
            // index or null error, so callers can treat the bar as optional.
            try { return nativeBar == null ? null : clearBar.Invoke(nativeBar, new object[] { player }) as CardBar; }
            catch (TargetInvocationException e) when (e.InnerException is IndexOutOfRangeException or NullReferenceException) { return null; }
        }

        /// <summary>
        /// Writes to the on-screen feedback only when an instance exists. The log line is always
        /// written.
        /// </summary>
        private static void Report(string message)
        {
            if (instance) instance.feedback = message;
            log.LogInfo("[Инквизиция] " + message);
        }


        /// <summary>
        /// feedback is the status line at the bottom of the window. Report, Execute and Run all
        /// overwrite it.
        /// </summary>
        private string feedback = "", search = "";
        /// <summary>
        /// -1 means no choice for playerId, faction, rarity and confirmPlayer. confirmPlayer holds
        /// the player awaiting a second click to clear all cards.
        /// </summary>
        private int playerId = -1, faction = -1, rarity = -1, copies = 1, confirmPlayer = -1;
        private bool open;
        /// <summary>
        /// nextAction throttles Run, and nextHandshake paces the property handshake in Update. Both
        /// use unscaled time.
        /// </summary>
        private float nextAction, nextHandshake;
        private GUIStyle heading, body, button, field;
        private int tab, type, selected, slot;
        private Vector2 catalogScroll, detailScroll, playerScroll;
        private static readonly Color gold = new Color(.79f, .58f, .27f);
        private static readonly Color steel = new Color(.07f, .078f, .091f, .99f);
        private static readonly Color seal = new Color(.76f, .18f, .21f);

        /// <summary>
        /// The banner is drawn for every client while the room is announced, even when the terminal
        /// is closed. The window itself is drawn only when IsOpen.
        /// </summary>
        void OnGUI()
        {
            if (!open && !Announced) return;
            Styles();
            if (Announced)
            {
                var banner = new Rect(Screen.width / 2f - 191, 6, 382, 28);
                CollectionScreen.Fill(banner, new Color(.25f, .045f, .061f, .93f));
                GUI.Label(new Rect(banner.x + 8, banner.y + 2, banner.width - 16, 24), "ТЕСТОВЫЙ МАТЧ · Хост может изменять карты", body);
            }
            if (!IsOpen) return;
            var input = Event.current;
            // Escape is consumed here so it closes the terminal without also reaching other
            // handlers.
            if (input.type == EventType.KeyDown && input.keyCode == KeyCode.Escape) { CloseTerminal(); input.Use(); return; }
            // The window is at most 990 by 705 and shrinks with the screen, leaving a 12-pixel
            // side margin and 70 pixels vertically.
            float w = Mathf.Min(990, Screen.width - 24), h = Mathf.Min(705, Screen.height - 70);
            var r = new Rect((Screen.width - w) / 2, (Screen.height - h) / 2 + 12, w, h);
            CollectionScreen.Fill(r, steel);
            CollectionScreen.Fill(new Rect(r.x, r.y, w, 3), gold);
            CollectionScreen.Fill(new Rect(r.x, r.yMax - 3, w, 3), gold);
            CollectionScreen.Fill(new Rect(r.x + 14, r.y + 14, 3, 42), seal);
            GUI.Label(new Rect(r.x + 24, r.y + 10, w - 130, 32), "✠  ТЕРМИНАЛ ИНКВИЗИЦИИ", heading);
            GUI.Label(new Rect(r.x + 25, r.y + 40, w - 80, 23), Plugin.Online ? "Приватный тестовый матч · доступ хоста" : "Локальный полигон · доступ разработчика", body);
            if (GUI.Button(new Rect(r.xMax - 98, r.y + 15, 83, 28), "Закрыть", button)) CloseTerminal();
            GUILayout.BeginArea(new Rect(r.x + 15, r.y + 69, w - 30, h - 111));
            GUILayout.BeginHorizontal();
            Tab("Карты", 0); Tab("Испытания", 1); Tab("Диагностика призыва", 2);
            GUILayout.EndHorizontal();

            var player = SelectPlayer();
            if (player)
            {
                var gun = player.data.weaponHandler.gun;
                GUILayout.Label($"ОЗ {player.data.health:0.#}/{player.data.maxHealth:0.#}   ·   Урон оружия {gun?.damage:0.00}   ·   Движение {player.data.stats.movementSpeed:0.00}   ·   Карт {player.data.currentCards.Count}", body);
                if (tab == 0) DrawCatalog(player, w, h);
                else
                {
                    detailScroll = GUILayout.BeginScrollView(detailScroll, GUILayout.Height(Mathf.Max(100, h - 221)));
                    if (tab == 1) DrawTools(player); else DrawSummons(player);
                    GUILayout.EndScrollView();
                }
            }
            else GUILayout.Label("Войдите в бой, чтобы выбрать участника.", body);
            GUILayout.EndArea();
            GUI.Label(new Rect(r.x + 15, r.yMax - 35, w - 30, 26), feedback.Length > 0 ? feedback : "Изменения карты доступны живым участникам во время боя.", body);
        }

        /// <summary>
        /// GUI.skin is only usable inside OnGUI, so the styles are built lazily on the first draw
        /// and then reused.
        /// </summary>
        private void Styles()
        {
            if (body != null) return;
            body = new GUIStyle(GUI.skin.label) { font = Localization.HudFont, fontSize = 15, wordWrap = true };
            body.normal.textColor = new Color(.92f, .89f, .83f);
            heading = new GUIStyle(body) { fontSize = 23, fontStyle = FontStyle.Bold };
            heading.normal.textColor = gold;
            button = new GUIStyle(GUI.skin.button) { font = body.font, fontSize = 14 };
            field = new GUIStyle(GUI.skin.textField) { font = body.font, fontSize = 14 };
        }

        private void Tab(string name, int index)
        {
            var color = GUI.color; if (tab == index) GUI.color = gold;
            if (GUILayout.Button(name, button)) { tab = index; detailScroll = Vector2.zero; }
            GUI.color = color;
        }

        /// <summary>
        /// Draws one button per player with data. If the stored playerId no longer matches anyone,
        /// it falls back to the first player and stores that ID.
        /// </summary>
        private Player SelectPlayer()
        {
            if (!PlayerManager.instance) return null;
            var players = PlayerManager.instance.players.Where(p => p && p.data).ToArray();
            if (players.Length == 0) return null;
            playerScroll = GUILayout.BeginScrollView(playerScroll, GUILayout.Height(37));
            GUILayout.BeginHorizontal();
            foreach (var p in players)
            {
                var color = GUI.color; if (playerId == p.playerID) GUI.color = gold;
                if (GUILayout.Button($"Игрок {p.playerID + 1} · команда {p.teamID + 1}", button, GUILayout.ExpandWidth(false))) { playerId = p.playerID; confirmPlayer = -1; }
                GUI.color = color;
            }
            GUILayout.EndHorizontal(); GUILayout.EndScrollView();
            var selected = players.FirstOrDefault(p => p.playerID == playerId) ?? players[0];
            playerId = selected.playerID;
            return selected;
        }

        /// <summary>
        /// Draws the filtered card list, the details of the selected card, and the edit and
        /// snapshot buttons for the chosen player.
        /// </summary>
        private void DrawCatalog(Player player, float width, float height)
        {
            GUILayout.BeginHorizontal();
            search = GUILayout.TextField(search, 80, field);
            // Each click moves to the next faction, and the click after the last returns to -1
            // (all factions).
            if (GUILayout.Button(faction < 0 ? "Все фракции" : Progression.Factions[faction].Ru, button)) faction = faction + 1 >= Progression.Factions.Length ? -1 : faction + 1;
            // Rarity goes through tiers 0 to 7, then back to -1 (all).
            if (GUILayout.Button(rarity < 0 ? "Все редкости" : DivineDraft.TierName((Tier)rarity), button)) rarity = rarity >= 7 ? -1 : rarity + 1;
            // Card type filter goes 0 to 3: all, named, tier 6 or higher, and owned by the player.
            if (GUILayout.Button(new[] { "Все карты", "Именные", "Божественные", "Карты игрока" }[type], button)) type = (type + 1) % 4;
            GUILayout.EndHorizontal();

            // Only registered catalog slots are listed. The search text is trimmed and matched
            // against the title ignoring case in the current culture.
            var visible = Enumerable.Range(0, catalog.Length).Where(i =>
            {
                var card = catalog[i]; var spec = Cards.Specs[i];
                return card && (faction < 0 || spec.Faction == faction) && (rarity < 0 || (int)spec.Tier == rarity)
                    && (type != 1 || spec.Named) && (type != 2 || (int)spec.Tier >= 6) && (type != 3 || Owned(card, player) > 0)
                    && (search.Length == 0 || Progression.Title((Ability)i).IndexOf(search.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0);
            }).ToArray();

            GUILayout.BeginHorizontal();
            float paneHeight = Mathf.Max(100, height - 288);
            catalogScroll = GUILayout.BeginScrollView(catalogScroll, GUILayout.Width(width * .43f), GUILayout.Height(paneHeight));
            foreach (int i in visible)
            {
                int count = Owned(catalog[i], player);
                var color = GUI.color; GUI.color = i == selected ? gold : Visuals.TierColor(Cards.Specs[i].Tier);
                if (GUILayout.Button(Progression.Title((Ability)i) + (count > 0 ? $"  ×{count}" : ""), button)) { selected = i; copies = 1; detailScroll = Vector2.zero; }
                GUI.color = color;
            }
            // Owned non-Grimdark cards have no catalog slot, so they are listed as plain labels,
            // and only under the owned filter with no faction or rarity filter.
            if (type == 3 && faction < 0 && rarity < 0) foreach (var special in player.data.currentCards.Where(c => c && !c.GetComponent<GrimdarkCard>() && (search.Length == 0 || c.cardName.IndexOf(search.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0)))
                    GUILayout.Label(special.cardName, body);
            if (visible.Length == 0) GUILayout.Label("Карты по фильтру не найдены.", body);
            GUILayout.EndScrollView();

            detailScroll = GUILayout.BeginScrollView(detailScroll, GUILayout.Height(paneHeight));
            var info = Catalog(selected); var id = (Ability)selected;
            if (info)
            {
                var spec = Cards.Specs[selected];
                GUILayout.Label(Progression.Title(id), heading);
                if (GUILayout.Button("Открыть в Codex Imperialis", button) && CollectionScreen.ShowCard(id, OverlayPage.Admin)) open = false;
                GUILayout.Label(Progression.Factions[spec.Faction].Ru + " · " + DivineDraft.TierName(spec.Tier), body);
                var art = GUILayoutUtility.GetRect(100, 91, GUILayout.Width(100), GUILayout.Height(91));
                if (Event.current.type == EventType.Repaint) Visuals.DrawCollectionArt(art, id);
                foreach (var stat in HeroRules.Buffs(id)) { var converted = stat.Display(); GUILayout.Label(converted.stat + " " + converted.amount, body); }
                GUILayout.Label(HeroRules.Describe(id) + CharacterAmmo.Describe(id) + CombatState.AllyDescription(id), body);
            }
            GUILayout.EndScrollView();
            GUILayout.EndHorizontal();

            // Edit buttons are disabled while the player is unavailable. The previous GUI.enabled
            // value is restored at the end of the method.
            bool interactive = GUI.enabled; GUI.enabled = interactive && Available(player);
            GUILayout.BeginHorizontal();
            if (info && info.allowMultiple)
            {
                if (GUILayout.Button("−", button, GUILayout.Width(30))) copies = Mathf.Max(1, copies - 1);
                GUILayout.Label("×" + copies, body, GUILayout.Width(32));
                if (GUILayout.Button("+", button, GUILayout.Width(30))) copies = Mathf.Min(10, copies + 1);
            }
            if (info && GUILayout.Button("Выдать", button)) Run(player, AdminAction.Grant, selected, info.allowMultiple ? copies : 1);
            if (info && GUILayout.Button("Удалить экземпляр", button)) Run(player, AdminAction.Remove, selected);
            if (GUILayout.Button("Случайная", button))
            {
                // Random picks only cards that may still be granted: multi-copy cards, or single
                // cards not yet owned.
                var legal = visible.Where(i => catalog[i].allowMultiple || Owned(catalog[i], player) == 0).ToArray();
                if (legal.Length > 0) Run(player, AdminAction.Grant, legal[UnityEngine.Random.Range(0, legal.Length)]);
                else feedback = "В фильтре нет карт, которые можно выдать.";
            }
            // Clearing needs two clicks on the same player. Choosing another player in
            // SelectPlayer resets the confirmation.
            if (GUILayout.Button(confirmPlayer == player.playerID ? "Подтвердить очистку" : "Удалить все", button))
            {
                if (confirmPlayer == player.playerID) { Run(player, AdminAction.Clear); confirmPlayer = -1; }
                else confirmPlayer = player.playerID;
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Cycles the slot index 0, 1, 2, then back to 0. The label shows it counting from 1.
            if (GUILayout.Button($"Снимок {slot + 1}/{builds.Length}", button)) slot = (slot + 1) % builds.Length;
            if (GUILayout.Button("Сохранить", button))
            {
                // Only Grimdark cards are saved, because Load keeps the player's other cards from
                // the current deck.
                var names = player.data.currentCards.Where(c => c && c.GetComponent<GrimdarkCard>()).Select(CardName);
                // The "1|" prefix marks a used slot. An empty deck saves "1|", which loads as an
                // empty list and leaves only non-Grimdark cards.
                builds[slot].Value = "1|" + string.Join("|", names);
                Report($"Сохранён снимок {slot + 1} игрока {player.playerID + 1}.");
            }
            if (GUILayout.Button("Загрузить", button))
            {
                if (!builds[slot].Value.StartsWith("1|", StringComparison.Ordinal)) feedback = "Этот снимок пуст.";
                else
                {
                    // Empty segments are dropped, so "1|" gives no keys.
                    var keys = builds[slot].Value.Substring(2).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    // Archived names are counted here only to build the message. Execute drops
                    // them again during Load.
                    int skipped = keys.Count(IsArchivedCardName);
                    if (skipped != 0 && skipped == keys.Length) feedback = "Все карты снимка выведены из активного пула.";
                    else if (Run(player, AdminAction.Load, 0, 1, keys) && skipped != 0) feedback = $"Снимок загружен. Карт из архива пропущено: {skipped}.";
                }
            }
            GUILayout.EndHorizontal(); GUI.enabled = interactive;
        }

        /// <summary>
        /// Draws one button per test action. It adds a selection button for each distinct owned
        /// Grimdark ability that has hero rules, then lists the player's active status IDs.
        /// </summary>
        private void DrawTools(Player p)
        {
            Tool(p, "Восстановить здоровье", AdminAction.Heal); Tool(p, "Сбросить откаты", AdminAction.Cooldowns);
            Tool(p, "Заполнить шкалу ультимейта", AdminAction.Energy); Tool(p, "Основная способность", AdminAction.Primary);
            Tool(p, "Дополнительная способность", AdminAction.Secondary); Tool(p, "Ультимейт по правилам карты", AdminAction.Ultimate);
            Tool(p, "Выстрелить особыми снарядами", AdminAction.Fire); Tool(p, "Проверить трансформацию", AdminAction.Transform);
            Tool(p, "Проверить полёт", AdminAction.Flight); Tool(p, "Телепортировать по прицелу", AdminAction.Teleport);
            // Select with argument -1 asks for the first named character. The loop below passes a
            // concrete ability value instead.
            Tool(p, "Вызвать обычный отряд выбранной карты", AdminAction.Muster); Tool(p, "Очистить временные объекты и эффекты", AdminAction.Purge); Tool(p, "Выбрать первого именного персонажа", AdminAction.Select, -1);
            foreach (var id in p.data.currentCards.Where(c => c).Select(c => c.GetComponent<GrimdarkCard>()).Where(c => c).Select(c => c.Ability).Distinct().Where(id => HeroRules.TryGet(id, out _))) Tool(p, Progression.Title(id), AdminAction.Select, (int)id);
            var state = p.GetComponent<CombatState>();
            // An empty status list shows the "none" word through DefaultIfEmpty.
            if (state != null) GUILayout.Label("Состояния · " + string.Join(", ", state.StatusIds().Select(i => BattleSystems.Ru[i]).DefaultIfEmpty("нет")), body);
        }

        /// <summary>
        /// The Spawn argument is passed as the id of the action. The list below shows the allies
        /// BattleAlly currently reports for the player, against a display cap of 4.
        /// </summary>
        private void DrawSummons(Player p)
        {
            Tool(p, "Призвать криговца", AdminAction.Spawn, 1); Tool(p, "Призвать кадианца", AdminAction.Spawn, 0);
            Tool(p, "Призвать гормоганта", AdminAction.Spawn, 2);
            Tool(p, "Призвать некронского воина", AdminAction.Spawn, 10);
            Tool(p, "Призвать дрона Тау", AdminAction.Spawn, 7); Tool(p, "Призвать Кастелана", AdminAction.Spawn, 9);
            Tool(p, "Удалить всех союзников игрока", AdminAction.ClearAllies);
            var allies = BattleAlly.Inspect(p);
            GUILayout.Label($"Активные боты · {allies.Length}/4", heading);
            foreach (var ally in allies)
            {
                string target = ally.Target ? $"игрок {ally.Target.playerID + 1}" : "нет";
                GUILayout.Label($"{UnitName(ally.Kind)} · {ally.HitPoints:0} ОЗ · {ally.AiState} · цель {target}", body);
            }
            GUILayout.Label(CombatState.LastSpawnResult, body);
        }

        /// <summary>
        /// Indexed by the AllyKind integer value, so entry order must follow that enum.
        /// </summary>
        private static string UnitName(AllyKind kind) => new[] { "Кадианец", "Криговец", "Гормогант", "Бессмертный", "Космодесантник", "Личгвардеец", "Орк-ноб", "Дрон Тау", "Щитовой дрон", "Кастелан", "Некронский воин" }[(int)kind];

        /// <summary>
        /// Each tool button is disabled while the player is unavailable, and the caller's
        /// GUI.enabled value is restored afterwards.
        /// </summary>
        private void Tool(Player p, string name, AdminAction action, int arg = 0)
        {
            bool enabled = GUI.enabled; GUI.enabled = enabled && Available(p);
            if (GUILayout.Button(name, button)) Run(p, action, arg);
            GUI.enabled = enabled;
        }

        /// <summary>
        /// Shared entry for every UI command. It drops clicks within 0.27 seconds of the last one
        /// and returns Submit's result.
        /// </summary>
        private bool Run(Player p, AdminAction action, int arg = 0, int count = 1, string[] build = null)
        {
            if (Time.unscaledTime < nextAction) return false;
            nextAction = Time.unscaledTime + .27f;
            // Online the text is preset because the result arrives later. Offline it starts empty
            // so Execute's own report or error can fill it.
            feedback = Plugin.Online ? "Команда передана в тестовую комнату." : "";
            bool sent = Submit(p, action, arg, count, build);
            // The rejection text appears only when nothing else wrote feedback, for example when
            // Submit's access checks fail offline or Execute returns early on its size checks.
            if (!sent && feedback.Length == 0) feedback = "Команда отклонена.";
            return sent;
        }
    }
}
