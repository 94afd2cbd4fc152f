/*
 * Draws the in-game management window for one hearth with Unity's immediate-mode GUI, and turns
 * the player's clicks into request calls on settlers, the hearth, place markers or shared config
 * entries. Toggle creates a single component on the plugin's object and opens it for a hearth.
 * From then on, Update closes it when the player walks away or presses Escape, and OnGUI redraws
 * it every GUI event. Each draw gathers the live and dormant settlers homed near the hearth,
 * checks that the selection is still valid, and then shows either the settlers, places or settings
 * tab, or one of two full-window map editors. Drafts such as a new name, a patrol route, a gateway
 * door set or marker names stay in panel fields until the player applies them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Hearthfolk
{
    /// <summary>
    /// Resizable management window for the <see cref="ExilesHearth"/>.
    /// </summary>
    internal sealed class HearthPanel : MonoBehaviour
    {
        /// <summary>
        /// Preferred window size in the units that HfGuiSkin.ViewWidth and ViewHeight report.
        /// LayoutWindow shrinks it to fit the view minus a 40-unit margin. On a 1920×1080 view the
        /// window stays 980×760 and is centred at (470, 160).
        /// </summary>
        private const float PreferredWidth = 980f;
        private const float PreferredHeight = 760f;
        /// <summary>
        /// Lower bounds for the clamp in LayoutWindow, used only as far as the view allows: the
        /// bound is min(Minimum, available). On an 800×600 view the available space is 760×560, so
        /// the window becomes 760 wide and 560 tall, because 540 ≤ 560 still fits.
        /// </summary>
        private const float MinimumWidth = 600f;
        private const float MinimumHeight = 540f;
        /// <summary>
        /// Width of the resident list column. The two map editors also use it as the minimum width
        /// they ask the layout for.
        /// </summary>
        private const float SettlerListWidth = 300f;
        /// <summary>
        /// Distance in metres beyond which Update closes the panel. It also serves as the floor for
        /// the patrol radius setting and for the defended radius drawn on the patrol map.
        /// </summary>
        private const float MaxUseDistance = 10f;
        /// <summary>
        /// A settler counts as a member of a hearth when its HomePosition lies within 6 m of the
        /// hearth. CollectSettlers and the patrol editor's guard lookup use this test. The transfer
        /// picker uses it the other way round, dropping the hearth the settler already belongs to.
        /// </summary>
        private const float HearthMembershipRadius = 6f;

        /// <summary>
        /// Role buttons in display order. DrawRoleButtons splits these ten roles into rows of
        /// RolesPerRow (5), which gives two rows.
        /// </summary>
        private static readonly SettlerRole[] AssignableRoles =
        {
            SettlerRole.Idle,
            SettlerRole.Lumberjack,
            SettlerRole.Miner,
            SettlerRole.Guard,
            SettlerRole.Caretaker,
            SettlerRole.Follower,
            SettlerRole.Farmer,
            SettlerRole.Cook,
            SettlerRole.Forager,
            SettlerRole.Hunter
        };

        /// <summary>
        /// Pairs each settler flag with its localization key. The array order sets the grid order,
        /// and DrawFlagGrid puts four per row, so these eight tree filters make two full rows.
        /// </summary>
        private static readonly (SettlerFlags flag, string label)[] TreeFilters =
        {
            (SettlerFlags.Beech, "$hf_f_beech"), (SettlerFlags.Fir, "$hf_f_fir"),
            (SettlerFlags.Pine, "$hf_f_pine"), (SettlerFlags.Birch, "$hf_f_birch"),
            (SettlerFlags.Oak, "$hf_f_oak"), (SettlerFlags.Swamp, "$hf_f_swamp"),
            (SettlerFlags.Yggdrasil, "$hf_f_ygga"), (SettlerFlags.AshTree, "$hf_f_ashtree")
        };

        /// <summary>
        /// Seven rock filters, which DrawFlagGrid lays out as a row of four and then a row of
        /// three.
        /// </summary>
        private static readonly (SettlerFlags flag, string label)[] RockFilters =
        {
            (SettlerFlags.Stone, "$hf_f_stone"), (SettlerFlags.Copper, "$hf_f_copper"),
            (SettlerFlags.Tin, "$hf_f_tin"), (SettlerFlags.Silver, "$hf_f_silver"),
            (SettlerFlags.Obsidian, "$hf_f_obsidian"), (SettlerFlags.Iron, "$hf_f_iron"),
            (SettlerFlags.Flametal, "$hf_f_flametal")
        };

        /// <summary>
        /// Five forage filters, shown as a row of four and a row of one.
        /// </summary>
        private static readonly (SettlerFlags flag, string label)[] ForageFilters =
        {
            (SettlerFlags.Berries, "$hf_f_berries"), (SettlerFlags.Mushrooms, "$hf_f_mushrooms"),
            (SettlerFlags.Herbs, "$hf_f_herbs"), (SettlerFlags.WildSeeds, "$hf_f_wildseeds"),
            (SettlerFlags.Sundries, "$hf_f_sundries")
        };

        /// <summary>
        /// Prey filters, shown only for the Hunter role, under the weapon mode buttons.
        /// </summary>
        private static readonly (SettlerFlags flag, string label)[] PreyFilters =
        {
            (SettlerFlags.Boar, "$hf_f_boar"), (SettlerFlags.Deer, "$hf_f_deer"),
            (SettlerFlags.Fowl, "$hf_f_fowl"), (SettlerFlags.Neck, "$hf_f_neck"),
            (SettlerFlags.Hare, "$hf_f_hare"), (SettlerFlags.Wolf, "$hf_f_wolf"),
            (SettlerFlags.Lox, "$hf_f_lox"), (SettlerFlags.Asksvin, "$hf_f_asksvin")
        };

        /// <summary>
        /// Caretaker tasks use their own enum and their own toggle method. DrawFlagRow lays them
        /// out three per row, so these six make two rows.
        /// </summary>
        private static readonly (CaretakerTasks task, string label)[] CaretakerTaskFilters =
        {
            (CaretakerTasks.RepairStructures, "$hf_caretaker_task_repair"),
            (CaretakerTasks.SortStorage, "$hf_caretaker_task_sort"),
            (CaretakerTasks.FuelFires, "$hf_caretaker_task_fires"),
            (CaretakerTasks.FuelMachines, "$hf_caretaker_task_machine_fuel"),
            (CaretakerTasks.LoadMachines, "$hf_caretaker_task_machine_input"),
            (CaretakerTasks.CollectOutputs, "$hf_caretaker_task_outputs")
        };

        /// <summary>
        /// The single panel component, created lazily by Toggle and reused for every hearth.
        /// Switching hearths only replaces _hearth and resets the view state.
        /// </summary>
        private static HearthPanel _instance;

        /// <summary>
        /// A null value means the panel is closed. Update and OnGUI both return early on it. Open
        /// sets it and Close clears it.
        /// </summary>
        private ExilesHearth _hearth;
        /// <summary>
        /// Window rectangle. GUILayout.Window returns the moved rectangle on every OnGUI call, and
        /// it is stored here so dragging persists. LayoutWindow recentres it.
        /// </summary>
        private Rect _rect;
        /// <summary>
        /// The GUI scale that the current _rect was laid out for. OnGUI compares it with the live
        /// scale and lays the window out again when they differ.
        /// </summary>
        private float _layoutScale = 1f;
        /// <summary>
        /// Separate scroll offsets for the resident list, the detail pane, settings and places.
        /// Open sets all of them back to zero.
        /// </summary>
        private Vector2 _scroll;
        private Vector2 _detailScroll;
        private Vector2 _settingsScroll;
        private Vector2 _placesScroll;
        /// <summary>
        /// Holds either a live settler's PersistentId or a dormant record's Id. One field serves
        /// both lists, and EnsureSelection replaces it whenever it matches neither.
        /// </summary>
        private ZDOID _selectedSettler = ZDOID.None;
        /// <summary>
        /// 0 is settlers and 1 is places. DrawWindow treats any other value as the settings tab.
        /// </summary>
        private int _activeTab;
        /// <summary>
        /// Two-click dismissal state. A second click counts as a confirmation only while this id
        /// matches the settler and realtimeSinceStartup is still at or before _dismissConfirmUntil.
        /// </summary>
        private ZDOID _dismissCandidate = ZDOID.None;
        private float _dismissConfirmUntil;

        // Transfer confirmation state
        private ZDOID _transferCandidate = ZDOID.None;

        // Appearance/name editor state. The draft is local UI state only.
        private bool _showAppearance;
        /// <summary>
        /// Records which settler _renameDraft belongs to. Selecting another settler then reseeds
        /// the draft from that settler's name instead of carrying over half-typed text.
        /// </summary>
        private ZDOID _renameTarget = ZDOID.None;
        private string _renameDraft = string.Empty;

        // A live, unparented camera renders a view of the selected settler
        // into a small RenderTexture.
        private Camera _appearancePreviewCamera;
        /// <summary>
        /// Target of the preview camera. It is allocated only while the appearance section is shown
        /// and is freed by DestroyAppearancePreview.
        /// </summary>
        private RenderTexture _appearancePreviewTexture;
        /// <summary>
        /// Set when a preview render throws. It stops further render attempts and shows the
        /// unavailable label until EnsureAppearancePreview builds new resources.
        /// </summary>
        private bool _appearancePreviewFailed;

        // Patrol-route editor state. Drafts are local until saved.
        private bool _patrolEditorOpen;
        /// <summary>
        /// Hearth and guard captured when the patrol editor opens. DrawPatrolRouteEditor checks
        /// both on every draw and closes the editor when either stops matching.
        /// </summary>
        private ZDOID _patrolEditorHearth = ZDOID.None;
        private ZDOID _patrolEditorGuard = ZDOID.None;
        /// <summary>
        /// Ordered route draft. A point's list index plus one is the number drawn on its map node,
        /// and the route is drawn as a closed loop from the last point back to the first.
        /// </summary>
        private readonly List<ZDOID> _patrolDraft = new List<ZDOID>();
        /// <summary>
        /// World-space offset in metres (x east, y along world z) of the map centre from the
        /// hearth. Both editors share it with _patrolMapZoom, and HandlePatrolMapInput limits its
        /// length to the map radius.
        /// </summary>
        private Vector2 _patrolMapPan;
        private float _patrolMapZoom = 1f;
        /// <summary>
        /// True from a left or middle mouse-down inside the map until any mouse-up, so mouse-drag
        /// events pan the map.
        /// </summary>
        private bool _patrolMapDragging;
        /// <summary>
        /// realtimeSinceStartup deadline for showing the saved label, set 2.5 s ahead after a save
        /// or reset.
        /// </summary>
        private float _patrolSavedUntil;

        // Defensive-gateway editor state. The player edits a local draft first.
        private bool _gatewayEditorOpen;
        /// <summary>
        /// Hearth the gateway draft was seeded from. A mismatch makes DrawGatewayEditor seed the
        /// draft again.
        /// </summary>
        private ZDOID _gatewayEditorHearth = ZDOID.None;
        /// <summary>
        /// Selected gateway doors by ZDO uid. The list is used like a set: Contains decides the
        /// state and a click adds or removes the id.
        /// </summary>
        private readonly List<ZDOID> _gatewayDraft = new List<ZDOID>();
        private float _gatewaySavedUntil;

        /// <summary>
        /// Settlers ticked in the places tab for batch assignment. DrawPlacesView prunes it to the
        /// settlers currently listed.
        /// </summary>
        private readonly HashSet<ZDOID> _placeBatchSelection = new HashSet<ZDOID>();
        /// <summary>
        /// Name drafts for place markers, keyed by Identity or the id string. They survive between
        /// frames so typing isn't lost, and Open clears them.
        /// </summary>
        private readonly Dictionary<string, string> _placeRenameDrafts = new Dictionary<string, string>();
        private const int RolesPerRow = 5;

        /// <summary>Opens the panel for the interacted hearth, or toggles it closed.</summary>
        internal static void Toggle(ExilesHearth hearth)
        {
            // The component is created only on the first Toggle and attaches to the plugin's
            // GameObject, so it lives as long as that object.
            if (_instance == null)
            {
                GameObject host = HearthfolkPlugin.Instance != null
                    ? HearthfolkPlugin.Instance.gameObject : null;
                // Without a plugin instance there is no host object, and the call silently does
                // nothing.
                if (host == null)
                {
                    return;
                }
                _instance = host.AddComponent<HearthPanel>();
            }

            // The same hearth closes the panel. Any other hearth, including one passed while the
            // panel is closed (_hearth is then null), opens or switches to it.
            if (_instance._hearth == hearth)
            {
                _instance.Close();
            }
            else
            {
                _instance.Open(hearth);
            }
        }

        /// <summary>
        /// Resets nearly all view and editor state so that a reopened or switched panel starts on
        /// the settlers tab with nothing selected and both editors closed. It then blocks game
        /// input.
        /// </summary>
        private void Open(ExilesHearth hearth)
        {
            _hearth = hearth;
            // Recentres the window on every open, so a position the player dragged to earlier
            // isn't kept.
            LayoutWindow();
            _scroll = Vector2.zero;
            _detailScroll = Vector2.zero;
            _settingsScroll = Vector2.zero;
            _placesScroll = Vector2.zero;
            _activeTab = 0;
            _selectedSettler = ZDOID.None;
            _showAppearance = false;
            _renameTarget = ZDOID.None;
            _renameDraft = string.Empty;
            _patrolEditorOpen = false;
            _patrolEditorHearth = ZDOID.None;
            _patrolEditorGuard = ZDOID.None;
            _patrolDraft.Clear();
            _gatewayEditorOpen = false;
            _gatewayEditorHearth = ZDOID.None;
            _gatewayDraft.Clear();
            _placeBatchSelection.Clear();
            _placeRenameDrafts.Clear();
            _patrolMapZoom = 1f;
            _patrolMapPan = Vector2.zero;
            // Jotunn's GUIManager input block, released again in Close. Every Open is paired with
            // a Close through Update, the footer button or Toggle.
            GUIManager.BlockInput(true);
        }

        /// <summary>
        /// Closing keeps the component alive for the next Toggle. Clearing _hearth stops Update and
        /// OnGUI, the preview camera and texture are freed, and game input is released.
        /// </summary>
        private void Close()
        {
            _hearth = null;
            DestroyAppearancePreview();
            GUIManager.BlockInput(false);
        }

        /// <summary>
        /// Centres a window of the clamped preferred size in the view, and remembers the scale it
        /// used so OnGUI can detect a later scale change.
        /// </summary>
        private void LayoutWindow()
        {
            _layoutScale = HfGuiSkin.Scale;
            // The available space has a floor of 320 in each direction even on very small views.
            // The clamps below then keep their lower bound at or under this value.
            float availableWidth = Mathf.Max(320f, HfGuiSkin.ViewWidth - 40f);
            float availableHeight = Mathf.Max(320f, HfGuiSkin.ViewHeight - 40f);
            // Using min(Minimum, available) as the lower bound keeps the clamp range ordered when
            // the view is smaller than the minimum. For example, an available width of 500 gives a
            // width of Clamp(980, 500, 500) = 500.
            float width = Mathf.Clamp(PreferredWidth, Mathf.Min(MinimumWidth, availableWidth), availableWidth);
            float height = Mathf.Clamp(PreferredHeight, Mathf.Min(MinimumHeight, availableHeight), availableHeight);
            _rect = new Rect(
                (HfGuiSkin.ViewWidth - width) / 2f,
                (HfGuiSkin.ViewHeight - height) / 2f,
                width,
                height);
        }

        /// <summary>
        /// Frees the preview resources if the host object is destroyed while the panel is open.
        /// </summary>
        private void OnDestroy()
        {
            DestroyAppearancePreview();
        }

        private void Update()
        {
            // A plain reference check lets a closed panel return cheaply. A hearth that has been
            // destroyed is not a null reference, but Unity's overloaded == reports it as null, so
            // the check below still closes the panel for it.
            if (ReferenceEquals(_hearth, null))
            {
                return;
            }
            Player player = Player.m_localPlayer;
            // Closes the panel, and releases the input block, when there is no local player, the
            // hearth has been destroyed, the player is more than 10 m from it, or Escape was
            // pressed this frame.
            if (player == null || _hearth == null
                || Vector3.Distance(player.transform.position, _hearth.transform.position) > MaxUseDistance
                || Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
                return;
            }
            // Keep the cursor free while the panel is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void OnGUI()
        {
            if (_hearth == null)
            {
                return;
            }
            // A changed GUI scale lays the window out again, which also recentres it.
            if (!Mathf.Approximately(_layoutScale, HfGuiSkin.Scale))
            {
                LayoutWindow();
            }
            // The custom skin is swapped in only around this window and the previous skin is
            // restored afterwards, so other IMGUI code keeps its own look.
            GUISkin originalSkin = GUI.skin;
            GUI.skin = HfGuiSkin.Get();
            HfGuiSkin.BeginScaled();
            // The component's instance id serves as the window id. The returned rectangle is
            // stored so that dragging moves the window on later frames.
            _rect = GUILayout.Window(GetInstanceID(), _rect, DrawWindow,
                Localization.instance.Localize("$piece_hf_hearth"));
            HfGuiSkin.EndScaled();
            GUI.skin = originalSkin;
        }

        private void DrawWindow(int id)
        {
            ExilesHearth hearth = _hearth;
            if (hearth == null)
            {
                return;
            }

            // Both lists are rebuilt on every DrawWindow call, and IMGUI makes several such calls
            // per frame (layout, repaint, input), so the panel reflects the current instances and
            // registry.
            List<SettlerController> settlers = CollectSettlers(hearth);
            List<DormantSettlerRegistry.Record> dormantSettlers = CollectDormantSettlers(hearth, settlers);
            // Runs before anything is drawn so that the detail pane and the cards see a selection
            // that exists in one of the two lists.
            EnsureSelection(settlers, dormantSettlers);
            // The header count covers loaded and dormant settlers together.
            DrawHeader(hearth, settlers.Count + dormantSettlers.Count);

            // An open editor replaces the whole body below the header, including the tabs. The
            // gateway editor is checked first, and each Open…Editor method clears the other
            // editor's flag, so at most one is open.
            if (_gatewayEditorOpen)
            {
                DrawGatewayEditor(hearth);
                DrawFooter();
                // Makes a 20-unit strip along the top of the window draggable. The 10000 width
                // covers any window width. It comes last so controls drawn earlier receive their
                // events first.
                GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
                return;
            }

            if (_patrolEditorOpen)
            {
                DrawPatrolRouteEditor(hearth);
                DrawFooter();
                GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
                return;
            }

            // Tabs are drawn only when no editor is open. Picking a tab just sets _activeTab for
            // the next draw.
            DrawTabs();
            GUILayout.Space(8f);

            if (_activeTab == 0)
            {
                DrawSettlersView(settlers, dormantSettlers);
            }
            else if (_activeTab == 1)
            {
                DrawPlacesView(settlers);
            }
            else
            {
                DrawSettingsView();
            }
            DrawFooter();

            GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
        }

        private void DrawHeader(ExilesHearth hearth, int count)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(Format("$hf_panel_settlers", count), HfGuiSkin.SectionTitle);
            GUILayout.FlexibleSpace();
            // A raid or a defense threat takes over the alert button. The label picks raid first,
            // then the threat, then whether the manual alert is on, so the player sees the
            // strongest current state.
            bool raidActive = hearth.RaidActive;
            bool threatActive = hearth.DefenseThreatActive;
            bool threatBusy = raidActive || threatActive;
            string alertLabel = raidActive ? "$hf_panel_raid_active"
                : threatActive ? "$hf_panel_attack_active"
                    : (hearth.AlertActive ? "$hf_panel_alert_disable" : "$hf_panel_alert_enable");
            bool wasEnabled = GUI.enabled;
            // The toggle is disabled while a raid or threat is active. The earlier enabled state
            // is restored right after so later controls are unaffected.
            GUI.enabled = !threatBusy;
            if (GUILayout.Button(Localization.instance.Localize(alertLabel),
                threatBusy || hearth.AlertActive ? HfGuiSkin.DangerButton : GUI.skin.button,
                GUILayout.Width(210f)))
            {
                hearth.RequestToggleAlert();
            }
            GUI.enabled = wasEnabled;
            GUILayout.Space(8f);
            // Shows the recruit cost through Format and hands the recruit request to the hearth
            // for the local player.
            if (GUILayout.Button(Format("$hf_panel_recruit", hearth.RecruitCost), GUILayout.Width(240f)))
            {
                hearth.Recruit(Player.m_localPlayer);
            }
            GUILayout.EndHorizontal();
        }

        private void DrawTabs()
        {
            GUILayout.BeginHorizontal();
            DrawTabButton(0, "$hf_panel_tab_settlers");
            DrawTabButton(1, "$hf_panel_tab_places");
            DrawTabButton(2, "$hf_panel_tab_settings");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private void DrawTabButton(int tab, string labelKey)
        {
            Color color = GUI.backgroundColor;
            // GUI.backgroundColor multiplies the skin's texture, so components above 1 brighten
            // the active tab instead of merely tinting it. The previous colour is restored after
            // the button.
            if (_activeTab == tab)
            {
                GUI.backgroundColor = new Color(1.8f, 1.45f, 0.65f);
            }
            if (GUILayout.Button(Localization.instance.Localize(labelKey), HfGuiSkin.TabButton, GUILayout.Width(170f)))
            {
                _activeTab = tab;
            }
            GUI.backgroundColor = color;
        }

        private void DrawSettlersView(List<SettlerController> settlers, List<DormantSettlerRegistry.Record> dormantSettlers)
        {
            GUILayout.BeginHorizontal();

            GUILayout.BeginVertical(GUILayout.Width(SettlerListWidth));
            GUILayout.Label(Localization.instance.Localize("$hf_panel_residents"), HfGuiSkin.SectionTitle);
            // Resident list column. Dormant records are listed first and loaded settlers after
            // them, each followed by a 5-unit gap.
            _scroll = GUILayout.BeginScrollView(_scroll, GUI.skin.box);
            if (settlers.Count == 0 && dormantSettlers.Count == 0)
            {
                GUILayout.Label(Localization.instance.Localize("$hf_panel_empty"), HfGuiSkin.MutedLabel);
            }
            foreach (DormantSettlerRegistry.Record settler in dormantSettlers)
            {
                DrawDormantSettlerCard(settler);
                GUILayout.Space(5f);
            }
            foreach (SettlerController settler in settlers)
            {
                DrawSettlerCard(settler);
                GUILayout.Space(5f);
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.Space(10f);

            GUILayout.BeginVertical();
            // Looks the selection up in both lists. If a live settler matches it is shown,
            // otherwise the dormant record is, and with neither the pane shows a centred hint.
            SettlerController selected = settlers.Find(s => s.PersistentId == _selectedSettler);
            DormantSettlerRegistry.Record selectedDormant = dormantSettlers.Find(
                s => s.Id == _selectedSettler);
            _detailScroll = GUILayout.BeginScrollView(_detailScroll);
            if (selected != null)
            {
                DrawSettlerDetails(selected);
            }
            else if (selectedDormant != null)
            {
                DrawDormantSettlerDetails(selectedDormant);
            }
            else
            {
                GUILayout.FlexibleSpace();
                GUILayout.Label(Localization.instance.Localize("$hf_panel_select_settler"), HfGuiSkin.MutedLabel);
                GUILayout.FlexibleSpace();
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();
        }

        private void DrawSettlerCard(SettlerController settler)
        {
            bool isSelected = settler.PersistentId == _selectedSettler;
            Color color = GUI.backgroundColor;
            // Respawning settlers get a red tint, brighter when selected, in place of the normal
            // gold selection tint.
            if (settler.IsRespawning)
            {
                GUI.backgroundColor = isSelected
                    ? new Color(1.55f, 0.58f, 0.38f)
                    : new Color(1.15f, 0.42f, 0.32f);
            }
            else if (isSelected)
            {
                GUI.backgroundColor = new Color(1.75f, 1.4f, 0.65f);
            }

            if (settler.IsRespawning)
            {
                // A card for a dead settler has three lines: name, the dead label with the role,
                // and the respawn countdown. It returns early, after restoring the colour, so the
                // normal card isn't drawn as well.
                string deadCard = settler.PanelName + "\n"
                    + Localization.instance.Localize("$hf_status_dead") + "  ·  "
                    + SettlerController.RoleLabel(settler.CurrentRole) + "\n"
                    + settler.RespawnStatusText;
                if (GUILayout.Button(deadCard, HfGuiSkin.CardButton, GUILayout.Height(76f)))
                {
                    _selectedSettler = settler.PersistentId;
                    _detailScroll = Vector2.zero;
                }
                GUI.backgroundColor = color;
                return;
            }

            // The third card line shows the follower's target and waiting or following state for
            // followers, and whether storage is assigned for every other role.
            string status = settler.CurrentRole == SettlerRole.Follower
                ? (string.IsNullOrEmpty(settler.FollowerTargetName)
                    ? Localization.instance.Localize("$hf_follower_target_none")
                    : string.Format(Localization.instance.Localize(
                        settler.CurrentFollowerMode == FollowerMode.Waiting
                            ? "$hf_follower_target_waiting"
                            : "$hf_follower_target_following"),
                        settler.FollowerTargetName))
                : Localization.instance.Localize(
                    settler.HasStorage ? "$hf_panel_storage_set" : "$hf_panel_storage_unset");

            // Builds a three-line card such as "Aslaug", "Miner  ·  Content (72/100)" and the
            // status line. Clicking it selects the settler and scrolls the detail pane back to the
            // top.
            string entry = settler.PanelName + "\n"
                           + SettlerController.RoleLabel(settler.CurrentRole) + "  ·  "
                           + string.Format("{0} ({1}/100)\n{2}", settler.MoodLabel,
                               settler.Happiness, status);
            if (GUILayout.Button(entry, HfGuiSkin.CardButton, GUILayout.Height(76f)))
            {
                _selectedSettler = settler.PersistentId;
                _detailScroll = Vector2.zero;
            }
            GUI.backgroundColor = color;
        }

        private void DrawDormantSettlerCard(DormantSettlerRegistry.Record settler)
        {
            // Dormant records always use the dead tint, which is brighter when the record is
            // selected.
            bool isSelected = settler.Id == _selectedSettler;
            Color color = GUI.backgroundColor;
            GUI.backgroundColor = isSelected
                ? new Color(1.55f, 0.58f, 0.38f)
                : new Color(1.15f, 0.42f, 0.32f);
            string card = settler.Name + "\n"
                + Localization.instance.Localize("$hf_status_dead") + "  ·  "
                + SettlerController.RoleLabel(settler.Role) + "\n" + settler.StatusText;
            if (GUILayout.Button(card, HfGuiSkin.CardButton, GUILayout.Height(76f)))
            {
                _selectedSettler = settler.Id;
                _detailScroll = Vector2.zero;
            }
            GUI.backgroundColor = color;
        }

        /// <summary>
        /// Details run from top to bottom: activity, health, morale, role, places, appearance,
        /// follower or storage, role-specific options, guard schedule, and then transfer and
        /// dismiss. Any click here only sends a request to the settler.
        /// </summary>
        private void DrawSettlerDetails(SettlerController settler)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(settler.PanelName, HfGuiSkin.SectionTitle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(SettlerController.RoleLabel(settler.CurrentRole), HfGuiSkin.MutedLabel);
            GUILayout.EndHorizontal();
            // A respawning settler shows only the dead box with its countdown, and none of the
            // editing controls below.
            if (settler.IsRespawning)
            {
                DrawDeadStatus(settler.RespawnStatusText);
                return;
            }

            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_current_activity"), HfGuiSkin.CardTitle);
            string statusText = settler.CurrentStatusText;
            // An empty status text is shown as a dash so the box keeps its height.
            GUILayout.Label(string.IsNullOrEmpty(statusText) ? "—" : statusText);
            GUILayout.EndVertical();

            GUILayout.Space(6f);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_health_section"), HfGuiSkin.CardTitle);
            DrawHealthBar(settler);

            GUILayout.Space(6f);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_morale_section"), HfGuiSkin.CardTitle);
            DrawHappinessBar(settler);
            string moraleReasons = settler.MoraleReasonsText;
            if (!string.IsNullOrEmpty(moraleReasons))
            {
                GUILayout.Label(moraleReasons, HfGuiSkin.MutedLabel);
            }

            bool wasEnabled = GUI.enabled;
            GUI.enabled = !settler.IsRespawning;
            DrawRoleSection(settler);
            DrawResidentPlaces(settler);
            DrawAppearanceSection(settler);
            if (settler.CurrentRole == SettlerRole.Follower)
            {
                DrawFollowerSection(settler);
            }
            else
            {
                DrawStorageSection(settler);
            }
            DrawFlagRow(settler);
            if (settler.CurrentRole == SettlerRole.Guard)
            {
                DrawGuardSchedule(settler);
            }
            GUI.enabled = wasEnabled;

            // Transfer and dismiss are drawn after GUI.enabled is restored, so their own enable
            // rules apply to them.
            DrawTransferSection(settler);
            DrawDismissSection(settler);
        }

        private static void DrawDormantSettlerDetails(DormantSettlerRegistry.Record settler)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(settler.Name, HfGuiSkin.SectionTitle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(SettlerController.RoleLabel(settler.Role), HfGuiSkin.MutedLabel);
            GUILayout.EndHorizontal();
            DrawDeadStatus(settler.StatusText);
        }

        /// <summary>
        /// The red tint is applied only while BeginVertical draws the box background, and restored
        /// right after, so the labels inside keep the normal colour.
        /// </summary>
        private static void DrawDeadStatus(string countdown)
        {
            GUILayout.Space(8f);
            Color color = GUI.backgroundColor;
            GUI.backgroundColor = new Color(1.1f, 0.38f, 0.28f);
            GUILayout.BeginVertical(GUI.skin.box);
            GUI.backgroundColor = color;
            GUILayout.Label(Localization.instance.Localize("$hf_status_dead"), HfGuiSkin.SectionTitle);
            GUILayout.Space(4f);
            GUILayout.Label(countdown, HfGuiSkin.CardTitle);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Draws a dark background over the full rectangle and a fill inset by 2 units on each
        /// side, whose width is (width − 4) × clamped HealthFraction. With a 300-wide rectangle and
        /// a fraction of 0.5 the fill is 148 wide and uses the middle colour, chosen by the 0.6 and
        /// 0.3 thresholds. The health text is drawn centred on top.
        /// </summary>
        private static void DrawHealthBar(SettlerController settler)
        {
            Rect rect = GUILayoutUtility.GetRect(100f, 22f, GUILayout.ExpandWidth(true));
            Color oldColor = GUI.color;
            GUI.color = new Color(0.12f, 0.1f, 0.08f, 0.9f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            float fraction = Mathf.Clamp01(settler.HealthFraction);
            Rect fill = new Rect(rect.x + 2f, rect.y + 2f,
                Mathf.Max(0f, (rect.width - 4f) * fraction), rect.height - 4f);
            GUI.color = fraction >= 0.6f ? new Color(0.72f, 0.24f, 0.22f)
                : fraction >= 0.3f ? new Color(0.85f, 0.45f, 0.2f)
                : new Color(0.95f, 0.75f, 0.2f);
            GUI.DrawTexture(fill, Texture2D.whiteTexture);
            GUI.color = oldColor;
            GUI.Label(rect, settler.HealthText, HfGuiSkin.CenteredSmall);
        }

        private static void DrawHappinessBar(SettlerController settler)
        {
            Rect rect = GUILayoutUtility.GetRect(100f, 22f, GUILayout.ExpandWidth(true));
            Color oldColor = GUI.color;
            GUI.color = new Color(0.12f, 0.1f, 0.08f, 0.9f);
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            // Happiness is on a 0–100 scale, so 72 becomes 0.72 and takes the first colour (≥
            // 0.7), 55 takes the middle colour (≥ 0.4), and anything lower takes the last.
            float fraction = Mathf.Clamp01(settler.Happiness / 100f);
            Rect fill = new Rect(rect.x + 2f, rect.y + 2f,
                Mathf.Max(0f, (rect.width - 4f) * fraction), rect.height - 4f);
            GUI.color = fraction >= 0.7f ? new Color(0.42f, 0.72f, 0.28f)
                : fraction >= 0.4f ? new Color(0.88f, 0.65f, 0.2f) : new Color(0.78f, 0.25f, 0.18f);
            GUI.DrawTexture(fill, Texture2D.whiteTexture);
            GUI.color = oldColor;
            GUI.Label(rect, string.Format("{0}/100 — {1}", settler.Happiness, settler.MoodLabel), HfGuiSkin.CenteredSmall);
        }

        /// <summary>
        /// Cuts AssignableRoles into horizontal rows of RolesPerRow. The inner bound stops at the
        /// array end, so a short last row works as well.
        /// </summary>
        private static void DrawRoleButtons(SettlerController settler)
        {
            for (int start = 0; start < AssignableRoles.Length; start += RolesPerRow)
            {
                GUILayout.BeginHorizontal();
                for (int index = start; index < AssignableRoles.Length && index < start + RolesPerRow; index++)
                {
                    DrawRoleButton(settler, AssignableRoles[index]);
                }
                GUILayout.EndHorizontal();
            }
        }

        private static void DrawRoleSection(SettlerController settler)
        {
            GUILayout.Space(8f);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_role_section"), HfGuiSkin.CardTitle);
            DrawRoleButtons(settler);
        }

        /// <summary>
        /// The customize button toggles the section. Hiding it destroys the preview camera and
        /// texture, so those exist only while the section is visible.
        /// </summary>
        private void DrawAppearanceSection(SettlerController settler)
        {
            GUILayout.Space(8f);
            string toggleKey = _showAppearance ? "$hf_panel_appearance_hide" : "$hf_panel_appearance_customize";
            if (GUILayout.Button(Localization.instance.Localize(toggleKey), GUILayout.Height(32f)))
            {
                _showAppearance = !_showAppearance;
                if (!_showAppearance)
                {
                    DestroyAppearancePreview();
                }
            }
            if (!_showAppearance)
            {
                return;
            }

            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_appearance_section"), HfGuiSkin.CardTitle);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_appearance_desc"), HfGuiSkin.MutedLabel);
            GUILayout.BeginHorizontal();
            DrawAppearancePreview(settler);
            GUILayout.Space(10f);
            GUILayout.BeginVertical();
            // Reseeds the draft when the selected settler has changed since the last draw.
            // Otherwise the text typed so far is kept across frames.
            if (_renameTarget != settler.PersistentId)
            {
                _renameTarget = settler.PersistentId;
                _renameDraft = settler.PanelName;
            }
            GUILayout.Label(Localization.instance.Localize("$hf_appearance_name"));
            GUILayout.BeginHorizontal();
            // The null fallback keeps TextField from receiving null, and the field allows at most
            // 24 characters.
            _renameDraft = GUILayout.TextField(_renameDraft ?? string.Empty, 24, GUILayout.Width(190f));
            if (GUILayout.Button(Localization.instance.Localize("$hf_appearance_name_apply"), GUILayout.Width(90f)))
            {
                // Sends the draft as typed. Clearing keyboard focus afterwards lets the field show
                // the applied value instead of staying in edit mode.
                settler.RequestRename(_renameDraft);
                GUI.FocusControl(null);
            }
            GUILayout.EndHorizontal();
            // Each row's lambda passes the arrow direction (−1 or +1) together with its field to
            // RequestCycleAppearance.
            DrawAppearanceRow("$hf_appearance_body", settler.AppearanceBodyLabel,
                delta => settler.RequestCycleAppearance(SettlerAppearanceField.Body, delta));
            DrawAppearanceRow("$hf_appearance_hair", settler.AppearanceHairLabel,
                delta => settler.RequestCycleAppearance(SettlerAppearanceField.Hair, delta));
            bool wasEnabled = GUI.enabled;
            // The beard row is disabled for bodies that report no beard support. It also stays
            // disabled if the surrounding GUI was already disabled.
            GUI.enabled = wasEnabled && settler.AppearanceSupportsBeard;
            DrawAppearanceRow("$hf_appearance_beard", settler.AppearanceBeardLabel,
                delta => settler.RequestCycleAppearance(SettlerAppearanceField.Beard, delta));
            GUI.enabled = wasEnabled;
            DrawAppearanceRow("$hf_appearance_hair_color", settler.AppearanceHairColorLabel,
                delta => settler.RequestCycleAppearance(SettlerAppearanceField.HairColor, delta));
            DrawAppearanceRow("$hf_appearance_skin_tone", settler.AppearanceSkinToneLabel,
                delta => settler.RequestCycleAppearance(SettlerAppearanceField.SkinTone, delta));
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(Localization.instance.Localize("$hf_appearance_randomize"), GUILayout.Width(180f)))
            {
                // Randomize goes through the same cycle request, with a fixed delta of 1.
                settler.RequestCycleAppearance(SettlerAppearanceField.Randomize, 1);
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Points the camera at the settler and renders it once per repaint, then lays out a fixed
        /// 190×250 frame showing either the texture or an unavailable label.
        /// </summary>
        private void DrawAppearancePreview(SettlerController settler)
        {
            EnsureAppearancePreview();
            // The camera renders only on Repaint events. IMGUI also calls OnGUI for layout and
            // input events, and rendering on those would redo the work several times per frame.
            if (_appearancePreviewCamera != null && _appearancePreviewTexture != null
                && !_appearancePreviewFailed && Event.current.type == EventType.Repaint)
            {
                try
                {
                    Transform root = settler.transform;
                    // Flattens the settler's forward vector onto the ground plane. If it is nearly
                    // vertical (squared length ≤ 0.01), world forward is used instead, so the
                    // normalised direction is always defined.
                    Vector3 facing = root.forward;
                    facing.y = 0f;
                    facing = facing.sqrMagnitude > 0.01f ? facing.normalized : Vector3.forward;
                    Vector3 target = root.position + Vector3.up * 1.05f;
                    // The camera sits 3.6 m in front of the settler, looking back at a point 1.05
                    // m above its feet from 0.12 m higher. For a settler at the origin facing +z,
                    // the target is (0, 1.05, 0), the camera is at (0, 1.17, 3.6), and it looks
                    // slightly down along −z.
                    Vector3 cameraPosition = target + facing * 3.6f + Vector3.up * 0.12f;
                    _appearancePreviewCamera.transform.position = cameraPosition;
                    _appearancePreviewCamera.transform.rotation = Quaternion.LookRotation(target - cameraPosition, Vector3.up);
                    // Copies the main camera's layer mask so the preview shows what the game view
                    // shows, and falls back to every layer when there is no main camera.
                    _appearancePreviewCamera.cullingMask = Camera.main != null ? Camera.main.cullingMask : ~0;
                    _appearancePreviewCamera.Render();
                }
                catch (Exception ex)
                {
                    // A throw disables the preview for as long as these resources exist.
                    // EnsureAppearancePreview clears the flag only when it builds new ones, for
                    // example after the section is hidden and shown again.
                    _appearancePreviewFailed = true;
                    Diagnostics.Log("Hearthfolk[appearance]: preview disabled: " + ex.Message);
                }
            }

            // The texture is 380×500, twice the 190×250 frame in each direction, so the image
            // scales down into the frame with the same aspect ratio.
            Rect frame = GUILayoutUtility.GetRect(190f, 250f, GUILayout.Width(190f), GUILayout.Height(250f));
            GUI.Box(frame, GUIContent.none);
            if (_appearancePreviewTexture != null && !_appearancePreviewFailed)
            {
                GUI.DrawTexture(new Rect(frame.x + 3f, frame.y + 3f, frame.width - 6f, frame.height - 6f),
                    _appearancePreviewTexture, ScaleMode.ScaleToFit, false);
            }
            else
            {
                GUI.Label(frame, Localization.instance.Localize("$hf_appearance_preview_unavailable"), HfGuiSkin.CenteredSmall);
            }
        }

        /// <summary>
        /// Builds the texture and the camera only when either one is missing. It first frees
        /// whatever partial set is left over and clears the failure flag for the fresh attempt.
        /// </summary>
        private void EnsureAppearancePreview()
        {
            if (_appearancePreviewCamera != null && _appearancePreviewTexture != null)
            {
                return;
            }
            DestroyAppearancePreview();
            _appearancePreviewFailed = false;
            // HideAndDontSave keeps these objects out of the hierarchy and out of scene saves, and
            // Unity does not destroy such objects on scene loads. That is why
            // DestroyAppearancePreview must free them explicitly.
            _appearancePreviewTexture = new RenderTexture(380, 500, 16, RenderTextureFormat.ARGB32)
            {
                name = "Hearthfolk appearance preview",
                hideFlags = HideFlags.HideAndDontSave,
                antiAliasing = 2,
            };
            _appearancePreviewTexture.Create();
            GameObject cameraObject = new GameObject("Hearthfolk appearance preview camera")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            _appearancePreviewCamera = cameraObject.AddComponent<Camera>();
            // With the camera disabled, Unity does not render it on its own each frame. It renders
            // only through the explicit Render call in DrawAppearancePreview.
            _appearancePreviewCamera.enabled = false;
            _appearancePreviewCamera.targetTexture = _appearancePreviewTexture;
            _appearancePreviewCamera.clearFlags = CameraClearFlags.SolidColor;
            _appearancePreviewCamera.backgroundColor = new Color(0.08f, 0.07f, 0.055f, 1f);
            _appearancePreviewCamera.fieldOfView = 34f;
            _appearancePreviewCamera.nearClipPlane = 0.05f;
            _appearancePreviewCamera.farClipPlane = 14f;
            _appearancePreviewCamera.allowHDR = false;
            _appearancePreviewCamera.allowMSAA = true;
        }

        /// <summary>
        /// Detaches the texture before destroying the camera object, releases the texture's GPU
        /// memory before destroying it, and nulls both fields so the next EnsureAppearancePreview
        /// builds fresh ones. It is safe to call when nothing exists.
        /// </summary>
        private void DestroyAppearancePreview()
        {
            if (_appearancePreviewCamera != null)
            {
                _appearancePreviewCamera.targetTexture = null;
                UnityEngine.Object.Destroy(_appearancePreviewCamera.gameObject);
                _appearancePreviewCamera = null;
            }
            if (_appearancePreviewTexture != null)
            {
                _appearancePreviewTexture.Release();
                UnityEngine.Object.Destroy(_appearancePreviewTexture);
                _appearancePreviewTexture = null;
            }
        }

        /// <summary>
        /// One line with a label, a "&lt;" button that calls change(−1), the current value, and a
        /// "&gt;" button that calls change(+1).
        /// </summary>
        private static void DrawAppearanceRow(string labelKey, string value, Action<int> change)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(Localization.instance.Localize(labelKey), GUILayout.Width(105f));
            if (GUILayout.Button("<", GUILayout.Width(34f)))
            {
                change(-1);
            }
            GUILayout.Label(value, HfGuiSkin.CenteredSmall, GUILayout.Width(105f));
            if (GUILayout.Button(">", GUILayout.Width(34f)))
            {
                change(1);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        private static void DrawFollowerSection(SettlerController settler)
        {
            GUILayout.Space(8f);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_follower_section"), HfGuiSkin.CardTitle);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_follower_desc"), HfGuiSkin.MutedLabel);
            string targetLabel;
            // The follower target line needs both a mode and a non-empty target name. A mode
            // without a name falls through to the "no target" text.
            if (settler.CurrentFollowerMode == FollowerMode.Following
                && !string.IsNullOrEmpty(settler.FollowerTargetName))
            {
                targetLabel = string.Format(
                    Localization.instance.Localize("$hf_follower_target_following"),
                    settler.FollowerTargetName);
            }
            else if (settler.CurrentFollowerMode == FollowerMode.Waiting
                     && !string.IsNullOrEmpty(settler.FollowerTargetName))
            {
                targetLabel = string.Format(
                    Localization.instance.Localize("$hf_follower_target_waiting"),
                    settler.FollowerTargetName);
            }
            else
            {
                targetLabel = Localization.instance.Localize("$hf_follower_target_none");
            }
            GUILayout.Label(targetLabel);
            DrawFollowerCombatModes(settler, true);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Recall only sends RequestFollowerReturnHome. What the settler does next is up to the
            // settler.
            if (GUILayout.Button(Localization.instance.Localize("$hf_follower_recall"), GUILayout.Width(190f)))
            {
                settler.RequestFollowerReturnHome();
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Information only: whether storage is set, and a hint on how to assign it. Nothing here
        /// changes state.
        /// </summary>
        private static void DrawStorageSection(SettlerController settler)
        {
            GUILayout.Space(8f);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_storage_section"), HfGuiSkin.CardTitle);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Localization.instance.Localize(
                settler.HasStorage ? "$hf_panel_storage_set" : "$hf_panel_storage_unset"));
            GUILayout.Label(Localization.instance.Localize("$hf_panel_storage_assign_hint"), HfGuiSkin.MutedLabel);
            GUILayout.EndVertical();
        }

        private void DrawTransferSection(SettlerController settler)
        {
            // Only one settler's target list can be open at a time, because the open state is the
            // single _transferCandidate id.
            bool transferActive = _transferCandidate == settler.PersistentId;

            GUILayout.Space(8f);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_transfer_section"), HfGuiSkin.CardTitle);

            bool wasEnabled = GUI.enabled;
            // The whole section, including the toggle, is disabled when the settler reports that
            // it can't transfer.
            GUI.enabled = settler.CanTransfer;
            string toggleKey = transferActive ? "$hf_panel_transfer_close" : "$hf_panel_transfer";
            if (GUILayout.Button(Localization.instance.Localize(toggleKey), GUILayout.Height(28f)))
            {
                // Flips the open state for this settler and updates the local flag, so the list
                // appears on the same draw.
                _transferCandidate = transferActive ? ZDOID.None : settler.PersistentId;
                transferActive = !transferActive;
            }

            if (transferActive)
            {
                Vector3 homePos = settler.HomePosition;
                // Candidate targets are the owner's hearths, by HomePosition, that lie more than 6
                // m from the settler's home. This drops the hearth the settler already belongs to.
                List<HearthRegistry.Record> targets = HearthRegistry.ManagedBy(settler.SettlementOwnerId, homePos)
                    .Where(r => Vector3.Distance(r.Position, homePos) > HearthMembershipRadius)
                    .ToList();
                if (targets.Count == 0)
                {
                    GUILayout.Label(Localization.instance.Localize("$hf_panel_transfer_none"), HfGuiSkin.MutedLabel);
                }
                else
                {
                    GUILayout.Label(Localization.instance.Localize("$hf_panel_transfer_desc"), HfGuiSkin.MutedLabel);
                    foreach (var r in targets)
                    {
                        // Because of the && short-circuit, RequestTransfer runs only for the
                        // clicked target. When it succeeds, the picker and the selection are
                        // cleared and the loop stops, since the settler no longer belongs to this
                        // list.
                        if (GUILayout.Button(r.Label(homePos), GUILayout.Height(26f))
                            && settler.RequestTransfer(r.Id))
                        {
                            _transferCandidate = ZDOID.None;
                            _selectedSettler = ZDOID.None;
                            break;
                        }
                    }
                }
            }
            GUI.enabled = wasEnabled;
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Dismissal takes two clicks within 6 seconds, and each click first checks CanDismiss.
        /// realtimeSinceStartup keeps counting even when the game's time scale changes.
        /// </summary>
        private void DrawDismissSection(SettlerController settler)
        {
            GUILayout.Space(12f);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_danger_section"), HfGuiSkin.CardTitle);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_dismiss_desc"), HfGuiSkin.MutedLabel);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            bool confirm = _dismissCandidate == settler.PersistentId
                           && Time.realtimeSinceStartup <= _dismissConfirmUntil;
            bool wasEnabled = GUI.enabled;
            GUI.enabled = !settler.IsRespawning;
            string key = confirm ? "$hf_panel_dismiss_confirm" : "$hf_panel_dismiss";
            if (GUILayout.Button(Localization.instance.Localize(key), HfGuiSkin.DangerButton, GUILayout.Width(180f)))
            {
                // A settler that can't be dismissed gets a centred message, and the confirm state
                // is not armed.
                if (!settler.CanDismiss)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        "$hf_dismiss_not_empty");
                }
                else if (!confirm)
                {
                    // Arms the confirmation. A click at t = 100 s allows the confirming click up
                    // to t = 106 s, after which the label goes back to the plain dismiss text.
                    _dismissCandidate = settler.PersistentId;
                    _dismissConfirmUntil = Time.realtimeSinceStartup + 6f;
                }
                else if (settler.RequestDismiss())
                {
                    _dismissCandidate = ZDOID.None;
                    _dismissConfirmUntil = 0f;
                    _selectedSettler = ZDOID.None;
                }
            }
            GUI.enabled = wasEnabled;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Home area and gathering spot pickers, then the personal bed line with select and release
        /// buttons. All of them go through settler request methods.
        /// </summary>
        private void DrawResidentPlaces(SettlerController settler)
        {
            if (_hearth == null)
            {
                return;
            }

            GUILayout.Space(8f);
            GUILayout.Label(Localization.instance.Localize("$hf_places_resident_section"), HfGuiSkin.CardTitle);
            GUILayout.BeginVertical(GUI.skin.box);
            DrawResidentPlaceChoice(settler, SettlementPlaceType.HomeArea, "$hf_places_home",
                settler.HomeAreaDisplayName);
            DrawResidentPlaceChoice(settler, SettlementPlaceType.GatheringSpot, "$hf_places_gathering",
                settler.GatheringSpotDisplayName);

            GUILayout.Space(5f);
            GUILayout.Label(string.Format(Localization.instance.Localize("$hf_places_bed_value"),
                settler.PersonalBedDisplayName));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Localization.instance.Localize("$hf_places_select_bed"), GUILayout.Height(28f)))
            {
                // Starts bed selection for this settler and closes the panel, which also releases
                // the input block, so the selection continues with the window gone.
                SettlementBedSelection.Begin(settler);
                Close();
            }
            bool wasEnabled = GUI.enabled;
            // Release is available only when the settler has a personal bed preference.
            GUI.enabled = wasEnabled && settler.HasPersonalBedPreference;
            if (GUILayout.Button(Localization.instance.Localize("$hf_places_release_bed"), GUILayout.Height(28f)))
            {
                settler.RequestSetPersonalBed(ZDOID.None);
            }
            GUI.enabled = wasEnabled;
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Shows the current assignment. "Automatic" sends ZDOID.None as the preference, and each
        /// place registered for this hearth and type gets a button that sends its id.
        /// </summary>
        private void DrawResidentPlaceChoice(SettlerController settler, SettlementPlaceType type,
            string labelKey, string current)
        {
            GUILayout.Label(string.Format(Localization.instance.Localize("$hf_places_assignment_value"),
                Localization.instance.Localize(labelKey), current));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Localization.instance.Localize("$hf_places_automatic"), GUILayout.Width(125f)))
            {
                settler.RequestSetPlacePreference(type, ZDOID.None);
            }
            GUILayout.EndHorizontal();
            foreach (var record in SettlementPlaceRegistry.ForHearth(_hearth, type))
            {
                if (GUILayout.Button(record.DisplayName, GUILayout.Height(25f)))
                {
                    settler.RequestSetPlacePreference(type, record.Id);
                }
            }
            GUILayout.Space(4f);
        }

        /// <summary>
        /// Marker lists for home areas and gathering spots, followed by batch assignment of those
        /// places to the ticked settlers, in a column at most 820 wide.
        /// </summary>
        private void DrawPlacesView(List<SettlerController> settlers)
        {
            if (_hearth == null)
            {
                return;
            }

            // Drops ticked ids whose settler is no longer listed for this hearth, so the batch set
            // stays within the current residents.
            _placeBatchSelection.RemoveWhere(id => settlers.All(settler => settler.PersistentId != id));
            _placesScroll = GUILayout.BeginScrollView(_placesScroll);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // The column is 820 wide or the window width minus 80, whichever is smaller.
            GUILayout.BeginVertical(GUILayout.Width(Mathf.Min(820f, _rect.width - 80f)));
            GUILayout.Label(Localization.instance.Localize("$hf_places_title"), HfGuiSkin.SectionTitle);
            GUILayout.Label(Localization.instance.Localize("$hf_places_intro"), HfGuiSkin.MutedLabel);
            GUILayout.Space(8f);
            DrawPlaceMarkerList(SettlementPlaceType.HomeArea, "$hf_places_home_areas");
            DrawPlaceMarkerList(SettlementPlaceType.GatheringSpot, "$hf_places_gathering_spots");

            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Localization.instance.Localize("$hf_places_batch_title"), HfGuiSkin.SectionTitle);
            GUILayout.Label(Localization.instance.Localize("$hf_places_batch_hint"), HfGuiSkin.MutedLabel);
            foreach (SettlerController settler in settlers)
            {
                // Updates the set only when a toggle's state changes this frame.
                bool wasSelected = _placeBatchSelection.Contains(settler.PersistentId);
                bool selected = GUILayout.Toggle(wasSelected, settler.PanelName);
                if (selected != wasSelected)
                {
                    if (selected)
                    {
                        _placeBatchSelection.Add(settler.PersistentId);
                    }
                    else
                    {
                        _placeBatchSelection.Remove(settler.PersistentId);
                    }
                }
            }
            if (settlers.Count == 0)
            {
                GUILayout.Label(Localization.instance.Localize("$hf_panel_empty"), HfGuiSkin.MutedLabel);
            }
            DrawBatchPlaceAssignments(settlers, SettlementPlaceType.HomeArea, "$hf_places_home");
            DrawBatchPlaceAssignments(settlers, SettlementPlaceType.GatheringSpot, "$hf_places_gathering");
            GUILayout.EndVertical();

            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Each marker gets an editable name with a rename button and a radius readout with −/+
        /// buttons. A registry type with no markers shows a "none" label instead.
        /// </summary>
        private void DrawPlaceMarkerList(SettlementPlaceType type, string titleKey)
        {
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Localization.instance.Localize(titleKey), HfGuiSkin.SectionTitle);
            List<SettlementPlaceRegistry.Record> places = SettlementPlaceRegistry.ForHearth(_hearth, type);
            if (places.Count == 0)
            {
                GUILayout.Label(Localization.instance.Localize("$hf_places_none"), HfGuiSkin.MutedLabel);
            }
            foreach (SettlementPlaceRegistry.Record record in places)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                // Records without an Identity fall back to the id's string as the draft key.
                string key = record.Identity ?? record.Id.ToString();
                string nameDraft;
                // The first draw of a marker seeds its draft from the current display name. After
                // that the stored draft wins, even if the marker is renamed from elsewhere.
                if (!_placeRenameDrafts.TryGetValue(key, out nameDraft))
                {
                    nameDraft = record.DisplayName;
                }
                GUILayout.BeginHorizontal();
                nameDraft = GUILayout.TextField(nameDraft, 40);
                // The draft is written back every frame so typing persists across draws.
                _placeRenameDrafts[key] = nameDraft;
                SettlementPlaceMarker marker = record.Instance;
                bool wasEnabled = GUI.enabled;
                // Rename and the radius buttons are disabled when the record has no loaded marker
                // Instance. A disabled button never reports a click, so the marker calls below
                // don't run on a null marker.
                GUI.enabled = wasEnabled && marker != null;
                if (GUILayout.Button(Localization.instance.Localize("$hf_places_rename"), GUILayout.Width(100f)))
                {
                    marker.RequestRename(nameDraft);
                }
                GUI.enabled = wasEnabled;
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label(string.Format(Localization.instance.Localize("$hf_places_radius"), record.Radius));
                GUILayout.FlexibleSpace();
                GUI.enabled = wasEnabled && marker != null;
                // Radius steps by 1 m from the registry's value, so 8 becomes 7 or 9. Any limit is
                // applied by RequestRadius. The boundary is shown right after so the player sees
                // the change.
                if (GUILayout.Button("−", GUILayout.Width(38f)))
                {
                    marker.RequestRadius(record.Radius - 1f);
                    marker.ShowBoundary(8f);
                }
                if (GUILayout.Button("+", GUILayout.Width(38f)))
                {
                    marker.RequestRadius(record.Radius + 1f);
                    marker.ShowBoundary(8f);
                }
                GUI.enabled = wasEnabled;
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }
            GUILayout.EndVertical();
            GUILayout.Space(8f);
        }

        /// <summary>
        /// Each button applies one preference to every ticked settler, either automatic
        /// (ZDOID.None) or a specific place. With nothing ticked, all of these buttons are
        /// disabled.
        /// </summary>
        private void DrawBatchPlaceAssignments(IEnumerable<SettlerController> settlers,
            SettlementPlaceType type, string labelKey)
        {
            GUILayout.Space(6f);
            GUILayout.Label(Localization.instance.Localize(labelKey), HfGuiSkin.CardTitle);
            // Only the ticked settlers that are also in the list passed in are affected.
            List<SettlerController> selected = settlers
                .Where(settler => _placeBatchSelection.Contains(settler.PersistentId)).ToList();
            bool wasEnabled = GUI.enabled;
            GUI.enabled = wasEnabled && selected.Count > 0;
            if (GUILayout.Button(Localization.instance.Localize("$hf_places_assign_automatic"), GUILayout.Height(26f)))
            {
                foreach (SettlerController settler in selected)
                {
                    settler.RequestSetPlacePreference(type, ZDOID.None);
                }
            }
            foreach (SettlementPlaceRegistry.Record record in SettlementPlaceRegistry.ForHearth(_hearth, type))
            {
                if (GUILayout.Button(string.Format(Localization.instance.Localize("$hf_places_assign_named"),
                    record.DisplayName), GUILayout.Height(26f)))
                {
                    foreach (SettlerController settler in selected)
                    {
                        settler.RequestSetPlacePreference(type, record.Id);
                    }
                }
            }
            GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// Groups of shared settings in a column at most 720 wide. The −/+ rows write their values
        /// straight into the config entries.
        /// </summary>
        private void DrawSettingsView()
        {
            _settingsScroll = GUILayout.BeginScrollView(_settingsScroll);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            GUILayout.BeginVertical(GUILayout.Width(Mathf.Min(720f, _rect.width - 80f)));
            // DrawSettingsBox calls each lambda at once between its box begin and end, so the rows
            // are laid out inside the titled box.
            DrawSettingsBox("$hf_panel_settings_work", () =>
            {
                // Radius rows step by 5 m and clamp. A work radius of 10 decreased becomes
                // Clamp(5, 8, 120) = 8.
                DrawRadiusRow("$hf_panel_work_radius", HfConfig.WorkRadius, 8f, 120f);
                DrawRadiusRow("$hf_panel_banner_radius", HfConfig.BannerRadius, 5f, 400f);
            });
            DrawSettingsBox("$hf_panel_settings_movement", () =>
            {
                // Shows how many gateway doors are available and whether the hearth uses a saved
                // manual set or automatic choice, with a button that switches the body to the
                // gateway editor.
                GUILayout.Label(Format("$hf_gateway_available",
                    _hearth != null ? _hearth.AvailableGatewayDoorCount : 0), HfGuiSkin.MutedLabel);
                GUILayout.Label(Localization.instance.Localize(_hearth != null && _hearth.GatewayDoorsConfigured
                    ? "$hf_gateway_mode_manual" : "$hf_gateway_mode_automatic"), HfGuiSkin.MutedLabel);
                if (GUILayout.Button(Localization.instance.Localize("$hf_gateway_editor_open"),
                    GUILayout.Width(220f)))
                {
                    OpenGatewayEditor();
                }
            });
            DrawSettingsBox("$hf_panel_settings_needs", () =>
            {
                // The social sub-settings appear only while social rest is on, and the desertion
                // days only while desertion is on.
                DrawIntConfigRow("$hf_panel_meal_minutes", HfConfig.MealMinutes, 1, 5);
                DrawBoolConfigRow("$hf_panel_social_rest", HfConfig.EnableSocialRest);
                if (HfConfig.EnableSocialRest.Value)
                {
                    // Chance runs from 0 to 100 in steps of 5, and duration from 30 to 300 s in
                    // steps of 15.
                    DrawIntConfigRow("$hf_panel_social_chance", HfConfig.SocialChancePercent, 0, 100, 5);
                    DrawIntConfigRow("$hf_panel_social_duration", HfConfig.SocialDurationSeconds, 30, 300, 15);
                    DrawIntConfigRow("$hf_panel_social_bonus", HfConfig.SocialHappinessBonus, 0, 20);
                }
                DrawBoolConfigRow("$hf_panel_desertion", HfConfig.EnableDesertion);
                if (HfConfig.EnableDesertion.Value)
                {
                    DrawIntConfigRow("$hf_panel_desertion_days", HfConfig.DesertionDays, 1, 10);
                }
            });
            DrawSettingsBox("$hf_panel_settings_lifecycle", () =>
            {
                DrawIntConfigRow("$hf_panel_respawn_minutes", HfConfig.RespawnMinutes, 1, 120);
            });
            DrawSettingsBox("$hf_panel_settings_guards", () =>
            {
                // The patrol radius can't be lowered below MaxUseDistance (10 m).
                DrawRadiusRow("$hf_panel_patrol_radius", HfConfig.PatrolPointRadius, MaxUseDistance, 150f);
                GUILayout.Label(Format("$hf_hearth_patrol_available",
                    _hearth != null ? _hearth.AvailablePatrolPointCount : 0), HfGuiSkin.MutedLabel);
                GUILayout.Label(Localization.instance.Localize("$hf_patrol_per_guard_hint"),
                    HfGuiSkin.MutedLabel);
            });
            DrawSettingsBox("$hf_panel_settings_farming", () =>
            {
                DrawRadiusRow("$hf_panel_farm_radius", HfConfig.FarmRadius, 3f, 20f);
                DrawRadiusRow("$hf_panel_farm_max_range", HfConfig.FarmMarkerMaxRange, 20f, 300f);
                DrawIntConfigRow("$hf_panel_farm_seed_reserve", HfConfig.FarmSeedReserve, 0, 50);
                // Counts the farm markers found for the hearth's position and owner, and shows 0
                // when there is no hearth.
                GUILayout.Label(Format("$hf_panel_farm_markers",
                    _hearth != null ? FarmMarker.MarkersFor(
                        _hearth.transform.position, _hearth.OwnerId).Count : 0),
                    HfGuiSkin.MutedLabel);
            });
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Wraps content in a titled box followed by a 10-unit gap.
        /// </summary>
        private static void DrawSettingsBox(string titleKey, Action content)
        {
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Localization.instance.Localize(titleKey), HfGuiSkin.SectionTitle);
            GUILayout.Space(4f);
            content();
            GUILayout.EndVertical();
            GUILayout.Space(10f);
        }

        // --------------------------------------------------------------------
        // Patrol-route editor
        // --------------------------------------------------------------------

        private void OpenPatrolRouteEditor(SettlerController guard)
        {
            // Only a current guard can be edited, and only while a hearth is open.
            if (_hearth == null || guard == null || guard.CurrentRole != SettlerRole.Guard)
            {
                return;
            }
            // Closing the gateway editor here keeps the two editors from being open at the same
            // time.
            _gatewayEditorOpen = false;
            _patrolEditorOpen = true;
            _patrolEditorHearth = _hearth.PersistentId;
            _patrolEditorGuard = guard.PersistentId;
            _patrolDraft.Clear();
            // Starts from the saved route only when the guard has a manual route. In automatic
            // mode the draft starts empty.
            if (guard.GuardPatrolConfigured)
            {
                _patrolDraft.AddRange(guard.GuardPatrolRouteIds);
            }
            // Each editor opens with the map centred on the hearth at 1× zoom and no drag in
            // progress.
            _patrolMapZoom = 1f;
            _patrolMapPan = Vector2.zero;
            _patrolMapDragging = false;
            _patrolSavedUntil = 0f;
        }

        /// <summary>
        /// Opens the gateway editor, closes the patrol editor, seeds the draft from the hearth's
        /// saved doors when a manual set exists, and resets the shared map view.
        /// </summary>
        private void OpenGatewayEditor()
        {
            if (_hearth == null)
            {
                return;
            }
            _patrolEditorOpen = false;
            _gatewayEditorOpen = true;
            _gatewayEditorHearth = _hearth.PersistentId;
            _gatewayDraft.Clear();
            if (_hearth.GatewayDoorsConfigured)
            {
                _gatewayDraft.AddRange(_hearth.SavedGatewayDoorIds);
            }
            _patrolMapZoom = 1f;
            _patrolMapPan = Vector2.zero;
            _patrolMapDragging = false;
            _gatewaySavedUntil = 0f;
        }

        /// <summary>
        /// Validates the editor's context, prunes the draft, then draws the toolbar, the square map
        /// and the action row. Undo and clear change only the draft, while save and automatic send
        /// requests to the guard.
        /// </summary>
        private void DrawPatrolRouteEditor(ExilesHearth hearth)
        {
            if (hearth == null)
            {
                _patrolEditorOpen = false;
                return;
            }
            // The editor belongs to the hearth it was opened for. If it is shown for any other
            // hearth it closes.
            if (_patrolEditorHearth != hearth.PersistentId)
            {
                _patrolEditorOpen = false;
                return;
            }
            // The guard must still be loaded, still a guard, and still homed within 6 m of this
            // hearth. Otherwise the editor closes instead of editing the wrong settler.
            SettlerController guard = SettlerController.Instances.FirstOrDefault(settler =>
                settler != null && settler.PersistentId == _patrolEditorGuard && settler.CurrentRole == SettlerRole.Guard
                && Vector3.Distance(settler.HomePosition, hearth.transform.position) <= HearthMembershipRadius);
            if (guard == null)
            {
                _patrolEditorOpen = false;
                return;
            }
            // Removes draft ids whose patrol point is no longer available, so the count, the
            // numbering and a save all cover existing points only.
            List<PatrolPoint> points = hearth.AvailablePatrolPoints;
            HashSet<ZDOID> validIds = new HashSet<ZDOID>(points.Select(point => point.PersistentId));
            _patrolDraft.RemoveAll(id => !validIds.Contains(id));

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Localization.instance.Localize("$hf_patrol_editor_back"), GUILayout.Width(110f)))
            {
                _patrolEditorOpen = false;
                _patrolMapDragging = false;
                // The early return closes the horizontal group it is inside. An unbalanced
                // Begin/End pair would break IMGUI's layout for the rest of the window.
                GUILayout.EndHorizontal();
                return;
            }
            GUILayout.Label(string.Format(Localization.instance.Localize("$hf_patrol_editor_guard_title"), guard.PanelName),
                HfGuiSkin.SectionTitle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(Localization.instance.Localize(guard.GuardPatrolConfigured
                    ? "$hf_patrol_mode_manual" : "$hf_patrol_mode_automatic"), HfGuiSkin.MutedLabel);
            GUILayout.EndHorizontal();
            GUILayout.Label(Localization.instance.Localize("$hf_patrol_editor_desc"), HfGuiSkin.MutedLabel);

            GUILayout.BeginHorizontal();
            // Shows the number of available points and the number of points in the draft.
            GUILayout.Label(string.Format(Localization.instance.Localize("$hf_patrol_editor_count"),
                points.Count, _patrolDraft.Count));
            GUILayout.FlexibleSpace();
            GUILayout.Label(Localization.instance.Localize("$hf_patrol_zoom") + ": "
                + string.Format("{0:0.0}x", _patrolMapZoom), HfGuiSkin.MutedLabel, GUILayout.Width(90f));
            if (GUILayout.Button("-", GUILayout.Width(34f)))
            {
                // Buttons scale the zoom by 1.25 within 0.6–3. From 1× the steps go 1.25, 1.56,
                // 1.95, 2.44 and then 3 (clamped), and going down 0.8 and then 0.6.
                _patrolMapZoom = Mathf.Clamp(_patrolMapZoom / 1.25f, 0.6f, 3f);
            }
            if (GUILayout.Button("+", GUILayout.Width(34f)))
            {
                _patrolMapZoom = Mathf.Clamp(_patrolMapZoom * 1.25f, 0.6f, 3f);
            }
            GUILayout.EndHorizontal();

            // The map is 255 units less than the window height, kept between 330 and 520. A
            // 760-tall window gives 505, and a 540-tall window gives 330 (285 clamped up).
            float mapSize = Mathf.Clamp(_rect.height - 255f, 330f, 520f);
            Rect area = GUILayoutUtility.GetRect(SettlerListWidth, mapSize, GUILayout.ExpandWidth(true),
                GUILayout.Height(mapSize));
            // Uses a square of the smaller side, centred horizontally in the reserved area, so the
            // x and z scales on the map are equal.
            float size = Mathf.Min(area.width, area.height);
            Rect mapRect = new Rect(area.x + (area.width - size) * 0.5f, area.y, size, size);
            DrawPatrolMap(hearth, points, mapRect);

            GUILayout.BeginHorizontal();
            bool wasEnabled = GUI.enabled;
            // Undo and clear are enabled only when the draft has points. Undo removes the most
            // recently added one.
            GUI.enabled = _patrolDraft.Count > 0;
            if (GUILayout.Button(Localization.instance.Localize("$hf_patrol_undo"), GUILayout.Width(120f)))
            {
                _patrolDraft.RemoveAt(_patrolDraft.Count - 1);
            }
            if (GUILayout.Button(Localization.instance.Localize("$hf_patrol_clear"), GUILayout.Width(120f)))
            {
                _patrolDraft.Clear();
            }
            GUI.enabled = wasEnabled;
            if (GUILayout.Button(Localization.instance.Localize("$hf_patrol_use_automatic"), GUILayout.Width(190f)))
            {
                // Reverts the guard to automatic patrol and empties the draft to match.
                guard.RequestAutomaticGuardPatrolRoute();
                _patrolDraft.Clear();
                _patrolSavedUntil = Time.realtimeSinceStartup + 2.5f;
            }
            GUILayout.FlexibleSpace();
            if (Time.realtimeSinceStartup < _patrolSavedUntil)
            {
                GUILayout.Label(Localization.instance.Localize("$hf_patrol_saved"), HfGuiSkin.MutedLabel, GUILayout.Width(75f));
            }
            if (GUILayout.Button(Localization.instance.Localize("$hf_patrol_save"), GUILayout.Width(130f)))
            {
                // Save isn't gated on the draft size. The current draft is sent as it is, and the
                // saved label shows for 2.5 s.
                guard.RequestSetGuardPatrolRoute(_patrolDraft);
                _patrolSavedUntil = Time.realtimeSinceStartup + 2.5f;
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Works like the patrol editor, but for gateway doors. The draft is an unordered set of
        /// door ids, and the hearth, not a guard, takes the requests.
        /// </summary>
        private void DrawGatewayEditor(ExilesHearth hearth)
        {
            if (hearth == null)
            {
                _gatewayEditorOpen = false;
                return;
            }
            // If the hearth differs from the one the draft was seeded from, the editor is
            // re-opened for this hearth instead of closing.
            if (_gatewayEditorHearth != hearth.PersistentId)
            {
                OpenGatewayEditor();
            }
            List<Door> doors = hearth.AvailableGatewayDoors;
            // Door ids come from each door's valid ZDO. Doors without a valid network view are
            // skipped, and draft ids outside this set are dropped.
            HashSet<ZDOID> validIds = new HashSet<ZDOID>(
                doors.Where(door => door != null && door.m_nview != null && door.m_nview.IsValid())
                     .Select(door => door.m_nview.GetZDO().m_uid));
            _gatewayDraft.RemoveAll(id => !validIds.Contains(id));

            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(Localization.instance.Localize("$hf_patrol_editor_back"), GUILayout.Width(110f)))
            {
                _gatewayEditorOpen = false;
                _patrolMapDragging = false;
                GUILayout.EndHorizontal();
                return;
            }
            GUILayout.Label(Localization.instance.Localize("$hf_gateway_editor_title"), HfGuiSkin.SectionTitle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(Localization.instance.Localize(hearth.GatewayDoorsConfigured
                ? "$hf_gateway_mode_manual" : "$hf_gateway_mode_automatic"), HfGuiSkin.MutedLabel);
            GUILayout.EndHorizontal();
            GUILayout.Label(Localization.instance.Localize("$hf_gateway_editor_desc"), HfGuiSkin.MutedLabel);

            GUILayout.BeginHorizontal();
            GUILayout.Label(string.Format(Localization.instance.Localize("$hf_gateway_editor_count"),
                doors.Count, _gatewayDraft.Count));
            GUILayout.FlexibleSpace();
            GUILayout.Label(Localization.instance.Localize("$hf_patrol_zoom") + ": "
                + string.Format("{0:0.0}x", _patrolMapZoom), HfGuiSkin.MutedLabel, GUILayout.Width(90f));
            if (GUILayout.Button("-", GUILayout.Width(34f)))
            {
                _patrolMapZoom = Mathf.Clamp(_patrolMapZoom / 1.25f, 0.6f, 3f);
            }
            if (GUILayout.Button("+", GUILayout.Width(34f)))
            {
                _patrolMapZoom = Mathf.Clamp(_patrolMapZoom * 1.25f, 0.6f, 3f);
            }
            GUILayout.EndHorizontal();

            float mapSize = Mathf.Clamp(_rect.height - 255f, 330f, 520f);
            Rect area = GUILayoutUtility.GetRect(SettlerListWidth, mapSize, GUILayout.ExpandWidth(true),
                GUILayout.Height(mapSize));
            float size = Mathf.Min(area.width, area.height);
            Rect mapRect = new Rect(area.x + (area.width - size) * 0.5f, area.y, size, size);
            DrawGatewayMap(hearth, doors, mapRect);

            GUILayout.BeginHorizontal();
            bool wasEnabled = GUI.enabled;
            // Clear is enabled only when the draft has doors.
            GUI.enabled = _gatewayDraft.Count > 0;
            if (GUILayout.Button(Localization.instance.Localize("$hf_patrol_clear"), GUILayout.Width(120f)))
            {
                _gatewayDraft.Clear();
            }
            GUI.enabled = wasEnabled;
            if (GUILayout.Button(Localization.instance.Localize("$hf_gateway_use_automatic"), GUILayout.Width(190f)))
            {
                hearth.RequestAutomaticGatewayDoors();
                _gatewayDraft.Clear();
                _gatewaySavedUntil = Time.realtimeSinceStartup + 2.5f;
            }
            GUILayout.FlexibleSpace();
            if (Time.realtimeSinceStartup < _gatewaySavedUntil)
            {
                GUILayout.Label(Localization.instance.Localize("$hf_patrol_saved"), HfGuiSkin.MutedLabel, GUILayout.Width(75f));
            }
            wasEnabled = GUI.enabled;
            // Save is disabled for an empty draft. Going back to automatic doors goes through the
            // automatic button instead.
            GUI.enabled = _gatewayDraft.Count > 0;
            if (GUILayout.Button(Localization.instance.Localize("$hf_gateway_save"), GUILayout.Width(150f)))
            {
                hearth.RequestSetGatewayDoors(_gatewayDraft);
                _gatewaySavedUntil = Time.realtimeSinceStartup + 2.5f;
            }
            GUI.enabled = wasEnabled;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Map of the hearth's surroundings with a circle for the work radius plus 10 m, and a
        /// toggle button for each valid door inside the view.
        /// </summary>
        private void DrawGatewayMap(ExilesHearth hearth, List<Door> doors, Rect mapRect)
        {
            // BeginGroup moves the origin to the map's corner, so the rectangle is rebuilt at (0,
            // 0) and every later coordinate is local to the map.
            GUI.BeginGroup(mapRect);
            mapRect = new Rect(0f, 0f, mapRect.width, mapRect.height);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.12f, 0.1f, 0.075f, 1f);
            GUI.DrawTexture(mapRect, Texture2D.whiteTexture);
            GUI.color = oldColor;
            // The circle radius is the work radius plus 10 m, at least 20 m. A work radius of 40
            // gives 50 m, and at 1× zoom halfSpan is 50 × 1.15 = 57.5 m, so the map covers 115 m
            // across.
            float radius = Mathf.Max(20f, HfConfig.WorkRadius.Value + 10f);
            float halfSpan = radius * 1.15f / Mathf.Max(0.1f, _patrolMapZoom);
            Vector3 center = hearth.transform.position + new Vector3(_patrolMapPan.x, 0f, _patrolMapPan.y);
            DrawPatrolMapTexture(mapRect, center, halfSpan);
            Vector2 anchor = PatrolWorldToMap(hearth.transform.position, mapRect, center, halfSpan);
            // Converts metres to pixels. A 50 m circle on a 460-wide map spanning 115 m is drawn
            // with a radius of 200 px.
            DrawCircle(anchor, radius / (halfSpan * 2f) * mapRect.width,
                new Color(0.38f, 0.82f, 1f, 0.75f), 2f);
            Rect home = new Rect(anchor.x - 14f, anchor.y - 14f, 28f, 28f);
            Color color = GUI.backgroundColor;
            GUI.backgroundColor = new Color(2.3f, 1.65f, 0.55f);
            GUI.Box(home, "H");
            GUI.backgroundColor = color;

            for (int index = 0; index < doors.Count; index++)
            {
                Door door = doors[index];
                if (door == null || door.m_nview == null || !door.m_nview.IsValid())
                {
                    continue;
                }
                Vector2 point = PatrolWorldToMap(door.transform.position, mapRect, center, halfSpan);
                // Doors that project outside the visible square get no button, so panning and
                // zooming decide which doors can be clicked.
                if (!mapRect.Contains(point))
                {
                    continue;
                }
                ZDOID id = door.m_nview.GetZDO().m_uid;
                bool selected = _gatewayDraft.Contains(id);
                Rect node = new Rect(point.x - 15f, point.y - 15f, 30f, 30f);
                color = GUI.backgroundColor;
                GUI.backgroundColor = selected ? new Color(0.55f, 2.1f, 1.2f) : new Color(0.55f, 0.9f, 1.25f);
                // A button shows a check when its door is in the draft and "+" when it isn't, and
                // a click flips that state.
                if (GUI.Button(node, selected ? "✓" : "+"))
                {
                    if (selected)
                    {
                        _gatewayDraft.Remove(id);
                    }
                    else
                    {
                        _gatewayDraft.Add(id);
                    }
                }
                GUI.backgroundColor = color;
            }
            // Input handling runs after the buttons. A click on a node is consumed by GUI.Button
            // first, so it doesn't also start a map drag.
            HandlePatrolMapInput(mapRect, radius, halfSpan);
            Color border = new Color(0.38f, 0.82f, 1f, 0.9f);
            DrawLine(new Vector2(mapRect.x, mapRect.y), new Vector2(mapRect.xMax, mapRect.y), border, 2f);
            DrawLine(new Vector2(mapRect.xMax, mapRect.y), new Vector2(mapRect.xMax, mapRect.yMax), border, 2f);
            DrawLine(new Vector2(mapRect.xMax, mapRect.yMax), new Vector2(mapRect.x, mapRect.yMax), border, 2f);
            DrawLine(new Vector2(mapRect.x, mapRect.yMax), new Vector2(mapRect.x, mapRect.y), border, 2f);
            GUI.EndGroup();
        }

        /// <summary>
        /// Shows the defended radius, the draft route as arrows, and a button for each visible
        /// patrol point, numbered by its position in the draft.
        /// </summary>
        private void DrawPatrolMap(ExilesHearth hearth, List<PatrolPoint> points, Rect mapRect)
        {
            GUI.BeginGroup(mapRect);
            mapRect = new Rect(0f, 0f, mapRect.width, mapRect.height);
            Color oldColor = GUI.color;
            GUI.color = new Color(0.12f, 0.1f, 0.075f, 1f);
            GUI.DrawTexture(mapRect, Texture2D.whiteTexture);
            GUI.color = oldColor;

            // With a patrol radius of 40 and 1× zoom, halfSpan is 46 m, so a 460-wide map shows 92
            // m across and the 40 m circle has a radius of 200 px.
            float defendedRadius = Mathf.Max(MaxUseDistance, HfConfig.PatrolPointRadius.Value);
            float halfSpan = defendedRadius * 1.15f / Mathf.Max(0.1f, _patrolMapZoom);
            Vector3 center = hearth.transform.position + new Vector3(_patrolMapPan.x, 0f, _patrolMapPan.y);
            DrawPatrolMapTexture(mapRect, center, halfSpan);
            Vector2 anchor = PatrolWorldToMap(hearth.transform.position, mapRect, center, halfSpan);
            DrawCircle(anchor, defendedRadius / (halfSpan * 2f) * mapRect.width,
                new Color(1f, 0.78f, 0.28f, 0.75f), 2f);
            // Assumes the points have distinct PersistentIds, since ToDictionary throws on a
            // repeated key.
            Dictionary<ZDOID, PatrolPoint> pointById = points.ToDictionary(point => point.PersistentId);
            // Maps the draft, in order, to its points and skips ids that have no point.
            List<PatrolPoint> draft = _patrolDraft.Where(pointById.ContainsKey).Select(id => pointById[id]).ToList();
            if (draft.Count > 1)
            {
                // The modulo closes the loop. For three points the arrows go 1→2, 2→3 and 3→1. A
                // single point draws no arrows.
                for (int i = 0; i < draft.Count; i++)
                {
                    int next = (i + 1) % draft.Count;
                    Vector2 from = PatrolWorldToMap(draft[i].Position, mapRect, center, halfSpan);
                    Vector2 to = PatrolWorldToMap(draft[next].Position, mapRect, center, halfSpan);
                    DrawArrow(from, to, new Color(1f, 0.74f, 0.2f, 0.95f));
                }
            }
            Rect homeRect = new Rect(anchor.x - 14f, anchor.y - 14f, 28f, 28f);
            Color color = GUI.backgroundColor;
            GUI.backgroundColor = new Color(2.3f, 1.65f, 0.55f);
            GUI.Box(homeRect, "H");
            GUI.backgroundColor = color;

            foreach (var point in points)
            {
                Vector2 local = PatrolWorldToMap(point.Position, mapRect, center, halfSpan);
                if (!mapRect.Contains(local))
                {
                    continue;
                }
                // A node's label is its 1-based draft position. Clicking a numbered node removes
                // it, which renumbers every later node. Clicking "+" appends the point to the end
                // of the route.
                int order = _patrolDraft.IndexOf(point.PersistentId);
                Rect node = new Rect(local.x - 15f, local.y - 15f, 30f, 30f);
                color = GUI.backgroundColor;
                GUI.backgroundColor = order >= 0 ? new Color(2.3f, 1.75f, 0.62f) : new Color(0.82f, 0.68f, 0.48f);
                if (GUI.Button(node, order >= 0 ? (order + 1).ToString() : "+"))
                {
                    if (order >= 0)
                    {
                        _patrolDraft.RemoveAt(order);
                    }
                    else
                    {
                        _patrolDraft.Add(point.PersistentId);
                    }
                }
                GUI.backgroundColor = color;
            }
            // Runs after the node buttons so that node clicks are consumed before they can start a
            // pan.
            HandlePatrolMapInput(mapRect, defendedRadius, halfSpan);
            Color border = new Color(0.85f, 0.68f, 0.38f, 0.9f);
            DrawLine(new Vector2(mapRect.x, mapRect.y), new Vector2(mapRect.xMax, mapRect.y), border, 2f);
            DrawLine(new Vector2(mapRect.xMax, mapRect.y), new Vector2(mapRect.xMax, mapRect.yMax), border, 2f);
            DrawLine(new Vector2(mapRect.xMax, mapRect.yMax), new Vector2(mapRect.x, mapRect.yMax), border, 2f);
            DrawLine(new Vector2(mapRect.x, mapRect.yMax), new Vector2(mapRect.x, mapRect.y), border, 2f);
            GUI.EndGroup();
        }

        /// <summary>
        /// Draws the part of the minimap texture under the view, with a grid on top. When no usable
        /// minimap exists, only the grid is drawn.
        /// </summary>
        private static void DrawPatrolMapTexture(Rect rect, Vector3 center, float halfSpan)
        {
            Minimap minimap = Minimap.instance;
            if (minimap == null || minimap.m_mapTexture == null || minimap.m_textureSize <= 0 || minimap.m_pixelSize <= 0f)
            {
                DrawMapGrid(rect);
                return;
            }
            // The UV coordinates assume the minimap texture is centred on world (0, 0). With a
            // 1000-pixel texture at 10 m per pixel the map is 10000 m wide, so a centre at x =
            // 2500 has u = 0.75, and a 92 m view covers 0.0092 of the texture.
            float mapSize = minimap.m_textureSize * minimap.m_pixelSize;
            Vector2 uv = new Vector2(center.x / mapSize + 0.5f, center.z / mapSize + 0.5f);
            float uvHalf = halfSpan * 2f / mapSize;
            Rect coords = new Rect(uv.x - uvHalf * 0.5f, uv.y - uvHalf * 0.5f, uvHalf, uvHalf);
            GUI.DrawTextureWithTexCoords(rect, minimap.m_mapTexture, coords, false);
            DrawMapGrid(rect);
        }

        /// <summary>
        /// Three lines in each direction at the quarter marks, drawn faintly so they stay readable
        /// over the map texture.
        /// </summary>
        private static void DrawMapGrid(Rect rect)
        {
            Color grid = new Color(0.88f, 0.78f, 0.58f, 0.16f);
            for (int i = 1; i < 4; i++)
            {
                float x = rect.x + rect.width * i / 4f;
                float y = rect.y + rect.height * i / 4f;
                DrawLine(new Vector2(x, rect.y), new Vector2(x, rect.yMax), grid, 1f);
                DrawLine(new Vector2(rect.x, y), new Vector2(rect.xMax, y), grid, 1f);
            }
        }

        /// <summary>
        /// Handles wheel zoom, starting a drag with the left or middle button, and panning, but
        /// only for events over the map. Each event it handles is marked used so the window and
        /// other controls ignore it.
        /// </summary>
        private void HandlePatrolMapInput(Rect rect, float radius, float halfSpan)
        {
            Event current = Event.current;
            // Checks rawType so that a mouse-up ends the drag even when it happens outside the map
            // or after another control has used the event.
            if (current.rawType == EventType.MouseUp)
            {
                _patrolMapDragging = false;
            }
            if (!rect.Contains(current.mousePosition))
            {
                return;
            }
            if (current.type == EventType.ScrollWheel)
            {
                // Wheel down (positive delta y) zooms out by 0.85, and wheel up zooms in by 1.18,
                // within the same 0.6–3 range as the buttons.
                _patrolMapZoom = Mathf.Clamp(_patrolMapZoom * (current.delta.y > 0f ? 0.85f : 1.18f), 0.6f, 3f);
                current.Use();
                return;
            }
            if (current.type == EventType.MouseDown && (current.button == 0 || current.button == 2))
            {
                _patrolMapDragging = true;
                current.Use();
                return;
            }
            if (current.type == EventType.MouseDrag && _patrolMapDragging)
            {
                // One pixel equals (2 × halfSpan) / width metres. On a 92 m, 460 px map that is
                // 0.2 m, so dragging 10 px to the right moves the centre 2 m west and the content
                // follows the cursor. Screen y runs down while world z runs up, which is why the
                // second axis adds.
                float unitsPerPixel = (halfSpan * 2f) / rect.width;
                _patrolMapPan.x -= current.delta.x * unitsPerPixel;
                _patrolMapPan.y += current.delta.y * unitsPerPixel;
                // Limits the pan's length to the map radius, so the view centre stays within that
                // distance of the hearth.
                _patrolMapPan = Vector2.ClampMagnitude(_patrolMapPan, radius);
                current.Use();
            }
        }

        /// <summary>
        /// Projects world x/z onto the map, with world +z pointing up on screen. With a 460 px map,
        /// halfSpan 46 and a point 23 m east of the centre, x = 230 + 23 / 92 × 460 = 345.
        /// </summary>
        private static Vector2 PatrolWorldToMap(Vector3 point, Rect rect, Vector3 center, float halfSpan)
        {
            return new Vector2(
                rect.center.x + (point.x - center.x) / (halfSpan * 2f) * rect.width,
                rect.center.y - (point.z - center.z) / (halfSpan * 2f) * rect.height);
        }

        /// <summary>
        /// Draws the segment and, when it is at least 2 px long, a chevron 58% of the way along,
        /// made of two 11 px strokes set 5 px to each side.
        /// </summary>
        private static void DrawArrow(Vector2 from, Vector2 to, Color color)
        {
            DrawLine(from, to, color, 3f);
            Vector2 direction = to - from;
            if (direction.sqrMagnitude < 4f)
            {
                return;
            }
            direction.Normalize();
            Vector2 midpoint = Vector2.Lerp(from, to, 0.58f);
            Vector2 side = new Vector2(-direction.y, direction.x);
            DrawLine(midpoint, midpoint - direction * 11f + side * 5f, color, 2f);
            DrawLine(midpoint, midpoint - direction * 11f - side * 5f, color, 2f);
        }

        /// <summary>
        /// Approximates the circle with 48 segments of 7.5° each, starting and ending at the point
        /// on the right.
        /// </summary>
        private static void DrawCircle(Vector2 center, float radius, Color color, float thickness)
        {
            Vector2 previous = center + new Vector2(radius, 0f);
            for (int i = 1; i <= 48; i++)
            {
                float angle = Mathf.PI * 2f * i / 48f;
                Vector2 next = center + new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
                DrawLine(previous, next, color, thickness);
                previous = next;
            }
        }

        /// <summary>
        /// Rotates the GUI matrix about the start point to the segment's angle and draws a thin
        /// rectangle as long as the segment, then restores the matrix and colour. Segments shorter
        /// than 0.1 px are skipped.
        /// </summary>
        private static void DrawLine(Vector2 from, Vector2 to, Color color, float thickness)
        {
            Vector2 delta = to - from;
            if (delta.sqrMagnitude < 0.01f)
            {
                return;
            }
            Matrix4x4 matrix = GUI.matrix;
            Color oldColor = GUI.color;
            GUI.color = color;
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, from);
            GUI.DrawTexture(new Rect(from.x, from.y - thickness * 0.5f, delta.magnitude, thickness), Texture2D.whiteTexture);
            GUI.matrix = matrix;
            GUI.color = oldColor;
        }

        /// <summary>
        /// Footer with the hint text and a close button that calls Close, shared by the tabs and
        /// both editors.
        /// </summary>
        private void DrawFooter()
        {
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Localization.instance.Localize("$hf_panel_hints"), HfGuiSkin.MutedLabel);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(Localization.instance.Localize("$hf_panel_close"), GUILayout.Width(130f)))
            {
                Close();
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Keeps the selection valid. It is cleared when both lists are empty, and when the current
        /// id is in neither list it moves to the first dormant record or, if there are none, to the
        /// first live settler.
        /// </summary>
        private void EnsureSelection(List<SettlerController> settlers, List<DormantSettlerRegistry.Record> dormantSettlers)
        {
            if (settlers.Count == 0 && dormantSettlers.Count == 0)
            {
                _selectedSettler = ZDOID.None;
            }
            else if (!settlers.Exists(s => s.PersistentId == _selectedSettler)
                     && !dormantSettlers.Exists(s => s.Id == _selectedSettler))
            {
                _selectedSettler = dormantSettlers.Count > 0
                    ? dormantSettlers[0].Id
                    : settlers[0].PersistentId;
            }
        }

        private void DrawLegacyWindow(int id)
        {
            ExilesHearth hearth = _hearth;
            if (hearth == null)
            {
                return;
            }

            List<SettlerController> settlers = CollectSettlers(hearth);

            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Format("$hf_panel_settlers", settlers.Count));
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(Format("$hf_panel_recruit", hearth.RecruitCost), GUILayout.Width(220f)))
            {
                hearth.Recruit(Player.m_localPlayer);
            }
            GUILayout.EndHorizontal();

            GUILayout.Space(6f);
            _scroll = GUILayout.BeginScrollView(_scroll);
            if (settlers.Count == 0)
            {
                GUILayout.Label(Localization.instance.Localize("$hf_panel_empty"));
            }
            foreach (SettlerController settler in settlers)
            {
                DrawSettlerRow(settler);
                GUILayout.Space(6f);
            }
            GUILayout.EndScrollView();

            GUILayout.Space(6f);
            DrawRadiusRow("$hf_panel_work_radius", HfConfig.WorkRadius, 8f, 120f);
            DrawRadiusRow("$hf_panel_banner_radius", HfConfig.BannerRadius, 5f, 400f);
            DrawIntConfigRow("$hf_panel_respawn_minutes", HfConfig.RespawnMinutes, 1, 120);
            DrawIntConfigRow("$hf_panel_meal_minutes", HfConfig.MealMinutes, 1, 5);
            DrawBoolConfigRow("$hf_panel_desertion", HfConfig.EnableDesertion);
            if (HfConfig.EnableDesertion.Value)
            {
                DrawIntConfigRow("$hf_panel_desertion_days", HfConfig.DesertionDays, 1, 10);
            }
            GUILayout.Space(6f);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_hints"));

            if (GUILayout.Button(Localization.instance.Localize("$hf_panel_close")))
            {
                Close();
            }
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 20f));
        }

        private void DrawSettlerRow(SettlerController settler)
        {
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            GUILayout.Label(settler.PanelName + " — " + SettlerController.RoleLabel(settler.CurrentRole));
            GUILayout.FlexibleSpace();
            if (settler.CurrentRole == SettlerRole.Follower)
            {
                GUILayout.Label(string.IsNullOrEmpty(settler.FollowerTargetName)
                    ? Localization.instance.Localize("$hf_follower_target_none")
                    : settler.FollowerTargetName);
            }
            else
            {
                GUILayout.Label(Localization.instance.Localize(
                    settler.HasStorage ? "$hf_panel_storage_set" : "$hf_panel_storage_unset"));
            }
            GUILayout.EndHorizontal();

            string status = settler.CurrentStatusText;
            if (!string.IsNullOrEmpty(status))
            {
                GUILayout.Label("  " + status);
            }

            GUILayout.Label(Format("$hf_panel_happiness", settler.Happiness) + " — " + settler.MoodLabel);
            string moraleReasons = settler.MoraleReasonsText;
            if (!string.IsNullOrEmpty(moraleReasons))
            {
                GUILayout.Label("  " + moraleReasons);
            }

            bool wasEnabled = GUI.enabled;
            GUI.enabled = !settler.IsRespawning;
            DrawRoleButtons(settler);
            if (settler.CurrentRole == SettlerRole.Follower)
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button(Localization.instance.Localize("$hf_follower_recall")))
                {
                    settler.RequestFollowerReturnHome();
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUI.enabled = wasEnabled;

            if (settler.CurrentRole == SettlerRole.Follower)
            {
                DrawFollowerCombatModes(settler, false);
            }
            DrawFlagRow(settler);
            DrawDismissRow(settler);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Weapon modes come first for followers, guards and hunters. Then each role gets its own
        /// block: tree or rock or forage or prey filters, farmer settings, or caretaker tasks.
        /// Roles not listed here get nothing extra.
        /// </summary>
        private static void DrawFlagRow(SettlerController settler)
        {
            SettlerRole role = settler.CurrentRole;
            if (role == SettlerRole.Follower || role == SettlerRole.Guard || role == SettlerRole.Hunter)
            {
                DrawWeaponModes(settler);
            }
            if (role == SettlerRole.Lumberjack)
            {
                GUILayout.Space(8f);
                GUILayout.Label(Localization.instance.Localize("$hf_panel_lumber_mode_section"), HfGuiSkin.CardTitle);
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.BeginHorizontal();
                DrawLumberjackModeButton(settler, LumberjackWorkMode.CutTrees, "$hf_lumber_mode_cut");
                DrawLumberjackModeButton(settler, LumberjackWorkMode.PlantSeeds, "$hf_lumber_mode_plant");
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.Label(Localization.instance.Localize("$hf_panel_lumber_mode_hint"), HfGuiSkin.MutedLabel);
                GUILayout.EndVertical();

                GUILayout.Space(8f);
                GUILayout.Label(Localization.instance.Localize("$hf_panel_filters_section"), HfGuiSkin.CardTitle);
                GUILayout.BeginVertical(GUI.skin.box);
                DrawFlagGrid(settler, TreeFilters);
                GUILayout.EndVertical();
            }
            else if (role == SettlerRole.Miner)
            {
                GUILayout.Space(8f);
                GUILayout.Label(Localization.instance.Localize("$hf_panel_filters_section"), HfGuiSkin.CardTitle);
                GUILayout.BeginVertical(GUI.skin.box);
                DrawFlagGrid(settler, RockFilters);
                GUILayout.EndVertical();
            }
            else if (role == SettlerRole.Forager)
            {
                GUILayout.Space(8f);
                GUILayout.Label(Localization.instance.Localize("$hf_panel_filters_section"), HfGuiSkin.CardTitle);
                GUILayout.BeginVertical(GUI.skin.box);
                DrawFlagGrid(settler, ForageFilters);
                GUILayout.EndVertical();
            }
            else if (role == SettlerRole.Hunter)
            {
                GUILayout.Space(8f);
                GUILayout.Label(Localization.instance.Localize("$hf_panel_prey_section"), HfGuiSkin.CardTitle);
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label(Localization.instance.Localize("$hf_panel_prey_hint"), HfGuiSkin.MutedLabel);
                DrawFlagGrid(settler, PreyFilters);
                GUILayout.EndVertical();
            }
            else if (role == SettlerRole.Farmer)
            {
                GUILayout.Space(8f);
                GUILayout.Label(Localization.instance.Localize("$hf_panel_farmer_settings_section"), HfGuiSkin.CardTitle);
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label(Localization.instance.Localize("$hf_panel_farmer_mode_section"), HfGuiSkin.CardTitle);
                DrawFarmerMode(settler);
                GUILayout.Space(6f);
                GUILayout.Label(Localization.instance.Localize("$hf_panel_farmer_fields_section"), HfGuiSkin.CardTitle);
                DrawFarmerMarkerGrid(settler);
                GUILayout.Space(6f);
                GUILayout.Label(Localization.instance.Localize("$hf_panel_farmer_crops_section"), HfGuiSkin.CardTitle);
                DrawFarmerCropGrid(settler);
                GUILayout.Space(6f);
                GUILayout.Label(Localization.instance.Localize("$hf_panel_farmer_targets_section"), HfGuiSkin.CardTitle);
                GUILayout.Label(Localization.instance.Localize("$hf_panel_farmer_targets_hint"), HfGuiSkin.MutedLabel);
                DrawFarmerStockTargets(settler);
                GUILayout.EndVertical();
            }
            else if (role == SettlerRole.Caretaker)
            {
                GUILayout.Space(8f);
                GUILayout.Label(Localization.instance.Localize("$hf_panel_caretaker_tasks_section"), HfGuiSkin.CardTitle);
                GUILayout.BeginVertical(GUI.skin.box);
                // Three caretaker toggles per row, so the six tasks make two rows.
                for (int start = 0; start < CaretakerTaskFilters.Length; start += 3)
                {
                    GUILayout.BeginHorizontal();
                    for (int index = start; index < CaretakerTaskFilters.Length && index < start + 3; index++)
                    {
                        DrawCaretakerTaskToggle(settler, CaretakerTaskFilters[index].task,
                            CaretakerTaskFilters[index].label);
                    }
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                }
                GUILayout.EndVertical();
            }
        }

        /// <summary>
        /// One button for each weapon mode, with a hint below. The current mode is marked with a
        /// check and the selected style.
        /// </summary>
        private static void DrawWeaponModes(SettlerController settler)
        {
            GUILayout.Space(8f);
            GUILayout.Label(Localization.instance.Localize("$hf_panel_weapon_section"), HfGuiSkin.CardTitle);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.BeginHorizontal();
            DrawWeaponModeButton(settler, WeaponMode.Melee, "$hf_weapon_mode_melee");
            DrawWeaponModeButton(settler, WeaponMode.Ranged, "$hf_weapon_mode_ranged");
            DrawWeaponModeButton(settler, WeaponMode.Mixed, "$hf_weapon_mode_mixed");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            GUILayout.Label(Localization.instance.Localize("$hf_panel_weapon_hint"), HfGuiSkin.MutedLabel);
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Clicking sends RequestWeaponMode without comparing against the current mode, so clicking
        /// the selected mode sends that same mode again.
        /// </summary>
        private static void DrawWeaponModeButton(SettlerController settler, WeaponMode mode, string labelKey)
        {
            bool selected = settler.CurrentWeaponMode == mode;
            string label = (selected ? "✓ " : string.Empty)
                           + Localization.instance.Localize(labelKey);
            if (GUILayout.Button(label, selected ? HfGuiSkin.SelectedButton : GUI.skin.button))
            {
                settler.RequestWeaponMode(mode);
            }
        }

        private static void DrawFarmerMode(SettlerController settler)
        {
            GUILayout.BeginHorizontal();
            DrawFarmerModeButton(settler, FarmerWorkMode.FullCycle, "$hf_farmer_mode_full");
            DrawFarmerModeButton(settler, FarmerWorkMode.Plant, "$hf_farmer_mode_plant");
            DrawFarmerModeButton(settler, FarmerWorkMode.Harvest, "$hf_farmer_mode_harvest");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Same pattern as the weapon mode button, for the lumberjack's cut or plant mode.
        /// </summary>
        private static void DrawLumberjackModeButton(SettlerController settler, LumberjackWorkMode mode,
            string labelKey)
        {
            bool selected = settler.LumberjackMode == mode;
            string label = (selected ? "✓ " : string.Empty) + Localization.instance.Localize(labelKey);
            if (GUILayout.Button(label, selected ? HfGuiSkin.SelectedButton : GUI.skin.button))
            {
                settler.RequestLumberjackMode(mode);
            }
        }

        /// <summary>
        /// Same pattern, for the farmer's full-cycle, plant-only or harvest-only mode.
        /// </summary>
        private static void DrawFarmerModeButton(SettlerController settler, FarmerWorkMode mode, string labelKey)
        {
            bool selected = settler.FarmerMode == mode;
            string label = (selected ? "✓ " : string.Empty)
                           + Localization.instance.Localize(labelKey);
            if (GUILayout.Button(label, selected ? HfGuiSkin.SelectedButton : GUI.skin.button))
            {
                settler.RequestFarmerMode(mode);
            }
        }

        /// <summary>
        /// Lists the fields found for the settler's home and owner, two per row, and lets the
        /// player pick a custom subset.
        /// </summary>
        private static void DrawFarmerMarkerGrid(SettlerController settler)
        {
            List<FarmMarker> markers = FarmMarker.MarkersFor(
                settler.Home, settler.SettlementOwnerId);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Localization.instance.Localize(settler.FarmerMarkersConfigured
                ? "$hf_farmer_fields_custom" : "$hf_farmer_fields_all"), HfGuiSkin.MutedLabel);
            GUILayout.FlexibleSpace();
            if (GUILayout.Button(Localization.instance.Localize("$hf_farmer_fields_use_all"), GUILayout.Width(110f)))
            {
                // "Use all" clears the custom list (null, not configured). "Use none" saves an
                // empty list marked as configured, so that list is custom but empty.
                settler.RequestSetFarmerMarkers(null, false);
            }
            if (GUILayout.Button(Localization.instance.Localize("$hf_farmer_fields_use_none"), GUILayout.Width(110f)))
            {
                settler.RequestSetFarmerMarkers(Array.Empty<ZDOID>(), true);
            }
            GUILayout.EndHorizontal();
            if (markers.Count == 0)
            {
                GUILayout.Label(Localization.instance.Localize("$hf_farmer_fields_none"), HfGuiSkin.MutedLabel);
                return;
            }

            // Without a custom list every field counts as selected. With three fields and none
            // configured, clicking the second one saves {1, 3} as a custom list.
            HashSet<ZDOID> configured = settler.FarmerMarkersConfigured
                ? new HashSet<ZDOID>(settler.FarmerMarkerIds)
                : new HashSet<ZDOID>(markers.Select(marker => marker.PersistentId));
            for (int start = 0; start < markers.Count; start += 2)
            {
                GUILayout.BeginHorizontal();
                for (int index = start; index < markers.Count && index < start + 2; index++)
                {
                    FarmMarker marker = markers[index];
                    bool selected = configured.Contains(marker.PersistentId);
                    string crop = marker.Crop?.DisplayName ?? "—";
                    // The label shows the 1-based index, the crop name (a dash when the field has
                    // no crop) and the whole-metre distance from the settler's home, for example
                    // 7.6 m shown as "8".
                    float distance = Vector3.Distance(settler.Home, marker.Position);
                    string label = string.Format(Localization.instance.Localize("$hf_farmer_field_label"),
                        index + 1, crop, distance.ToString("0"));
                    Color oldContent = GUI.contentColor;
                    if (!selected)
                    {
                        GUI.contentColor = new Color(0.55f, 0.5f, 0.42f);
                    }
                    // Remove returns false when the id wasn't in the set, so that case adds it
                    // instead. The whole updated set is then saved as a custom list.
                    if (GUILayout.Button((selected ? "✓ " : "— ") + label))
                    {
                        if (!configured.Remove(marker.PersistentId))
                        {
                            configured.Add(marker.PersistentId);
                        }
                        settler.RequestSetFarmerMarkers(configured, true);
                    }
                    GUI.contentColor = oldContent;
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Offers only the permitted crops that are also available to the local player.
        /// </summary>
        private static List<FarmCrop> VisibleFarmerCropOptions()
        {
            // Without a local player the full permitted list is returned, because there is no
            // player to check crop availability against.
            List<FarmCrop> permitted = FarmCropCatalog.PermissionOptions();
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null)
            {
                return permitted;
            }
            // Crops are matched by permission key with ordinal string comparison. A permitted crop
            // is kept only if the local player's available crops include the same key.
            HashSet<string> known = new HashSet<string>(
                FarmCropCatalog.AvailableTo(localPlayer).Select(FarmCropCatalog.PermissionKey),
                StringComparer.Ordinal);
            return permitted.Where(crop => known.Contains(FarmCropCatalog.PermissionKey(crop))).ToList();
        }

        /// <summary>
        /// Crop toggles four per row. Enabled crops show a check, and disabled ones a dash in a
        /// muted colour.
        /// </summary>
        private static void DrawFarmerCropGrid(SettlerController settler)
        {
            List<FarmCrop> crops = VisibleFarmerCropOptions();
            if (crops.Count == 0)
            {
                GUILayout.Label(Localization.instance.Localize("$hf_farm_no_crops"));
                return;
            }
            for (int start = 0; start < crops.Count; start += 4)
            {
                GUILayout.BeginHorizontal();
                for (int index = start; index < crops.Count && index < start + 4; index++)
                {
                    FarmCrop crop = crops[index];
                    bool selected = settler.FarmerCropEnabled(crop);
                    string label = (selected ? "✓ " : "— ") + crop.DisplayName;
                    Color oldContent = GUI.contentColor;
                    if (!selected)
                    {
                        GUI.contentColor = new Color(0.55f, 0.5f, 0.42f);
                    }
                    if (GUILayout.Button(label))
                    {
                        settler.RequestToggleFarmerCrop(crop);
                    }
                    GUI.contentColor = oldContent;
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
        }

        private static void DrawFarmerStockTargets(SettlerController settler)
        {
            List<FarmCrop> crops = VisibleFarmerCropOptions();
            if (crops.Count == 0)
            {
                GUILayout.Label(Localization.instance.Localize("$hf_farm_no_crops"));
                return;
            }
            foreach (FarmCrop crop in crops)
            {
                int target = settler.FarmerStockTarget(crop);
                GUILayout.BeginHorizontal();
                // A target of 0 or less is shown as unlimited. The buttons step by 10 within
                // 0–10000, so 5 decreased becomes 0 and 0 increased becomes 10.
                string value = target <= 0
                    ? Localization.instance.Localize("$hf_farmer_target_unlimited")
                    : target.ToString();
                GUILayout.Label(crop.DisplayName + ": " + value);
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("-10", GUILayout.Width(48f)))
                {
                    settler.RequestFarmerStockTarget(crop, Mathf.Max(0, target - 10));
                }
                if (GUILayout.Button("+10", GUILayout.Width(48f)))
                {
                    settler.RequestFarmerStockTarget(crop, Mathf.Min(10000, target + 10));
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Lays out any filter table four per row and passes each flag and key to DrawFlagToggle.
        /// </summary>
        private static void DrawFlagGrid(SettlerController settler, (SettlerFlags flag, string label)[] filters)
        {
            for (int start = 0; start < filters.Length; start += 4)
            {
                GUILayout.BeginHorizontal();
                for (int index = start; index < filters.Length && index < start + 4; index++)
                {
                    DrawFlagToggle(settler, filters[index].flag, filters[index].label);
                }
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Shows a check and normal text for an enabled flag, and a dash and muted text for a
        /// disabled one. A click asks the settler to flip the flag.
        /// </summary>
        private static void DrawFlagToggle(SettlerController settler, SettlerFlags flag, string labelKey)
        {
            bool enabled = settler.FlagEnabled(flag);
            string label = (enabled ? "✓ " : "— ") + Localization.instance.Localize(labelKey);
            Color oldContent = GUI.contentColor;
            if (!enabled)
            {
                GUI.contentColor = new Color(0.55f, 0.5f, 0.42f);
            }
            if (GUILayout.Button(label))
            {
                settler.RequestToggleFlag(flag);
            }
            GUI.contentColor = oldContent;
        }

        /// <summary>
        /// Same toggle pattern as DrawFlagToggle, for caretaker task flags.
        /// </summary>
        private static void DrawCaretakerTaskToggle(SettlerController settler, CaretakerTasks task,
            string labelKey)
        {
            bool enabled = settler.CaretakerTaskEnabled(task);
            string label = (enabled ? "✓ " : "— ") + Localization.instance.Localize(labelKey);
            Color oldContent = GUI.contentColor;
            if (!enabled)
            {
                GUI.contentColor = new Color(0.55f, 0.5f, 0.42f);
            }
            if (GUILayout.Button(label))
            {
                settler.RequestToggleCaretakerTask(task);
            }
            GUI.contentColor = oldContent;
        }

        /// <summary>
        /// Float config row that steps by 5 m and clamps to [min, max], with the value shown
        /// rounded to whole metres.
        /// </summary>
        private static void DrawRadiusRow(string labelKey, BepInEx.Configuration.ConfigEntry<float> entry,
            float min, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{Localization.instance.Localize(labelKey)}: {entry.Value:0} m");
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("-", GUILayout.Width(36f)))
            {
                entry.Value = Mathf.Clamp(entry.Value - 5f, min, max);
            }
            if (GUILayout.Button("+", GUILayout.Width(36f)))
            {
                entry.Value = Mathf.Clamp(entry.Value + 5f, min, max);
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Integer config row with a configurable step. For example, a meal time of 5 increased
        /// stays at Clamp(6, 1, 5) = 5.
        /// </summary>
        private static void DrawIntConfigRow(string labelKey, BepInEx.Configuration.ConfigEntry<int> entry,
            int min, int max, int step = 1)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label($"{Localization.instance.Localize(labelKey)}: {entry.Value}");
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("-", GUILayout.Width(36f)))
            {
                entry.Value = Mathf.Clamp(entry.Value - step, min, max);
            }
            if (GUILayout.Button("+", GUILayout.Width(36f)))
            {
                entry.Value = Mathf.Clamp(entry.Value + step, min, max);
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Flips the bool entry. The button text shows the current state, enabled or disabled.
        /// </summary>
        private static void DrawBoolConfigRow(string labelKey, BepInEx.Configuration.ConfigEntry<bool> entry)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(Localization.instance.Localize(labelKey));
            GUILayout.FlexibleSpace();
            string valueKey = entry.Value ? "$hf_enabled" : "$hf_disabled";
            if (GUILayout.Button(Localization.instance.Localize(valueKey), GUILayout.Width(90f)))
            {
                entry.Value = !entry.Value;
            }
            GUILayout.EndHorizontal();
        }

        private void DrawDismissRow(SettlerController settler)
        {
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            bool confirm = _dismissCandidate == settler.PersistentId
                           && Time.realtimeSinceStartup <= _dismissConfirmUntil;
            bool wasEnabled = GUI.enabled;
            GUI.enabled = !settler.IsRespawning;
            string key = confirm ? "$hf_panel_dismiss_confirm" : "$hf_panel_dismiss";
            if (GUILayout.Button(Localization.instance.Localize(key), GUILayout.Width(160f)))
            {
                if (!settler.CanDismiss)
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        "$hf_dismiss_not_empty");
                }
                else if (!confirm)
                {
                    _dismissCandidate = settler.PersistentId;
                    _dismissConfirmUntil = Time.realtimeSinceStartup + 6f;
                }
                else if (settler.RequestDismiss())
                {
                    _dismissCandidate = ZDOID.None;
                    _dismissConfirmUntil = 0f;
                }
            }
            GUI.enabled = wasEnabled;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The current role is highlighted with a bright background and a gold text colour, and
        /// both colours are restored afterwards.
        /// </summary>
        private static void DrawRoleButton(SettlerController settler, SettlerRole role)
        {
            bool isCurrent = settler.CurrentRole == role;
            Color color = GUI.backgroundColor;
            Color content = GUI.contentColor;
            if (isCurrent)
            {
                GUI.backgroundColor = new Color(2.4f, 2.0f, 1.1f);
                GUI.contentColor = new Color(1.0f, 0.85f, 0.45f);
            }
            // The button is evaluated first, so a click on the current role is still consumed but
            // sends no request.
            if (GUILayout.Button(SettlerController.RoleLabel(role)) && !isCurrent)
            {
                settler.RequestRole(role);
            }
            GUI.backgroundColor = color;
            GUI.contentColor = content;
        }

        /// <summary>
        /// Three combat mode buttons. The description above them appears only when requested.
        /// </summary>
        private static void DrawFollowerCombatModes(SettlerController settler, bool showDescription)
        {
            GUILayout.Space(4f);
            GUILayout.Label(Localization.instance.Localize("$hf_follower_combat_mode"), HfGuiSkin.CardTitle);
            if (showDescription)
            {
                string descriptionKey;
                // Any mode other than aggressive or passive gets the defensive description.
                switch (settler.CurrentFollowerCombatMode)
                {
                    case FollowerCombatMode.Aggressive:
                        descriptionKey = "$hf_follower_combat_aggressive_desc";
                        break;
                    case FollowerCombatMode.Passive:
                        descriptionKey = "$hf_follower_combat_passive_desc";
                        break;
                    default:
                        descriptionKey = "$hf_follower_combat_defensive_desc";
                        break;
                }
                GUILayout.Label(Localization.instance.Localize(descriptionKey), HfGuiSkin.MutedLabel);
            }
            GUILayout.BeginHorizontal();
            DrawFollowerCombatButton(settler, FollowerCombatMode.Defensive, "$hf_follower_combat_defensive");
            DrawFollowerCombatButton(settler, FollowerCombatMode.Aggressive, "$hf_follower_combat_aggressive");
            DrawFollowerCombatButton(settler, FollowerCombatMode.Passive, "$hf_follower_combat_passive");
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Same highlight pattern as DrawRoleButton. Clicking the active mode sends nothing.
        /// </summary>
        private static void DrawFollowerCombatButton(SettlerController settler, FollowerCombatMode mode, string labelKey)
        {
            bool current = settler.CurrentFollowerCombatMode == mode;
            Color color = GUI.backgroundColor;
            Color content = GUI.contentColor;
            if (current)
            {
                GUI.backgroundColor = new Color(2.4f, 2.0f, 1.1f);
                GUI.contentColor = new Color(1.0f, 0.85f, 0.45f);
            }
            if (GUILayout.Button(Localization.instance.Localize(labelKey), GUILayout.Width(120f)) && !current)
            {
                settler.RequestFollowerCombatMode(mode);
            }
            GUI.backgroundColor = color;
            GUI.contentColor = content;
        }

        /// <summary>
        /// Shift start and end hours each with −/+ buttons, the on or off shift state, and the
        /// patrol mode with a button that opens the route editor.
        /// </summary>
        private void DrawGuardSchedule(SettlerController settler)
        {
            GUILayout.Space(8f);
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Localization.instance.Localize("$hf_guard_schedule"), HfGuiSkin.CardTitle);
            GUILayout.Label(Localization.instance.Localize("$hf_guard_schedule_desc"), HfGuiSkin.MutedLabel);
            GUILayout.Space(4f);

            int start = settler.GuardShiftStart;
            int end = settler.GuardShiftEnd;
            GUILayout.BeginHorizontal();
            GUILayout.Label(Localization.instance.Localize("$hf_barracks_shift"), GUILayout.Width(70f));
            if (GUILayout.Button("-", GUILayout.Width(32f)))
            {
                // Sends the neighbouring hour with no wrap or clamp applied here, so decreasing
                // start 0 sends −1.
                settler.RequestSetGuardSchedule(start - 1, end);
            }
            // Hours are shown as two digits on the hour, so 6 appears as "06:00".
            GUILayout.Label(string.Format("{0:00}:00", start), HfGuiSkin.CenteredSmall, GUILayout.Width(58f));
            if (GUILayout.Button("+", GUILayout.Width(32f)))
            {
                settler.RequestSetGuardSchedule(start + 1, end);
            }
            GUILayout.Label("→", HfGuiSkin.CenteredSmall, GUILayout.Width(26f));
            if (GUILayout.Button("-", GUILayout.Width(32f)))
            {
                settler.RequestSetGuardSchedule(start, end - 1);
            }
            GUILayout.Label(string.Format("{0:00}:00", end), HfGuiSkin.CenteredSmall, GUILayout.Width(58f));
            if (GUILayout.Button("+", GUILayout.Width(32f)))
            {
                settler.RequestSetGuardSchedule(start, end + 1);
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label(Localization.instance.Localize(
                settler.IsGuardOnShift ? "$hf_barracks_on_shift" : "$hf_barracks_off_shift"),
                HfGuiSkin.MutedLabel, GUILayout.Width(100f));
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Localization.instance.Localize(settler.GuardPatrolConfigured
                    ? "$hf_patrol_mode_manual" : "$hf_patrol_mode_automatic"), HfGuiSkin.MutedLabel);
            GUILayout.FlexibleSpace();
            // Switches the window body to the patrol editor for this guard on the next draw.
            if (GUILayout.Button(Localization.instance.Localize("$hf_patrol_editor_open_guard"),
                GUILayout.Width(220f)))
            {
                OpenPatrolRouteEditor(settler);
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Keeps loaded settlers that are valid, can be managed by the local player, and have a
        /// home within 6 m of the hearth. The result is sorted by panel name, ignoring case, using
        /// the current culture.
        /// </summary>
        private static List<SettlerController> CollectSettlers(ExilesHearth hearth)
        {
            var settlers = new List<SettlerController>();
            Vector3 origin = hearth.transform.position;
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler != null && settler.IsValidSettler && settler.LocalPlayerCanManage
                    && Vector3.Distance(settler.HomePosition, origin) <= HearthMembershipRadius)
                {
                    settlers.Add(settler);
                }
            }
            settlers.Sort((left, right) => string.Compare(left.PanelName, right.PanelName,
                StringComparison.CurrentCultureIgnoreCase));
            return settlers;
        }

        /// <summary>
        /// Asks the dormant registry for this hearth's records and hands it the ids of the loaded
        /// settlers as well.
        /// </summary>
        private static List<DormantSettlerRegistry.Record> CollectDormantSettlers(
            ExilesHearth hearth, IEnumerable<SettlerController> instantiated)
        {
            return DormantSettlerRegistry.ForHearth(hearth,
                instantiated.Select(settler => settler.PersistentId));
        }

        /// <summary>
        /// Localizes a key and fills in its single placeholder, so "$hf_panel_settlers" with 4
        /// produces the localized text containing 4.
        /// </summary>
        private static string Format(string key, object arg)
        {
            return string.Format(Localization.instance.Localize(key), arg);
        }
    }
}
