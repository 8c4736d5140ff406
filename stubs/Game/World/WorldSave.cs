// Stand-in for the game: the world save. One binary file <gameDir>/worlds/<world>.db holds the
// world uid, net time, seed, global keys and the saved ZDOs chunk by chunk. Saving replaces the
// stored entry of every chunk ZDOMan.GetSaveClonePerChunk returns and keeps the others as they
// were stored. Loading brings every stored copy back; a copy whose id is already taken (an old
// entry of an object that moved) comes back under a new id.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public static partial class WorldSave
{
    private const int Magic = 0x32575347;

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

    private static string GetPath(string gameDir, string worldName) => Path.Combine(gameDir, "worlds", worldName + ".db");

    public static void Save(string gameDir, string worldName)
    {
        ZNet net = ZNet.GetServer();
        string path = GetPath(gameDir, worldName);
        Stored s = Read(path) ?? new Stored();
        s.WorldUID = net.GetWorldUID();
        s.NetTime = net.GetTimeSeconds();
        s.Seed = WorldGenerator.instance.GetSeed();
        s.Keys = new List<string>(ZoneSystem.GlobalKeys);
        s.Generation++;
        foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> c in ZDOMan.instance.GetSaveClonePerChunk())
        {
            s.Chunks[c.Item1] = (s.Generation, Encode(c.Item2));
            ZDOMan.instance.GetChunkSaveMapping().Record(c.Item1, c.Item2.Count);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path));
        using (BinaryWriter w = new BinaryWriter(File.Create(path + ".new")))
        {
            w.Write(Magic);
            w.Write(s.WorldUID);
            w.Write(s.NetTime);
            w.Write(s.Seed);
            w.Write(s.Generation);
            w.Write(s.Keys.Count);
            s.Keys.ForEach(w.Write);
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
        File.Move(path + ".new", path, true);
    }

    // Into the starting server; false when there is no save.
    public static bool Load(string gameDir, string worldName)
    {
        Stored s = Read(GetPath(gameDir, worldName));
        if (s == null) return false;
        ZDOMan man = ZDOMan.instance;
        if (WorldGenerator.instance.GetSeed() != s.Seed) WorldGenerator.Initialize(s.Seed);
        ZNet.GetServer().SetWorldData(s.WorldUID, s.NetTime);
        ZoneSystem.GlobalKeys.UnionWith(s.Keys);

        // Newest entries first, so the newest copy of an object keeps its id.
        List<KeyValuePair<ZoneSystem.ChunkIndex, (int gen, byte[] data)>> order = new List<KeyValuePair<ZoneSystem.ChunkIndex, (int, byte[])>>(s.Chunks);
        order.Sort((a, b) => b.Value.gen.CompareTo(a.Value.gen));
        foreach (KeyValuePair<ZoneSystem.ChunkIndex, (int gen, byte[] data)> e in order)
        {
            List<ZDO> zdos = Decode(e.Value.data);
            foreach (ZDO zdo in zdos)
            {
                if (man.GetZDO(zdo.m_uid) != null) zdo.m_uid = man.FreeID(zdo.m_uid.UserID);
                man.AddZDO(zdo);
            }
            man.GetChunkSaveMapping().Record(e.Key, zdos.Count);
        }
        return true;
    }

    private static Stored Read(string path)
    {
        if (!File.Exists(path)) return null;
        using BinaryReader r = new BinaryReader(File.OpenRead(path));
        if (r.ReadInt32() != Magic) throw new InvalidDataException($"{path} is not a world save");
        Stored s = new Stored
        {
            WorldUID = r.ReadInt64(),
            NetTime = r.ReadDouble(),
            Seed = r.ReadInt32(),
            Generation = r.ReadInt32()
        };
        for (int i = r.ReadInt32(); i > 0; i--) s.Keys.Add(r.ReadString());
        for (int i = r.ReadInt32(); i > 0; i--)
        {
            ZoneSystem.ChunkIndex c = new ZoneSystem.ChunkIndex(r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadBoolean());
            s.Chunks[c] = (r.ReadInt32(), r.ReadBytes(r.ReadInt32()));
        }
        return s;
    }

    private static byte[] Encode(List<ZDO> zdos)
    {
        using MemoryStream ms = new MemoryStream();
        using (BinaryWriter w = new BinaryWriter(ms))
        {
            w.Write(zdos.Count);
            foreach (ZDO z in zdos)
            {
                w.Write(z.m_uid.UserID);
                w.Write(z.m_uid.ID);
                w.Write(z.GetPrefab());
                WriteVec3(w, z.GetPosition());
                WriteQuat(w, z.GetRotation());
                WriteMap(w, z.m_ints, w.Write);
                WriteMap(w, z.m_floats, w.Write);
                WriteMap(w, z.m_longs, w.Write);
                WriteMap(w, z.m_strings, w.Write);
                WriteMap(w, z.m_vec3s, v => WriteVec3(w, v));
                WriteMap(w, z.m_quats, q => WriteQuat(w, q));
                w.Write(z.m_connections.TryGetValue(ZDOExtraData.ConnectionType.Portal, out ZDOID to));
                w.Write(to.UserID);
                w.Write(to.ID);
            }
        }
        return ms.ToArray();
    }

    private static List<ZDO> Decode(byte[] data)
    {
        using BinaryReader r = new BinaryReader(new MemoryStream(data));
        List<ZDO> zdos = new List<ZDO>();
        for (int i = r.ReadInt32(); i > 0; i--)
        {
            ZDO z = new ZDO(new ZDOID(r.ReadInt64(), r.ReadUInt32()), Vector3.zero);
            z.SetPrefab(r.ReadInt32());
            z.SetPosition(ReadVec3(r));
            z.SetRotation(ReadQuat(r));
            ReadMap(r, z.m_ints, r.ReadInt32);
            ReadMap(r, z.m_floats, r.ReadSingle);
            ReadMap(r, z.m_longs, r.ReadInt64);
            ReadMap(r, z.m_strings, r.ReadString);
            ReadMap(r, z.m_vec3s, () => ReadVec3(r));
            ReadMap(r, z.m_quats, () => ReadQuat(r));
            bool linked = r.ReadBoolean();
            ZDOID to = new ZDOID(r.ReadInt64(), r.ReadUInt32());
            if (linked) z.SetConnection(ZDOExtraData.ConnectionType.Portal, to);
            zdos.Add(z);
        }
        return zdos;
    }

    private static void WriteMap<T>(BinaryWriter w, Dictionary<int, T> map, Action<T> write)
    {
        w.Write(map.Count);
        foreach (KeyValuePair<int, T> e in map)
        {
            w.Write(e.Key);
            write(e.Value);
        }
    }

    private static void ReadMap<T>(BinaryReader r, Dictionary<int, T> map, Func<T> read)
    {
        for (int i = r.ReadInt32(); i > 0; i--) map[r.ReadInt32()] = read();
    }

    private static void WriteVec3(BinaryWriter w, Vector3 v)
    {
        w.Write(v.x);
        w.Write(v.y);
        w.Write(v.z);
    }

    private static void WriteQuat(BinaryWriter w, Quaternion q)
    {
        WriteVec3(w, new Vector3(q.x, q.y, q.z));
        w.Write(q.w);
    }

    private static Vector3 ReadVec3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    private static Quaternion ReadQuat(BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
