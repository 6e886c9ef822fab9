// Stand-in for ModdingUtils: per-character extra data, AI minions spawned as extra players, the
// card helpers (find by object name, allowed cards, silent card-bar add) and the random card draw
// that the card choice uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnboundLib.Cards;
using UnityEngine;

namespace ModdingUtils.Extensions
{
    public class CharacterDataAdditionalData { public OutOfBoundsHandler outOfBoundsHandler; }
    public static class CharacterDataExtension
    {
        static readonly ConditionalWeakTable<CharacterData, CharacterDataAdditionalData> data = new ConditionalWeakTable<CharacterData, CharacterDataAdditionalData>();
        public static CharacterDataAdditionalData GetAdditionalData(this CharacterData character) => data.GetOrCreateValue(character);
    }
}

namespace ModdingUtils.AIMinion.Extensions
{
    public class CharacterDataAdditionalData
    {
        public bool isAIMinion; public Player spawner;
        public List<Player> minions = new List<Player>(), oldMinions = new List<Player>();
    }
    public static class CharacterDataExtension
    {
        static readonly ConditionalWeakTable<CharacterData, CharacterDataAdditionalData> data = new ConditionalWeakTable<CharacterData, CharacterDataAdditionalData>();
        public static CharacterDataAdditionalData GetAdditionalData(this CharacterData character) => data.GetOrCreateValue(character);
    }
}

namespace ModdingUtils.AIMinion
{
    using ModdingUtils.AIMinion.Extensions;
    public enum AISkill { None, Beginner, Normal, Expert }
    public enum AIAggression { None, Passive, Normal, Aggressive, Suicidal }
    public enum AI { None, Default, Stalker, Sandbox }
    public enum SpawnLocation { Owner_Random, Owner_Front, Owner_Back, Enemy_Random, Enemy_Front, Enemy_Back, Center, Owner_Left, Owner_Right }

    public class GunStatModifier { public float damage_mult = 1, projectileSpeed_mult = 1, knockback_mult = 1, slow_add; public int bursts_add; }
    public class CharacterStatModifiersModifier { public int respawns_add; public float movementSpeed_mult = 1; }
    public class GravityModifier { public float gravityForce_mult = 1; }
    public class BlockModifier { public float cdMultiplier_mult = 1; public int additionalBlocks_add; }
    public class GunAmmoStatModifier { }
    public class HealthHandlerModifier { }

    public static class AIMinionHandler
    {
        // The library's handler declares 52 members before SetFace. These 48 fields stand in for the
        // ones the plug-in never calls, so the compiler names SetFace's delayed callback
        // <>c__DisplayClass52_0.<SetFace>b__0, the method a patch of the plug-in targets.
        static int unusedMember0, unusedMember1, unusedMember2, unusedMember3, unusedMember4, unusedMember5, unusedMember6, unusedMember7, unusedMember8, unusedMember9, unusedMember10, unusedMember11, unusedMember12, unusedMember13, unusedMember14, unusedMember15, unusedMember16, unusedMember17, unusedMember18, unusedMember19, unusedMember20, unusedMember21, unusedMember22, unusedMember23, unusedMember24, unusedMember25, unusedMember26, unusedMember27, unusedMember28, unusedMember29, unusedMember30, unusedMember31, unusedMember32, unusedMember33, unusedMember34, unusedMember35, unusedMember36, unusedMember37, unusedMember38, unusedMember39, unusedMember40, unusedMember41, unusedMember42, unusedMember43, unusedMember44, unusedMember45, unusedMember46, unusedMember47;
        static int nextMinionId = 100;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int GetNextMinionID() => nextMinionId++;
        /// <summary>Spawns a minion as another player on the owner's team with the given stats, then calls back with its ids.</summary>
        public static void CreateAIWithStats(bool isPublic, int spawnerID, int teamID, int actorID, AISkill skill, AIAggression aggression, AI ai, float? maxHealth, BlockModifier blockStats, GunAmmoStatModifier gunAmmoStats, GunStatModifier gunStats, CharacterStatModifiersModifier characterStats, GravityModifier gravityStats, List<System.Type> effects, List<CardInfo> cards, bool cardsAreReassigned, SpawnLocation location, float eyeID, Vector2 eyeOffset, float mouthID, Vector2 mouthOffset, float detail1ID, Vector2 detail1Offset, float detail2ID, Vector2 detail2Offset, bool activeNow, Func<int, int, IEnumerator> onCreated, Action<int, int> onFinalized)
        {
            var spawner = PlayerManager.instance.players.FirstOrDefault(p => p.playerID == spawnerID);
            int minionId = GetNextMinionID();
            var minion = PlayerManager.instance.SpawnPlayer(teamID, minionId, actorID);
            if (maxHealth.HasValue) { minion.data.maxHealth = maxHealth.Value; minion.data.health = maxHealth.Value; }
            if (gunStats != null) { minion.data.weaponHandler.gun.damage *= gunStats.damage_mult; minion.data.weaponHandler.gun.projectileSpeed *= gunStats.projectileSpeed_mult; minion.data.weaponHandler.gun.knockback *= gunStats.knockback_mult; }
            if (characterStats != null) { minion.data.stats.movementSpeed *= characterStats.movementSpeed_mult; minion.data.stats.respawns += characterStats.respawns_add; }
            if (blockStats != null) { minion.data.block.cdMultiplier *= blockStats.cdMultiplier_mult; minion.data.block.additionalBlocks += blockStats.additionalBlocks_add; }
            var extra = minion.data.GetAdditionalData(); extra.isAIMinion = true; extra.spawner = spawner;
            if (spawner) spawner.data.GetAdditionalData().minions.Add(minion);
            if (spawner) minion.transform.position = spawner.transform.position + new Vector3(location == SpawnLocation.Owner_Left ? -2 : 2, 0, 0);
            minion.data.isPlaying = activeNow;
            SetFace(actorID, minionId, eyeID, mouthID);
            if (!activeNow) { var holder = new GameObject("EnableDisablePlayer"); holder.transform.SetParent(minion.transform, false); holder.AddComponent<EnableDisablePlayer>().DisablePlayer(); }
            onFinalized?.Invoke(minionId, actorID);
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RemovePlayerName(int minionID, int actorID) { var p = Utils.FindPlayer.GetPlayerWithActorAndPlayerIDs(actorID, minionID); if (p) p.name = ""; }
        /// <summary>Dresses the minion a frame later, once its body exists on every client.</summary>
        public static void SetFace(int actorID, int minionID, float eyeID, float mouthID)
        {
            EngineLoop.Later(0f, () =>
            {
                var minion = Utils.FindPlayer.GetPlayerWithActorAndPlayerIDs(actorID, minionID);
                if (minion) minion.name = $"Minion {minionID} (eyes {eyeID}, mouth {mouthID})";
            });
        }
        /// <summary>Sits under a minion's body and takes it out of play after a frame.</summary>
        public class EnableDisablePlayer : MonoBehaviour
        {
            // DisablePlayer must stay the fourth member, so its callback is named <DisablePlayer>b__3_0.
            bool disabled;
            public void EnablePlayer() { disabled = false; Owner().data.isPlaying = true; }
            Player Owner() => transform.parent.GetComponent<Player>();
            public void DisablePlayer() { EngineLoop.Later(0f, () => { if (!this) return; disabled = true; Owner().data.isPlaying = false; }); }
        }
    }
}

namespace ModdingUtils.Utils
{
    public static class FindPlayer
    {
        public static Player GetPlayerWithActorAndPlayerIDs(int actorID, int playerID) =>
            PlayerManager.instance ? PlayerManager.instance.players.FirstOrDefault(p => p && p.playerID == playerID && p.data.view.ControllerActorNr == actorID) : null;
    }

    public class Cards
    {
        public static readonly Cards instance = new Cards();
        /// <summary>A card may be taken unless it is not allowed multiple times and the player already has it.</summary>
        public bool PlayerIsAllowedCard(Player player, CardInfo card) => !card || !player || card.allowMultiple || !player.data.currentCards.Any(c => c && c.cardName == card.cardName);
        public CardInfo GetCardWithObjectName(string name) => CustomCard.cards.FirstOrDefault(c => c && c.gameObject.name == name);
        /// <summary>
        /// The body is empty in this stub, so nothing reaches a card bar, while ModdingUtils adds
        /// the card to the player's card bar.
        /// </summary>
        public void SilentAddToCardBar(int playerID, CardInfo card, string twoLetterCode = "", float forceDisplay = 0f, float forceDisplayDelay = 0f) { }
    }
    public class CardBarUtils
    {
        public static readonly CardBarUtils instance = new CardBarUtils();
        /// <summary>
        /// This is always null here, while ModdingUtils returns the card bar that shows the
        /// player's cards.
        /// </summary>
        public CardBar PlayersCardBar(Player player) => null;
    }
}

namespace ModdingUtils.Patches
{
    public static class CardChoicePatchGetRanomCard
    {
        /// <summary>Draws one card weighted by its rarity's relative weight.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject OrignialGetRanomCard(CardInfo[] cards)
        {
            var live = cards.Where(c => c).ToArray(); if (live.Length == 0) return null;
            float total = live.Sum(Weight), roll = UnityEngine.Random.Range(0f, total);
            foreach (var c in live) { roll -= Weight(c); if (roll <= 0) return c.gameObject; }
            return live[live.Length - 1].gameObject;
        }
        [ModuleInitializer] internal static void Install() => CardChoice.Draw = OrignialGetRanomCard;
        static float Weight(CardInfo c) => (RarityLib.Utils.RarityUtils.GetRarityData(c.rarity)?.relativeRarity ?? 1f) * RarityLib.Utils.RarityUtils.GetCardRarityModifier(c);
        public static Player PickingPlayer(CardChoice choice) => choice ? choice.PickingPlayer : null;
    }
}

namespace ModdingUtils.MonoBehaviours { public class ReversibleEffect : MonoBehaviour { } }
namespace ModdingUtils.RoundsEffects { public class HitSurfaceEffect : MonoBehaviour { } }
namespace ModdingUtils.GameModes { public interface IPointEndHookHandler { } }
