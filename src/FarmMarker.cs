/*
 * Stores a crop choice for a placed piece, either one crop or a crop alternated with its cycle
 * partner, in the networked object's ZDO, and draws a short-lived ground ring showing the farm
 * radius. Interact steps through the selections the local player knows and sends them as an RPC.
 * The ZDO owner checks the request in SetCropSelection and writes the keys, so every peer reads
 * the same choice through Crop and CombinedCycle. Awake adds each marker to the static Instances
 * list and OnDestroy removes it, which lets MarkersFor find the markers tied to a hearth. The ring
 * is built lazily on hover or use, and Update hides it when its timer lapses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hearthfolk
{
    /// <summary>
    /// A placed marker that chooses the crop, or the pair of crops grown in turn,
    /// that settlers farm around it.
    /// </summary>
    internal sealed class FarmMarker : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Registry that MarkersFor scans instead of searching the scene; entries are added in
        /// Awake (once each) and removed in OnDestroy.
        /// </summary>
        internal static readonly List<FarmMarker> Instances = new List<FarmMarker>();
        /// <summary>
        /// Points on the closed ring, one every 5 degrees (360 / 72).
        /// </summary>
        private const int BoundarySegments = 72;
        /// <summary>
        /// Lifts each ring point 0.14 above the sampled ground height.
        /// </summary>
        private const float BoundaryGroundOffset = 0.14f;
        private static readonly Color BoundaryColor = new Color(1f, 0.72f, 0.16f, 0.92f);

        private ZNetView _nview;
        private Piece _piece;
        private LineRenderer _boundary;
        private Material _boundaryMaterial;
        /// <summary>
        /// Time.time until which the ring may stay visible; ShowBoundary only ever extends it.
        /// </summary>
        private float _boundaryVisibleUntil;
        /// <summary>
        /// Set when no material could be built, so later hovers return at once instead of retrying
        /// and logging the warning again.
        /// </summary>
        private bool _boundaryCreationFailed;
        /// <summary>
        /// -1 means the ring has not been laid out yet; compared with Radius to redraw after the
        /// configured radius changes.
        /// </summary>
        private float _lastBoundaryRadius = -1f;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // The RPC handlers are registered only for a valid net view, so an invalid instance
            // never receives selection changes.
            if (_nview != null && _nview.IsValid())
            {
                _nview.Register<long, string>(
                    "hf_SetFarmCrop", RPC_SetCrop);
                _nview.Register<long, string, int>("hf_SetFarmSelection", RPC_SetSelection);
            }

            if (!Instances.Contains(this))
            {
                Instances.Add(this);
            }
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            if (_boundaryMaterial != null)
            {
                Destroy(_boundaryMaterial);
            }
        }

        private void Update()
        {
            // Update only toggles visibility; until the first hover or use creates the ring there
            // is nothing to hide.
            if (_boundary == null)
            {
                return;
            }

            var player = Player.m_localPlayer;
            // Shown while the timer runs and the local player is within max(35, Radius + 10): a
            // radius of 20 gives a 35 m cutoff, a radius of 30 gives 40 m.
            bool show = Time.time <= _boundaryVisibleUntil
                && player != null
                && Vector3.Distance(player.transform.position, Position)
                    <= Mathf.Max(35f, Radius + 10f);
            _boundary.enabled = show;
        }

        internal bool IsValid => _nview != null && _nview.IsValid();

        internal ZDOID PersistentId => IsValid ? _nview.GetZDO().m_uid : ZDOID.None;

        internal Vector3 Position => transform.position;

        /// <summary>
        /// A configured radius below 3, including zero or a negative value, is raised to 3.
        /// </summary>
        internal float Radius => Mathf.Max(3f, Hearthfolk.HfConfig.FarmRadius.Value);
        /// <summary>
        /// 0 when the piece has no Piece component; BelongsTo treats 0 as unowned.
        /// </summary>
        internal long OwnerId => _piece != null ? _piece.GetCreator() : 0L;
        /// <summary>
        /// The combined flag counts only while the current crop still has a cycle partner;
        /// otherwise the marker behaves as single-crop.
        /// </summary>
        internal bool CombinedCycle =>
            IsValid
            && _nview.GetZDO().GetBool("hf_farm_combined", false)
            && FarmCropCatalog.CyclePartner(Crop) != null;
        /// <summary>
        /// RecordCombinedPlant writes the stored flag; true means the partner crop is planted next.
        /// </summary>
        internal bool CombinedPartnerNext =>
            CombinedCycle && _nview.GetZDO().GetBool("hf_farm_combined_next", false);
        internal string SelectionDisplayName
        {
            get
            {
                var crop = Crop;
                if (crop == null) return string.Empty;
                var partner = CombinedCycle ? FarmCropCatalog.CyclePartner(crop) : null;
                return partner == null
                    ? crop.DisplayName
                    : crop.DisplayName + " + " + partner.DisplayName;
            }
        }

        internal FarmCrop Crop
        {
            get
            {
                var all = FarmCropCatalog.All();
                if (all.Count == 0)
                {
                    return null;
                }

                // Uses the stored prefab name when the catalog still knows it; an invalid view
                // looks up an empty name.
                var selected = FarmCropCatalog.Find(IsValid
                    ? _nview.GetZDO().GetString("hf_farm_crop", string.Empty)
                    : string.Empty);
                if (selected != null)
                {
                    return selected;
                }

                // Fallback: the owner's first available crop when the owner's Player is loaded,
                // which can be null if they know none, or else the catalog's first crop.
                var owner = Player.GetPlayer(OwnerId);
                var available = FarmCropCatalog.AvailableTo(owner);
                return owner != null ? available.FirstOrDefault() : all[0];
            }
        }

        public string GetHoverName()
        {
            return "$piece_hf_farm_marker";
        }

        public string GetHoverText()
        {
            // Each hover keeps the ring alive for a quarter second, so continuous hovering keeps
            // it shown.
            ShowBoundary(0.25f);
            var crop = Crop;
            return Localization.instance.Localize(crop == null
                ? "$piece_hf_farm_marker\n$hf_farm_no_crops"
                : $"$piece_hf_farm_marker\n$hf_farm_crop: {SelectionDisplayName}\n"
                  + "[<color=yellow><b>$KEY_Use</b></color>] $hf_farm_next_crop");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            var player = user as Player;
            // Held use is refused so holding the key does not cycle selections.
            if (hold || player == null || !IsValid)
            {
                return false;
            }

            ShowBoundary(4f);
            var available = AvailableSelections(player);
            // No known crops: the use is consumed without changing anything.
            if (available.Count == 0)
            {
                return true;
            }

            var crop = Crop;
            // Matches on both prefab name and combined flag, so "A" and "A + partner" are separate
            // steps; no match gives -1.
            int index = crop != null
                ? available.FindIndex(selection =>
                    selection.Crop.PlantPrefabName == crop.PlantPrefabName
                    && selection.Combined == CombinedCycle)
                : -1;
            // Wraps to the start: with 3 selections, index 2 gives (2 + 1 + 3) % 3 = 0, and -1
            // also gives 0.
            var next = available[(index + 1 + available.Count) % available.Count];
            // The change goes through the RPC so the ZDO owner applies it only after the checks in
            // SetCropSelection.
            _nview.InvokeRPC(
                "hf_SetFarmSelection",
                player.GetPlayerID(),
                next.Crop.PlantPrefabName,
                next.Combined ? 1 : 0);
            return true;
        }

        private void ShowBoundary(float seconds)
        {
            // Max keeps a longer window already granted, and each call grants at least 0.1 s.
            _boundaryVisibleUntil = Mathf.Max(_boundaryVisibleUntil, Time.time + Mathf.Max(0.1f, seconds));
            bool wasVisible = _boundary != null && _boundary.enabled;
            if (_boundary == null && !EnsureBoundary())
            {
                return;
            }

            _boundary.enabled = true;
            // Redrawing only when the ring was hidden or the radius changed avoids 72 height
            // lookups on every hover frame.
            if (!wasVisible || !Mathf.Approximately(_lastBoundaryRadius, Radius))
            {
                RefreshBoundary();
            }
        }

        private bool EnsureBoundary()
        {
            if (_boundary != null) return true;
            if (_boundaryCreationFailed) return false;

            // If none of these shaders exists, the material is copied from the first renderer
            // material on this piece that has a shader.
            Shader shader = Shader.Find("Sprites/Default")
                ?? Shader.Find("Particles/Standard Unlit")
                ?? Shader.Find("Unlit/Color");
            bool colorOnly = shader == null;
            if (!colorOnly)
            {
                _boundaryMaterial = new Material(shader);
            }
            else
            {
                var source = GetComponentsInChildren<Renderer>(true)
                    .SelectMany(renderer => renderer.sharedMaterials)
                    .FirstOrDefault(material =>
                        material != null && material.shader != null);
                if (source != null)
                {
                    _boundaryMaterial = new Material(source);
                }
            }
            // Failure is recorded and logged once; the ring is then never shown.
            if (_boundaryMaterial == null)
            {
                _boundaryCreationFailed = true;
                Jotunn.Logger.LogWarning(
                    "Hearthfolk: unable to create the Farm Marker boundary material.");
                return false;
            }
            _boundaryMaterial.name = "hf_farm_boundary_material";
            // The material belongs to no asset, so OnDestroy destroys it explicitly.
            _boundaryMaterial.hideFlags = HideFlags.HideAndDontSave;
            // A borrowed material takes the amber tint itself with white vertex colours; a found
            // shader gets a white material and the tint comes from the line's vertex colours.
            var materialColor = colorOnly ? BoundaryColor : Color.white;
            if (_boundaryMaterial.HasProperty("_Color"))
                _boundaryMaterial.SetColor("_Color", materialColor);
            if (_boundaryMaterial.HasProperty("_BaseColor"))
                _boundaryMaterial.SetColor("_BaseColor", materialColor);
            if (_boundaryMaterial.HasProperty("_MainTex"))
                _boundaryMaterial.SetTexture("_MainTex", Texture2D.whiteTexture);
            if (_boundaryMaterial.HasProperty("_BaseMap"))
                _boundaryMaterial.SetTexture("_BaseMap", Texture2D.whiteTexture);
            if (_boundaryMaterial.HasProperty("_EmissionColor"))
            {
                _boundaryMaterial.EnableKeyword("_EMISSION");
                _boundaryMaterial.SetColor(
                    "_EmissionColor",
                    BoundaryColor * 0.55f);
            }

            // Parented without keeping world position, but the line uses world-space points, so
            // the child's transform does not offset the ring.
            var lineObject = new GameObject("hf_farm_boundary")
            {
                hideFlags = HideFlags.DontSave,
                layer = gameObject.layer
            };
            lineObject.transform.SetParent(transform, false);
            _boundary = lineObject.AddComponent<LineRenderer>();
            _boundary.sharedMaterial = _boundaryMaterial;
            _boundary.useWorldSpace = true;
            _boundary.loop = true;
            _boundary.positionCount = BoundarySegments;
            _boundary.widthMultiplier = 0.09f;
            _boundary.numCornerVertices = 2;
            _boundary.alignment = LineAlignment.View;
            _boundary.textureMode = LineTextureMode.Stretch;
            _boundary.startColor = colorOnly ? Color.white : BoundaryColor;
            _boundary.endColor = colorOnly ? Color.white : BoundaryColor;
            _boundary.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _boundary.receiveShadows = false;
            // Starts hidden; ShowBoundary enables it right after creation.
            _boundary.enabled = false;
            return true;
        }

        private void RefreshBoundary()
        {
            if (_boundary == null)
            {
                return;
            }

            float radius = Radius;
            for (int i = 0; i < BoundarySegments; i++)
            {
                // Point i sits at i * 2π / 72 radians; i = 18 gives π/2, the point radius along +z
                // from the marker.
                float angle = i * Mathf.PI * 2f / BoundarySegments;
                var point = Position + new Vector3(
                    Mathf.Cos(angle) * radius,
                    0f,
                    Mathf.Sin(angle) * radius);
                var heightmap = Heightmap.FindHeightmap(point);
                // Where no terrain height is found, the point uses the marker's own height.
                if (heightmap != null && heightmap.GetWorldHeight(point, out float height))
                {
                    point.y = height;
                }
                else
                {
                    point.y = Position.y;
                }
                point.y += BoundaryGroundOffset;
                _boundary.SetPosition(i, point);
            }

            _lastBoundaryRadius = radius;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Single-crop form of the selection RPC; combined is always false.
        /// </summary>
        private void RPC_SetCrop(long sender, long requesterId, string plantPrefabName)
        {
            SetCropSelection(sender, requesterId, plantPrefabName, false);
        }

        private void RPC_SetSelection(
            long sender,
            long requesterId,
            string plantPrefabName,
            int combined)
        {
            SetCropSelection(sender, requesterId, plantPrefabName, combined != 0);
        }

        private void SetCropSelection(
            long sender,
            long requesterId,
            string plantPrefabName,
            bool combined)
        {
            var crop = FarmCropCatalog.Find(plantPrefabName);
            var partner = combined ? FarmCropCatalog.CyclePartner(crop) : null;
            // Only the ZDO owner writes. The sender must authenticate as the requester, who must
            // be allowed to manage here. The crop must exist, and a combined request needs a
            // partner.
            if (!IsValid
                || !_nview.IsOwner()
                || !NetworkRequest.AuthenticatePlayer(
                    sender, requesterId, "farm marker crop change")
                || !SettlementAccess.CanManage(OwnerId, requesterId, Position)
                || crop == null
                || (combined && partner == null))
            {
                return;
            }

            // When the requester's Player is present on this peer, both seeds must be known
            // materials; if it is not found, the seed check does not run.
            var requester = Player.GetPlayer(requesterId);
            if (requester != null
                && (!requester.IsKnownMaterial(crop.SeedSharedName)
                    || (combined
                        && !requester.IsKnownMaterial(partner.SeedSharedName))))
            {
                return;
            }

            _nview.GetZDO().Set("hf_farm_crop", plantPrefabName);
            _nview.GetZDO().Set("hf_farm_combined", combined);
            // Clearing the alternation flag makes a new selection start with the main crop.
            _nview.GetZDO().Set("hf_farm_combined_next", false);
            Diagnostics.Log($"Hearthfolk[farm]: crop -> {plantPrefabName}, combined={combined}");
        }

        internal void RecordCombinedPlant(FarmCrop planted)
        {
            // Only the ZDO owner records, and only while a combined cycle is active.
            if (!CombinedCycle || planted == null || !_nview.IsOwner())
            {
                return;
            }

            // Planting the main crop sets true, so the partner comes next; planting the partner
            // sets false.
            _nview.GetZDO().Set(
                "hf_farm_combined_next",
                planted.PlantPrefabName == Crop.PlantPrefabName);
        }

        private static List<CropSelection> AvailableSelections(Player player)
        {
            // Each available crop gets a single entry. A combined entry is added only under a crop
            // that is its own permission representative and whose partner the player also has
            // available.
            var crops = FarmCropCatalog.AvailableTo(player).ToList();
            var knownNames = new HashSet<string>(crops.Select(crop => crop.PlantPrefabName));
            var selections = new List<CropSelection>();
            foreach (var crop in crops)
            {
                selections.Add(new CropSelection { Crop = crop, Combined = false });
                var representative = FarmCropCatalog.PermissionRepresentative(crop);
                var partner = FarmCropCatalog.CyclePartner(crop);
                if (representative != null
                    && representative.PlantPrefabName == crop.PlantPrefabName
                    && partner != null
                    && knownNames.Contains(partner.PlantPrefabName))
                {
                    selections.Add(new CropSelection
                    {
                        Crop = crop,
                        Combined = true
                    });
                }
            }
            return selections;
        }

        private sealed class CropSelection
        {
            internal FarmCrop Crop;
            internal bool Combined;

            internal string DisplayName
            {
                get
                {
                    var partner = Combined
                        ? FarmCropCatalog.CyclePartner(Crop)
                        : null;
                    return partner == null
                        ? Crop.DisplayName
                        : Crop.DisplayName + " + " + partner.DisplayName;
                }
            }
        }

        /// <summary>
        /// True when the marker is unowned or manageable by ownerId, lies within max(20, configured
        /// range) of home, and the hearth nearest the marker is the one found for home, so a marker
        /// between two hearths belongs only to the nearer.
        /// </summary>
        internal bool BelongsTo(Vector3 home, long ownerId)
        {
            return IsValid
                   && (OwnerId == 0L || SettlementAccess.CanManage(ownerId, OwnerId, home))
                   && Vector3.Distance(Position, home)
                       <= Mathf.Max(20f, Hearthfolk.HfConfig.FarmMarkerMaxRange.Value)
                   && ExilesHearth.FindFor(home, ownerId) is var nearest
                   && nearest != null
                   && ExilesHearth.NearestTo(Position, ownerId) == nearest;
        }

        /// <summary>
        /// Markers without a resolvable crop are dropped; the rest are returned nearest to home
        /// first.
        /// </summary>
        internal static List<FarmMarker> MarkersFor(Vector3 home, long ownerId)
        {
            return Instances
                .Where(marker => marker != null
                                 && marker.BelongsTo(home, ownerId)
                                 && marker.Crop != null)
                .OrderBy(marker => Vector3.Distance(marker.Position, home))
                .ToList();
        }
    }
}
