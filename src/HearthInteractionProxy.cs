using HarmonyLib;
using UnityEngine;

namespace Hearthfolk
{
    /// <summary>
    /// Forwards hover text and interaction on a child object to the Exile's
    /// Hearth it belongs to.
    /// </summary>
    internal sealed class HearthInteractionProxy : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Looked up on every call rather than cached, so it finds the hearth whenever the parent
        /// changes.
        /// </summary>
        private ExilesHearth Hearth => GetComponentInParent<ExilesHearth>();

        public string GetHoverName()
        {
            return Hearth != null ? Hearth.GetHoverName() : string.Empty;
        }

        public string GetHoverText()
        {
            return Hearth != null ? Hearth.GetHoverText() : string.Empty;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // With no parent hearth the use is reported as not handled.
            return Hearth != null && Hearth.Interact(user, hold, alt);
        }

        /// <summary>
        /// Items are never accepted here and are not forwarded to the hearth.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
