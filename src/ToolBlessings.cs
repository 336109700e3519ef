using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FireSalts;

/// <summary>
/// Blessings 4 and 9, which act on the game's own tool steps rather than through status effect
/// hooks.
/// </summary>
internal static class ToolBlessings
{
    private static float pendingReturn;

    /// <summary>
    /// Forgets the stamina of a swing that has not reached a resource yet.
    /// </summary>
    internal static void Clear() => pendingReturn = 0;

    [HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
    private static class Durability
    {
        /// <summary>
        /// Captures the held tool's durability before the game wears it, so the postfix can measure
        /// the natural loss.
        /// </summary>
        private static void Prefix(Player __instance, out float __state) => __state = Blessings.RightItem(__instance)?.m_durability ?? 0;
        private static void Postfix(Player __instance, float __state)
        {
            var tool = Blessings.RightItem(__instance);
            if (Blessings.Current(__instance) != 4 || !Blessings.HomeTool(tool)) return;
            // Gives back 15% of what the step took. Example: a loss of 1 becomes 0.85.
            tool!.m_durability += Mathf.Max(0, __state - tool.m_durability) * BlessingRules.ToolReduction;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.StartAttack))]
    private static class Swing
    {
        /// <summary>
        /// Captures the stamina before the swing pays for itself, so the postfix knows what was paid.
        /// </summary>
        private static void Prefix(Player __instance, out float __state) => __state = __instance.GetStamina();
        private static void Postfix(Player __instance, bool __result, float __state)
        {
            if (!__result || !Blessings.Owned(__instance)) return;
            // Every new swing replaces the last one's pending return, which only a chopping or
            // mining tool earns.
            var damages = Blessings.RightItem(__instance)?.m_shared.m_damages;
            bool eligible = Blessings.Current(__instance) == 9 && damages is { } d && (d.m_chop > 0 || d.m_pickaxe > 0);
            pendingReturn = eligible ? Mathf.Max(0, __state - __instance.GetStamina()) : 0;
        }
    }

    [HarmonyPatch]
    private static class ResourceContact
    {
        private static IEnumerable<MethodBase> TargetMethods() => new[]
        {
            AccessTools.Method(typeof(TreeBase), nameof(TreeBase.Damage)),
            AccessTools.Method(typeof(TreeLog), nameof(TreeLog.Damage)),
            AccessTools.Method(typeof(MineRock), nameof(MineRock.Damage))
        };

        /// <summary>
        /// The swing's first hit on a tree, log or rock returns 15% of its paid stamina, once.
        /// </summary>
        private static void Postfix(HitData hit)
        {
            var player = Player.m_localPlayer;
            if (pendingReturn <= 0 || !Blessings.Owned(player) || hit.m_attacker != player!.GetZDOID()) return;
            if (Blessings.Current(player) == 9) player.AddStamina(pendingReturn * BlessingRules.ToolReduction);
            pendingReturn = 0;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class CombatContact
    {
        /// <summary>
        /// A hit on a character from the local player's swing cancels that swing's return.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            var player = Player.m_localPlayer;
            if (player && __instance != player && hit.m_attacker == player.GetZDOID()) pendingReturn = 0;
        }
    }
}
