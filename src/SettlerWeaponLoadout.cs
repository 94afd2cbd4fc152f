/*
 * Shows an IMGUI panel beside the inventory screen whenever the open container is a settler's
 * inventory, with one slot for the settler's preferred melee weapon and one for the ranged weapon.
 * A Harmony postfix on InventoryGui.Awake attaches and binds one panel per InventoryGui. A prefix
 * on InventoryGui.Update forwards each left-mouse release to TryHandleDrop. OnGUI lays out the
 * panel and stores the two slot rectangles, and TryHandleDrop hit-tests the mouse against those
 * stored rectangles. A handled drop ends the drag and records its frame, which DrawSlot checks so
 * the same release is not also taken as a click that clears the slot.
 */
using System;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace Hearthfolk
{
    /// <summary>Right-side inventory panel for assigning a settler's preferred melee and ranged weapons.</summary>
    internal sealed class SettlerWeaponLoadoutPanel : MonoBehaviour
    {
        private const float PanelWidth = 260f;
        private const float PanelHeight = 170f;
        private const float Margin = 12f;

        private InventoryGui _gui;
        private Rect _panelRect;
        private Rect _meleeRect;
        private Rect _rangedRect;
        /// <summary>
        /// Frame number of the last drop handled on a slot, or -1 if none yet; DrawSlot compares it
        /// with Time.frameCount.
        /// </summary>
        private int _dropFrame = -1;

        internal void Bind(InventoryGui gui)
        {
            _gui = gui;
        }

        private void OnGUI()
        {
            // Nothing is drawn unless InventoryGui is visible with a settler's inventory open. The
            // panel is repositioned on every GUI pass so it follows the inventory layout.
            if (!TryContext(out var container, out var controller)) return;
            PositionPanel();

            // The finally block restores the previous skin and ends the scaling, so an exception
            // while drawing cannot leave either active for other IMGUI code.
            var previousSkin = GUI.skin;
            HfGuiSkin.BeginScaled();
            try
            {
                GUI.skin = HfGuiSkin.Get();
                GUI.Box(_panelRect, GUIContent.none);
                GUI.Label(new Rect(_panelRect.x + Margin, _panelRect.y + 7f, PanelWidth - 24f, 22f),
                    Localization.instance.Localize("$hf_weapon_loadout"), HfGuiSkin.SectionTitle);

                // The two slots share the width left after 34 units of spacing: a 12-unit left
                // margin, a 10-unit gap and a 12-unit right margin. With a width of 260, each slot
                // is 113 wide. The melee slot starts 12 in, and the ranged slot starts at 135 and
                // ends at 248.
                float slotWidth = (PanelWidth - 34f) * 0.5f;
                _meleeRect = new Rect(_panelRect.x + Margin, _panelRect.y + 48f, slotWidth, 88f);
                _rangedRect = new Rect(_meleeRect.xMax + 10f, _meleeRect.y, slotWidth, 88f);

                DrawSlot(container, controller, PreferredWeaponSlot.Melee, "$hf_weapon_slot_melee", _meleeRect);
                DrawSlot(container, controller, PreferredWeaponSlot.Ranged, "$hf_weapon_slot_ranged", _rangedRect);
                GUI.Label(new Rect(_panelRect.x + Margin, _panelRect.y + 141f,
                    PanelWidth - 24f, 24f), Localization.instance.Localize("$hf_weapon_loadout_hint"), HfGuiSkin.MutedLabel);
            }
            finally
            {
                GUI.skin = previousSkin;
                HfGuiSkin.EndScaled();
            }
        }

        private void DrawSlot(SettlerInventory container, SettlerController controller,
            PreferredWeaponSlot slot, string labelKey, Rect rect)
        {
            // The caption sits 20 units above the slot rectangle, in the space between the section
            // title and the slot.
            GUI.Label(new Rect(rect.x, rect.y - 20f, rect.width, 18f),
                Localization.instance.Localize(labelKey), HfGuiSkin.CenteredSmall);
            // The slot stores a prefab name, not an item. The item shown is whichever matching
            // item is currently in the settler's inventory.
            string prefab = controller.PreferredWeaponPrefab(slot);
            var item = FindPreferredItem(container, prefab);
            bool assigned = !string.IsNullOrEmpty(prefab);
            // A click clears the slot only when nothing is being dragged and no drop was handled
            // this frame, so releasing a drag over an assigned slot is treated as a drop, not a clear.
            if (GUI.Button(rect, GUIContent.none, assigned ? HfGuiSkin.SelectedButton : GUI.skin.button) &&
                _gui.m_dragItem == null && _dropFrame != Time.frameCount && assigned)
            {
                controller.RequestClearPreferredWeapon(slot);
            }

            if (item != null)
            {
                DrawIcon(item.GetIcon(), new Rect(rect.center.x - 22f, rect.y + 7f, 44f, 44f));
                GUI.Label(new Rect(rect.x + 4f, rect.y + 55f, rect.width - 8f, 28f),
                    Localization.instance.Localize(item.m_shared.m_name), HfGuiSkin.CenteredSmall);
                return;
            }

            // A prefab is assigned but no matching item is in the inventory, so the slot shows the
            // missing text instead of the empty text.
            string token = string.IsNullOrEmpty(prefab) ? "$hf_weapon_slot_empty" : "$hf_weapon_slot_missing";
            GUI.Label(new Rect(rect.x + 6f, rect.y + 15f, rect.width - 12f, rect.height - 30f),
                Localization.instance.Localize(token), HfGuiSkin.CenteredSmall);
        }

        internal bool TryHandleDrop()
        {
            // Acts only while an item is being dragged. Returning false leaves the release to the
            // rest of the update.
            if (!TryContext(out var container, out var controller) || _gui.m_dragItem == null) return false;
            var mouse = ScaledGuiMousePosition();
            PreferredWeaponSlot slot;
            if (_meleeRect.Contains(mouse)) slot = PreferredWeaponSlot.Melee;
            else if (_rangedRect.Contains(mouse)) slot = PreferredWeaponSlot.Ranged;
            else return false;

            ItemDrop.ItemData item = _gui.m_dragItem;
            // Only items dragged out of this settler's own inventory are accepted; any other
            // source gets a message. The ranged slot takes only bows, and the melee slot takes
            // only weapons that are not bows.
            if (_gui.m_dragInventory != container.GetInventory())
                Message("$hf_weapon_slot_resident_only");
            else if (!SettlerController.IsWeaponType(item) || (slot == PreferredWeaponSlot.Ranged) !=
                     SettlerController.IsBow(item))
                Message("$hf_weapon_slot_wrong_type");
            else controller.RequestPreferredWeapon(item);

            // The drag is cancelled and true is returned even when the drop was rejected, so any
            // release over a slot is consumed here.
            CancelDrag();
            _dropFrame = Time.frameCount;
            return true;
        }

        private bool TryContext(out SettlerInventory container, out SettlerController controller)
        {
            container = _gui != null && InventoryGui.IsVisible() ? _gui.m_currentContainer as SettlerInventory : null;
            controller = container != null ? container.GetComponent<SettlerController>() : null;
            return container != null && controller != null;
        }

        private void PositionPanel()
        {
            // Converts the inventory container's world corners into scaled GUI units by dividing
            // by the scale and flipping y from bottom-up screen space.
            float scale = HfGuiSkin.Scale;
            var corners = new Vector3[4];
            _gui.m_container.GetWorldCorners(corners);
            float inventoryLeft = corners[0].x / scale;
            float inventoryRight = corners[2].x / scale;
            // corners[1] is the top-left, so flipping it gives the smaller GUI y, the top edge in
            // GUI space.
            float inventoryTop = (Screen.height - corners[1].y) / scale;
            float inventoryBottom = (Screen.height - corners[0].y) / scale;
            float x = inventoryRight + Margin, y = inventoryTop;
            // The panel is first placed right of the inventory, aligned to its top. If that passes
            // the right edge, it moves below the inventory at the inventory's left edge. For
            // example, with the inventory's right edge at 1500 and a view width of 1700, 1512 +
            // 260 exceeds 1688, so the panel moves below.
            if (x + PanelWidth > HfGuiSkin.ViewWidth - Margin)
            {
                x = inventoryLeft; y = inventoryBottom + Margin;
            }
            // If the panel still runs past the bottom edge, it goes left of the inventory, no
            // further left than the margin, with its top clamped into view.
            if (y + PanelHeight > HfGuiSkin.ViewHeight - Margin)
            {
                x = Mathf.Max(Margin, inventoryLeft - PanelWidth - Margin);
                y = Mathf.Clamp(inventoryTop, Margin, HfGuiSkin.ViewHeight - PanelHeight - Margin);
            }
            _panelRect = new Rect(x, y, PanelWidth, PanelHeight);
        }

        private static ItemDrop.ItemData FindPreferredItem(SettlerInventory container, string prefabName)
        {
            // An empty name means the slot is unassigned. Otherwise Find returns the first
            // matching item in inventory order, so with two copies the earlier one is shown.
            if (string.IsNullOrEmpty(prefabName)) return null;
            return container.GetInventory().GetAllItems().Find(item =>
                SettlerController.WeaponPrefabName(item) == prefabName);
        }

        private static void DrawIcon(Sprite sprite, Rect rect)
        {
            // Converts the sprite's pixel rectangle inside its atlas texture into normalized UVs.
            // For example, a 32x32 sprite at (64,0) in a 256x256 texture gives (0.25, 0, 0.125,
            // 0.125).
            if (sprite == null || sprite.texture == null) return;
            var texture = sprite.texture;
            var r = sprite.textureRect;
            var uv = new Rect(r.x / texture.width, r.y / texture.height,
                r.width / texture.width, r.height / texture.height);
            GUI.DrawTextureWithTexCoords(rect, texture, uv, true);
        }

        private static Vector2 ScaledGuiMousePosition()
        {
            // Flips the bottom-up mouse y into top-down GUI space and divides by the same scale
            // used in PositionPanel, so it matches the stored rectangles. With screen height 1080
            // and scale 1.5, a mouse at (300,180) maps to (200,600).
            float scale = HfGuiSkin.Scale;
            var mouse = Input.mousePosition;
            return new Vector2(mouse.x / scale, (Screen.height - mouse.y) / scale);
        }

        private void CancelDrag()
        {
            // Destroys the dragged icon object and resets every drag field on InventoryGui, so the
            // inventory no longer considers an item held.
            if (_gui.m_dragGo != null) UnityEngine.Object.Destroy(_gui.m_dragGo);
            _gui.m_dragGo = null; _gui.m_dragItem = null;
            _gui.m_dragInventory = null; _gui.m_dragAmount = 0;
        }

        private static void Message(string token)
        {
            // Does nothing when there is no local player.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, token);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    internal static class SettlerWeaponLoadoutPanelAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            // An existing panel is reused, so a repeated Awake does not add a second component;
            // the panel is then rebound to this InventoryGui.
            var panel = __instance.GetComponent<SettlerWeaponLoadoutPanel>() ??
                        __instance.gameObject.AddComponent<SettlerWeaponLoadoutPanel>();
            panel.Bind(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class SettlerWeaponLoadoutDropPatch
    {
        [HarmonyPrefix]
        private static void Prefix(InventoryGui __instance)
        {
            // As a prefix, this runs before InventoryGui.Update on the frame the left button is
            // released, so a drop on a slot clears the drag before that update body runs.
            if (Input.GetMouseButtonUp(0))
                __instance.GetComponent<SettlerWeaponLoadoutPanel>()?.TryHandleDrop();
        }
    }
}
