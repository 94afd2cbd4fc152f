/*
 * Runs a one-shot mode in which the local player's next bed tap assigns a personal bed to a chosen
 * settler. Begin arms it for 60 seconds of real time. Tick must be called regularly to repeat the
 * on-screen instruction every 2 seconds and to cancel on timeout, Escape or an invalid settler.
 * The Harmony prefix on Bed.Interact hands taps to Select, which sends the bed's ZDO id and ends
 * the mode.
 */
using HarmonyLib;
using UnityEngine;

namespace Hearthfolk
{
    internal static class SettlementBedSelection
    {
        private static SettlerController _settler;
        private static float _expiresAt;
        private static float _nextInstruction;

        internal static bool Active => _settler != null;

        internal static void Begin(SettlerController settler)
        {
            if (settler == null || !settler.IsValidSettler || settler.IsRespawning) return;
            _settler = settler;
            _expiresAt = Time.realtimeSinceStartup + 60f;
            _nextInstruction = 0f;
            ShowInstruction();
        }

        internal static void Tick()
        {
            if (!Active) return;
            if (_settler == null || !_settler.IsValidSettler || Time.realtimeSinceStartup >= _expiresAt || Input.GetKeyDown(KeyCode.Escape))
            {
                Cancel(true);
                return;
            }
            if (Time.realtimeSinceStartup >= _nextInstruction) ShowInstruction();
        }

        internal static bool Select(Bed bed, Player player)
        {
            if (!Active || bed == null || player == null || player != Player.m_localPlayer ||
                bed.m_nview == null || !bed.m_nview.IsValid()) return false;
            _settler.RequestSetPersonalBed(bed.m_nview.GetZDO().m_uid);
            player.Message(MessageHud.MessageType.Center, "$hf_bed_selection_sent");
            // Cancels without the cancelled notice, since the sent message has already told the
            // player.
            Cancel(false);
            return true;
        }

        private static void ShowInstruction()
        {
            _nextInstruction = Time.realtimeSinceStartup + 2f;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$hf_bed_selection_instruction");
        }

        private static void Cancel(bool notify)
        {
            _settler = null;
            _expiresAt = 0f;
            _nextInstruction = 0f;
            if (notify) Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$hf_bed_selection_cancelled");
        }
    }

    [HarmonyPatch(typeof(Bed), nameof(Bed.Interact))]
    internal static class SettlementBedInteractPatch
    {
        private static bool Prefix(Bed __instance, Humanoid human, bool hold, ref bool __result)
        {
            // Held presses, an inactive selection and non-player users fall through to the normal
            // bed interaction.
            if (hold || !SettlementBedSelection.Active || human is not Player player) return true;
            if (!SettlementBedSelection.Select(__instance, player)) return true;
            // Reports the tap as handled and skips the original Interact.
            __result = true;
            return false;
        }
    }
}
