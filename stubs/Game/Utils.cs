// Plain stand-in for the game's small helpers (Utils, StringExtensionMethods), written from Hearthfolk's calls.
using UnityEngine;

public static class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // The prefab's name: the object's name without the "(Clone)" that Instantiate adds.
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static class StringExtensionMethods
{
    // FNV-1a: the same value on every run and machine, unlike string.GetHashCode.
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in s)
            {
                hash ^= c;
                hash *= 16777619;
            }
            return (int)hash;
        }
    }
}
