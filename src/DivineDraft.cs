/*
 * Decides which mod cards a player may be offered, picks each draft card by rarity weight, and
 * temporarily rescales a mod card's stat bonuses while the game applies them. All rules live in
 * one 14-integer array: offline it is built from local config, and online the master client
 * publishes it as a room property that every client reads back. Bind must run before any rule is
 * read, because the local rules come from the config entries it creates. The draft postfix sorts
 * each candidate card into a rarity group and draws a group from the weights. When no mod card is
 * chosen, it falls back to the library's own draw over the remaining cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using InControl;
using Photon.Pun;
using Photon.Realtime;
using UnboundLib;
using UnboundLib.Cards;
using ModdingUtils.Extensions;
using UnityEngine;
using UnityEngine.UI;

namespace CyroTix
{
    internal static class DivineDraft
    {
        /// <summary>
        /// Room custom-property key under which the master client publishes the rules array.
        /// </summary>
        private const string RoomRule = "grimdark.draft.rules.v2";
        /// <summary>
        /// Each absolute card is drawn with odds of one in this many when ordinary god tiers are
        /// also available; with one absolute that is 1 in 1,000,000.
        /// </summary>
        internal const int AbsoluteOdds = 1000000;
        /// <summary>
        /// One percentage entry per drafted tier, read only when the preset is custom.
        /// </summary>
        private static readonly ConfigEntry<float>[] percentages = new ConfigEntry<float>[7];
        /// <summary>
        /// Indexed by the Tier value; the eighth entry belongs to the absolute tier, which has no
        /// percentage entry.
        /// </summary>
        private static readonly string[] tierLabels = { "Обычная", "Необычная", "Редкая", "Эпическая",
            "Легендарная", "Мифическая", "Божественная", "Абсолютная" };
        private static readonly string[] presetLabels = { "Сбалансированный", "Война легенд", "Война богов", "Свой" };
        private static ConfigEntry<int> preset;
        private static ConfigEntry<float> packShare;
        private static ConfigEntry<bool> allow;
        private static ConfigEntry<bool> cap;
        private static ConfigEntry<bool> ultimate;
        private static ConfigEntry<bool> testing;
        private static ConfigEntry<int> maximum;
        private static ConfigEntry<float> strength;
        private static ConfigEntry<float> effects;
        private static ConfigEntry<string> forced;
        private static string lastSent;
        /// <summary>
        /// Persisted once the matching absolute card is first taken in a real pick, so CanReveal
        /// can unhide it.
        /// </summary>
        private static ConfigEntry<bool> darkKingDiscovered;
        private static ConfigEntry<bool> humanityDiscovered;
        internal static string TierName(Tier tier) { return tierLabels[(int)tier]; }
        /// <summary>
        /// Rules slots 6 to 12 hold the seven tier weights.
        /// </summary>
        internal static int[] CurrentWeights { get { return Rules.Skip(6).Take(7).ToArray(); } }
        /// <summary>
        /// In hundredths of a percent, so 5000 means a 50% chance of drawing from the mod pool.
        /// </summary>
        internal static int MixPercent { get { return Rules[5]; } }
        /// <summary>
        /// Zero means no cap on divine cards.
        /// </summary>
        internal static int GodLimit { get { return Rules[2]; } }

        private static MethodInfo nativeEligibility;
        private static object nativeEligibilityOwner;
        /// <summary>
        /// Asks ModdingUtils whether the picker may take the card, and returns true whenever that
        /// check cannot be reached or throws, so a missing library never blocks cards.
        /// </summary>
        private static bool AllowedByGame(Player picker, CardInfo card)
        {
            if (!picker) { return true; }
            if (nativeEligibility == null)
            {
                // Looks the type up by reflection on first use and caches the method and
                // singleton; if the type is absent, nothing is cached and the lookup repeats on
                // the next call.
                Type cards = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "ModdingUtils")
                    ?.GetType("ModdingUtils.Utils.Cards");
                if (cards == null) { return true; }
                nativeEligibility = AccessTools.Method(cards, "PlayerIsAllowedCard", new[] { typeof(Player), typeof(CardInfo) });
                nativeEligibilityOwner = AccessTools.Field(cards, "instance")?.GetValue(null);
            }
            if (nativeEligibility == null || nativeEligibilityOwner == null) { return true; }
            try { return nativeEligibility.Invoke(nativeEligibilityOwner, new object[] { picker, card }) is bool value && value; }
            catch (TargetInvocationException) { return true; }
        }

        /// <summary>
        /// Bit 13 (8192) is reserved for the named-card flag, so factions 13 and up shift one bit
        /// higher: faction 12 maps to 4096 and faction 13 maps to 16384.
        /// </summary>
        internal static int FactionBit(int faction) { return 1 << (faction < 13 ? faction : faction + 1); }

        /// <summary>
        /// A card is offered when its deck is active and its faction bit is set in rules[13]. Named
        /// cards also need bit 8192, and god cards need divine cards enabled. Absolute cards ignore
        /// the per-player cap; other gods pass only while owned is below rules[2], or when rules[2]
        /// is zero.
        /// </summary>
        internal static bool IsOffered(Ability id, int ownedGods, int[] rules)
        {
            CardSpec spec = Cards.Specs[(int)id];
            return ActiveDeck.Includes(id) && (rules[13] & FactionBit(spec.Faction)) != 0 &&
                (!spec.Named || (rules[13] & 8192) != 0)
                && (!IsGod(id) ||
                    (rules[0] != 0 && (IsAbsolute(id) || rules[2] == 0 || ownedGods < rules[2])));
        }

        /// <summary>
        /// Returns one flag per ability index 0 to 206, telling whether that card could be offered
        /// to the picker now.
        /// </summary>
        internal static bool[] AvailableCards(Player picker)
        {
            int[] rules = Rules;
            // Only divine cards count toward the cap, so absolute cards held do not use it up.
            int owned = picker
                ? picker.data.currentCards.Count(c => IsDivine(Id(c)))
                : 0;
            // When the card choice has a card list, a card must also be in it; with no list, this
            // filter is skipped.
            HashSet<Ability> pool = CardChoice.instance && CardChoice.instance.cards != null &&
                CardChoice.instance.cards.Length != 0
                ? new HashSet<Ability>(CardChoice.instance.cards.Select(Id)) : null;
            return Enumerable.Range(0, (int)Ability.Count).Select(i =>
            {
                Ability id = (Ability)i;
                CardInfo card = AdminTerminal.Registered(id);
                // Without a picker, ownership and game-eligibility checks fall away; with one, a
                // card already held is excluded unless it allows duplicates.
                return card && (pool == null || pool.Contains(id)) &&
                    IsOffered(id, owned, rules) &&
                    (!picker || card.allowMultiple ||
                        !picker.data.currentCards.Any(c => Id(c) == id)) &&
                    AllowedByGame(picker, card);
            }).ToArray();
        }

        internal static bool DarkKingDiscovered { get { return darkKingDiscovered?.Value ?? false; } }
        internal static bool IsAbsolute(Ability id) { return id == Ability.DarkKing || id == Ability.DarkAgeHumanity; }
        /// <summary>
        /// Non-absolute cards are always revealable; the two absolute cards stay hidden until their
        /// codex flag is set.
        /// </summary>
        internal static bool CanReveal(Ability id)
        {
            return id == Ability.DarkKing ? DarkKingDiscovered
                : id == Ability.DarkAgeHumanity ? (humanityDiscovered?.Value ?? false) : true;
        }
        internal static bool NaturalSelection
        {
            // Offline, a pick counts only while the local test override is off, so forced test
            // cards never unlock codex entries.
            get { return CardChoice.instance && CardChoice.instance.IsPicking && (Plugin.Online || testing?.Value != true); }
        }
        internal static void DiscoverAbsolute(Player player, Ability id)
        {
            ConfigEntry<bool> value = id == Ability.DarkKing ? darkKingDiscovered : humanityDiscovered;
            // Records discovery only for a player this client owns, during a counted pick, not
            // while the admin terminal applies a card, and only once.
            if (!Combat.Owns(player) || !NaturalSelection || AdminTerminal.ApplyingCard || value == null || value.Value) { return; }
            value.Value = true;
            // Saves immediately when the config file does not save on set by itself.
            if (!value.ConfigFile.SaveOnConfigSet) { value.ConfigFile.Save(); }
        }
        internal static bool IsDivine(Ability id)
        {
            // Relies on enum order: every id from Horus through Corax, plus the three listed
            // extras.
            return (id >= Ability.Horus && id <= Ability.Corax) || id == Ability.HorusAscended ||
                id == Ability.Thunderfang || id == Ability.Crookeye;
        }
        internal static bool IsGod(Ability id) { return IsDivine(id) || IsAbsolute(id); }
        /// <summary>
        /// Online, a room value that is not a 14-element int array is ignored in favour of built-in
        /// defaults: divine cards on, cap 1, strength 100, ultimates on, 50% mix, the first preset,
        /// and every mask bit 0 to 14 set.
        /// </summary>
        private static int[] Rules
        {
            get
            {
                if (!Plugin.Online) { return LocalRules(); }
                object stored;
                if (PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomRule, out stored) &&
                    stored is int[] rules && rules.Length == 14) { return rules; }
                return new[] { 1, 10, 1, 100, 1, 5000 }.Concat(DraftSampler.Presets[0]).Concat(new[] { 0x7fff }).ToArray();
            }
        }

        private static int[] LocalRules()
        {
            // Presets 0 to 2 use fixed weights; any other value normalizes the seven custom
            // percentages.
            int[] weights = preset.Value >= 0 && preset.Value <= 2
                ? DraftSampler.Presets[preset.Value]
                : DraftSampler.Normalize(percentages.Select(p => (double)p.Value).ToArray());
            // Layout: 0 divine enabled, 1 the seventh weight, 2 cap (clamped 1 to 10, or 0 when
            // off), 3 strength times 100 (25 to 200), 4 ultimates, 5 mix share times 100 (0 to
            // 10000), 6 to 12 weights, 13 draft mask.
            return new[] { allow.Value ? 1 : 0, weights[6], cap.Value ? Mathf.Clamp(maximum.Value, 1, 10) : 0,
                Mathf.RoundToInt(Mathf.Clamp(strength.Value, 0.25f, 2f) * 100f), ultimate.Value ? 1 : 0,
                Mathf.RoundToInt(Mathf.Clamp(packShare.Value, 0f, 100f) * 100f) }
                .Concat(weights).Concat(new[] { Plugin.LocalDraftMask }).ToArray();
        }

        /// <summary>
        /// Ranks non-god cards in the active decks and rewrites their tiers. Cards with hero rules
        /// are sorted strongest first and cards without them weakest first, then named lists
        /// override the results.
        /// </summary>
        internal static void AssignTiers()
        {
            float Rating(Ability id)
            {
                // Regeneration weighs triple, spread and 'e' bonuses count against the card at
                // 0.45, health counts at 0.8, and everything else at face value.
                float base_ = HeroRules.Buffs(id).Sum(x =>
                    x.Kind == 'g' ? x.Amount * 3f :
                    (x.Kind == 's' || x.Kind == 'e' ? -x.Amount * 0.45f :
                        x.Amount * (x.Kind == 'h' ? 0.8f : 1f)));
                if (!HeroRules.TryGet(id, out HeroRule rule)) { return base_; }
                int tactical = CombatState.CanSummon(id) || rule.Flight ||
                    rule.Power == Power.Portal || rule.Power == Power.Mirage ||
                    rule.Power == Power.Return ? 24 : 0;
                // Includes the card's current tier times 12. ToArray sorts before any tier is
                // written, so the ranking reads the tiers held before this call.
                return base_ + tactical + rule.Damage * 0.45f + (int)Cards.Specs[(int)id].Tier * 12f;
            }
            Ability[] ordinary = Enumerable.Range(0, (int)Ability.Count).Select(i => (Ability)i)
                .Where(id => !IsGod(id) && ActiveDeck.Includes(id)).ToArray();
            // Three cards are left out of the ranked group, so they keep their current tier unless
            // a later list names them.
            Ability[] divine = ordinary.Where(id => HeroRules.TryGet(id, out _) && id != Ability.Karamazov &&
                id != Ability.Tiberos && id != Ability.Belakor).OrderByDescending(Rating).ThenBy(id => id).ToArray();
            Ability[] abyssal = ordinary.Where(id => !HeroRules.TryGet(id, out _))
                .OrderBy(Rating).ThenBy(id => id).ToArray();
            // Ranks 0 to 7 become Mythic, 8 to 22 Legendary, 23 to 38 Epic, and the rest Rare.
            for (int i = 0; i < divine.Length; i++) { Cards.Specs[(int)divine[i]].Tier = i < 8 ? Tier.Mythic : i < 23 ? Tier.Legendary : i < 39 ? Tier.Epic : Tier.Rare; }
            // These are forced to Mythic whatever their rank; this runs after the ranking so it
            // wins.
            foreach (Ability id in new[] { Ability.Guilliman, Ability.Lion, Ability.Sanguinius, Ability.Magnus,
                Ability.Angron, Ability.Mortarion, Ability.Curze, Ability.Dorn, Ability.Vulkan, Ability.Russ,
                Ability.Corax, Ability.Perturabo, Ability.Fulgrim, Ability.Abaddon, Ability.Celestine,
                Ability.Swarmlord, Ability.Malcador })
                Cards.Specs[(int)id].Tier = Tier.Mythic;
            foreach (Ability id in new[] { Ability.Yarrick, Ability.Trazyn, Ability.Imotekh, Ability.Cawl,
                Ability.Lucius, Ability.Shadowsun })
                Cards.Specs[(int)id].Tier = Tier.Legendary;
            // The weakest 10 become Common, ranks 10 to 18 Uncommon, and the rest Rare.
            for (int i = 0; i < abyssal.Length; i++) { Cards.Specs[(int)abyssal[i]].Tier = i < 10 ? Tier.Common : i < 19 ? Tier.Uncommon : Tier.Rare; }
        }

        internal static bool Ultimates { get { return Rules[4] == 1; } }
        /// <summary>
        /// Rules[3] of 100 gives 1.0, and the range is 0.25 to 2.
        /// </summary>
        internal static float Strength { get { return Rules[3] * 0.01f; } }
        /// <summary>
        /// Read from local config only, not from the shared rules, so each client uses its own
        /// value.
        /// </summary>
        internal static float Effects { get { return Mathf.Clamp01(effects.Value); } }

        internal static void Bind(ConfigFile config)
        {
            allow = config.Bind("Divine", "Enabled", true, "Разрешить божественные карты.");
            cap = config.Bind("Divine", "LimitEnabled", true, "Ограничить число карт у игрока.");
            maximum = config.Bind("Divine", "MaxPerPlayer", 1, "Максимум божественных карт для игрока.");
            preset = config.Bind("Draft", "Preset", 0, "0 — сбалансированный, 1 — легенды, 2 — боги, 3 — свой.");
            packShare = config.Bind("Draft", "WarhammerPercent", 50f, "Доля Warhammer в смешанном пуле, в процентах.");
            for (int i = 0; i < 7; i++)
                percentages[i] = config.Bind("Draft", ((Tier)i) + "Percent", DraftSampler.Presets[0][i] / 100f, tierLabels[i]);
            strength = config.Bind("Divine", "StatMultiplier", 1f, "Множитель числовых бонусов.");
            ultimate = config.Bind("Divine", "Ultimates", true, "Разрешить божественные ультимейты.");
            effects = config.Bind("Divine", "EffectIntensity", 1f, "Интенсивность эффектов божеств.");
            darkKingDiscovered = config.Bind("Codex", "AbsoluteDiscovered", false, "Открытие записи Тёмного Короля.");
            humanityDiscovered = config.Bind("Codex", "HumanityDiscovered", false, "Открытие записи неизвестной технологии.");
            testing = config.Bind("DivineTest", "Enabled", false, "Только локально. Предложить выбранную карту.");
            forced = config.Bind("DivineTest", "Card", "Imperator", "Идентификатор тестовой карты.");
        }

        /// <summary>
        /// Publishes the local rules when this client is master, skipping repeats. Clearing
        /// lastSent when not master makes a client that later becomes master send again.
        /// </summary>
        internal static void Synchronize()
        {
            if (!Plugin.Online || !PhotonNetwork.IsMasterClient) { lastSent = null; return; }
            int[] rules = LocalRules();
            // Including the room name forces a resend after moving to another room, even with
            // unchanged rules.
            string sent = PhotonNetwork.CurrentRoom.Name + ":" + string.Join(",", rules.Select(v => v.ToString()).ToArray());
            // Also resends if the room lost the property.
            if (sent == lastSent && PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(RoomRule)) { return; }
            lastSent = sent;
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RoomRule, rules } });
        }

        private static Ability Id(CardInfo c)
        {
            GrimdarkCard g = c ? c.GetComponent<GrimdarkCard>() : null;
            // Cards without the mod component map to Ability.Count, which marks them as ordinary
            // game cards throughout.
            return g == null ? Ability.Count : g.Ability;
        }

        /// <summary>
        /// Before the game applies a mod card's stats, scales the card's own components to the
        /// profile's amounts, then puts the original values back afterwards.
        /// </summary>
        [HarmonyPatch(typeof(ApplyCardStats), "ApplyStats")]
        private static class ScaleStats
        {
            /// <summary>
            /// Skips cards with no mod component or a profile multiplier of about 1, leaving
            /// __state null so the finalizer does nothing.
            /// </summary>
            private static void Prefix(ApplyCardStats __instance, out List<Action> __state)
            {
                __state = null;
                GrimdarkCard g = __instance.GetComponent<GrimdarkCard>();
                if (!g || Mathf.Approximately(PowerProfiles.Card(g.Ability), 1f)) { return; }
                Gun gun = __instance.GetComponent<Gun>();
                CharacterStatModifiers stats = __instance.GetComponent<CharacterStatModifiers>();
                Block block = __instance.GetComponent<Block>();
                __state = new List<Action>();
                foreach (CardBuff buff in HeroRules.Buffs(g.Ability))
                {
                    float b = buff.Amount * 0.01f;
                    float v = PowerProfiles.StatAmount(g.Ability, buff);
                    // Ratio turns the built-in bonus into the scaled one: a base of 20% and a
                    // scaled value of 30 give 1.30 / 1.20, about 1.083.
                    float ratio = (1f + v * 0.01f) / (1f + b);
                    switch (buff.Kind)
                    {
                        case 'd': Adjust(__state, () => gun.damage, v2 => gun.damage = v2, ratio); break;
                        case 'h': Adjust(__state, () => stats.health, v2 => stats.health = v2, ratio); break;
                        case 'm': Adjust(__state, () => stats.movementSpeed, v2 => stats.movementSpeed = v2, ratio); break;
                        case 'j': Adjust(__state, () => stats.jump, v2 => stats.jump = v2, ratio); break;
                        case 's':
                            // A positive spread bonus is shifted additively at 0.003 per point; a
                            // negative one scales the spread multiplier.
                            if (buff.Amount > 0) { Offset(__state, () => gun.spread, v2 => gun.spread = v2, (v - buff.Amount) * 0.003f); }
                            else { Adjust(__state, () => gun.multiplySpread, v2 => gun.multiplySpread = v2, ratio); }
                            break;
                        case 'z': Offset(__state, () => gun.projectileSize, v2 => gun.projectileSize = v2, (v - buff.Amount) * 0.01f); break;
                        case 'g': Offset(__state, () => stats.regen, v2 => stats.regen = v2, v - buff.Amount); break;
                        case 'a':
                            // Ammo is changed by the rounded difference between scaled and base
                            // amounts, with its original value saved for restore.
                            int originalAmmo = gun.ammo;
                            __state.Add(() => gun.ammo = originalAmmo);
                            gun.ammo += Mathf.RoundToInt(v) - Mathf.RoundToInt(buff.Amount);
                            break;
                        case 'p': Adjust(__state, () => gun.projectileSpeed, v2 => gun.projectileSpeed = v2, ratio); break;
                        case 'k': Adjust(__state, () => gun.knockback, v2 => gun.knockback = v2, ratio); break;
                        // Fire rate, reload and block cooldown divide by the ratio, because lower
                        // values are stronger for them.
                        case 'f': Adjust(__state, () => gun.attackSpeed, v2 => gun.attackSpeed = v2, 1f / ratio); break;
                        case 'r': Adjust(__state, () => gun.reloadTime, v2 => gun.reloadTime = v2, 1f / ratio); break;
                        case 'b': Adjust(__state, () => block.cdMultiplier, v2 => block.cdMultiplier = v2, 1f / ratio); break;
                    }
                }
            }
            /// <summary>
            /// Records the original value before adding delta, so the undo list can restore it.
            /// </summary>
            private static void Offset(List<Action> undo, Func<float> get, Action<float> set, float delta)
            {
                float original = get();
                undo.Add(() => set(original));
                set(original + delta);
            }
            private static void Adjust(List<Action> undo, Func<float> get, Action<float> set, float ratio)
            {
                float original = get();
                undo.Add(() => set(original));
                set(original * ratio);
            }
            /// <summary>
            /// A finalizer runs even when ApplyStats throws, so the card's components are always
            /// restored.
            /// </summary>
            private static void Finalizer(List<Action> __state)
            {
                if (__state == null) { return; }
                // Undoing in reverse order means that if two buffs touched the same field, the
                // first saved original is written last.
                for (int i = __state.Count - 1; i >= 0; i--)
                {
                    __state[i]();
                }
            }
        }

        [HarmonyPatch]
        private static class Choose
        {
            /// <summary>
            /// Patch target, found by reflection; Prepare skips the patch when the ModdingUtils
            /// method is absent.
            /// </summary>
            private static readonly Type DraftType = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == "ModdingUtils")
                ?.GetType("ModdingUtils.Patches.CardChoicePatchGetRanomCard");
            private static readonly MethodInfo Draft = DraftType == null ? null
                : AccessTools.Method(DraftType, "OrignialGetRanomCard", new[] { typeof(CardInfo[]) });
            private static readonly MethodInfo PickingPlayer = DraftType == null ? null
                : AccessTools.Method(DraftType, "PickingPlayer", new[] { typeof(CardChoice) });
            private static MethodBase TargetMethod() { return Draft; }
            private static bool Prepare() { return TargetMethod() != null; }

            /// <summary>
            /// Lowest priority makes this postfix run after the others and overrule their choice.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(CardInfo[] __0, ref GameObject __result)
            {
                if (__0 == null || __0.Length == 0) { return; }
                // Offline test mode returns the configured card whenever it is among the
                // candidates and its deck is active.
                if (!Plugin.Online && testing.Value && Enum.TryParse(forced.Value, true, out Ability forceId))
                {
                    CardInfo forced = __0.FirstOrDefault(c => Id(c) == forceId && ActiveDeck.Includes(forceId));
                    if (forced) { __result = forced.gameObject; return; }
                }
                int[] rules = Rules;
                // Picker comes from ModdingUtils and may be null, in which case cap and ownership
                // checks see zero divine cards owned.
                Player picker = CardChoice.instance && PlayerManager.instance
                    ? PickingPlayer?.Invoke(null, new object[] { CardChoice.instance }) as Player : null;
                int owned = picker ? picker.data.currentCards.Count(c => IsDivine(Id(c))) : 0;
                // Seven groups for the drafted tiers; absolute cards are kept apart in their own
                // list.
                List<CardInfo>[] tiers = new List<CardInfo>[7];
                for (int i = 0; i < tiers.Length; i++) { tiers[i] = new List<CardInfo>(); }
                List<CardInfo> other = new List<CardInfo>();
                List<CardInfo> absolutes = new List<CardInfo>(2);
                foreach (CardInfo c in __0)
                {
                    if (!c) { continue; }
                    Ability id = Id(c);
                    // Non-mod cards all go to the fallback pool.
                    if (id == Ability.Count) { other.Add(c); continue; }
                    CardSpec spec = Cards.Specs[(int)id];
                    // Mod cards that are not offered are dropped from every pool.
                    if (!IsOffered(id, owned, rules)) { continue; }
                    if (spec.Tier == Tier.Absolute)
                    {
                        if (!absolutes.Contains(c)) { absolutes.Add(c); }
                        continue;
                    }
                    var g = tiers[(int)spec.Tier];
                    if (!g.Contains(c)) { g.Add(c); }
                }
                // With no mod cards among the candidates, the existing result is kept.
                if (!__0.Any(c => Id(c) != Ability.Count)) { return; }
                bool hasGods = tiers.Any(group => group.Count > 0);
                // The mod pool is used when no non-mod cards exist, or with a chance of
                // rules[5]/10000; at 5000 that is a 50% chance.
                if ((hasGods || absolutes.Count > 0) && (other.Count == 0 || UnityEngine.Random.value < rules[5] * 0.0001f))
                {
                    if (absolutes.Count > 0)
                    {
                        // With tier groups present, each absolute gets a one-in-AbsoluteOdds
                        // chance; with none, one absolute is picked uniformly.
                        int at = UnityEngine.Random.Range(0, hasGods ? AbsoluteOdds : absolutes.Count);
                        if (at < absolutes.Count)
                        { __result = absolutes[at].gameObject; return; }
                    }
                    // A negative category means no weighted group could be chosen, so the draw
                    // falls through to the fallbacks.
                    int category = DraftSampler.Category(rules.Skip(6).ToArray(),
                        tiers.Select(g => g.Count).ToArray(), UnityEngine.Random.value);
                    if (category >= 0)
                    {
                        List<CardInfo> group = tiers[category];
                        __result = group[DraftSampler.CardIndex(group.Count, UnityEngine.Random.value)].gameObject;
                        return;
                    }
                }
                if (other.Count > 0)
                {
                    // Keeps a result that is already a non-mod card; otherwise redraws from the
                    // non-mod pool with the library's original method.
                    if (!__result || Id(__result.GetComponent<CardInfo>()) != Ability.Count)
                    { __result = (GameObject)Draft.Invoke(null, new object[] { other.ToArray() }); }
                    return;
                }
                // No non-mod candidates remain: prefer the first non-mod card in the choice list,
                // and otherwise take an active non-god mod card.
                CardInfo standard = CardChoice.instance
                    ? CardChoice.instance.cards.FirstOrDefault(c => c && Id(c) == Ability.Count) : null;
                // An absolute result is cleared so it cannot survive the fallback, even if no
                // replacement is found.
                if (__result && IsAbsolute(Id(__result.GetComponent<CardInfo>())))
                    { __result = null; }
                if (standard) { __result = standard.gameObject; }
                else
                {
                    CardInfo ordinary = __0.FirstOrDefault(c => c && ActiveDeck.Includes(Id(c)) && !IsGod(Id(c)));
                    if (ordinary) { __result = ordinary.gameObject; }
                }
            }
        }
    }
}
