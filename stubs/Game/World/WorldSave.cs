// Stand-in for the game: the world save. One binary file <gameDir>/worlds/<world>.db holds the
// world uid, net time, seed, global keys and the saved ZDOs chunk by chunk. Saving replaces the
// stored entry of every chunk ZDOMan.GetSaveClonePerChunk returns and keeps the others as they
// were stored. Loading brings every stored copy back; a copy whose id is already taken (an old
// entry of an object that moved) comes back under a new id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public static partial class WorldSave
{
    private const int Magic = 0x44575347;
    private const int Version = 1;

    private class Stored
    {
        public long WorldUID;
        public double NetTime;
        public int Seed;
        public int Generation;
        public List<string> Keys = new List<string>();
        // chunk -> (generation it was written in, encoded ZDOs)
        public Dictionary<ZoneSystem.ChunkIndex, (int gen, byte[] data)> Chunks = new Dictionary<ZoneSystem.ChunkIndex, (int, byte[])>();
    }

    public static string GetPath(string gameDir, string worldName) => Path.Combine(gameDir, "worlds", worldName + ".db");

    // Writes the world: world uid and net time of the server, seed, global keys, and the chunks
    // to save. Returns how many chunk entries were written.
    public static int Save(string gameDir, string worldName)
    {
        ZDOMan man = ZDOMan.instance ?? throw new InvalidOperationException("No ZDOMan to save");
        string path = GetPath(gameDir, worldName);
        Stored s = Read(path) ?? new Stored();
        ZNet net = ZNet.GetServer() ?? ZNet.instance;
        if (net != null)
        {
            s.WorldUID = net.GetWorldUID();
            s.NetTime = net.GetTimeSeconds();
        }
        if (WorldGenerator.instance != null) s.Seed = WorldGenerator.instance.GetSeed();
        if (ZoneSystem.instance != null) s.Keys = ZoneSystem.instance.GetGlobalKeys();
        s.Generation++;

        List<Tuple<ZoneSystem.ChunkIndex, List<ZDO>>> chunks = man.GetSaveClonePerChunk();
        ChunkSaveMapping mapping = man.GetChunkSaveMapping();
        foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> c in chunks)
        {
            s.Chunks[c.Item1] = (s.Generation, Encode(c.Item2));
            mapping.Record(c.Item1, c.Item2.Count);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string tmp = path + ".new";
        using (BinaryWriter w = new BinaryWriter(File.Create(tmp), Encoding.UTF8))
        {
            w.Write(Magic);
            w.Write(Version);
            w.Write(s.WorldUID);
            w.Write(s.NetTime);
            w.Write(s.Seed);
            w.Write(s.Generation);
            w.Write(s.Keys.Count);
            foreach (string k in s.Keys) w.Write(k);
            w.Write(s.Chunks.Count);
            foreach (KeyValuePair<ZoneSystem.ChunkIndex, (int gen, byte[] data)> e in s.Chunks)
            {
                w.Write(e.Key.m_x);
                w.Write(e.Key.m_z);
                w.Write(e.Key.m_chunkSize);
                w.Write(e.Key.m_portals);
                w.Write(e.Value.gen);
                w.Write(e.Value.data.Length);
                w.Write(e.Value.data);
            }
        }
        File.Move(tmp, path, true);
        return chunks.Count;
    }

    // Loads the world into the running session: seed (re-making the WorldGenerator if it
    // differs), world uid and net time into the server ZNet, global keys into the ZoneSystem,
    // every stored ZDO into ZDOMan (unowned), and the per-chunk counts into the chunk mapping.
    // False when there is no save.
    public static bool Load(string gameDir, string worldName)
    {
        Stored s = Read(GetPath(gameDir, worldName));
        if (s == null) return false;
        ZDOMan man = ZDOMan.instance ?? throw new InvalidOperationException("No ZDOMan to load into");
        if (WorldGenerator.instance == null || WorldGenerator.instance.GetSeed() != s.Seed) WorldGenerator.Initialize(s.Seed);
        ZNet net = ZNet.GetServer() ?? ZNet.instance;
        net?.SetWorldData(s.WorldUID, s.NetTime);
        ZoneSystem.LoadGlobalKeys(s.Keys);

        // Newest entries first, so the newest copy of an object keeps its id.
        List<KeyValuePair<ZoneSystem.ChunkIndex, (int gen, byte[] data)>> order = new List<KeyValuePair<ZoneSystem.ChunkIndex, (int, byte[])>>(s.Chunks);
        order.Sort((a, b) => b.Value.gen.CompareTo(a.Value.gen));
        ChunkSaveMapping mapping = man.GetChunkSaveMapping();
        foreach (KeyValuePair<ZoneSystem.ChunkIndex, (int gen, byte[] data)> e in order)
        {
            List<ZDO> zdos = Decode(e.Value.data);
            foreach (ZDO zdo in zdos)
            {
                if (man.GetZDO(zdo.m_uid) != null) zdo.m_uid = man.FreeID(zdo.m_uid.UserID);
                man.AddZDO(zdo);
            }
            mapping.Record(e.Key, zdos.Count);
        }
        return true;
    }

    private static Stored Read(string path)
    {
        if (!File.Exists(path)) return null;
        using BinaryReader r = new BinaryReader(File.OpenRead(path), Encoding.UTF8);
        if (r.ReadInt32() != Magic) throw new InvalidDataException($"{path} is not a world save");
        int version = r.ReadInt32();
        if (version != Version) throw new InvalidDataException($"{path}: unknown world save version {version}");
        Stored s = new Stored
        {
            WorldUID = r.ReadInt64(),
            NetTime = r.ReadDouble(),
            Seed = r.ReadInt32(),
            Generation = r.ReadInt32()
        };
        int keys = r.ReadInt32();
        for (int i = 0; i < keys; i++) s.Keys.Add(r.ReadString());
        int chunks = r.ReadInt32();
        for (int i = 0; i < chunks; i++)
        {
            ZoneSystem.ChunkIndex c = new ZoneSystem.ChunkIndex(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadBoolean());
            int gen = r.ReadInt32();
            byte[] data = r.ReadBytes(r.ReadInt32());
            s.Chunks[c] = (gen, data);
        }
        return s;
    }

    // ---- ZDO encoding ---------------------------------------------------------------------------

    private static byte[] Encode(List<ZDO> zdos)
    {
        using MemoryStream ms = new MemoryStream();
        using (BinaryWriter w = new BinaryWriter(ms, Encoding.UTF8, true))
        {
            w.Write(zdos.Count);
            foreach (ZDO z in zdos)
            {
                w.Write(z.m_uid.UserID);
                w.Write(z.m_uid.ID);
                w.Write(z.GetPrefab());
                Write(w, z.GetPosition());
                Quaternion q = z.GetRotation();
                w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w);
                w.Write(z.m_ints.Count);
                foreach (KeyValuePair<int, int> e in z.m_ints) { w.Write(e.Key); w.Write(e.Value); }
                w.Write(z.m_floats.Count);
                foreach (KeyValuePair<int, float> e in z.m_floats) { w.Write(e.Key); w.Write(e.Value); }
                w.Write(z.m_longs.Count);
                foreach (KeyValuePair<int, long> e in z.m_longs) { w.Write(e.Key); w.Write(e.Value); }
                w.Write(z.m_strings.Count);
                foreach (KeyValuePair<int, string> e in z.m_strings) { w.Write(e.Key); w.Write(e.Value); }
                w.Write(z.m_vec3s.Count);
                foreach (KeyValuePair<int, Vector3> e in z.m_vec3s) { w.Write(e.Key); Write(w, e.Value); }
                w.Write(z.m_quats.Count);
                foreach (KeyValuePair<int, Quaternion> e in z.m_quats) { w.Write(e.Key); w.Write(e.Value.x); w.Write(e.Value.y); w.Write(e.Value.z); w.Write(e.Value.w); }
                w.Write(z.m_connections.Count);
                foreach (KeyValuePair<ZDOExtraData.ConnectionType, ZDOID> e in z.m_connections)
                {
                    w.Write((int)e.Key);
                    w.Write(e.Value.UserID);
                    w.Write(e.Value.ID);
                }
            }
        }
        return ms.ToArray();
    }

    private static List<ZDO> Decode(byte[] data)
    {
        using BinaryReader r = new BinaryReader(new MemoryStream(data), Encoding.UTF8);
        int count = r.ReadInt32();
        List<ZDO> zdos = new List<ZDO>(count);
        for (int i = 0; i < count; i++)
        {
            ZDO z = new ZDO(new ZDOID(r.ReadInt64(), r.ReadUInt32()), Vector3.zero);
            z.SetPrefab(r.ReadInt32());
            z.SetPosition(ReadVec3(r));
            z.SetRotation(ReadQuat(r));
            int n = r.ReadInt32();
            for (int k = 0; k < n; k++) z.m_ints[r.ReadInt32()] = r.ReadInt32();
            n = r.ReadInt32();
            for (int k = 0; k < n; k++) z.m_floats[r.ReadInt32()] = r.ReadSingle();
            n = r.ReadInt32();
            for (int k = 0; k < n; k++) z.m_longs[r.ReadInt32()] = r.ReadInt64();
            n = r.ReadInt32();
            for (int k = 0; k < n; k++) z.m_strings[r.ReadInt32()] = r.ReadString();
            n = r.ReadInt32();
            for (int k = 0; k < n; k++) z.m_vec3s[r.ReadInt32()] = ReadVec3(r);
            n = r.ReadInt32();
            for (int k = 0; k < n; k++) z.m_quats[r.ReadInt32()] = ReadQuat(r);
            n = r.ReadInt32();
            for (int k = 0; k < n; k++) z.m_connections[(ZDOExtraData.ConnectionType)r.ReadInt32()] = new ZDOID(r.ReadInt64(), r.ReadUInt32());
            z.Persistent = true;
            zdos.Add(z);
        }
        return zdos;
    }

    private static void Write(BinaryWriter w, Vector3 v)
    {
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }

    private static Vector3 ReadVec3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    private static Quaternion ReadQuat(BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
