/*
 * Stores each settler's look, name and per-role work settings in its networked ZDO and turns
 * player requests into changes to that data. Client-side Request methods send the local player's
 * id over RPC, and the owner-side RPC handlers check that the sender matches the requester and may
 * manage the settlement before writing. Appearance is chosen at random once by the owner and then
 * kept in step on every peer by MaintainAppearance, which redraws only when a hash of the stored
 * values changes. Hair and beard styles come from static lists loaded from ObjectDB, shared by all
 * settlers, with the "none" entry first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hearthfolk.Jobs;
using UnityEngine;

namespace Hearthfolk
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        internal const float ChopReach = 3.5f;
        internal const float PlantDistance = 2.3f;
        internal const float GuardLeash = 12f;
        internal const float ThinkStep = 0.3f;
        private const float ThinkInterval = 0.3f;
        private const float EquipInterval = 2f;
        private const float HearthCheckInterval = 5f;
        private const float RegenCombatDelay = 8f;
        private const int StoragePostDirections = 12;
        private const float StoragePostCacheSeconds = 4f;
        private const float StoragePostStopDistance = 0.45f;
        private const float SwingInterval = 1.6f;
        private const float CollectRadius = 4f;
        private const float TreeScanCooldown = 1f;
        private ZNetView _nview;
        private Humanoid _body;
        private SettlerAI _ai;
        private SettlerInventory _container;
        private Inventory _inv;
        private ISettlerJob _current;

        private float _nextThink;
        private float _nextEquip;
        private float _nextSwing;
        private float _nextReclaimLog;
        private float _lastTreeScan;
        private float _storageUnreachableUntil;   // backoff after failing to reach a stash
        private float _homeUnreachableUntil;      // backoff when a settler cannot reach the gathering post
        private GameObject _approachTarget;
        private Vector3 _approachPoint;
        private Vector3 _approachTargetPosition;
        private GameObject _storagePostTarget;
        private Vector3 _storagePostTargetPosition;
        private Vector3 _storagePost;
        private bool _storagePostValid;
        private float _storagePostExpires;
        /// <summary>
        /// Cached work-area anchors and the Time.time they were fetched, refreshed by Anchors at
        /// most once per second.
        /// </summary>
        private List<WorkAnchor> _anchors;
        private float _anchorsTime;
        private bool _equipmentNormalized;
        private bool _rpcsRegistered;
        private bool _wasNetworkOwner = false;
        private bool _respawnHidden;
        private Dictionary<Renderer, bool> _respawnRendererStates;
        private Dictionary<Collider, bool> _respawnColliderStates;
        private bool _respawnAiWasEnabled;
        private bool _respawnBodyWasEnabled;
        private bool _respawnBodyWasKinematic;
        private bool _deathHandled;
        private float _nextDiag;
        private const float BedSearchRadius = 30f;
        /// <summary>
        /// Written into a claimed bed's owner field by UpdateClaimedBedName in place of a player
        /// id.
        /// </summary>
        internal const long BedOwnerMarker = 424242L;
        private Bed _bed;
        private float _nextBedCheck;
        private float _nextBedFailureLog;
        private bool _sleeping;
        private Transform _sleepPoint;
        private Bed _bedAccessBed;
        private Vector3 _bedAccessPoint;
        private Vector3 _bedAccessBedPosition;
        private float _nextBedAccessSearch;
        private float _nextBedAccessFailureLog;
        private float _bedUnreachableUntil;
        private bool _bedAccessUnavailable;
        private float _nextHearthCheck;
        private const float StationSearchRadius = 40f;
        private bool _restMovement;
        private bool _alertCached;
        private const float MeleeSwapDistance = 5f;
        private bool _emptyHandsReported;
        private Vector3? _facing;
        private float _facingUntil;
        private float _blockUntil;
        private const int MaxBlocksBeforeGuardBreaks = 3;
        private const float GuardBreakSeconds = 1.6f;
        private const float GuardRecoverySeconds = 3f;
        private int _blocksTaken;
        private float _lastBlockedAt;
        private float _guardBrokenUntil;
        private float _sneakUntil;
        private float _lastMineScan;
        private float _lastDropScan;
        private float _nextBlacklistPrune;
        private float _lastForageScan;
        private float _lastPreyScan;
        private float _nextDormantSweep;
        private const float DiningRadius = 15f;
        private const int MealSearchSeconds = 30;
        private const int MinimumSleepSeconds = 60;
        private const float DefaultHappiness = 70f;
        private Container _mealStorage;
        private ItemDrawerBridge.Target _mealDrawer;
        private string _mealFoodName;
        private Chair _mealChair;
        private float _nextSeatPrune;
        private bool _mealSitting;
        private bool _waitingSitting;
        private float _nextEatAnimation;
        private float _nextFollowerHealingFood;
        private float _followerHealingPauseUntil;
        private bool _leavingSettlement;
        private MealKind _mealTravelDeadlineKind;
        private float _healedFraction;
        private float _lastDamageTime;
        private float _mealFetchRetryUntil;
        private const float AmmoRestockInterval = 60f;
        private float _nextAmmoRestock;
        private float _ammoStorageGiveUpUntil;
        private int _personalBedReachFailures;
        private Vector3 _gatheringStandPoint;
        private string _gatheringStandIdentity;
        private float _nextGatheringStandSearch;
        private const float MinimumVisualScale = 0.75f;
        private const float MaximumVisualScale = 1.3f;
        private static bool _unexpectedRootScaleLogged;
        private Transform _residentVisualRoot;
        private Vector3 _residentVisualBaseScale;
        private bool _residentVisualScaleCaptured;
        private static int _nextSocialGroupId;
        private SocialGroup _socialGroup;
        private float _socialAvailableUntil;
        private float _nextSocialDecision;
        private float _nextSocialLook;
        private int _lastSocialLineSequence;
        /// <summary>
        /// Cached VisEquipment so ApplyAppearance calls GetComponent only until one is found.
        /// </summary>
        private VisEquipment _appearanceEquipment;
        /// <summary>
        /// Static style caches shared by every settler, filled lazily by HairStyles and BeardStyles
        /// once ObjectDB exists.
        /// </summary>
        private static List<ItemDrop> _appearanceHair;
        private static List<ItemDrop> _appearanceBeards;

        /// <summary>
        /// AppearanceBody is clamped to 0 or 1, so any value other than 1 reads as Masculine.
        /// </summary>
        internal string AppearanceBodyLabel { get { return AppearanceBody == 1 ? "Feminine" : "Masculine"; } }
        internal string AppearanceHairLabel { get { return StyleLabel(HairStyles(), AppearanceHair); } }
        /// <summary>
        /// Body 1 never shows a beard, matching the cycle and randomize code that forces the none
        /// style for that body.
        /// </summary>
        internal string AppearanceBeardLabel { get { return AppearanceBody == 1 ? "None" : StyleLabel(BeardStyles(), AppearanceBeard); } }
        /// <summary>
        /// Wrap keeps a stored index in range, e.g. a stored 7 with 5 colours reads as index 2.
        /// </summary>
        internal string AppearanceHairColorLabel { get { return HairColors[Wrap(AppearanceHairColor, HairColors.Length)].Name; } }
        internal string AppearanceSkinToneLabel { get { return SkinTones[Wrap(AppearanceSkinTone, SkinTones.Length)].Name; } }
        internal bool AppearanceSupportsBeard { get { return AppearanceBody == 0; } }
        private int AppearanceBody { get { return Valid ? Mathf.Clamp(_nview.GetZDO().GetInt("hf_appearance_body", 0), 0, 1) : 0; } }
        private string AppearanceHair { get { return Valid ? _nview.GetZDO().GetString("hf_appearance_hair", string.Empty) : string.Empty; } }
        private string AppearanceBeard { get { return Valid ? _nview.GetZDO().GetString("hf_appearance_beard", string.Empty) : string.Empty; } }
        private int AppearanceHairColor { get { return Valid ? _nview.GetZDO().GetInt("hf_appearance_hair_color", 0) : 0; } }
        /// <summary>
        /// Skin tone defaults to 1 while the other fields default to 0; CopyAppearanceState uses
        /// the same defaults.
        /// </summary>
        private int AppearanceSkinTone { get { return Valid ? _nview.GetZDO().GetInt("hf_appearance_skin_tone", 1) : 1; } }

        /// <summary>
        /// Only the local player's id, the field and the direction are sent; RPC_CycleAppearance,
        /// which takes these arguments after the sender, does the permission checks and the change.
        /// </summary>
        internal void RequestCycleAppearance(SettlerAppearanceField field, int direction)
        {
            Player player = Player.m_localPlayer;
            if (!Valid || player == null || IsRespawning) return;
            _nview.InvokeRPC("hf_CycleAppearance", player.GetPlayerID(), (int)field, direction);
        }

        internal void RequestRename(string requestedName)
        {
            Player player = Player.m_localPlayer;
            if (!Valid || player == null || IsRespawning) return;
            // A null name is sent as empty, which the owner's sanitizing turns into an
            // invalid-name message.
            _nview.InvokeRPC("hf_RenameSettler", player.GetPlayerID(), requestedName ?? string.Empty);
        }

        /// <summary>
        /// Acts only on the network owner and only when the sender is the named requester and that
        /// requester may manage this settlement.
        /// </summary>
        private void RPC_RenameSettler(long sender, long requesterId, string requestedName)
        {
            if (!_nview.IsOwner() || IsRespawning || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "resident rename") || !CanManage(requesterId)) return;
            // An empty result covers all-whitespace input and input made only of dropped
            // characters.
            string name = SanitizeName(requestedName);
            Player requester = Player.GetPlayer(requesterId);
            if (string.IsNullOrEmpty(name))
            {
                // The cast to object makes this a plain reference check rather than any overloaded
                // equality.
                if ((object)requester != null) requester.Message(MessageHud.MessageType.Center, "$hf_appearance_name_invalid");
                return;
            }
            // Names must be unique, ignoring case, among valid settlers whose homes lie within 6
            // units of this one; a settler 7 units away may share the name.
            if (Instances.Any(other => other != null && other != this && other.IsValidSettler
                && Vector3.Distance(other.HomePosition, HomePosition) <= 6f
                && string.Equals(other.PanelName, name, StringComparison.OrdinalIgnoreCase)))
            {
                if ((object)requester != null) requester.Message(MessageHud.MessageType.Center, "$hf_appearance_name_in_use");
                return;
            }
            _nview.GetZDO().Set("hf_name", name);
            if (_body != null) _body.m_name = name;
            // Keeps the name shown on the claimed bed in step with the new settler name.
            UpdateClaimedBedName();
        }

        /// <summary>
        /// Uses the cached bed or resolves it from the stored hf_bed id, and edits it only if this
        /// settler holds the claim.
        /// </summary>
        private void UpdateClaimedBedName()
        {
            Bed bed = _bed != null ? _bed : ResolveBed(_nview.GetZDO().GetZDOID("hf_bed"));
            if (bed == null || bed.m_nview == null || !bed.m_nview.IsValid()) return;
            ZDO bedZdo = bed.m_nview.GetZDO();
            string identity = bedZdo.GetString("hf_claim_identity", string.Empty);
            // A bed with a claim identity must match StableIdentity; a bed without one must have
            // hf_claim equal to this settler's ZDOID; otherwise the bed is left untouched.
            if ((!string.IsNullOrEmpty(identity) && identity != StableIdentity)
                || (string.IsNullOrEmpty(identity) && bedZdo.GetZDOID("hf_claim") != MyZdoid)) return;
            // The bed's network object may be owned by another peer, so ownership is taken before
            // its owner fields are written.
            if (!bed.m_nview.IsOwner()) bed.m_nview.ClaimOwnership();
            bedZdo.Set(ZDOVars.s_owner, BedOwnerMarker);
            bedZdo.Set(ZDOVars.s_ownerName, DisplayName);
        }

        /// <summary>
        /// Keeps letters, digits, apostrophes and hyphens, squeezes each run of whitespace into one
        /// space, drops everything else and caps the result at 24 characters. Example: "  Red
        /// fox-Kin!! " trims to "Red   fox-Kin!!", the three spaces become one and the two "!" are
        /// dropped, giving "Red fox-Kin".
        /// </summary>
        private static string SanitizeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            System.Text.StringBuilder result = new System.Text.StringBuilder(24);
            bool previousSpace = false;
            string trimmed = value.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char character = trimmed[i];
                // The length test comes before appending, so the builder never grows past 24; a
                // space added as the 24th character is removed by the final Trim.
                if (result.Length >= 24) break;
                if (char.IsLetterOrDigit(character) || character == '\'' || character == '-')
                {
                    result.Append(character);
                    previousSpace = false;
                }
                else if (char.IsWhiteSpace(character) && !previousSpace && result.Length > 0)
                {
                    result.Append(' ');
                    previousSpace = true;
                }
            }
            return result.ToString().Trim();
        }

        private void RPC_CycleAppearance(long sender, long requesterId, int requestedField, int direction)
        {
            if (!_nview.IsOwner() || IsRespawning || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "resident appearance change") || !CanManage(requesterId)) return;
            // Initialising first ensures the style lists are loaded and the stored fields hold
            // real values before stepping from them.
            if (!EnsureAppearanceInitialized()) return;

            // Out-of-range field numbers are clamped to the nearest end, so a large value acts as
            // Randomize.
            SettlerAppearanceField field = (SettlerAppearanceField)Mathf.Clamp(requestedField, 0, (int)SettlerAppearanceField.Randomize);
            if (field == SettlerAppearanceField.Randomize)
            {
                RandomizeAppearance();
                ApplyAppearance(force: true);
                return;
            }

            // Only the sign of direction counts; zero steps forward.
            int step = direction < 0 ? -1 : 1;
            ZDO zdo = _nview.GetZDO();
            switch (field)
            {
                case SettlerAppearanceField.Body:
                    // Body flips between 0 and 1 either way; Wrap(-1, 2) and Wrap(2, 2) give 1 and
                    // 0.
                    int body = Wrap(AppearanceBody + step, 2);
                    zdo.Set("hf_appearance_body", body);
                    // Switching to body 1 replaces the beard with the first beard entry, which
                    // LoadStyles puts first when a "none" style exists.
                    if (body == 1) zdo.Set("hf_appearance_beard", NoBeardStyle());
                    break;
                case SettlerAppearanceField.Hair:
                    zdo.Set("hf_appearance_hair", CycleStyle(HairStyles(), AppearanceHair, step));
                    break;
                case SettlerAppearanceField.Beard:
                    // Beard cycling is ignored for body 1 so that body keeps its none beard.
                    if (AppearanceBody == 0) zdo.Set("hf_appearance_beard", CycleStyle(BeardStyles(), AppearanceBeard, step));
                    break;
                case SettlerAppearanceField.HairColor:
                    zdo.Set("hf_appearance_hair_color", Wrap(AppearanceHairColor + step, HairColors.Length));
                    break;
                case SettlerAppearanceField.SkinTone:
                    zdo.Set("hf_appearance_skin_tone", Wrap(AppearanceSkinTone + step, SkinTones.Length));
                    break;
            }
            // Forced so the new look is drawn even if the cached signature matches.
            ApplyAppearance(force: true);
        }

        /// <summary>
        /// Runs on every peer: the owner creates the look if needed, while other peers wait until
        /// hf_appearance_initialized arrives in the ZDO, then each redraws only on a change.
        /// </summary>
        private void MaintainAppearance()
        {
            if (!Valid || ObjectDB.instance == null) return;
            if (_nview.IsOwner() && !EnsureAppearanceInitialized()) return;
            if (!_nview.GetZDO().GetBool("hf_appearance_initialized", false)) return;
            ApplyAppearance(force: false);
        }

        /// <summary>
        /// Returns false off the owner or while either style list is empty, which is the case
        /// before ObjectDB is available. Once the flag is set it returns true without touching the
        /// stored look.
        /// </summary>
        private bool EnsureAppearanceInitialized()
        {
            if (!Valid || !_nview.IsOwner() || HairStyles().Count == 0 || BeardStyles().Count == 0) return false;
            ZDO zdo = _nview.GetZDO();
            if (zdo.GetBool("hf_appearance_initialized", false)) return true;

            // Unity's integer Random.Range excludes its upper bound, so this yields 0 or 1 and
            // list indices stay in range.
            int body = UnityEngine.Random.Range(0, 2);
            List<ItemDrop> hair = HairStyles();
            List<ItemDrop> beards = BeardStyles();
            zdo.Set("hf_appearance_body", body);
            zdo.Set("hf_appearance_hair", hair[UnityEngine.Random.Range(0, hair.Count)].gameObject.name);
            zdo.Set("hf_appearance_beard", body == 1 ? NoBeardStyle() : beards[UnityEngine.Random.Range(0, beards.Count)].gameObject.name);
            zdo.Set("hf_appearance_hair_color", UnityEngine.Random.Range(0, HairColors.Length));
            zdo.Set("hf_appearance_skin_tone", UnityEngine.Random.Range(0, SkinTones.Length));
            zdo.Set("hf_appearance_initialized", true);
            // Clears the cached signature so the next non-forced apply compares against a sentinel
            // rather than a look drawn earlier.
            _lastAppearanceSignature = int.MinValue;
            return true;
        }

        /// <summary>
        /// Same random draw as EnsureAppearanceInitialized but without the owner check or signature
        /// reset; its only caller here already checked ownership and forces the redraw.
        /// </summary>
        private void RandomizeAppearance()
        {
            List<ItemDrop> hair = HairStyles();
            List<ItemDrop> beards = BeardStyles();
            // With either list empty nothing is written, so the current look stays.
            if (hair.Count == 0 || beards.Count == 0) return;
            int body = UnityEngine.Random.Range(0, 2);
            ZDO zdo = _nview.GetZDO();
            zdo.Set("hf_appearance_body", body);
            zdo.Set("hf_appearance_hair", hair[UnityEngine.Random.Range(0, hair.Count)].gameObject.name);
            zdo.Set("hf_appearance_beard", body == 1 ? NoBeardStyle() : beards[UnityEngine.Random.Range(0, beards.Count)].gameObject.name);
            zdo.Set("hf_appearance_hair_color", UnityEngine.Random.Range(0, HairColors.Length));
            zdo.Set("hf_appearance_skin_tone", UnityEngine.Random.Range(0, SkinTones.Length));
            zdo.Set("hf_appearance_initialized", true);
        }

        /// <summary>
        /// Reads the stored fields, folds them into one hash and pushes them to VisEquipment only
        /// when forced or when the hash differs from the last one applied.
        /// </summary>
        private void ApplyAppearance(bool force)
        {
            _appearanceEquipment = _appearanceEquipment != null ? _appearanceEquipment : GetComponent<VisEquipment>();
            if (_appearanceEquipment == null) return;
            int body = AppearanceBody;
            string hair = AppearanceHair;
            // The beard is taken from the body, not just from storage, so a stale beard value on
            // body 1 is never drawn.
            string beard = body == 1 ? NoBeardStyle() : AppearanceBeard;
            int hairColor = Wrap(AppearanceHairColor, HairColors.Length);
            int skinTone = Wrap(AppearanceSkinTone, SkinTones.Length);
            int signature = body;
            // unchecked lets the multiply-and-xor wrap on overflow instead of throwing in a
            // checked build.
            unchecked
            {
                // Each step multiplies the running value by 397 and xors in the next field, e.g.
                // body 1 gives 397 xor the hair hash before the beard is mixed in.
                signature = signature * 397 ^ StringExtensionMethods.GetStableHashCode(hair ?? string.Empty);
                signature = signature * 397 ^ StringExtensionMethods.GetStableHashCode(beard ?? string.Empty);
                signature = signature * 397 ^ hairColor;
                signature = signature * 397 ^ skinTone;
            }
            if (!force && signature == _lastAppearanceSignature) return;
            _lastAppearanceSignature = signature;
            _appearanceEquipment.SetModel(body);
            _appearanceEquipment.SetHairItem(hair ?? string.Empty);
            _appearanceEquipment.SetBeardItem(beard ?? string.Empty);
            _appearanceEquipment.SetHairColor(HairColors[hairColor].Value);
            _appearanceEquipment.SetSkinColor(SkinTones[skinTone].Value);
        }

        private static List<ItemDrop> HairStyles()
        {
            // Before ObjectDB exists the list stays null and a fresh empty list is returned, so a
            // later call retries the load.
            if (_appearanceHair == null && ObjectDB.instance != null) _appearanceHair = LoadStyles("Hair");
            return _appearanceHair ?? new List<ItemDrop>();
        }

        private static List<ItemDrop> BeardStyles()
        {
            if (_appearanceBeards == null && ObjectDB.instance != null) _appearanceBeards = LoadStyles("Beard");
            return _appearanceBeards ?? new List<ItemDrop>();
        }

        private static List<ItemDrop> LoadStyles(string category)
        {
            // Keeps customization items of the given category whose prefab names contain no
            // underscore, sorted by name so every peer sees the same order and indices.
            List<ItemDrop> result = ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, category)
                .Where(item => item != null && !item.gameObject.name.Contains("_")).OrderBy(item => item.gameObject.name).ToList();
            // The first name containing "none" is moved to the front; index 0 needs no move and -1
            // means there is none.
            int noneIndex = result.FindIndex(item => item.gameObject.name.IndexOf("none", StringComparison.OrdinalIgnoreCase) >= 0);
            if (noneIndex > 0)
            {
                ItemDrop none = result[noneIndex];
                result.RemoveAt(noneIndex);
                result.Insert(0, none);
            }
            return result;
        }

        /// <summary>
        /// A current style not in the list counts as index 0, so stepping forward from an unknown
        /// style gives the second entry. Example: with 5 styles and the current at index 4, a step
        /// of +1 gives Wrap(5, 5) = 0.
        /// </summary>
        private static string CycleStyle(List<ItemDrop> styles, string current, int direction)
        {
            if (styles.Count == 0) return current ?? string.Empty;
            int index = styles.FindIndex(item => item.gameObject.name == current);
            if (index < 0) index = 0;
            return styles[Wrap(index + direction, styles.Count)].gameObject.name;
        }

        /// <summary>
        /// Shows "None" only for a first entry whose name contains "none"; other entries read as
        /// 1-based "Style n", and an unknown current value shows as the first entry.
        /// </summary>
        private static string StyleLabel(List<ItemDrop> styles, string current)
        {
            if (styles.Count == 0) return "Unavailable";
            int index = styles.FindIndex(item => item.gameObject.name == current);
            if (index < 0) index = 0;
            return index == 0 && styles[index].gameObject.name.IndexOf("none", StringComparison.OrdinalIgnoreCase) >= 0
                ? "None" : "Style " + (index + 1);
        }

        private static string NoBeardStyle()
        {
            List<ItemDrop> beards = BeardStyles();
            return beards.Count > 0 ? beards[0].gameObject.name : string.Empty;
        }

        /// <summary>
        /// Always returns a value from 0 to count-1, even for negatives: Wrap(-1, 5) is ((-1 % 5) +
        /// 5) % 5 = (-1 + 5) % 5 = 4. A count of zero or less gives 0.
        /// </summary>
        private static int Wrap(int value, int count)
        {
            return count <= 0 ? 0 : ((value % count) + count) % count;
        }

        private static void CopyAppearanceState(ZDO source, ZDO destination)
        {
            // Copies nothing unless the source look was initialised, so the destination keeps its
            // own state or gets a fresh random one later.
            if (source == null || destination == null || !source.GetBool("hf_appearance_initialized", false)) return;
            destination.Set("hf_appearance_initialized", true);
            destination.Set("hf_appearance_body", source.GetInt("hf_appearance_body", 0));
            destination.Set("hf_appearance_hair", source.GetString("hf_appearance_hair", string.Empty));
            destination.Set("hf_appearance_beard", source.GetString("hf_appearance_beard", string.Empty));
            destination.Set("hf_appearance_hair_color", source.GetInt("hf_appearance_hair_color", 0));
            destination.Set("hf_appearance_skin_tone", source.GetInt("hf_appearance_skin_tone", 1));
        }

        /// <summary>
        /// Falls back to fixed reaches while the config entries are not bound.
        /// </summary>
        internal static float StorageReach { get { return HfConfig.StorageReach == null ? 3.2f : HfConfig.StorageReach.Value; } }
        internal static float StorageVerticalReach { get { return HfConfig.StorageVerticalReach == null ? 3.0f : HfConfig.StorageVerticalReach.Value; } }
        /// <summary>
        /// A missing hf_flags reads as -1, which has every bit set, so each flag tests as enabled
        /// until changed.
        /// </summary>
        internal SettlerFlags Flags { get { return Valid ? (SettlerFlags)_nview.GetZDO().GetInt("hf_flags", -1) : SettlerFlags.All; } }
        internal bool FlagEnabled(SettlerFlags flag) { return (Flags & flag) != 0; }
        /// <summary>
        /// A missing value reads as 63, the six lowest bits set.
        /// </summary>
        internal CaretakerTasks EnabledCaretakerTasks { get { return Valid ? (CaretakerTasks)_nview.GetZDO().GetInt("hf_caretaker_tasks", 63) : CaretakerTasks.All; } }
        internal bool CaretakerTaskEnabled(CaretakerTasks task) { return (EnabledCaretakerTasks & task) != 0; }
        internal LumberjackWorkMode LumberjackMode
        {
            get
            {
                if (!Valid) return LumberjackWorkMode.CutTrees;
                int stored = _nview.GetZDO().GetInt("hf_lumberjack_mode", 0);
                // Stored numbers that name no defined mode fall back to CutTrees.
                return Enum.IsDefined(typeof(LumberjackWorkMode), stored)
                    ? (LumberjackWorkMode)stored : LumberjackWorkMode.CutTrees;
            }
        }
        /// <summary>
        /// When nothing is stored, FarmCropCatalog.PermissionEnabled receives "*".
        /// </summary>
        internal string FarmerCropPermissions { get { return Valid ? _nview.GetZDO().GetString("hf_farmer_crops", "*") : "*"; } }
        internal bool FarmerCropEnabled(FarmCrop crop) { return FarmCropCatalog.PermissionEnabled(FarmerCropPermissions, crop); }
        internal FarmerWorkMode FarmerMode
        {
            get
            {
                if (!Valid) return FarmerWorkMode.FullCycle;
                // Only Plant, Harvest and FullCycle are accepted; any other stored number,
                // including combinations of other bits, reads as FullCycle.
                FarmerWorkMode stored = (FarmerWorkMode)_nview.GetZDO().GetInt("hf_farmer_mode", 3);
                return stored == FarmerWorkMode.Plant || stored == FarmerWorkMode.Harvest || stored == FarmerWorkMode.FullCycle
                    ? stored : FarmerWorkMode.FullCycle;
            }
        }
        /// <summary>
        /// Bit tests, so a mode allows planting or harvesting when it shares a bit with Plant or
        /// Harvest.
        /// </summary>
        internal bool FarmerCanPlant { get { return (FarmerMode & FarmerWorkMode.Plant) != 0; } }
        internal bool FarmerCanHarvest { get { return (FarmerMode & FarmerWorkMode.Harvest) != 0; } }
        internal bool FarmerMarkersConfigured { get { return Valid && _nview.GetZDO().GetBool("hf_farmer_markers_configured", false); } }
        internal List<ZDOID> FarmerMarkerIds
        {
            get
            {
                // The marker list is decoded only when markers were configured; otherwise an empty
                // list is returned.
                return Valid && FarmerMarkersConfigured
                    ? ExilesHearth.DecodePatrolRoute(_nview.GetZDO().GetString("hf_farmer_markers", string.Empty))
                    : new List<ZDOID>();
            }
        }
        /// <summary>
        /// When no markers are configured every non-null marker is enabled; once configured, only
        /// listed ids are.
        /// </summary>
        internal bool FarmerMarkerEnabled(FarmMarker marker) { return marker != null && (!FarmerMarkersConfigured || FarmerMarkerIds.Contains(marker.PersistentId)); }
        internal string FarmerStockTargets { get { return Valid ? _nview.GetZDO().GetString("hf_farmer_stock_targets", string.Empty) : string.Empty; } }
        internal int FarmerStockTarget(FarmCrop crop) { return FarmCropCatalog.StockTarget(FarmerStockTargets, crop); }
        internal void RequestToggleFlag(SettlerFlags flag)
        {
            Player p = Player.m_localPlayer; if (!Valid || p == null) return;
            // The whole new mask is built here by XOR with the current flags and sent, so a toggle
            // flips just the chosen bits of the value this peer last saw.
            _nview.InvokeRPC("hf_SetFlags", p.GetPlayerID(), (int)(Flags ^ flag));
        }
        internal void RequestToggleCaretakerTask(CaretakerTasks task)
        {
            Player p = Player.m_localPlayer; if (!Valid || p == null) return;
            _nview.InvokeRPC("hf_SetCaretakerTasks", p.GetPlayerID(), (int)(EnabledCaretakerTasks ^ task));
        }
        internal void RequestLumberjackMode(LumberjackWorkMode mode)
        {
            Player p = Player.m_localPlayer;
            // Role and mode are checked here before sending, so an off-role or undefined request
            // never leaves this peer.
            if (!Valid || p == null || Role != SettlerRole.Lumberjack || !Enum.IsDefined(typeof(LumberjackWorkMode), mode)) return;
            _nview.InvokeRPC("hf_SetLumberjackMode", p.GetPlayerID(), (int)mode);
        }
        internal void RequestToggleFarmerCrop(FarmCrop crop)
        {
            Player p = Player.m_localPlayer;
            if (!Valid || p == null || crop == null) return;
            // The new permission string is built locally from the current one and sent whole.
            string value = FarmCropCatalog.TogglePermission(FarmerCropPermissions, crop);
            _nview.InvokeRPC("hf_SetFarmerCrops", p.GetPlayerID(), value);
        }
        internal void RequestFarmerMode(FarmerWorkMode mode)
        {
            Player p = Player.m_localPlayer; if (!Valid || p == null || Role != SettlerRole.Farmer) return;
            _nview.InvokeRPC("hf_SetFarmerMode", p.GetPlayerID(), (int)mode);
        }
        internal void RequestSetFarmerMarkers(IEnumerable<ZDOID> markerIds, bool configured)
        {
            Player p = Player.m_localPlayer; if (!Valid || p == null || Role != SettlerRole.Farmer) return;
            // Clearing the configuration sends 0 with an empty string, which makes
            // FarmerMarkerEnabled accept every marker.
            string value = configured ? ExilesHearth.EncodePatrolRoute(markerIds) : string.Empty;
            _nview.InvokeRPC("hf_SetFarmerMarkers", p.GetPlayerID(), configured ? 1 : 0, value);
        }
        internal void RequestFarmerStockTarget(FarmCrop crop, int target)
        {
            Player p = Player.m_localPlayer;
            if (!Valid || p == null || crop == null || Role != SettlerRole.Farmer) return;
            // The crop is sent as its permission key and the target is clamped to 0 through 10000
            // before sending.
            _nview.InvokeRPC("hf_SetFarmerStockTarget", p.GetPlayerID(), FarmCropCatalog.PermissionKey(crop), Mathf.Clamp(target, 0, 10000));
        }
        internal Humanoid Char { get { return _body; } }
        internal SettlerAI Ai { get { return _ai; } }
        internal Inventory Inv { get { return _inv; } }
        internal Vector3 Position { get { return transform.position; } }
        /// <summary>
        /// Falls back to the current position when no home is stored or the view is invalid.
        /// </summary>
        internal Vector3 Home { get { return Valid ? _nview.GetZDO().GetVec3("hf_home", transform.position) : transform.position; } }
        /// <summary>
        /// The configured radius never goes below 8.
        /// </summary>
        internal float WorkRadius { get { return Mathf.Max(8f, HfConfig.WorkRadius.Value); } }
        /// <summary>
        /// Recomputes anchors from home, owner and role at most once per second; IsInWorkArea and
        /// WorkAnchors share the cached list, so a role or home change shows up within a second.
        /// </summary>
        private List<WorkAnchor> Anchors()
        {
            if (_anchors == null || Time.time - _anchorsTime > 1f)
            { _anchors = WorkArea.Anchors(Home, OwnerId, Role); _anchorsTime = Time.time; }
            return _anchors;
        }

        internal bool IsInWorkArea(Vector3 point) { return WorkArea.Contains(point, Anchors()); }
        internal IReadOnlyList<WorkAnchor> WorkAnchors { get { return Anchors(); } }
        private bool Valid { get { return _nview != null && _nview.IsValid(); } }
        private long OwnerId { get { return Valid ? _nview.GetZDO().GetLong("hf_owner", 0L) : 0L; } }
        /// <summary>
        /// Checked by the Request and RPC methods here, so no appearance or rename change is sent
        /// or applied while it is set.
        /// </summary>
        internal bool IsRespawning { get { return Valid && _nview.GetZDO().GetBool("hf_respawning", false); } }
        internal long SettlementOwnerId { get { return OwnerId; } }
        /// <summary>
        /// Permission is decided from the settlement owner, the requester and the home position.
        /// </summary>
        private bool CanManage(long requesterId)
        { return SettlementAccess.CanManage(OwnerId, requesterId, Home); }

        /// <summary>
        /// Joins the sender-matches-requester check with the manage check; if the first fails the
        /// second is not evaluated.
        /// </summary>
        private bool CanManageRequest(long sender, long requesterId, string action)
        { return NetworkRequest.AuthenticatePlayer(sender, requesterId, action) && CanManage(requesterId); }
        /// <summary>
        /// A missing role reads as 0, and an invalid view reports Idle.
        /// </summary>
        private SettlerRole Role { get { return Valid ? (SettlerRole)_nview.GetZDO().GetInt("hf_role", 0) : SettlerRole.Idle; } }
    }
}
