using HarmonyLib;
using UnityEngine;

namespace Hearthfolk
{
    /// <summary>
    /// Passenger bodies touch the hull continuously; suppress only their impact audio/VFX.
    /// Contacts involving rigid cargo or other actors still retain the original Valheim effects.
    /// </summary>
    [HarmonyPatch(typeof(ImpactEffect), nameof(ImpactEffect.OnCollisionEnter))]
    internal static class ShipImpactPatch
    {
        private static bool Prefix(ImpactEffect __instance, Collision info)
        {
            // The early exit skips the component lookups for every collision while no settlers
            // exist.
            if (SettlerController.Instances.Count == 0 || __instance == null ||
                info == null || info.collider == null) return true;
            // Checked in both directions because either the passenger or the ship may own the
            // ImpactEffect. Returning false skips the original effect.
            return !IsPassengerAgainstItsShip(__instance.gameObject, info.collider.gameObject) &&
                   !IsPassengerAgainstItsShip(info.collider.gameObject, __instance.gameObject);
        }

        private static bool IsPassengerAgainstItsShip(GameObject first, GameObject second)
        {
            var passenger = first.GetComponentInParent<SettlerController>();
            if (passenger == null) return false;
            var ship = second.GetComponentInParent<Ship>();
            return ship != null && passenger.IsAboard(ship);
        }
    }
}
