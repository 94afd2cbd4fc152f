/*
 * Checks that a network request comes from the player it names. The claimed player must be
 * present, their character ZDO must be owned by the sending peer, and that ZDO must match the
 * character the network layer records for the sender. Any failure is logged and returns false with
 * a null player.
 */
using System.Collections.Generic;

namespace Hearthfolk
{
    internal static class NetworkRequest
    {
        internal static bool AuthenticatePlayer(long sender, long claimedPlayerId, string action, out Player player)
        {
            player = null;
            if (sender == 0L || claimedPlayerId == 0L) { Refuse(action, sender, claimedPlayerId); return false; }
            List<Player> players = Player.GetAllPlayers();
            if (players == null) { Refuse(action, sender, claimedPlayerId); return false; }

            foreach (Player candidate in players)
            {
                if (candidate == null || candidate.GetPlayerID() != claimedPlayerId ||
                    candidate.m_nview == null || !candidate.m_nview.IsValid()) continue;
                ZDO zdo = candidate.m_nview.GetZDO();
                // Owning the ZDO is not enough; the character must also be the one recorded for
                // this sender.
                if (zdo == null || zdo.GetOwner() != sender || !MatchesKnownCharacter(sender, zdo.m_uid)) continue;
                player = candidate;
                return true;
            }
            Refuse(action, sender, claimedPlayerId);
            return false;
        }

        internal static bool AuthenticatePlayer(long sender, long claimedPlayerId, string action)
        {
            Player player;
            return AuthenticatePlayer(sender, claimedPlayerId, action, out player);
        }

        private static bool MatchesKnownCharacter(long sender, ZDOID characterId)
        {
            ZNet net = ZNet.instance;
            if (net == null) return false;
            // The local peer is checked against its own character id; remote peers are checked
            // against their connection record.
            if (sender == ZNet.GetUID()) return net.LocalPlayerCharacterID == characterId;
            ZNetPeer peer = net.GetPeer(sender);
            if (peer != null) return peer.m_characterID == characterId;
            // Without a peer record, only a character whose id carries the sender's user id and
            // that appears in the player roster passes.
            if (characterId.UserID != sender) return false;
            List<ZNet.PlayerInfo> roster = net.GetPlayerList();
            if (roster == null) return false;
            foreach (ZNet.PlayerInfo info in roster)
                if (info.m_characterID == characterId) return true;
            return false;
        }

        private static void Refuse(string action, long sender, long claimedPlayerId)
        {
            Jotunn.Logger.LogWarning("Hearthfolk[security]: refused unauthenticated " +
                (action ?? "request") + " " + string.Format("from peer {0} claiming player {1}", sender, claimedPlayerId));
        }
    }
}
