/*
 * Removes a retired building on the client that owns it. It first waits while any of three worker
 * slots still points at the building, then empties the container, refunds the cost if flagged, and
 * destroys the networked object.
 */
using System;
using UnityEngine;

namespace Hearthfolk
{
    // Placeholder for a retired structure type. Once owned it removes itself, releasing any stored
    // items and, when flagged, refunding its build requirements.
    internal sealed class LegacyBuildingCleanup : MonoBehaviour
    {
        [SerializeField] internal bool RefundOnRemoval;

        private static readonly string[] WorkerKeys =
        {
            "hf_building_worker_0", "hf_building_worker_1", "hf_building_worker_2"
        };

        private ZNetView _nview;
        private Container _container;
        /// <summary>
        /// Counts deferred retries. After 15 of them, spaced two seconds apart (about 30 seconds),
        /// removal goes ahead even if a worker still points here.
        /// </summary>
        private int _attempts;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _container = GetComponent<Container>();
        }

        /// <summary>
        /// Runs once. A client that is not the owner at this point returns early and schedules no
        /// retry.
        /// </summary>
        private void Start() => TryRemove();

        private void TryRemove()
        {
            // Only the ZDO owner removes the structure, so the destroy is issued from one client.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNetScene.instance == null)
                return;

            // While a worker still points at this structure, retry a limited number of times before
            // removing it anyway.
            ZDO zdo = _nview.GetZDO();
            foreach (string key in WorkerKeys)
            {
                ZDOID workerId = zdo.GetZDOID(key);
                if (workerId == ZDOID.None || ZDOMan.instance == null) continue;
                ZDO worker = ZDOMan.instance.GetZDO(workerId);
                // A slot blocks removal only if the worker it names still exists and that worker's
                // hf_workstation field holds this structure's id. Empty slots and missing workers
                // are skipped.
                if (_attempts < 15 && worker != null &&
                    worker.GetZDOID("hf_workstation") == zdo.m_uid)
                {
                    _attempts++;
                    Invoke(nameof(TryRemove), 2f);
                    return;
                }
            }

            if (_container != null && _container.GetInventory().NrOfItems() > 0)
                _container.OnDestroyed();
            if (RefundOnRemoval)
            {
                // A failed refund is caught and logged, so the structure is still destroyed below.
                try { GetComponent<Piece>()?.DropResources(null); }
                catch (Exception e) { Jotunn.Logger.LogWarning("Hearthfolk: refund for " + gameObject.name + " failed: " + e.Message); }
            }

            Jotunn.Logger.LogInfo("Hearthfolk: removing retired structure " + gameObject.name + ".");
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
