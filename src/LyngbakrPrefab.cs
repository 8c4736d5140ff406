/*
 * The "Lyngbakr" prefab, added to the scene's prefab tables when ZNetScene wakes, so that
 * Instantiate makes his ZDO and ZNetScene loads his body near a player.
 */
using HarmonyLib;
using UnityEngine;

namespace Lyngbakr
{
    internal static class LyngbakrPrefab
    {
        internal const string Name = "Lyngbakr";
        // his origin's height over the water level
        internal const float FloatOffset = 2f;

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Register
        {
            private static void Postfix(ZNetScene __instance)
            {
                // An inactive holder keeps the prefab's components asleep until it is instantiated.
                GameObject holder = new GameObject("LyngbakrPrefabs");
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                GameObject prefab = new GameObject(Name);
                prefab.transform.SetParent(holder.transform, false);
                prefab.AddComponent<ZNetView>().m_persistent = true;
                prefab.AddComponent<Rigidbody>().isKinematic = true;
                prefab.AddComponent<LyngbakrBody>();
                __instance.m_prefabs.Add(prefab);
                __instance.m_namedPrefabs[Name.GetStableHashCode()] = prefab;
            }
        }
    }
}
