/*
 * Decides whether a player may manage something owned by another player at a given home position,
 * using the configured sharing mode. The local-player wrapper feeds the current player's ID into
 * the same check. The ward mode looks for an enabled, valid ward that covers the home and permits
 * the requester.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hearthfolk
{
    internal static class SettlementAccess
    {
        /// <summary>
        /// Falls back to OwnerOnly when the config entry is missing.
        /// </summary>
        internal static SettlementAccessMode Mode =>
            HfConfig.SharedAccess?.Value ?? SettlementAccessMode.OwnerOnly;

        internal static bool CanManage(long ownerId, long requesterId, Vector3 home)
        {
            // A requester ID of 0 is always refused, while an owner ID of 0 lets any non-zero
            // requester through.
            if (requesterId == 0L) return false;
            if (ownerId == 0L || ownerId == requesterId) return true;
            switch (Mode)
            {
                case SettlementAccessMode.WardPermitted:
                    return WardPermits(home, requesterId);
                case SettlementAccessMode.Everyone:
                    return true;
                default:
                    return false;
            }
        }

        internal static bool LocalPlayerCanManage(long ownerId, Vector3 home)
        {
            Player player = Player.m_localPlayer;
            return player != null && CanManage(ownerId, player.GetPlayerID(), home);
        }

        private static bool WardPermits(Vector3 home, long requesterId)
        {
            List<PrivateArea> areas = PrivateArea.m_allAreas;
            if (areas == null) return false;
            for (int i = 0; i < areas.Count; i++)
            {
                PrivateArea area = areas[i];
                if (area == null || area.m_nview == null || !area.m_nview.IsValid() || !area.IsEnabled()) continue;
                if (area.IsInside(home, 0f) && area.IsPermitted(requesterId)) return true;
            }
            return false;
        }
    }
}
