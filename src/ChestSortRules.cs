/*
 * Gates, sends and applies sorting changes for each chest, and answers whether a chest accepts an
 * item. Register hooks the hf_SetChestSort RPC on a chest's network view. RequestSet checks
 * CanConfigure locally, builds a payload of "1|" plus the names or just "0", and invokes the RPC.
 * Receive checks the request again on the receiving side and writes both ZDO keys while holding
 * ownership. Reads go through TryGetZdo, so chests without a valid network view read as
 * unconfigured with no items.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Hearthfolk
{
    // Per-container list of accepted item names, stored in the chest's ZDO
    // under hf_sort_items as a pipe-delimited list, with hf_sort_configured
    // marking an explicit choice. A chest without an explicit choice accepts
    // the items it already holds.
    internal static class ChestSortRules
    {
        private const char Separator = '|';

        internal static void Register(Container container)
        {
            ZNetView nview = container?.m_nview;
            // Settler inventories and chests without a valid network view get no sorting RPC.
            if (nview == null || !nview.IsValid() || container is SettlerInventory)
            {
                return;
            }

            nview.Register<long, string>("hf_SetChestSort", (sender, requesterId, payload) => Receive(container, sender, requesterId, payload));
        }

        internal static bool IsConfigured(Container container)
        {
            return TryGetZdo(container, out ZDO zdo) && zdo.GetBool("hf_sort_configured", false);
        }

        internal static HashSet<string> ReadItems(Container container)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.Ordinal);
            if (!TryGetZdo(container, out ZDO zdo))
            {
                return result;
            }

            // Empty entries are dropped, so an empty stored string gives an empty set and "a||b"
            // gives {a, b}.
            foreach (string name in zdo.GetString("hf_sort_items", string.Empty).Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries))
            {
                result.Add(name);
            }

            return result;
        }

        internal static bool Accepts(Container container, string sharedName)
        {
            if (container == null || string.IsNullOrEmpty(sharedName))
            {
                return false;
            }

            if (IsConfigured(container))
            {
                // An explicit choice with no names accepts nothing.
                return ReadItems(container).Contains(sharedName);
            }

            Inventory inventory = container.GetInventory();
            // Auto mode accepts a name only if at least one stack with that shared name is already
            // inside; an empty chest accepts nothing.
            return inventory != null && inventory.GetAllItems().Any(item => item != null && item.m_shared.m_name == sharedName);
        }

        internal static bool IsSortable(ItemDrop.ItemData item)
        {
            // Quest items and items without shared data are never sortable; of the rest only
            // materials, consumables, trophies and fish are.
            if (item?.m_shared == null || item.m_shared.m_questItem)
            {
                return false;
            }

            ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Material
                || type == ItemDrop.ItemData.ItemType.Consumable
                || type == ItemDrop.ItemData.ItemType.Trophy
                || type == ItemDrop.ItemData.ItemType.Fish;
        }

        internal static void RequestSet(Container container, IEnumerable<string> items, bool configured)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !CanConfigure(container, player.GetPlayerID()))
            {
                return;
            }

            // Empty names and names holding the separator are dropped, duplicates removed and the
            // rest ordered: {"b", "a", "a"} becomes "1|a|b", and an empty list becomes "1|". Auto
            // mode sends "0".
            string payload = configured
                ? "1|" + string.Join(Separator.ToString(), items.Where(name => !string.IsNullOrEmpty(name) && name.IndexOf(Separator) < 0).Distinct().OrderBy(name => name))
                : "0";

            if (!container.m_nview.IsOwner())
            {
                container.m_nview.ClaimOwnership();
            }

            // The player id travels with the RPC so Receive can authenticate the sender against
            // it.
            container.m_nview.InvokeRPC("hf_SetChestSort", player.GetPlayerID(), payload);
        }

        internal static bool IsStationaryPlayerChest(Container container)
        {
            // Rejects settler inventories, inactive or unnetworked chests, and anything riding on
            // a wagon, ship or cart.
            if (container == null
                || container is SettlerInventory
                || !container.gameObject.activeInHierarchy
                || container.m_nview == null
                || !container.m_nview.IsValid()
                || container.m_wagon != null
                || container.GetComponentInParent<Ship>() != null
                || container.GetComponentInParent<Vagon>() != null)
            {
                return false;
            }

            Piece piece = container.GetComponent<Piece>() ?? container.GetComponentInParent<Piece>();
            // The piece may be on the chest or a parent; only pieces placed by a player count.
            return piece != null && piece.IsPlacedByPlayer();
        }

        internal static bool CanConfigure(Container container, long playerId)
        {
            // Needs a real player id, a stationary player chest not open by anyone, container
            // access and ward access at the chest's position.
            return playerId != 0L
                && IsStationaryPlayerChest(container)
                && !ContainerInUse(container)
                && container.CheckAccess(playerId)
                && PrivateArea.CheckAccess(container.transform.position, 0f, false, false);
        }

        private static void Receive(Container container, long sender, long requesterId, string payload)
        {
            if (container == null
                || container.m_nview == null
                || !container.m_nview.IsValid()
                || requesterId == 0L
                || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "chest sorting change")
                || !IsStationaryPlayerChest(container)
                || !container.CheckAccess(requesterId)
                || string.IsNullOrEmpty(payload))
            {
                return;
            }

            // Only the owner writes the ZDO; if ownership cannot be taken here the request is
            // dropped.
            if (!container.m_nview.IsOwner())
            {
                container.m_nview.ClaimOwnership();
                if (!container.m_nview.IsOwner())
                {
                    return;
                }
            }

            // "1|a|b" stores configured true with "a|b"; "1|" stores configured true with no
            // names; "0" or any other payload stores configured false and clears the names.
            bool configured = payload.StartsWith("1|", StringComparison.Ordinal);
            string itemList = configured && payload.Length > 2 ? payload.Substring(2) : string.Empty;
            ZDO zdo = container.m_nview.GetZDO();
            zdo.Set("hf_sort_configured", configured);
            zdo.Set("hf_sort_items", itemList);
            Jotunn.Logger.LogInfo($"Hearthfolk[sorting]: chest {zdo.m_uid} configured={configured} "
                + $"items=[{itemList}] persisted");
        }

        private static bool TryGetZdo(Container container, out ZDO zdo)
        {
            zdo = null;
            if (container == null || container.m_nview == null || !container.m_nview.IsValid())
            {
                return false;
            }

            zdo = container.m_nview.GetZDO();
            return zdo != null;
        }

        private static bool ContainerInUse(Container container)
        {
            // In use either locally or by the ZDO's in-use flag, which covers the chest being open
            // on another client.
            return container.IsInUse()
                || container.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }
    }
}
