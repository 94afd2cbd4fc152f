/*
 * Keeps a short-lived cache of every valid settler world record, rebuilt at most every 0.75
 * seconds unless a caller forces it. Each query filters that cache to the records that belong to
 * one hearth. A record belongs when its owner id is compatible and its home is near the hearth,
 * or, failing that, when the hearth is the adoption candidate for that home. On the hearth's
 * network owner, the cache is also used to move unloaded settlers back beside the hearth: those
 * whose respawn time has passed and followers whose player is gone. Invalidate makes the next
 * cached read rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using static Hearthfolk.SettlerController;

namespace Hearthfolk
{
    internal static class DormantSettlerRegistry
    {
        private const float RefreshInterval = 0.75f;
        private const string FollowerWaitingStatusKey = "$hf_status_follower_waiting_for_player";
        private static float _nextRefresh;
        /// <summary>
        /// Deduplicated, valid settler records from the last rebuild, shared by every query and
        /// cleared before each refill.
        /// </summary>
        private static readonly List<ZDO> Cached = new List<ZDO>();

        internal sealed class Record
        {
            internal readonly ZDO Zdo;

            internal Record(ZDO zdo) { Zdo = zdo; }

            internal ZDOID Id => Zdo == null ? ZDOID.None : Zdo.m_uid;

            internal string Name => Zdo == null
                ? Localization.instance.Localize("$hf_settler")
                : Zdo.GetString("hf_name", Localization.instance.Localize("$hf_settler"));

            internal SettlerRole Role => Zdo == null ? SettlerRole.Idle : (SettlerRole)Zdo.GetInt("hf_role", 0);

            internal long RespawnAt => Zdo == null ? 0L : Zdo.GetLong("hf_respawn_at", 0L);

            internal string StatusText => FormatRespawnStatus(RespawnAt);
        }

        internal static List<Record> ForHearth(ExilesHearth hearth, IEnumerable<ZDOID> instantiatedIds)
        {
            if (hearth == null) return new List<Record>();
            Refresh();
            // Settlers already instantiated in the scene are excluded, so the list holds only
            // unloaded respawning ones.
            var liveIds = new HashSet<ZDOID>(instantiatedIds);
            return Cached.Where(zdo =>
                    zdo.GetBool("hf_respawning", false) &&
                    BelongsTo(zdo, hearth) &&
                    !liveIds.Contains(zdo.m_uid))
                .Select(zdo => new Record(zdo))
                .OrderBy(record => record.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        internal static int CountForHearth(ExilesHearth hearth, bool forceRefresh = false)
        {
            if (hearth == null) return 0;
            Refresh(forceRefresh);
            // Counts every record belonging to the hearth, respawning or not; forceRefresh skips
            // the 0.75 second throttle.
            return Cached.Count(zdo => BelongsTo(zdo, hearth));
        }

        internal static void Invalidate()
        {
            _nextRefresh = 0f;
        }

        internal static void WakeExpired(ExilesHearth hearth)
        {
            if (hearth == null || !hearth.IsNetworkOwner || ZDOMan.instance == null || ZNetScene.instance == null) return;
            Refresh();
            // Respawn times are UTC ticks, so a record is due when its value is at or before now;
            // a missing value reads as 0 and is due at once.
            long now = DateTime.UtcNow.Ticks;
            int spawned = 0;
            foreach (ZDO zdo in Cached.Where(zdo =>
                zdo.GetBool("hf_respawning", false) &&
                BelongsTo(zdo, hearth) &&
                zdo.GetLong("hf_respawn_at", 0L) <= now))
            {
                if (ZNetScene.instance.FindInstance(zdo.m_uid) != null) continue;
                // An unowned record is claimed for this session; a record owned by another peer
                // fails the next check and is left alone.
                if (!zdo.HasOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                if (!zdo.IsOwner()) continue;
                // Each woken settler is spaced along the hearth's right axis: the first at 2.2
                // units, the second at 2.85, the third at 3.5, all lifted 0.5 up.
                Vector3 position = hearth.transform.position + hearth.transform.right * (2.2f + spawned * 0.65f) + Vector3.up * 0.5f;
                zdo.SetPosition(position);
                // A home farther than 6 units from the hearth is replaced by the hearth's
                // position.
                zdo.Set("hf_home", HomeFor(zdo, hearth));
                spawned++;
                Diagnostics.Log("Hearthfolk[respawn]: waking unloaded settler ZDO " + zdo.m_uid);
            }
        }

        internal static void RecallDisconnectedFollowers(ExilesHearth hearth)
        {
            if (hearth == null || !hearth.IsNetworkOwner || ZDOMan.instance == null || ZNetScene.instance == null) return;
            Refresh();
            int recalled = 0;
            foreach (ZDO zdo in Cached.Where(zdo =>
                BelongsTo(zdo, hearth) &&
                zdo.GetInt("hf_role", 0) == (int)SettlerRole.Follower &&
                zdo.GetInt("hf_follower_mode", 0) == (int)FollowerMode.Following &&
                zdo.GetLong("hf_follower_target", 0L) != 0L))
            {
                long playerId = zdo.GetLong("hf_follower_target", 0L);
                // Nothing is done while the followed player is still connected or the settler is
                // loaded.
                if (IsPlayerConnected(playerId) || ZNetScene.instance.FindInstance(zdo.m_uid) != null) continue;
                Vector3 home = HomeFor(zdo, hearth);
                // A follower already within 6 units of home and showing the waiting status counts
                // as recalled, so repeated calls don't move it again.
                if (Vector3.Distance(zdo.GetPosition(), home) <= 6f &&
                    zdo.GetString("hf_status", string.Empty) == FollowerWaitingStatusKey) continue;
                if (!zdo.HasOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
                if (!zdo.IsOwner()) continue;
                // The offsets start from the resolved home rather than the hearth itself, with the
                // same 0.65 unit spacing per recalled settler.
                Vector3 position = home + hearth.transform.right * (2.2f + recalled * 0.65f) + Vector3.up * 0.5f;
                zdo.Set("hf_home", home);
                zdo.Set("hf_status", FollowerWaitingStatusKey);
                zdo.SetPosition(position);
                recalled++;
                Diagnostics.Log("Hearthfolk[follower]: recalled unloaded settler ZDO " + zdo.m_uid +
                    " while preserving player " + playerId);
            }
        }

        private static bool BelongsTo(ZDO zdo, ExilesHearth hearth)
        {
            if (zdo == null || !zdo.IsValid()) return false;
            long owner = zdo.GetLong("hf_owner", 0L);
            // Owners conflict only when both ids are non-zero and differ; a zero on either side
            // matches any hearth.
            if (owner != 0L && hearth.OwnerId != 0L && owner != hearth.OwnerId) return false;
            // A record with no stored home is judged by its current position.
            Vector3 home = zdo.GetVec3("hf_home", zdo.GetPosition());
            if (Vector3.Distance(home, hearth.transform.position) <= 6f) return true;
            // Beyond 6 units, the hearth takes the record only if no hearth is found for that home
            // and owner and this hearth is the adoption candidate.
            return ExilesHearth.FindFor(home, owner) == null &&
                ExilesHearth.AdoptionCandidateFor(home, owner) == hearth;
        }

        private static Vector3 HomeFor(ZDO zdo, ExilesHearth hearth)
        {
            Vector3 home = zdo.GetVec3("hf_home", hearth.transform.position);
            // For example, a stored home 10 units away returns the hearth's position, while one 4
            // units away is kept.
            return Vector3.Distance(home, hearth.transform.position) > 6f ? hearth.transform.position : home;
        }

        private static void Refresh(bool force = false)
        {
            if (!force && Time.unscaledTime < _nextRefresh) return;
            if (ZDOMan.instance == null) return;
            // The next refresh time is set before fetching, so even a rebuild that stops early
            // waits a full interval.
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            var raw = new List<ZDO>();
            int index = 0;
            bool done = false;
            int guard = 0;
            // Each call appends a batch and advances index; the guard stops after 2048 calls even
            // if the fetch has not reported completion.
            while (!done && guard++ < 2048)
                done = ZDOMan.instance.GetAllZDOsWithPrefabIterative("hf_settler", raw, ref index);
            Cached.Clear();
            // Records that appear more than once with the same id collapse to the first one seen.
            Cached.AddRange(raw.Where(zdo => zdo != null && zdo.IsValid())
                .GroupBy(zdo => zdo.m_uid)
                .Select(group => group.First()));
        }
    }
}
