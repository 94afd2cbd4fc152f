/*
 * Harmony postfix on Character.Damage: when a living Player is hit with hit data present, it
 * passes the player and the hit's attacker to SettlerController.
 */
using HarmonyLib;

namespace Hearthfolk
{
    /// <summary>Tells followers when the player they follow takes a hit.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class PlayerDamagedDefensePatch
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            var player = __instance as Player;
            if (ReferenceEquals(player, null) || hit == null || __instance.IsDead())
            {
                return;
            }

            SettlerController.ReportFollowedPlayerAttacked(player, hit.GetAttacker());
        }
    }
}
