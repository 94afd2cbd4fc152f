using HarmonyLib;
using UnityEngine;

namespace Hearthfolk
{
    // Applies the settler's own armour value to an incoming hit and logs the result.
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class SettlerArmorPatches
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            // Only settler bodies are adjusted; a null hit or any other character passes through
            // untouched.
            if (hit == null || !(__instance is SettlerBody)) return;
            var settler = __instance.GetComponent<SettlerController>();
            float armor = settler != null ? settler.EquippedArmor : 0f;
            float before = hit.GetTotalDamage();
            // A settler with no controller or no armour takes the hit unreduced, but it is still
            // logged.
            if (armor > 0f) hit.ApplyArmor(armor);

            Diagnostics.Log("Hearthfolk[hit]: " + __instance.name + " " + before.ToString("0.0")  + " -> "
                            + hit.GetTotalDamage().ToString("0.0") + " (ours " + armor.ToString("0") + ", "
                            + "vanilla " + __instance.GetBodyArmor().ToString("0") + ", "
                            + "blocking " + __instance.IsBlocking() + ")");
        }
    }

    // Tells the settler's controller that it blocked a hit.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    internal static class SettlerBlockPatches
    {
        private static void Postfix(Humanoid __instance, bool __result)
        {
            // Vanilla humanoids that block, and hits the block did not stop, are ignored.
            if (!__result || !(__instance is SettlerBody)) return;
            __instance.GetComponent<SettlerController>()?.NoteBlockedHit();
        }
    }
}
