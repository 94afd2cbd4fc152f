/*
 * Defines placeable settlement places, a home area or a gathering spot, and a registry that lists
 * them per hearth. Each marker keeps its name, radius and a random identity in its networked ZDO.
 * It accepts rename and radius changes only through RPCs that the ZDO owner checks, and it draws a
 * temporary ground ring at its radius. The registry reads the ZDOs of both place prefabs directly,
 * at most every 0.75 seconds, and markers call Invalidate whenever they change so the next query
 * rescans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Hearthfolk
{
    internal sealed class SettlementPlaceMarker : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Largest distance from a hearth at which the registry lists a place for that hearth.
        /// </summary>
        internal const float MaxSettlementRange = 120f;

        /// <summary>
        /// Every marker that has run Awake and not yet been destroyed; Record.Instance searches it
        /// to map a registry entry back to a loaded marker.
        /// </summary>
        internal static readonly List<SettlementPlaceMarker> Instances = new List<SettlementPlaceMarker>();
        private const int BoundarySegments = 64;
        [SerializeField] private SettlementPlaceType _type;
        private ZNetView _nview;
        private Piece _piece;
        private LineRenderer _boundary;
        private Material _boundaryMaterial;
        /// <summary>
        /// Time.time until which the ring stays visible; Update hides it afterwards.
        /// </summary>
        private float _boundaryUntil;
        private float _lastBoundaryRadius = -1f;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // RPC handlers are registered only when the ZNetView has a ZDO; the list entry and the
            // invalidation happen either way.
            if (IsValid)
            {
                _nview.Register<long, string>("hf_RenamePlace", RPC_Rename);
                _nview.Register<long, float>("hf_SetPlaceRadius", RPC_SetRadius);
                EnsureIdentity();
            }
            if (!Instances.Contains(this)) Instances.Add(this);
            SettlementPlaceRegistry.Invalidate();
        }

        private void Update()
        {
            // Runs every frame so that whichever client owns the ZDO, including one that takes
            // ownership later, fills in a missing identity.
            EnsureIdentity();
            if (_boundary != null)
            {
                // The ring shows only inside its time window and is redrawn when the stored radius
                // changes, for example after a radius RPC handled on another client.
                _boundary.enabled = Time.time <= _boundaryUntil;
                if (_boundary.enabled && !Mathf.Approximately(_lastBoundaryRadius, Radius)) RefreshBoundary();
            }
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            SettlementPlaceRegistry.Invalidate();
            if (_boundaryMaterial != null) UnityEngine.Object.Destroy(_boundaryMaterial);
        }

        internal void Configure(SettlementPlaceType type) { _type = type; }
        internal bool IsValid =>
            _nview != null && _nview.IsValid() && _nview.GetZDO() != null;
        internal SettlementPlaceType Type => _type;
        internal ZDOID PersistentId => IsValid ? _nview.GetZDO().m_uid : ZDOID.None;
        internal Vector3 Position => transform.position;
        internal long CreatorId => _piece != null ? _piece.GetCreator() : 0L;
        internal string Identity => IsValid ? _nview.GetZDO().GetString("hf_place_identity", string.Empty) : string.Empty;
        /// <summary>
        /// Stored values are clamped to the 5–30 range, and the type default is used without a ZDO
        /// (18 for a home area, 14 for a gathering spot); for example, a stored 45 reads as 30.
        /// </summary>
        internal float Radius => IsValid
            ? Mathf.Clamp(_nview.GetZDO().GetFloat("hf_place_radius",
                DefaultRadius(_type)), 5f, 30f)
            : DefaultRadius(_type);
        internal string DisplayName
        {
            get
            {
                string saved = IsValid ? _nview.GetZDO().GetString("hf_place_name", string.Empty) : string.Empty;
                return string.IsNullOrWhiteSpace(saved) ? DefaultName(_type) : saved.Trim();
            }
        }

        public string GetHoverName() { return Type == SettlementPlaceType.HomeArea ? "$piece_hf_home_area" : "$piece_hf_gathering_spot"; }
        /// <summary>
        /// Each hover query pushes the ring's end 0.35 s ahead, so it stays lit while hovered and
        /// fades soon after.
        /// </summary>
        public string GetHoverText() { ShowBoundary(0.35f); return Localization.instance.Localize(GetHoverName() + "\n$hf_place_hover"); }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap by the local player shows the ring for 6 s; other users and held presses
            // are reported as not handled.
            if (hold || user is not Player player || player != Player.m_localPlayer) return false;
            ShowBoundary(6f);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        internal void RequestRename(string requestedName)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !IsValid)
                return;
            // Sends the local player's ID along with the name; RPC_Rename acts only where the ZDO
            // is owned and validates the request there.
            _nview.InvokeRPC("hf_RenamePlace",
                player.GetPlayerID(), requestedName ?? string.Empty);
        }

        internal void RequestRadius(float requestedRadius)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !IsValid)
                return;
            // The radius is clamped here as well as in RPC_SetRadius, because the handler cannot
            // rely on the sender having clamped it.
            _nview.InvokeRPC("hf_SetPlaceRadius",
                player.GetPlayerID(), Mathf.Clamp(requestedRadius, 5f, 30f));
        }

        private void RPC_Rename(long sender, long requesterId, string name)
        {
            if (!CanConfigure(sender, requesterId, "settlement place rename")) return;
            // Null becomes empty, and the name is trimmed, cut to 40 characters, then trimmed
            // again so a cut leaves no trailing spaces; an empty result makes DisplayName use the
            // default.
            string clean = (name ?? string.Empty).Trim();
            if (clean.Length > 40) clean = clean.Substring(0, 40).Trim();
            _nview.GetZDO().Set("hf_place_name", clean);
            SettlementPlaceRegistry.Invalidate();
        }

        private void RPC_SetRadius(long sender, long requesterId, float radius)
        {
            // NaN would pass through Mathf.Clamp unchanged, so non-finite radii are dropped before
            // anything is stored.
            if (!CanConfigure(sender, requesterId, "settlement place radius change") ||
                float.IsNaN(radius) || float.IsInfinity(radius)) return;
            _nview.GetZDO().Set("hf_place_radius", Mathf.Clamp(radius, 5f, 30f));
            // Invalidate refreshes the registry's cached radius, and the 8 s ring shows the new
            // size on the client handling the RPC.
            SettlementPlaceRegistry.Invalidate();
            ShowBoundary(8f);
        }

        /// <summary>
        /// Requires ZDO ownership, a sender matching the claimed player, and a hearth that lists this
        /// place (within 120 units) and that the requester may manage.
        /// </summary>
        private bool CanConfigure(long sender, long requesterId, string action)
        {
            if (!IsValid || !_nview.IsOwner() || !NetworkRequest.AuthenticatePlayer(sender, requesterId, action)) return false;
            // The permission is judged against the hearths whose panel lists this place, as the
            // registry assigns it, not against whichever hearth is closest.
            return ExilesHearth.Instances.Any(hearth => hearth != null && hearth.CanManage(requesterId) &&
                SettlementPlaceRegistry.ForHearth(hearth, _type).Any(record => record.Id == PersistentId));
        }
        /// <summary>
        /// Gives a new place a random identity of 32 hex digits and, if no positive radius is
        /// stored, the type default; once the identity is set, later calls return early.
        /// </summary>
        private void EnsureIdentity()
        {
            if (!IsValid || !_nview.IsOwner()) return;
            ZDO zdo = _nview.GetZDO();
            if (!string.IsNullOrEmpty(zdo.GetString("hf_place_identity", string.Empty))) return;
            zdo.Set("hf_place_identity", Guid.NewGuid().ToString("N"));
            if (zdo.GetFloat("hf_place_radius", 0f) <= 0f) zdo.Set("hf_place_radius", DefaultRadius(_type));
            SettlementPlaceRegistry.Invalidate();
        }

        internal void ShowBoundary(float seconds)
        {
            // Extends the visible window and never shortens it, with a minimum of 0.2 s; for
            // example, a 6 s tap followed by a 0.35 s hover keeps the 6 s end.
            _boundaryUntil = Mathf.Max(_boundaryUntil, Time.time + Mathf.Max(0.2f, seconds));
            // If neither shader is found, no ring is made and the next call tries again.
            if (_boundary == null && !CreateBoundary()) return;
            _boundary.enabled = true;
            RefreshBoundary();
        }

        private bool CreateBoundary()
        {
            Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
            if (shader == null) return false;
            Color color = Type == SettlementPlaceType.HomeArea
                ? new Color(0.35f, 0.75f, 1f, 0.9f)
                : new Color(1f, 0.58f, 0.2f, 0.9f);
            _boundaryMaterial = new Material(shader)
            {
                name = "hf_place_boundary_material",
                hideFlags = HideFlags.HideAndDontSave,
                color = color
            };
            GameObject ring = new GameObject("hf_place_boundary")
            {
                hideFlags = HideFlags.DontSave,
                layer = gameObject.layer
            };
            ring.transform.SetParent(transform, false);
            _boundary = ring.AddComponent<LineRenderer>();
            _boundary.sharedMaterial = _boundaryMaterial;
            _boundary.useWorldSpace = true;
            _boundary.loop = true;
            _boundary.positionCount = BoundarySegments;
            _boundary.widthMultiplier = 0.08f;
            _boundary.startColor = color;
            _boundary.endColor = color;
            _boundary.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _boundary.receiveShadows = false;
            return true;
        }

        private void RefreshBoundary()
        {
            if (_boundary == null) return;
            float radius = Radius;
            for (int i = 0; i < BoundarySegments; i++)
            {
                // Places 64 points 2π/64 apart (about 5.6 degrees), closed by loop; each is
                // dropped onto the terrain height and lifted 0.12, and points with no heightmap
                // keep the marker's height.
                float angle = i * Mathf.PI * 2f / BoundarySegments;
                Vector3 point = Position + new Vector3(Mathf.Cos(angle) * radius, 0f,
                    Mathf.Sin(angle) * radius);
                Heightmap map = Heightmap.FindHeightmap(point);
                if (map != null && map.GetWorldHeight(point, out float height)) point.y = height;
                point.y += 0.12f;
                _boundary.SetPosition(i, point);
            }
            _lastBoundaryRadius = radius;
        }

        internal static float DefaultRadius(SettlementPlaceType type)
        {
            return type == SettlementPlaceType.HomeArea ? 18f : 14f;
        }

        internal static string DefaultName(SettlementPlaceType type)
        {
            string key = type == SettlementPlaceType.HomeArea ? "$piece_hf_home_area" : "$piece_hf_gathering_spot";
            return Localization.instance == null ? key : Localization.instance.Localize(key);
        }
    }

    internal static class SettlementPlaceRegistry
    {
        /// <summary>
        /// Snapshot of one place's ZDO values taken at refresh time; Instance is null when no valid
        /// marker for it is loaded.
        /// </summary>
        internal sealed class Record
        {
            internal ZDOID Id;
            internal string Identity;
            internal SettlementPlaceType Type;
            internal Vector3 Position;
            internal long CreatorId;
            internal string SavedName;
            internal float Radius;
            internal string DisplayName
            {
                get { return string.IsNullOrWhiteSpace(SavedName) ? SettlementPlaceMarker.DefaultName(Type) : SavedName.Trim(); }
            }
            internal SettlementPlaceMarker Instance
            {
                get { return SettlementPlaceMarker.Instances.FirstOrDefault(marker => marker != null && marker.IsValid && marker.PersistentId == Id); }
            }
        }

        private const float RefreshInterval = 0.75f;
        /// <summary>
        /// Shared by every query and replaced as a whole by Refresh; callers receive filtered
        /// copies.
        /// </summary>
        private static readonly List<Record> Cached = new List<Record>();
        private static float _nextRefresh;

        /// <summary>
        /// Zeroing the time makes the next query rescan immediately.
        /// </summary>
        internal static void Invalidate() { _nextRefresh = 0f; }
        internal static List<Record> ForHearth(ExilesHearth hearth, SettlementPlaceType type)
        {
            return hearth == null ? new List<Record>() : ForSettlement(hearth.transform.position, hearth.OwnerId, type);
        }
        internal static List<Record> ForSettlement(Vector3 home, long ownerId, SettlementPlaceType type)
        {
            Refresh();
            ExilesHearth hearth = ExilesHearth.FindFor(home, ownerId);
            if (hearth == null) return new List<Record>();
            // A record is kept when it has the requested type and a non-empty identity, lies
            // within 120 units of home, was made by nobody or by someone allowed to manage this
            // hearth, and has this hearth as the owner's nearest. For example, a place 100 units
            // away that is nearer another of the owner's hearths is left out. Results are ordered
            // by distance, then by name.
            return Cached.Where(record => record.Type == type && !string.IsNullOrEmpty(record.Identity) &&
                Vector3.Distance(record.Position, home) <= SettlementPlaceMarker.MaxSettlementRange &&
                (record.CreatorId == 0L || hearth.CanManage(record.CreatorId)) &&
                ExilesHearth.NearestTo(record.Position, ownerId) == hearth)
                .OrderBy(record => Vector3.Distance(record.Position, home))
                .ThenBy(record => record.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }
        /// <summary>
        /// Prefers the record with the live ZDO id when its identity matches or no identity is
        /// given; otherwise it matches by identity alone and returns null when no identity is
        /// given.
        /// </summary>
        internal static Record Resolve(Vector3 home, long ownerId, SettlementPlaceType type, ZDOID liveId, string identity)
        {
            List<Record> records = ForSettlement(home, ownerId, type);
            Record live = liveId == ZDOID.None ? null : records.FirstOrDefault(record => record.Id == liveId);
            if (live != null && (string.IsNullOrEmpty(identity) || live.Identity == identity)) return live;
            return string.IsNullOrEmpty(identity) ? null : records.FirstOrDefault(record => record.Identity == identity);
        }
        internal static Record ResolveClaim(Vector3 home, long ownerId,
            SettlementPlaceType type, ZDOID targetId)
        {
            if (targetId == ZDOID.None)
                return null;
            return ForSettlement(home, ownerId, type)
                .FirstOrDefault(record => record.Id == targetId);
        }

        private static void Refresh()
        {
            // Throttled to one scan per 0.75 s of unscaled time; while no ZDOMan exists the scan
            // is skipped and the old cache stays.
            if (Time.unscaledTime < _nextRefresh || ZDOMan.instance == null) return;
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            List<Record> found = new List<Record>();
            AddPrefab("piece_hf_home_area", SettlementPlaceType.HomeArea, found);
            AddPrefab("piece_hf_gathering_spot", SettlementPlaceType.GatheringSpot, found);
            // The cache is cleared only after both scans finish, and several records with the same
            // ZDO id are reduced to the first.
            Cached.Clear();
            Cached.AddRange(found.GroupBy(record => record.Id).Select(group => group.First()));
        }
        private static void AddPrefab(string prefabName, SettlementPlaceType type, ICollection<Record> destination)
        {
            List<ZDO> results = new List<ZDO>();
            int cursor = 0;
            bool done = false;
            int guard = 0;
            // Repeats the iterative call until it reports completion, capped at 2048 passes so the
            // loop cannot run forever; a capped scan keeps whatever it gathered.
            while (!done && guard++ < 2048)
                done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, results, ref cursor);
            foreach (ZDO zdo in results.Where(zdo => zdo != null && zdo.IsValid()))
            {
                // Values mirror the marker's properties: missing strings read as empty, the
                // creator defaults to 0, which ForSettlement accepts, and the radius is clamped to
                // 5–30 with the type default.
                destination.Add(new Record
                {
                    Id = zdo.m_uid,
                    Identity = zdo.GetString("hf_place_identity", string.Empty),
                    Type = type,
                    Position = zdo.GetPosition(),
                    CreatorId = zdo.GetLong(ZDOVars.s_creator, 0L),
                    SavedName = zdo.GetString("hf_place_name", string.Empty),
                    Radius = Mathf.Clamp(zdo.GetFloat("hf_place_radius",
                        SettlementPlaceMarker.DefaultRadius(type)), 5f, 30f)
                });
            }
        }
    }
}
