/*
 * Harmony patch around Player.UpdateTeleport. The prefix captures whether the player was
 * teleporting, whether that teleport is distant, and the position before the update, and hands
 * this to the postfix through __state. For the local player only, a non-distant teleport that
 * moved the player at least 2 m makes SettlerController carry followers through the transition.
 */
using HarmonyLib;
using UnityEngine;

namespace Hearthfolk
{
    /// <summary>
    /// Brings followers along when the local player finishes a short teleport,
    /// such as entering or leaving a dungeon.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateTeleport")]
    internal static class FollowerDungeonTeleportPatch
    {
        private const float MinimumTransitionDistance = 2f;

        [HarmonyPrefix]
        private static void Prefix(Player __instance, out TeleportState __state)
        {
            __state = new TeleportState(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance, TeleportState __state)
        {
            // Only a teleport already under way before this update counts, and distant teleports
            // are left alone.
            if (__instance == null
                || __instance != Player.m_localPlayer
                || !__state.WasTeleporting
                || __state.WasDistant)
            {
                return;
            }

            // Squared distances avoid a square root; moves under 2 m (4 squared) are ignored.
            if ((__instance.transform.position - __state.Position).sqrMagnitude
                < MinimumTransitionDistance * MinimumTransitionDistance)
            {
                return;
            }

            SettlerController.TeleportFollowersThroughTransition(__instance);
        }

        /// <summary>
        /// Read-only snapshot passed from prefix to postfix via Harmony's __state.
        /// </summary>
        private readonly struct TeleportState
        {
            internal readonly bool WasTeleporting;
            internal readonly bool WasDistant;
            internal readonly Vector3 Position;

            internal TeleportState(Player player)
            {
                WasTeleporting = player != null && player.IsTeleporting();
                WasDistant = player != null && player.m_distantTeleport;
                Position = player != null ? player.transform.position : Vector3.zero;
            }
        }
    }
}
