/*
 * Keeps minimap pins in step with live work banners and settlers, refreshing once a second. Each
 * valid owner gets a pin on first sight, and the pin is then moved and renamed in place. Pins
 * whose owner object has been destroyed are removed after each refresh. Pins exist only in this
 * component's dictionary, keyed by the owning component, and are all removed when the component is
 * destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hearthfolk
{
    // Local map pins for work banners and settlers; they are not saved.
    internal sealed class MapPins : MonoBehaviour
    {
        private const float UpdateInterval = 1f;
        /// <summary>
        /// Holds one pin per owner. Looking up the existing entry keeps each update from adding a
        /// duplicate pin.
        /// </summary>
        private readonly Dictionary<Component, Minimap.PinData> _pins = new Dictionary<Component, Minimap.PinData>();
        /// <summary>
        /// Scratch list reused on every prune, because entries cannot be removed from _pins while
        /// it is being enumerated.
        /// </summary>
        private readonly List<Component> _stale = new List<Component>();
        private float _next;

        private void Update()
        {
            if (Time.time < _next || Minimap.instance == null) return;
            _next = Time.time + UpdateInterval;

            foreach (WorkBanner banner in WorkBanner.Instances)
            {
                if (banner != null && banner.IsValid)
                    Sync(banner, banner.Position, Minimap.PinType.Icon2, banner.LocalizedName);
            }
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler != null && settler.IsValidSettler)
                    Sync(settler, settler.transform.position, Minimap.PinType.Player, settler.PanelName);
            }
            PruneStale();
        }

        private void Sync(Component owner, Vector3 position, Minimap.PinType type, string name)
        {
            Minimap.PinData pin;
            if (_pins.TryGetValue(owner, out pin))
            {
                pin.m_pos = position;
                pin.m_name = name;
                return;
            }
            _pins[owner] = Minimap.instance.AddPin(position, type, name, false, false, 0L,
                default(Splatform.PlatformUserID));
        }

        private void PruneStale()
        {
            _stale.Clear();
            foreach (KeyValuePair<Component, Minimap.PinData> pin in _pins)
            {
                // A destroyed Unity object compares equal to null, so this catches owners that
                // were destroyed. An owner that still exists but is no longer valid keeps its last
                // pin.
                if (pin.Key == null) _stale.Add(pin.Key);
            }
            foreach (Component owner in _stale)
            {
                if (Minimap.instance != null && _pins[owner] != null)
                    Minimap.instance.RemovePin(_pins[owner]);
                _pins.Remove(owner);
            }
        }

        private void OnDestroy()
        {
            if (Minimap.instance == null) return;
            foreach (Minimap.PinData pin in _pins.Values)
            {
                if (pin != null) Minimap.instance.RemovePin(pin);
            }
            _pins.Clear();
        }
    }
}
