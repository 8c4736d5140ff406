// Stand-in for the game: small helpers (Utils) - prefab names of instances and the stable string
// hash every prefab and data key is filed under.
using UnityEngine;

public static partial class Utils
{
    public static string GetPrefabName(GameObject gameObject) => gameObject.name.Replace("(Clone)", "").Trim();

    // The same in every run and process (FNV-1a).
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            uint h = 2166136261u;
            foreach (char c in s ?? "")
            {
                h = (h ^ (byte)c) * 16777619u;
                h = (h ^ (byte)(c >> 8)) * 16777619u;
            }
            return (int)h;
        }
    }
}
