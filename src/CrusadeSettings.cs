/*
 * Decides which optional campaign features are active. Synchronize publishes the host's config
 * mask as a room property. Effective reads it back online and falls back to the local config
 * offline. BeginMatch freezes the value for the match and EndMatch releases it, so edits made
 * mid-match do not change the rules.
 */
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace CyroTix;

internal static class CrusadeSettings
{
    private const string RoomKey = "grimdark.crusade.v1";
    private const int Standard = (int)(CrusadeFeature.Factions | CrusadeFeature.Bonds | CrusadeFeature.Development);
    private static ConfigEntry<int>? features;
    private static ConfigEntry<bool>? indicators;
    private static Room? matchRoom, lastSentRoom;
    private static int? frozen;
    private static int lastSentMask;
    private static float retryAt;

    internal static void Bind(ConfigFile config)
    {
        features = config.Bind("GreatCrusade", "Systems", 0,
            "0 — классическая игра. Биты 1/2/8 включают фракции, синергии и развитие.");
        CrusadeBonds.Bind(config);
        indicators = config.Bind("GreatCrusade", "Indicators", true,
            "Дополнительные индикаторы The Great Crusade.");
    }

    private static Room? CurrentRoom => Plugin.Online ? PhotonNetwork.CurrentRoom : null;
    private static int LocalOptions => (features?.Value ?? 0) & Standard;
    internal static bool CanEdit => frozen == null && (CurrentRoom == null || PhotonNetwork.IsMasterClient);

    private static int FromRoom(Room room)
    {
        // Only an int within 0..32767 is accepted, and it is then masked to the three standard
        // features. A missing key or a value of another type reads as all features off.
        return room.CustomProperties.TryGetValue(RoomKey, out var value) && value is int mask and >= 0 and <= 32767
            ? mask & Standard : 0;
    }

    private static int Effective
    {
        get
        {
            var room = CurrentRoom;
            // The frozen mask wins only while the player is still in the room where the match
            // began; offline, null equals null. After leaving, the room property or the local
            // config applies again.
            return frozen != null && matchRoom == room ? frozen.Value : room != null ? FromRoom(room) : LocalOptions;
        }
    }

    internal static bool Has(CrusadeFeature feature) => (Effective & (int)feature) != 0;
    internal static bool Indicators => indicators?.Value ?? false;

    internal static void BeginMatch()
    {
        matchRoom = CurrentRoom;
        frozen = matchRoom == null ? LocalOptions : FromRoom(matchRoom);
    }

    internal static void EndMatch() => frozen = null;

    internal static void Synchronize()
    {
        var room = CurrentRoom;
        if (room == null || !PhotonNetwork.IsMasterClient || frozen != null && room == matchRoom) return;
        // The ContainsKey check is needed because a missing key also reads as 0. Without it, a
        // host with every feature off would never publish the property.
        if (FromRoom(room) == LocalOptions && room.CustomProperties.ContainsKey(RoomKey)) return;
        // Re-sends the same mask to the same room at most once every 2 unscaled seconds until the
        // property reads back.
        if (room == lastSentRoom && lastSentMask == LocalOptions && Time.unscaledTime < retryAt) return;
        lastSentRoom = room;
        lastSentMask = LocalOptions;
        retryAt = Time.unscaledTime + 2f;
        room.SetCustomProperties(new Hashtable { { RoomKey, lastSentMask } });
    }
}
