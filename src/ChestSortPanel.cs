/*
 * Shows an IMGUI window where the local player chooses which item types a placed chest accepts and
 * which settler roles may use it as hearth intake storage; the window is a component added to the
 * plugin's game object. Toggle opens the panel for a chest, or closes it when that chest is
 * already shown. Open copies the saved selection into _selected and builds the choice list. Edits
 * stay local until Save or Use auto sends them through ChestSortRules.RequestSet. Update closes
 * the panel when the player or chest is gone, the chest is out of range, or Escape is pressed, and
 * game input stays blocked while the panel is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Jotunn.Managers;

namespace Hearthfolk
{
    internal sealed class ChestSortPanel : MonoBehaviour
    {
        private const float PanelWidth = 620f;
        private const float PanelHeight = 690f;
        /// <summary>
        /// Range in world units between the player and the chest, checked every frame in Update.
        /// </summary>
        private const float MaxUseDistance = 10f;

        /// <summary>
        /// One shared panel, created lazily by Toggle and reused for every chest.
        /// </summary>
        private static ChestSortPanel _instance;
        /// <summary>
        /// Chest being edited; null means the panel is closed, and Update, OnGUI and DrawWindow all
        /// test it before doing anything.
        /// </summary>
        private Container _container;
        private Rect _rect;
        private Vector2 _scroll;
        private string _search = string.Empty;
        /// <summary>
        /// Scale that the current _rect was computed with; OnGUI compares it with HfGuiSkin.Scale
        /// to know when to lay the window out again.
        /// </summary>
        private float _layoutScale = 1f;
        /// <summary>
        /// Whether the chest had an explicit choice when the panel opened; it only picks the mode
        /// label and does not change while editing.
        /// </summary>
        private bool _wasConfigured;
        /// <summary>
        /// Shared item names ticked in the panel; ordinal comparison matches how ChestSortRules
        /// stores and reads them.
        /// </summary>
        private HashSet<string> _selected = new HashSet<string>(StringComparer.Ordinal);
        private List<ItemChoice> _choices = new List<ItemChoice>();

        /// <summary>
        /// Passing the chest that is already open closes the panel; passing a different chest
        /// re-opens on it. If Open refuses the new chest, the panel keeps the chest it had.
        /// </summary>
        internal static void Toggle(Container container)
        {
            if (_instance == null)
            {
                // Without a plugin object there is nothing to attach the panel to, so the call
                // does nothing.
                GameObject root = HearthfolkPlugin.Instance != null ? HearthfolkPlugin.Instance.gameObject : null;
                if (root == null)
                {
                    return;
                }

                _instance = root.AddComponent<ChestSortPanel>();
            }

            if (_instance._container == container)
            {
                _instance.Close();
            }
            else
            {
                _instance.Open(container);
            }
        }

        private void Open(Container container)
        {
            Player player = Player.m_localPlayer;
            // Same permission test RequestSet applies later, so the panel only opens for chests
            // the player could save.
            if (player == null || !ChestSortRules.CanConfigure(container, player.GetPlayerID()))
            {
                return;
            }

            _container = container;
            _wasConfigured = ChestSortRules.IsConfigured(container);
            // Snapshot of the stored names; ticking and unticking edits this copy only, and
            // nothing reaches the chest until a save button sends it.
            _selected = ChestSortRules.ReadItems(container);
            _choices = BuildChoices(container, _selected);
            _search = string.Empty;
            _scroll = Vector2.zero;
            LayoutWindow();
            // Stops game input while the panel is open; every path through Close or OnDestroy
            // releases it again.
            GUIManager.BlockInput(true);
        }

        private void LayoutWindow()
        {
            _layoutScale = HfGuiSkin.Scale;
            // Fits the window inside the view with a 20 unit margin per side but never below 320.
            // With a view 800 wide: max(320, 760) = 760, min(620, 760) = 620, and x = (800 - 620)
            // / 2 = 90, so the window is centered.
            float width = Mathf.Min(PanelWidth, Mathf.Max(320f, HfGuiSkin.ViewWidth - 40f));
            float height = Mathf.Min(PanelHeight, Mathf.Max(320f, HfGuiSkin.ViewHeight - 40f));
            _rect = new Rect((HfGuiSkin.ViewWidth - width) / 2f, (HfGuiSkin.ViewHeight - height) / 2f, width, height);
        }

        private void Close()
        {
            _container = null;
            GUIManager.BlockInput(false);
        }

        private void OnDestroy()
        {
            // Releases the input block only if the panel was open when the component is destroyed.
            if (_container != null)
            {
                GUIManager.BlockInput(false);
            }
        }

        private void Update()
        {
            // Reference test is true only after Close. A destroyed chest is not null by reference
            // but equals null through Unity's overloaded ==, so it falls through to the check
            // below and the panel closes.
            if (ReferenceEquals(_container, null))
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null
                || _container == null
                || !_container.gameObject.activeInHierarchy
                || Vector3.Distance(player.transform.position, _container.transform.position) > MaxUseDistance
                || Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }

            // Reapplied every frame while open so the cursor stays free and visible for clicking.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void OnGUI()
        {
            if (_container == null)
            {
                return;
            }

            // A change of UI scale recomputes size and recenters the window, losing any position
            // the player dragged it to.
            if (!Mathf.Approximately(_layoutScale, HfGuiSkin.Scale))
            {
                LayoutWindow();
            }

            // The custom skin is set only for this window and the previous skin is put back
            // afterwards.
            GUISkin oldSkin = GUI.skin;
            GUI.skin = HfGuiSkin.Get();
            HfGuiSkin.BeginScaled();
            // The instance id gives a stable window id; keeping the returned rect preserves drags
            // between frames.
            _rect = GUILayout.Window(GetInstanceID(), _rect, DrawWindow, Localization.instance.Localize("$hf_chest_sort_title"));
            HfGuiSkin.EndScaled();
            GUI.skin = oldSkin;
        }

        private void DrawWindow(int id)
        {
            if (_container == null)
            {
                return;
            }

            GUILayout.Space(4f);
            DrawIntakeStorageSection();
            GUILayout.Space(8f);
            // Label shows whether the chest was in explicit or auto mode when opened.
            GUILayout.Label(Localization.instance.Localize(_wasConfigured
                ? "$hf_chest_sort_mode_explicit"
                : "$hf_chest_sort_mode_auto"));
            GUILayout.Label(Localization.instance.Localize("$hf_chest_sort_desc"));
            GUILayout.Space(5f);

            GUILayout.BeginHorizontal();
            GUILayout.Label(Localization.instance.Localize("$hf_chest_sort_search"), GUILayout.Width(80f));
            _search = GUILayout.TextField(_search ?? string.Empty);
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Localization.instance.Localize("$hf_chest_sort_select_present")))
            {
                SelectPresentMaterials();
            }

            if (GUILayout.Button(Localization.instance.Localize("$hf_chest_sort_clear")))
            {
                _selected.Clear();
            }

            GUILayout.EndHorizontal();
            GUILayout.Space(5f);

            _scroll = GUILayout.BeginScrollView(_scroll, GUI.skin.box);
            // The filter is re-run each draw, and the filtered choices are laid out two per row;
            // with 5 visible the rows hold 2, 2 and 1 plus flexible space.
            List<ItemChoice> visible = _choices.Where(MatchesSearch).ToList();
            for (int index = 0; index < visible.Count; index += 2)
            {
                GUILayout.BeginHorizontal();
                DrawChoice(visible[index]);
                if (index + 1 < visible.Count)
                {
                    DrawChoice(visible[index + 1]);
                }
                else
                {
                    GUILayout.FlexibleSpace();
                }

                GUILayout.EndHorizontal();
            }

            if (visible.Count == 0)
            {
                GUILayout.Label(Localization.instance.Localize("$hf_chest_sort_no_items"));
            }

            GUILayout.EndScrollView();
            GUILayout.Space(6f);
            // The count includes ticked names the current search hides.
            GUILayout.Label(string.Format(Localization.instance.Localize("$hf_chest_sort_selected"), _selected.Count));

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Localization.instance.Localize("$hf_chest_sort_save")))
            {
                // Saving sends the ticked names as an explicit choice, then closes.
                ChestSortRules.RequestSet(_container, _selected, true);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$hf_chest_sort_saved");
                Close();
            }

            if (GUILayout.Button(Localization.instance.Localize("$hf_chest_sort_use_auto")))
            {
                // An empty list with configured false clears the stored names and returns the
                // chest to auto mode.
                ChestSortRules.RequestSet(_container, Array.Empty<string>(), false);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "$hf_chest_sort_auto_restored");
                Close();
            }

            if (GUILayout.Button(Localization.instance.Localize("$hf_panel_close"), GUILayout.Width(90f)))
            {
                Close();
            }

            GUILayout.EndHorizontal();
            // Only the top 20 pixel strip drags the window.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
        }

        /// <summary>
        /// Draws the hearth intake block for the open chest. A missing player is passed as id 0,
        /// and with no candidate hearth only a notice is shown.
        /// </summary>
        private void DrawIntakeStorageSection()
        {
            Player player = Player.m_localPlayer;
            long playerId = player != null ? player.GetPlayerID() : 0L;
            ExilesHearth candidate = ExilesHearth.IntakeCandidateFor(_container, playerId);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Localization.instance.Localize("$hf_chest_intake_section"), HfGuiSkin.CardTitle);
            GUILayout.Label(Localization.instance.Localize("$hf_chest_intake_desc"), HfGuiSkin.MutedLabel);
            if (candidate == null)
            {
                GUILayout.Label(Localization.instance.Localize("$hf_chest_intake_no_hearth"));
                GUILayout.EndVertical();
                return;
            }

            // Roles are read from the hearth every draw, so the toggles reflect each change once
            // the hearth applies it.
            IntakeRoles currentRoles = candidate.IntakeRolesFor(_container);
            bool designated = currentRoles != IntakeRoles.None;
            GUILayout.BeginHorizontal();
            GUILayout.Label(Localization.instance.Localize(designated
                ? "$hf_chest_intake_current"
                : "$hf_chest_intake_available"));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(Localization.instance.Localize("$hf_chest_intake_all"), GUILayout.Width(120f)))
            {
                // Enables every role at once for this chest.
                candidate.RequestSetIntakeStorageRoles(_container, IntakeRoles.All);
                if ((object)player != null)
                {
                    player.Message(MessageHud.MessageType.Center, "$hf_chest_intake_saved");
                }
            }

            // Remove is offered only while at least one role is set, and clears all of them.
            if (designated && GUILayout.Button(Localization.instance.Localize("$hf_chest_intake_remove"), GUILayout.Width(120f)))
            {
                candidate.RequestSetIntakeStorageRoles(_container, IntakeRoles.None);
            }

            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            DrawIntakeRoleToggle(candidate, currentRoles, IntakeRoles.Lumberjack, "$hf_role_lumberjack");
            DrawIntakeRoleToggle(candidate, currentRoles, IntakeRoles.Miner, "$hf_role_miner");
            DrawIntakeRoleToggle(candidate, currentRoles, IntakeRoles.Farmer, "$hf_role_farmer");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            DrawIntakeRoleToggle(candidate, currentRoles, IntakeRoles.Forager, "$hf_role_forager");
            DrawIntakeRoleToggle(candidate, currentRoles, IntakeRoles.Hunter, "$hf_role_hunter");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// One role button: clicking flips that role's bit and sends the whole set. With Lumberjack
        /// and Miner set, clicking Miner sends roles &amp; ~Miner, leaving Lumberjack only.
        /// </summary>
        private void DrawIntakeRoleToggle(ExilesHearth hearth, IntakeRoles roles, IntakeRoles role, string labelKey)
        {
            bool active = (roles & role) != IntakeRoles.None;
            Color oldContent = GUI.contentColor;
            if (!active)
            {
                // Inactive roles are drawn in a muted tint; the original color is restored after
                // the button.
                GUI.contentColor = new Color(0.55f, 0.50f, 0.42f);
            }

            if (GUILayout.Button((active ? "✓ " : "— ") + Localization.instance.Localize(labelKey)))
            {
                hearth.RequestSetIntakeStorageRoles(_container, active ? roles & ~role : roles | role);
            }

            GUI.contentColor = oldContent;
        }

        /// <summary>
        /// One item button that toggles its shared name in _selected, with the icon drawn over the
        /// button's left side.
        /// </summary>
        private void DrawChoice(ItemChoice choice)
        {
            bool checkedValue = _selected.Contains(choice.SharedName);
            Color oldBackground = GUI.backgroundColor;
            Color oldContent = GUI.contentColor;
            if (checkedValue)
            {
                // Tint values above 1 brighten the button background to mark a ticked item.
                GUI.backgroundColor = new Color(2.40f, 2.00f, 1.10f);
                GUI.contentColor = new Color(1.00f, 0.85f, 0.45f);
            }
            if (GUILayout.Button((checkedValue ? "✓ " : string.Empty) + choice.DisplayName, GUILayout.Width(275f), GUILayout.Height(42f)))
            {
                if (checkedValue)
                {
                    _selected.Remove(choice.SharedName);
                }
                else
                {
                    _selected.Add(choice.SharedName);
                }
            }

            Rect lastRect = GUILayoutUtility.GetLastRect();
            // The icon is drawn only during Repaint, after the button has placed lastRect. Sprites
            // can sit inside a larger texture, so the sprite's pixel rect is turned into UV
            // fractions: a sprite at x 64 in a 256 wide texture starts at u 0.25.
            if (choice.Icon != null && choice.Icon.texture != null && Event.current.type == EventType.Repaint)
            {
                Rect texCoords = choice.Icon.textureRect;
                Texture2D texture = choice.Icon.texture;
                Rect uv = new Rect(
                    texCoords.x / texture.width,
                    texCoords.y / texture.height,
                    texCoords.width / texture.width,
                    texCoords.height / texture.height);
                GUI.DrawTextureWithTexCoords(new Rect(lastRect.x + 6f, lastRect.y + 5f, 32f, 32f), texture, uv, true);
            }
            GUI.backgroundColor = oldBackground;
            GUI.contentColor = oldContent;
        }

        private bool MatchesSearch(ItemChoice choice)
        {
            // Blank search shows all; otherwise a case-insensitive substring of either the
            // localized or the shared name matches.
            return string.IsNullOrWhiteSpace(_search)
                || choice.DisplayName.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0
                || choice.SharedName.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Adds every sortable item currently in the chest to the selection without removing
        /// anything already ticked.
        /// </summary>
        private void SelectPresentMaterials()
        {
            Inventory inventory = _container?.GetInventory();
            if (inventory == null)
            {
                return;
            }

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (ChestSortRules.IsSortable(item))
                {
                    _selected.Add(item.m_shared.m_name);
                }
            }
        }

        /// <summary>
        /// Offers only items the player has some link to: the saved selection, the player's known
        /// materials and the chest's current contents. Each sortable ObjectDB item whose shared
        /// name is in that set becomes a choice; duplicates by shared name keep the first, and the
        /// list is sorted by localized name. A saved name with no sortable ObjectDB item gets no
        /// button but stays in _selected and is saved again.
        /// </summary>
        private static List<ItemChoice> BuildChoices(Container container, HashSet<string> selected)
        {
            HashSet<string> known = new HashSet<string>(selected, StringComparer.Ordinal);
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                known.UnionWith(player.m_knownMaterial);
            }

            Inventory inventory = container.GetInventory();
            if (inventory != null)
            {
                known.UnionWith(inventory.GetAllItems()
                    .Where(item => item != null)
                    .Select(item => item.m_shared.m_name));
            }

            List<ItemChoice> choices = new List<ItemChoice>();
            if (ObjectDB.instance == null)
            {
                // Without the item database no choices can be built, so the list is empty and
                // shows the no items notice.
                return choices;
            }

            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                // Null-conditional access tolerates empty prefab slots and prefabs without
                // ItemDrop; IsSortable returns false for a null sample, so the name lookup after
                // it is never reached with null.
                ItemDrop.ItemData sample = prefab?.GetComponent<ItemDrop>()?.m_itemData;
                if (!ChestSortRules.IsSortable(sample) || !known.Contains(sample.m_shared.m_name))
                {
                    continue;
                }

                choices.Add(new ItemChoice
                {
                    SharedName = sample.m_shared.m_name,
                    DisplayName = Localization.instance.Localize(sample.m_shared.m_name),
                    Icon = sample.GetIcon()
                });
            }

            return choices
                .GroupBy(choice => choice.SharedName)
                .Select(group => group.First())
                .OrderBy(choice => choice.DisplayName)
                .ToList();
        }

        /// <summary>
        /// One item button: the shared name used as the stored key, the localized label and the
        /// icon.
        /// </summary>
        private sealed class ItemChoice
        {
            internal string SharedName;
            internal string DisplayName;
            internal Sprite Icon;
        }
    }
}
