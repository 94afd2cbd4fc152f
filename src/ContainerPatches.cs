/*
 * Patches three Container methods. Awake registers every container with ChestSortRules, a
 * Ctrl-click on Interact toggles the sort panel instead of opening the chest, and the hover text
 * gains a localized hint for qualifying chests.
 */
using HarmonyLib;
using UnityEngine;

namespace Hearthfolk;
[HarmonyPatch(typeof(Container), "Awake")]
internal static class ContainerAwakePatch
{
    [HarmonyPostfix]
    private static void Postfix(Container __instance) => ChestSortRules.Register(__instance);
}

[HarmonyPatch(typeof(Container), "Interact")]
internal static class ContainerInteractPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Container __instance, Humanoid character, bool hold,
        ref bool __result)
    {
        // Any unmet condition returns true, so the normal Interact runs: a non-player, a hold, a
        // remote player, no Ctrl, or a chest the rules refuse for this player ID.
        if (!(character is Player player) || hold || player != Player.m_localPlayer
            || !ControlHeld() || !ChestSortRules.CanConfigure(__instance, player.GetPlayerID()))
            return true;
        ChestSortPanel.Toggle(__instance);
        // Returning false skips the original Interact, and the true result reports the interaction
        // as handled.
        __result = true;
        return false;
    }

    private static bool ControlHeld()
        => Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
}

[HarmonyPatch(typeof(Container), "GetHoverText")]
internal static class ContainerHoverPatch
{
    [HarmonyPostfix]
    private static void Postfix(Container __instance, ref string __result)
    {
        if (Player.m_localPlayer != null && ChestSortRules.IsStationaryPlayerChest(__instance))
            __result += $"\n{Localization.instance.Localize("$hf_chest_sort_hover")}";
    }
}
