/*
 * The ground of Lyngbakr's back, built from a seed: a heightmap of landforms on his outline, a biome
 * per cell, and scenery from the game's vegetation table scattered by those biomes. The same seed
 * always gives the same deck and the same scenery. Scenery objects are networked objects attached
 * to him; the owner of his ZDO scatters them once per deck signature.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Lyngbakr
{
    internal class DeckTerrain : MonoBehaviour
    {
        internal static DeckTerrain Instance;
        /// <summary>True while lyng_scout runs: nothing is created or sent.</summary>
        internal static bool Scouting;

        private const string KeySignature = "lyng_scenery_sig";
        private const int Width = 64;       // cells a side
        private const float Scale = 3f;     // metres a cell
        private const float ZoneArea = 64f * 64f;

        internal Heightmap Hmap;
        /// <summary>Each biome's share of the deck, in percent.</summary>
        internal readonly Dictionary<Heightmap.Biome, float> BiomeShare = new Dictionary<Heightmap.Biome, float>();
        internal string Signature { get; private set; }

        private int _seed;
        private ZDO _lyng;
        private Transform _pieceRoot;
        private float[] _heights;
        private Heightmap.Biome[] _biomes;  // per cell; None off his outline or under water
        private bool _populating;

        internal void Build(int seed, ZDO lyng)
        {
            Instance = this;
            _seed = seed;
            _lyng = lyng;
            _pieceRoot = GetComponentInParent<LyngbakrBody>().PieceRoot;
            Signature = $"deck {seed}";
            var rng = new System.Random(seed);
            float hx = (float)rng.NextDouble() * 1000f, hz = (float)rng.NextDouble() * 1000f;
            float bx = (float)rng.NextDouble() * 1000f, bz = (float)rng.NextDouble() * 1000f;
            float hills = 4f + (float)rng.NextDouble() * 10f;

            // landforms: a dome along his back with hills drawn from the seed, under water off it
            int n = Width + 1;
            _heights = new float[n * n];
            var vertices = new Vector3[n * n];
            for (int z = 0; z < n; z++)
            {
                for (int x = 0; x < n; x++)
                {
                    Vector2 l = Local(x, z);
                    float r2 = Outline(l);
                    _heights[z * n + x] = r2 > 1f
                        ? -6f - 10f * (Mathf.Sqrt(r2) - 1f)
                        : Mathf.Lerp(-1f, 8f, Mathf.Sqrt(1f - r2))
                          + (Mathf.PerlinNoise(hx + l.x * 0.03f, hz + l.y * 0.03f) - 0.3f) * hills * (1f - r2);
                    vertices[z * n + x] = new Vector3(l.x, _heights[z * n + x], l.y);
                }
            }

            // biomes: bands of a noise field, each biome's band as wide as the seed says
            Heightmap.Biome[] kinds = { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
                Heightmap.Biome.Plains, Heightmap.Biome.Mistlands };
            kinds = kinds.OrderBy(_ => rng.Next()).ToArray();
            float[] weights = kinds.Select(_ => 0.15f + (float)rng.NextDouble()).ToArray();
            _biomes = new Heightmap.Biome[Width * Width];
            var land = new List<int>();
            for (int z = 0; z < Width; z++)
            {
                for (int x = 0; x < Width; x++)
                {
                    if (CellHeight(x, z) > 0.5f && Outline(Local(x + 0.5f, z + 0.5f)) <= 1f)
                    {
                        land.Add(z * Width + x);
                    }
                }
            }
            var ranked = land.OrderBy(i => Mathf.PerlinNoise(bx + (i % Width) * 0.07f, bz + (i / Width) * 0.07f)).ToList();
            float total = weights.Sum(), upTo = 0f;
            int next = 0;
            for (int k = 0; k < kinds.Length; k++)
            {
                upTo += weights[k] / total;
                int end = k == kinds.Length - 1 ? ranked.Count : Mathf.RoundToInt(upTo * ranked.Count);
                for (; next < end; next++)
                {
                    _biomes[ranked[next]] = kinds[k];
                }
            }
            // the highest ground is mountain
            foreach (int i in land.Where(i => CellHeight(i % Width, i / Width) > 12f))
            {
                _biomes[i] = Heightmap.Biome.Mountain;
            }
            BiomeShare.Clear();
            foreach (var g in land.GroupBy(i => _biomes[i]))
            {
                BiomeShare[g.Key] = 100f * g.Count() / land.Count;
            }

            Hmap = gameObject.AddComponent<Heightmap>();
            Hmap.m_width = Width;
            Hmap.m_scale = Scale;
            Hmap.m_heights = _heights;
            Heightmap vanilla = ZoneSystem.instance != null && ZoneSystem.instance.m_zonePrefab != null
                ? ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true) : null;
            Hmap.m_material = DeckLook.MakeMaterial(vanilla != null ? vanilla.m_material : null);
            // his body's collider follows the deck's ground: ground for ray tests, hits and support
            var triangles = new int[Width * Width * 6];
            for (int z = 0; z < Width; z++)
            {
                for (int x = 0; x < Width; x++)
                {
                    int t = (z * Width + x) * 6, v = z * n + x;
                    triangles[t] = v;
                    triangles[t + 1] = v + n;
                    triangles[t + 2] = v + 1;
                    triangles[t + 3] = v + 1;
                    triangles[t + 4] = v + n;
                    triangles[t + 5] = v + n + 1;
                }
            }
            gameObject.AddComponent<MeshCollider>().sharedMesh = new Mesh { vertices = vertices, triangles = triangles };
        }

        private void Update()
        {
            // the owner of his ZDO scatters a deck whose signature his ZDO doesn't hold yet, once
            if (!_populating && !Scouting && _lyng != null && _lyng.IsOwner() && _lyng.GetString(KeySignature, "") != Signature)
            {
                StartCoroutine(Populate(Signature, new Dictionary<string, int>()));
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>Scatters the scenery of the game's vegetation table by the deck's biomes, the same
        /// for the same signature, counting each prefab name; while scouting it only counts.</summary>
        internal IEnumerator Populate(string signature, Dictionary<string, int> counts)
        {
            List<ZoneSystem.ZoneVegetation> table = ZoneSystem.instance != null ? ZoneSystem.instance.m_vegetation : null;
            if (table == null)
            {
                yield break;
            }
            bool create = !Scouting;
            _populating = create;
            var rng = new System.Random(signature.GetStableHashCode());
            int made = 0;
            foreach (ZoneSystem.ZoneVegetation veg in table)
            {
                if (!veg.m_enable || veg.m_prefab == null)
                {
                    continue;
                }
                var cells = new List<int>();
                for (int i = 0; i < _biomes.Length; i++)
                {
                    if ((_biomes[i] & veg.m_biome) != 0)
                    {
                        cells.Add(i);
                    }
                }
                float zones = cells.Count * Scale * Scale / ZoneArea;
                int count = Mathf.RoundToInt(Mathf.Lerp(veg.m_min, veg.m_max, (float)rng.NextDouble()) * zones);
                for (int k = 0; k < count && cells.Count > 0; k++)
                {
                    int cell = cells[rng.Next(cells.Count)];
                    float x = cell % Width + (float)rng.NextDouble(), z = cell / Width + (float)rng.NextDouble();
                    Vector2 l = Local(x, z);
                    Vector3 local = new Vector3(l.x, HeightAt(l), l.y);
                    float yaw = (float)rng.NextDouble() * 360f;
                    string name = veg.m_prefab.name;
                    counts[name] = counts.TryGetValue(name, out int c) ? c + 1 : 1;
                    if (create)
                    {
                        Spawn(veg.m_prefab, local, yaw);
                        if (++made % 10 == 0)
                        {
                            yield return null;
                        }
                    }
                }
            }
            if (create)
            {
                _lyng?.Set(KeySignature, signature);
                _populating = false;
                LyngbakrPlugin.Log.LogInfo($"Scattered {made} trees and rocks on Lyngbakr's back ({signature})");
            }
        }

        private void Spawn(GameObject prefab, Vector3 local, float yaw)
        {
            GameObject go = Instantiate(prefab, _pieceRoot.TransformPoint(local), _pieceRoot.rotation * Quaternion.Euler(0f, yaw, 0f));
            ZDO z = go.GetComponent<ZNetView>()?.GetZDO();
            if (z != null)
            {
                z.Set("lyng_attached", 1);
                z.Set("lyng_scenery_obj", 1);
                z.Set("lyng_lpos", local);
                z.Set("lyng_lrot", new Vector3(0f, yaw, 0f));
            }
            go.transform.SetParent(_pieceRoot, false);
            go.transform.localPosition = local;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>Removes the scenery objects; player builds and plantings stay.</summary>
        internal void ClearForReseed()
        {
            StopAllCoroutines();
            _populating = false;
            int removed = 0;
            foreach (ZDO z in WorldRunner.ObjectsById(ZDOMan.instance).Values.Where(z => z.GetInt("lyng_scenery_obj", 0) == 1).ToList())
            {
                ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                z.SetOwner(ZDOMan.GetSessionID());
                if (view != null)
                {
                    ZNetScene.instance.Destroy(view.gameObject);
                }
                else
                {
                    ZDOMan.instance.DestroyZDO(z);
                }
                removed++;
            }
            _lyng?.Set(KeySignature, "");
            LyngbakrPlugin.Log.LogInfo($"Removed {removed} trees and rocks from Lyngbakr's back");
        }

        /// <summary>Removes the scenery objects and scatters them again.</summary>
        internal void RegenerateScenery()
        {
            ClearForReseed();
            StartCoroutine(Populate(Signature, new Dictionary<string, int>()));
        }

        /// <summary>A random point of dry ground on the deck, in world space.</summary>
        internal bool RandomGroundPoint(out Vector3 point, out Vector3 normal)
        {
            for (int tries = 0; tries < 20; tries++)
            {
                int cell = UnityEngine.Random.Range(0, _biomes.Length);
                if (_biomes[cell] == Heightmap.Biome.None)
                {
                    continue;
                }
                Vector2 l = Local(cell % Width + UnityEngine.Random.value, cell / Width + UnityEngine.Random.value);
                return GroundAt(transform.TransformPoint(new Vector3(l.x, 0f, l.y)), out point, out normal);
            }
            point = normal = Vector3.zero;
            return false;
        }

        internal Heightmap.Biome BiomeAt(Vector3 point)
        {
            Vector3 l = transform.InverseTransformPoint(point);
            int x = Mathf.FloorToInt(l.x / Scale + Width / 2f), z = Mathf.FloorToInt(l.z / Scale + Width / 2f);
            return x < 0 || z < 0 || x >= Width || z >= Width ? Heightmap.Biome.None : _biomes[z * Width + x];
        }

        /// <summary>The deck's ground under a world point, with its normal; false off the deck.</summary>
        internal bool GroundAt(Vector3 at, out Vector3 point, out Vector3 normal)
        {
            Vector3 l = transform.InverseTransformPoint(at);
            Vector2 l2 = new Vector2(l.x, l.z);
            point = normal = Vector3.zero;
            if (Outline(l2) > 1f)
            {
                return false;
            }
            float h = HeightAt(l2);
            Vector3 n = new Vector3(HeightAt(l2 - Vector2.right) - HeightAt(l2 + Vector2.right), 2f,
                HeightAt(l2 - Vector2.up) - HeightAt(l2 + Vector2.up)).normalized;
            point = transform.TransformPoint(new Vector3(l.x, h, l.z));
            normal = transform.TransformDirection(n);
            return true;
        }

        // where on his outline a local point lies: 1 on the edge
        private static float Outline(Vector2 l)
        {
            float x = l.x / LyngbakrBody.HalfWidth, z = l.y / LyngbakrBody.HalfLength;
            return x * x + z * z;
        }

        private static Vector2 Local(float x, float z) => new Vector2((x - Width / 2f) * Scale, (z - Width / 2f) * Scale);

        private float CellHeight(int x, int z) => HeightAt(Local(x + 0.5f, z + 0.5f));

        private float HeightAt(Vector2 l)
        {
            int n = Width + 1;
            float gx = Mathf.Clamp(l.x / Scale + Width / 2f, 0f, Width - 0.001f);
            float gz = Mathf.Clamp(l.y / Scale + Width / 2f, 0f, Width - 0.001f);
            int x = (int)gx, z = (int)gz;
            float tx = gx - x, tz = gz - z;
            float a = Mathf.Lerp(_heights[z * n + x], _heights[z * n + x + 1], tx);
            float b = Mathf.Lerp(_heights[(z + 1) * n + x], _heights[(z + 1) * n + x + 1], tx);
            return Mathf.Lerp(a, b, tz);
        }
    }
}
