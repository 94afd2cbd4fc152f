using HarmonyLib;
using UnityEngine;

namespace Hearthfolk
{
    // A distinct type so patches can recognise settler bodies, and so hover text comes from the controller.
    internal sealed class SettlerBody : Humanoid
    {
        private SettlerController _controller;

        private SettlerController Controller
        {
            // The controller is looked up once and cached; a destroyed controller compares equal
            // to null, so it is looked up again.
            get { return _controller != null ? _controller : _controller = GetComponent<SettlerController>(); }
        }

        public override string GetHoverName()
        {
            // Falls back to vanilla hover name and text when no controller is attached.
            return Controller != null ? Controller.HoverName() : base.GetHoverName();
        }

        public override string GetHoverText()
        {
            return Controller != null ? Controller.HoverText() : base.GetHoverText();
        }
    }

    // Lets the settler's controller replace the weapon MonsterAI picked, based on the distance to its
    // hostile target.
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SelectBestAttack))]
    internal static class SettlerCombatWeaponSelectionPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MonsterAI __instance, Humanoid humanoid, ref ItemDrop.ItemData __result)
        {
            var ai = __instance as SettlerAI;
            var controller = humanoid != null ? humanoid.GetComponent<SettlerController>() : null;
            // Leaves the vanilla choice alone unless this is a settler AI with a controller and a
            // hostile target.
            if (ai == null || controller == null || !ai.HasHostileTarget()) return;

            var selected = controller.SelectCombatWeapon(ai.HostileTargetDistance);
            // A null selection keeps the weapon MonsterAI picked.
            if (selected != null) __result = selected;
        }
    }
}
