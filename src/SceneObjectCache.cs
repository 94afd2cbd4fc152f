/*
 * Caches scene-wide object lookups per type: a generic nested class keeps one array and expiry per
 * T, and Get rescans only when that entry is new or expired.
 */
using System;
using UnityEngine;

namespace Hearthfolk
{
    internal static class SceneObjectCache
    {
        internal static T[] Get<T>(float maxAge = 1f) where T : UnityEngine.Object
        {
            float now = Time.unscaledTime;
            if (!Entry<T>.Initialized || now >= Entry<T>.ExpiresAt)
            {
                Entry<T>.Items = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
                // The expiry comes from the maxAge of the call that rescans, floored at 0.1 s.
                Entry<T>.ExpiresAt = now + Mathf.Max(0.1f, maxAge);
                Entry<T>.Initialized = true;
            }
            return Entry<T>.Items;
        }

        private static class Entry<T> where T : UnityEngine.Object
        {
            internal static T[] Items = Array.Empty<T>();
            internal static float ExpiresAt;
            internal static bool Initialized;
        }
    }
}
