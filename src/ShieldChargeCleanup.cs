/*
 * Harmony prefix on ShieldCharge.OnDestroy that lets the game's own teardown run only when the
 * owner's PlayerCollision, a parent ChildRPC and a parent Block are all found. Otherwise it looks
 * for the missing RPC and Block on the character, detaches the charge's handlers itself and skips
 * the original.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyroTix
{
    // A shield charge can be destroyed after some of its owner's components are gone.
    // Only repair that unsafe lifecycle inconsistency.
    [HarmonyPatch(typeof(ShieldCharge), "OnDestroy")]
    internal static class ShieldChargeCleanup
    {
        private static bool Prefix(ShieldCharge __instance, CharacterData ___data)
        {
            CharacterData owner = ___data ? ___data.GetComponent<CharacterData>() : null;
            var player = owner ? owner.GetComponent<PlayerCollision>() : null;
            var rpc = __instance.GetComponentInParent<ChildRPC>();
            var block = __instance.GetComponentInParent<Block>();
            // With all three dependencies present, returning true runs the original teardown
            // unchanged.
            if (player && rpc && block) return true;

            // Missing parent components must not block cleanup; recover still-live
            // dependencies from the character.
            if (!rpc && ___data) rpc = ___data.GetComponent<ChildRPC>();
            if (!block && ___data) block = ___data.GetComponent<Block>();
            if (player) player.collideWithPlayerAction -= __instance.Collide;
            if (block) block.SuperFirstBlockAction -= __instance.DoBlock;
            // The shared RPC entry is removed only when its delegate targets this charge, so a
            // registration made by another charge under the same key survives.
            if (rpc && rpc.childRPCsVector2Vector2Int.TryGetValue("ShieldChargeCollide",
                    out Action<Vector2, Vector2, int> handler) && handler.Target == __instance)
                rpc.childRPCsVector2Vector2Int.Remove("ShieldChargeCollide");
            return false; // Skip the original cleanup.
        }
    }
}
