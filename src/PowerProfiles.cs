/*
 * Holds nine percentage multipliers for card tiers, damage kinds, cooldown time and resource gain,
 * and decides which set is in force. Offline it reads the local preset. Online, every client reads
 * the array the master client publishes as a Photon room property. BeginMatch freezes a clone for
 * the match, and EndMatch releases it. The host must call Synchronize repeatedly to publish
 * changes. All the public accessors go through Effective and Factor.
 */
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

namespace CyroTix
{
    internal static class PowerProfiles
    {
        const string RoomKey = "grimdark.power.v1";
        /// <summary>
        /// Every set is indexed like keys: 0–3 are card tiers, 4–6 damage kinds, 7 cooldown time
        /// and 8 resource gain, and 100 leaves a value unchanged.
        /// </summary>
        static readonly int[] standard = Enumerable.Repeat(100, 9).ToArray();
        /// <summary>
        /// Here cooldown is 73, so cooldowns shorten while every other value grows.
        /// </summary>
        static readonly int[] apocalypse = { 135, 160, 170, 140, 180, 160, 150, 73, 150 };
        static readonly int[] restrained = { 80, 72, 65, 75, 68, 80, 75, 125, 80 };
        static readonly string[] names = { "Стандартный Grimdark", "Апокалипсис", "Сдержанный", "Пользовательский" };
        static readonly string[] labels = { "Обычные карты", "Именные карты", "Боги", "Абсолютная карта", "Урон способностей", "Урон снарядов", "Периодический урон", "Время перезарядки", "Набор энергии" };
        static readonly string[] keys = { "Ordinary", "Named", "Divine", "Absolute", "AbilityDamage", "ProjectileDamage", "PeriodicDamage", "CooldownTime", "ResourceGain" };
        static readonly ConfigEntry<int>[] custom = new ConfigEntry<int>[9];
        static ConfigEntry<int> preset;
        /// <summary>
        /// frozen is the match snapshot; lastSent and lastRoom record the last publish; received
        /// and verified cache the last room array seen and its checked copy.
        /// </summary>
        static int[] frozen, lastSent, received, verified;
        static Room matchRoom, lastRoom;
        static float retryAfter;

        internal static void Bind(ConfigFile config)
        {
            preset = config.Bind("Power", "Preset", 0, "0 — стандарт, 1 — апокалипсис, 2 — сдержанный, 3 — свой.");
            for (int i = 0; i < keys.Length; i++) custom[i] = config.Bind("Power", keys[i], 100, new ConfigDescription(labels[i] + " в процентах", new AcceptableValueRange<int>(25, 300)));
        }
        /// <summary>
        /// A null preset, before Bind has run, matches the discard arm and yields standard; custom
        /// values are clamped to 25–300 again on every read.
        /// </summary>
        static int[] Local() => preset?.Value switch { 1 => apocalypse, 2 => restrained, 3 => custom.Select(entry => Mathf.Clamp(entry.Value, 25, 300)).ToArray(), _ => standard };
        /// <summary>
        /// A missing property or a non-int[] value gives standard. When the array reference is the
        /// same as last time, the cached result is returned, so each new array is validated only
        /// once. A wrong length, or any element outside 25–300, replaces the whole array with
        /// standard.
        /// </summary>
        static int[] FromRoom(Room room) { if (room == null || !room.CustomProperties.TryGetValue(RoomKey, out var raw) || !(raw is int[] values)) return standard; if (received == values) return verified;
                received = values; verified = values.Length == standard.Length && values.All(value => value >= 25 && value <= 300) ? (int[])values.Clone() : standard;
                return verified; }
        static Room OnlineRoom => Plugin.Online ? PhotonNetwork.CurrentRoom : null;
        static int[] Effective()
        {
            var room = OnlineRoom;
            // The snapshot applies only while still in the room where the match began; in any
            // other room, live values are read again.
            if (frozen != null && room == matchRoom) return frozen;
            // Online, even the host reads the room property rather than its local preset, so all
            // clients agree on one value.
            return room == null ? Local() : FromRoom(room);
        }
        /// <summary>
        /// The array is cloned so later edits to the preset or room arrays cannot change the
        /// running match.
        /// </summary>
        internal static void BeginMatch() { matchRoom = OnlineRoom; frozen = (int[])(matchRoom == null ? Local() : FromRoom(matchRoom)).Clone(); }
        internal static void EndMatch() => frozen = null;
        internal static void Synchronize()
        {
            var room = OnlineRoom;
            // Only the online master client publishes, and never during a match frozen in this
            // same room.
            if (room == null || !PhotonNetwork.IsMasterClient || frozen != null && matchRoom == room) return;
            var local = Local();
            // Nothing is sent when the values match the last send and the room already shows them.
            // If the room does not show them yet, the send is repeated at most once per second.
            // Changed values, or a new room, are sent at once.
            if (lastRoom == room && lastSent != null && local.SequenceEqual(lastSent) && FromRoom(room).SequenceEqual(local)) return;
            if (lastRoom == room && lastSent != null && local.SequenceEqual(lastSent) && Time.unscaledTime < retryAfter) return;
            retryAfter = Time.unscaledTime + 1f; lastRoom = room; lastSent = (int[])local.Clone();
            room.SetCustomProperties(new Hashtable { { RoomKey, lastSent } });
        }
        static float Factor(int index)
        {
            var values = Effective();
            // A stored 160 gives a factor of 1.6.
            return values[index] * 0.01f;
        }
        /// <summary>
        /// Absolute is tested before god, so an absolute card always takes index 3. Divine cards
        /// are also multiplied by DivineDraft.Strength.
        /// </summary>
        internal static float Card(Ability id) => Factor(DivineDraft.IsAbsolute(id) ? 3 : DivineDraft.IsGod(id) ? 2 : HeroRules.TryGet(id, out _) ? 1 : 0) * (DivineDraft.IsDivine(id) ? DivineDraft.Strength : 1f);
        internal static float Damage(bool periodic) => Factor(periodic ? 6 : 4);
        internal static float ProjectileDamage => Factor(5);
        /// <summary>
        /// Under apocalypse, 10 seconds times 0.73 gives 7.3 seconds.
        /// </summary>
        internal static float Cooldown(float seconds) => seconds * Factor(7);
        internal static float ResourceGain => Factor(8);
        /// <summary>
        /// The result has a floor of -90. A -60 buff on a card at 180% would be -108, so it becomes
        /// -90.
        /// </summary>
        internal static float StatAmount(Ability id, CardBuff buff) => Mathf.Max(-90, buff.Amount * Card(id));
        internal static bool CanEdit => frozen == null && (OnlineRoom == null || PhotonNetwork.IsMasterClient);
    }

    internal static class ReloadTriggerCleanup
    {
        /// <summary>
        /// The weak table keys on the trigger, so an entry does not keep a destroyed trigger alive.
        /// </summary>
        static readonly ConditionalWeakTable<ReloadTigger, CharacterStatModifiers> owners = new ConditionalWeakTable<ReloadTigger, CharacterStatModifiers>();

        [HarmonyPatch(typeof(ReloadTigger), "Start")]
        static class RememberOwner
        {
            /// <summary>
            /// With no CharacterStatModifiers parent, the original Start is skipped. Otherwise that
            /// parent is stored, so OnDestroy later knows which owner the trigger started under.
            /// </summary>
            static bool Prefix(ReloadTigger __instance)
            {
                var parent = __instance.GetComponentInParent<CharacterStatModifiers>();
                if (!parent) return false;
                owners.GetValue(__instance, _ => parent);
                return true;
            }
        }

        [HarmonyPatch(typeof(ReloadTigger), "OnDestroy")]
        static class Detach
        {
            static bool Prefix(ReloadTigger __instance)
            {
                var parent = __instance.GetComponentInParent<CharacterStatModifiers>();
                // For a trigger that was never recorded, the original runs only if a parent exists
                // now.
                if (!owners.TryGetValue(__instance, out var owner)) return parent;
                owners.Remove(__instance);
                // The owner is still alive and still the parent, so the original OnDestroy
                // detaches as usual.
                if (owner && owner == parent) return true;
                // The owner has been destroyed, so there is nothing to unsubscribe from and the
                // original is skipped.
                if (!owner) return false;
                // The trigger was moved to another parent. The code builds delegates with the
                // trigger as target and its own handler methods, because delegate removal matches
                // on both. It removes them from the recorded owner and skips the original.
                owner.OnReloadDoneAction -= AccessTools.MethodDelegate<System.Action<int>>(AccessTools.Method(typeof(ReloadTigger), "OnReloadDone"), __instance, true);
                owner.OutOfAmmpAction -= AccessTools.MethodDelegate<System.Action<int>>(AccessTools.Method(typeof(ReloadTigger), "OnOutOfAmmo"), __instance, true);
                return false;
            }
        }
    }
}
