/*
 * Lyngbakr's body, the component on his prefab: loaded near a player, it follows the pose his ZDO's
 * clock gives (and advances that clock on a client that owns his ZDO), carries all that is on his
 * back under PieceRoot, builds his deck from the seed on his ZDO, attaches pieces the local player
 * places on him, and moors boats left alongside.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Lyngbakr
{
    internal class LyngbakrBody : MonoBehaviour
    {
        /// <summary>The body loaded on this machine; null when it isn't loaded here.</summary>
        internal static LyngbakrBody Instance;

        // his deck's outline: an ellipse this long and wide, around his origin
        internal const float HalfLength = 90f;
        internal const float HalfWidth = 55f;

        internal Rigidbody Body;
        internal Transform PieceRoot;

        private ZNetView _nview;
        private int _deckSeed;
        private float _second;
        // a client's own pace and clock reading for the writer's part of WorldRunner.ServerSync
        private float _sync;
        private float _lastClock = -1f;
        // loaded objects already looked at, so each is judged once for attaching
        private readonly HashSet<ZNetView> _seen = new HashSet<ZNetView>();

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            Body = GetComponent<Rigidbody>();
            Body.isKinematic = true;
            PieceRoot = new GameObject("PieceRoot").transform;
            PieceRoot.SetParent(transform, false);
            Instance = this;
        }

        private void Start()
        {
            Follow();
            RebuildDeck();
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
                // A scout run started on this body ends with it, without its finally block.
                WorldSettings.ScoutSeed = null;
                DeckTerrain.Scouting = false;
            }
        }

        private void Update()
        {
            ZDO zdo = _nview.GetZDO();
            if (zdo == null)
            {
                return;
            }
            // while a client owns his ZDO the server may not write it, so that client writes it
            if (!ZNet.instance.IsServer() && (_sync -= Time.deltaTime) <= 0f)
            {
                _sync = 2f;
                if (Motion.MayWrite(zdo))
                {
                    WorldSettings.Publish(zdo);
                }
                Motion.Tick(zdo, ref _lastClock);
                Motion.Pose(zdo, out Vector3 pos, out Quaternion rot);
                if (Motion.MayWrite(zdo, pos) && (zdo.GetPosition() - pos).sqrMagnitude > 1f)
                {
                    zdo.SetPosition(pos);
                    zdo.SetRotation(rot);
                }
            }
            Follow();
            // lyng_seed from another machine; a scout run shows its own seeds meanwhile
            if (!DeckTerrain.Scouting && WorldSettings.DeckSeed(zdo) != _deckSeed)
            {
                RebuildDeck();
            }
            AttachLoaded();
            if ((_second -= Time.deltaTime) > 0f)
            {
                return;
            }
            _second = 1f;
            Moor();
            if (zdo.IsOwner())
            {
                DeckAnimals.Tick(this);
            }
        }

        // his transform and kinematic body where his clock says he is
        private void Follow()
        {
            ZDO zdo = _nview.GetZDO();
            if (zdo == null)
            {
                return;
            }
            Motion.Pose(zdo, out Vector3 pos, out Quaternion rot);
            transform.position = pos;
            transform.rotation = rot;
            Body.position = pos;
            Body.rotation = rot;
        }

        /// <summary>Replaces the deck by one built from the scout seed or his ZDO's seed; all that is
        /// under PieceRoot stays.</summary>
        internal void RebuildDeck()
        {
            ZDO zdo = _nview.GetZDO();
            if (zdo == null)
            {
                return;
            }
            _deckSeed = WorldSettings.DeckSeed(zdo);
            if (DeckTerrain.Instance != null && DeckTerrain.Instance.transform.IsChildOf(transform))
            {
                Destroy(DeckTerrain.Instance.gameObject);
            }
            GameObject deck = new GameObject("Deck");
            deck.transform.SetParent(transform, false);
            deck.AddComponent<DeckTerrain>().Build(WorldSettings.ScoutSeed ?? _deckSeed, zdo);
        }

        /// <summary>Whether p, in his frame, lies within his deck's outline grown by margin, and
        /// within height of his origin.</summary>
        internal bool NearFootprint(Vector3 p, float margin = 0f, float height = 50f)
        {
            Vector3 local = transform.InverseTransformPoint(p);
            float x = local.x / (HalfWidth + margin);
            float z = local.z / (HalfLength + margin);
            return x * x + z * z <= 1f && Mathf.Abs(local.y) <= height;
        }

        /// <summary>A rock on his back gets the local triplanar shader, when there is one, so its
        /// texture doesn't slide as he moves.</summary>
        internal static void LocalTriplanar(GameObject rock)
        {
            Shader shader = DeckLook.LocalTriplanarShader;
            if (shader == null)
            {
                return;
            }
            foreach (Renderer r in rock.GetComponentsInChildren<Renderer>(true))
            {
                foreach (Material m in r.materials)
                {
                    m.shader = shader;
                }
            }
        }

        // puts loaded attached objects at their place on him, and attaches what the local player
        // has just built on him
        private void AttachLoaded()
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null)
            {
                return;
            }
            _seen.RemoveWhere(v => v == null);
            foreach (ZNetView view in WorldRunner.SceneInstances(scene).Values)
            {
                if (view == null || view.GetZDO() == null || view.transform.parent == PieceRoot)
                {
                    continue;
                }
                ZDO z = view.GetZDO();
                bool fresh = _seen.Add(view);
                if (z.GetInt("lyng_attached", 0) == 1)
                {
                    Place(view, z);
                }
                else if (fresh && IsNewBuild(view, z) && NearFootprint(view.transform.position, 2f, 60f))
                {
                    Attach(view, z);
                }
            }
        }

        // a piece this machine has just made that was never on him or taken off him
        private static bool IsNewBuild(ZNetView view, ZDO z) =>
            z.IsOwner() && z.GetInt("lyng_attached", -1) == -1 && z.GetInt("lyng_moored", -1) == -1 &&
            view.GetComponent<Piece>() != null && view.GetComponent<Ship>() == null;

        private void Place(ZNetView view, ZDO z)
        {
            view.transform.SetParent(PieceRoot, false);
            view.transform.localPosition = z.GetVec3("lyng_lpos", Vector3.zero);
            view.transform.localRotation = Quaternion.Euler(z.GetVec3("lyng_lrot", Vector3.zero));
            if (view.GetComponent<Rigidbody>() is Rigidbody rb)
            {
                rb.isKinematic = true;
            }
            if (view.GetComponent<MineRock5>() != null)
            {
                LocalTriplanar(view.gameObject);
            }
        }

        private void Attach(ZNetView view, ZDO z)
        {
            view.transform.SetParent(PieceRoot, true);
            z.Set("lyng_attached", 1);
            z.Set("lyng_lpos", view.transform.localPosition);
            z.Set("lyng_lrot", view.transform.localEulerAngles);
            LyngbakrPlugin.Log.LogInfo($"{Utils.GetPrefabName(view.gameObject)} built on Lyngbakr at {view.transform.localPosition}");
            if (view.GetComponent<TeleportWorld>() != null)
            {
                WorldRunner.RequestScan();
            }
        }

        // boats owned here with nobody aboard, lying alongside him, are moored and kept alongside;
        // a moored boat sailed away with a player aboard is cast off
        private void Moor()
        {
            if (ZNetScene.instance == null)
            {
                return;
            }
            foreach (ZNetView view in WorldRunner.SceneInstances(ZNetScene.instance).Values)
            {
                Ship ship = view != null ? view.GetComponent<Ship>() : null;
                ZDO z = ship != null ? view.GetZDO() : null;
                Rigidbody rb = ship != null ? ship.GetComponent<Rigidbody>() : null;
                if (z == null || rb == null || !z.IsOwner())
                {
                    continue;
                }
                if (z.GetInt("lyng_moored", 0) == 1)
                {
                    Vector3 want = transform.TransformPoint(z.GetVec3("lyng_moor_lpos", Vector3.zero));
                    if (!ship.HasPlayerOnboard())
                    {
                        rb.position = want;
                        rb.rotation = transform.rotation * Quaternion.Euler(z.GetVec3("lyng_moor_lrot", Vector3.zero));
                        rb.linearVelocity = Vector3.zero;
                    }
                    else if (new Vector2(want.x - rb.position.x, want.z - rb.position.z).magnitude > 20f)
                    {
                        z.Set("lyng_moored", 0);
                        LyngbakrPlugin.Log.LogInfo("A boat cast off from Lyngbakr");
                    }
                }
                else if (!ship.HasPlayerOnboard() && NearFootprint(rb.position, 25f, 30f) && !NearFootprint(rb.position, -5f, 30f))
                {
                    z.Set("lyng_moored", 1);
                    z.Set("lyng_moor_lpos", transform.InverseTransformPoint(rb.position));
                    z.Set("lyng_moor_lrot", (Quaternion.Inverse(transform.rotation) * rb.rotation).eulerAngles);
                    LyngbakrPlugin.Log.LogInfo("A boat is moored alongside Lyngbakr");
                }
            }
        }
    }
}
