/*
 * Harmony patches that route damage, healing, blocking, movement and knockback through the
 * player's CombatState. The DoDamage prefix may zero or reshape incoming damage and stores the
 * health before the hit in __state. The postfix uses that value to work out the damage actually
 * taken and feeds it to retaliation and charge counters on the victim and, when locally owned, on
 * the attacker.
 */
using HarmonyLib;
using UnityEngine;

namespace CyroTix
{
    [HarmonyPatch(typeof(HealthHandler), "DoDamage")]
    internal static class DamageHook
    {
        private static void Prefix(HealthHandler __instance, ref Vector2 damage, Player damagingPlayer, bool healthRemoval, bool lethal,
            bool ignoreBlock, out float __state)
        {
            // A value of -1 means no tracking, and the postfix skips any value that is not
            // positive.
            __state = -1f;
            if (!Combat.Active || healthRemoval || damage.sqrMagnitude < .0001f) return;
            var player = __instance.GetComponent<Player>();
            ProjectileHit projectile = ProjectileDamageProbe.Current;
            // A player's own character round does no damage to them unless an opponent reflected
            // it.
            if (player && damagingPlayer == player && projectile && projectile.GetComponent<CharacterRound>() is { WasReflectedByOpponent: false })
            { damage = Vector2.zero; return; }
            if (!Combat.Alive(player) || !Combat.Owns(player) || (!ignoreBlock && player.data.block.IsBlocking())) return;
            CombatState state = player.GetComponent<CombatState>();
            if (state != null)
            {
                // Health is stored only for non-periodic hits from an enemy, so periodic ticks
                // never reach the postfix counters.
                if (!Combat.Periodic && Combat.Enemy(damagingPlayer, player)) __state = player.data.health;
                // The Corax decoy check applies only to projectile hits that are not bonus damage;
                // all other damage goes through Incoming.
                damage = projectile && !Combat.Secondary && state.CoraxDecoy(damagingPlayer)
                    ? Vector2.zero : state.Incoming(damage, damagingPlayer, lethal);
            }
        }
        private static void Postfix(HealthHandler __instance, Player damagingPlayer, float __state)
        {
            if (__state <= 0f) return;
            var state = __instance.GetComponent<CombatState>();
            if (state == null) return;
            float applied = __state - state.Player.data.health;
            if (applied > 0f) state.PrimarchRetaliation(damagingPlayer, applied);
            // ChargeFromDamage and ChargeAge receive applied even when it is zero or negative;
            // only retaliation and worship require a positive amount.
            state.ChargeFromDamage(applied);
            state.ChargeAge(applied);
            if (Combat.Owns(damagingPlayer)
                && damagingPlayer.GetComponent<CombatState>() is CombatState attacker)
            {
                attacker.ChargeAge(applied);
                if (!Combat.Secondary) attacker.ReleaseScrap(state.Player);
                // Worship gain is 0.0006 per point, capped at 0.12: 100 damage gives 0.06, and 200
                // or more gives 0.12.
                if (applied > 0f) attacker.FeedWorship(Mathf.Min(.12f, applied * .0006f));
            }
        }
    }

    [HarmonyPatch(typeof(HealthHandler), "Heal")]
    internal static class DecayHealingHook
    {
        private static void Prefix(HealthHandler __instance, ref float __0)
        {
            CombatState state = __instance.GetComponent<CombatState>();
            // Only positive heals are scaled, and only while the state is acting.
            if (state != null && state.Acting && __0 > 0f) __0 *= state.HealingFactor;
        }
    }
    [HarmonyPatch(typeof(Block), "TryBlock")]
    internal static class ActiveBlockHook
    {
        private static bool Prefix(Block __instance)
        {
            CombatState state = __instance.GetComponent<CombatState>();
            // Returning false skips the original TryBlock, so a frozen player cannot block.
            return !state || (!state.Frozen);
        }
    }
    [HarmonyPatch(typeof(PlayerVelocity), "FixedUpdate")]
    internal static class HeroMoveHook
    {
        private static void Prefix(PlayerVelocity __instance, ref Vector2 ___velocity)
        {
            CombatState state = __instance.GetComponent<CombatState>();
            // Drive may rewrite the private velocity field before the original FixedUpdate uses
            // it.
            if (state != null) state.Drive(ref ___velocity);
        }
    }
    [HarmonyPatch(typeof(HealthHandler), "TakeForce")]
    internal static class KnockbackHook
    {
        private static void Prefix(HealthHandler __instance, ref Vector2 force)
        {
            CombatState state = __instance.GetComponent<CombatState>();
            // Every knockback force on a player with a CombatState is multiplied by its current
            // Resistance.
            if (state != null) force *= state.Resistance();
        }
    }
}
