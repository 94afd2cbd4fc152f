/*
 * Runs after a building piece's ApplyDamage returns true and passes the piece and the hit's
 * attacker to ExilesHearth.ReportBaseDamage, skipping zero damage or absent hit data.
 */
using HarmonyLib;

namespace Hearthfolk
{
    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    internal static class BaseDamageDefensePatch
    {
        [HarmonyPostfix]
        private static void Postfix(WearNTear __instance, float damage, HitData hitData, bool __result)
        {
            if (!__result || damage <= 0f || hitData == null)
            {
                return;
            }

            ExilesHearth.ReportBaseDamage(__instance, hitData.GetAttacker());
        }
    }
}
