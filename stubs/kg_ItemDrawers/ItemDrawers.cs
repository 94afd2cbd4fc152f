// Plain stand-in for the ItemDrawers plug-in's API, written from Hearthfolk's calls (ItemDrawerBridge's reflection).
using System.Collections.Generic;
using UnityEngine;

namespace kg_ItemDrawers
{
    /// <summary>A placed item drawer. It holds one item kind, kept on its ZNetView's ZDO as "Prefab", "Amount" and
    /// "Quality"; the object it sits on carries the ZNetView.</summary>
    public class DrawerComponent : MonoBehaviour
    {
    }
}

namespace API
{
    public static class ItemDrawers_API
    {
        /// <summary>A handle on one drawer: its view, what it held when found, and the changes it makes to its ZDO.
        /// </summary>
        public class Drawer
        {
            private readonly ZNetView _znv;
            public string Prefab;
            public int Amount;
            public int Quality;

            internal Drawer(ZNetView znv)
            {
                _znv = znv;
                ZDO zdo = znv.GetZDO();
                Prefab = zdo.GetString("Prefab", "");
                Amount = zdo.GetInt("Amount", 0);
                Quality = zdo.GetInt("Quality", 1);
            }

            /// <summary>Puts items of the drawer's own kind in: the amount grows and the quality is the one given.</summary>
            public void Add(int amount, int quality)
            {
                if (amount <= 0 || !_znv || !_znv.IsValid()) return;
                ZDO zdo = _znv.GetZDO();
                Amount = zdo.GetInt("Amount", 0) + amount;
                Quality = quality;
                zdo.Set("Amount", Amount);
                zdo.Set("Quality", Quality);
            }

            /// <summary>Takes items out: only the amount falls, at most to zero. The caller takes the items itself;
            /// the drawer keeps its kind.</summary>
            public void Remove(int amount)
            {
                if (amount <= 0 || !_znv || !_znv.IsValid()) return;
                ZDO zdo = _znv.GetZDO();
                Amount = Mathf.Max(0, zdo.GetInt("Amount", 0) - amount);
                zdo.Set("Amount", Amount);
            }
        }

        /// <summary>The drawers whose object lies within range of the point.</summary>
        public static List<Drawer> AllDrawersInRange(Vector3 point, float range)
        {
            var drawers = new List<Drawer>();
            foreach (var component in Object.FindObjectsByType<kg_ItemDrawers.DrawerComponent>(FindObjectsSortMode.None))
            {
                ZNetView view = component.GetComponent<ZNetView>();
                if (view == null || !view.IsValid() || Vector3.Distance(component.transform.position, point) > range) continue;
                drawers.Add(new Drawer(view));
            }
            return drawers;
        }
    }
}
