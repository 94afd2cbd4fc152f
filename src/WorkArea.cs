/*
 * Defines where settlers may work. The work area is a list of anchor zones, one for home plus one
 * for each nearby work banner, and a point counts if it lies within an anchor and is not in deep
 * water. WorkBanner components add themselves to a static list on Awake and remove themselves on
 * OnDestroy. Anchors reads that list each time it is called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hearthfolk
{
    internal readonly struct WorkAnchor
    {
        internal readonly Vector3 Position;
        internal readonly float Radius;

        internal WorkAnchor(Vector3 position, float radius)
        {
            Position = position;
            Radius = radius;
        }
    }

    internal static class WorkArea
    {
        // Settlers can otherwise walk into deep surrounding water. Keep the exemption small enough
        // to serve piers/uncovered ground but prevent a lake or ocean from becoming a work outpost.
        private const float MaxWorkDepth = 1f;
        private const float SurfaceMargin = 2f;

        /// <summary>
        /// Banners count only within this distance of home, and the distance is never less than 20
        /// units.
        /// </summary>
        private static float MaxLeash =>
            Mathf.Max(20f, HfConfig.BannerMaxRange.Value);

        internal static List<WorkAnchor> Anchors(Vector3 home, long ownerId, SettlerRole role)
        {
            // The home anchor always comes first, with a radius of at least 8.
            var anchors = new List<WorkAnchor>
            {
                new WorkAnchor(home, Mathf.Max(8f, HfConfig.WorkRadius.Value))
            };
            foreach (var banner in WorkBanner.Instances)
            {
                if (banner == null || !banner.IsValid) continue;
                // Banner roles accept only banners of their own role. Other roles skip this check
                // and accept banners of every role.
                if (WorkBanner.IsBannerRole(role) && banner.Role != role) continue;
                if (Vector3.Distance(banner.Position, home) > MaxLeash) continue;
                long bannerOwner = banner.OwnerId;
                // Banners with no owner are open to everyone. Others require
                // SettlementAccess.CanManage for this owner at home.
                if (bannerOwner != 0 && !SettlementAccess.CanManage(ownerId, bannerOwner, home)) continue;
                anchors.Add(new WorkAnchor(banner.Position, banner.Radius));
            }
            return anchors;
        }

        internal static bool Submerged(Vector3 point)
        {
            var zones = ZoneSystem.instance;
            if (zones == null) return false;
            float surface = zones.m_waterLevel;
            // Points more than 2 units above water level are never submerged. Below that, a point
            // is submerged if it, or the solid ground under it, is more than 1 unit below the
            // surface. For example, with water at 30, a point at 30.5 over ground at 28.5 is
            // submerged, but over ground at 29.5 it is not.
            if (point.y > surface + SurfaceMargin) return false;
            return point.y < surface - MaxWorkDepth || zones.GetSolidHeight(point) < surface - MaxWorkDepth;
        }

        internal static bool Contains(Vector3 point, List<WorkAnchor> anchors)
        {
            if (Submerged(point)) return false;
            for (int i = 0; i < anchors.Count; i++)
                if (Vector3.Distance(point, anchors[i].Position) <= anchors[i].Radius) return true;
            return false;
        }
    }

    /// <summary>Placeable banner for assigning a settler profession to a workplace.</summary>
    internal sealed class WorkBanner : MonoBehaviour
    {
        internal static readonly List<WorkBanner> Instances = new List<WorkBanner>();

        private ZNetView _nview;
        private Piece _piece;
        [SerializeField] private SettlerRole _role = SettlerRole.Lumberjack;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            // The check keeps the same banner from being registered twice.
            if (!Instances.Contains(this)) Instances.Add(this);
        }

        private void OnDestroy() => Instances.Remove(this);

        internal bool IsValid => _nview != null && _nview.IsValid();
        internal Vector3 Position => transform.position;
        /// <summary>
        /// All banners share the configured radius, which is never less than 5.
        /// </summary>
        internal float Radius => Mathf.Max(5f, HfConfig.BannerRadius.Value);
        internal SettlerRole Role => _role;
        internal string LocalizedName => Localization.instance.Localize(NameKey(_role));
        internal static bool IsBannerRole(SettlerRole role)
        {
            switch (role)
            {
                case SettlerRole.Lumberjack:
                case SettlerRole.Miner:
                case SettlerRole.Forager:
                case SettlerRole.Hunter:
                    return true;
                default:
                    return false;
            }
        }

        internal static string NameKey(SettlerRole role)
        {
            switch (role)
            {
                case SettlerRole.Miner: return "$piece_hf_miner_banner";
                case SettlerRole.Forager: return "$piece_hf_forager_banner";
                case SettlerRole.Hunter: return "$piece_hf_hunter_banner";
                default: return "$piece_hf_lumber_banner";
            }
        }

        internal void Configure(SettlerRole role)
        {
            // Roles that have no banner fall back to Lumberjack, matching NameKey's default.
            _role = IsBannerRole(role) ? role : SettlerRole.Lumberjack;
        }

        /// <summary>
        /// Returns 0 when there is no Piece, which Anchors treats as a banner with no owner.
        /// </summary>
        internal long OwnerId => _piece != null ? _piece.GetCreator() : 0;
    }
}
