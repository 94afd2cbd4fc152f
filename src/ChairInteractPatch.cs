using HarmonyLib;

namespace Hearthfolk
{
    // Keeps the player from sitting on a chair that a settler has reserved.
    [HarmonyPatch(typeof(Chair), nameof(Chair.Interact))]
    internal static class ChairInteractPatch
    {
        private static bool Prefix(Chair __instance, Humanoid human, bool hold, ref bool __result)
        {
            // Holding the use key, or a seat no settler has reserved, falls through to the normal
            // chair interaction.
            if (hold || !SettlerController.IsSeatReserved(__instance))
            {
                return true;
            }

            // Only the local player gets the blocked message, so other humanoids are refused
            // silently.
            if (human is Player player && player == Player.m_localPlayer)
            {
                player.Message(MessageHud.MessageType.Center, "$msg_blocked");
            }

            // Skipping the original method means its return value must be set here, and false
            // reports that the interaction did not happen.
            __result = false;
            return false;
        }
    }
}
