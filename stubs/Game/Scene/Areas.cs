// Stand-in for the game: effect areas (EffectArea) and the day clock and weather (EnvMan). An effect
// area files its collider's bounds, taken when it wakes, in static lists by kind; the queries search
// those lists by the stored bounds.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128
    }

    // How far around a no-monster area monsters keep off.
    public const float CloseToNoMonsters = 15f;

    public Type m_type = Type.None;

    private Collider m_collider;

    private static readonly List<KeyValuePair<Bounds, EffectArea>> s_allAreas = new List<KeyValuePair<Bounds, EffectArea>>();
    private static List<KeyValuePair<Bounds, EffectArea>> s_BurningAreas = new List<KeyValuePair<Bounds, EffectArea>>();
    private static List<KeyValuePair<Bounds, EffectArea>> s_noMonsterAreas = new List<KeyValuePair<Bounds, EffectArea>>();
    private static List<KeyValuePair<Bounds, EffectArea>> s_noMonsterCloseToAreas = new List<KeyValuePair<Bounds, EffectArea>>();

    private void Awake()
    {
        m_collider = GetComponent<Collider>();
        if (m_collider == null)
        {
            return;
        }
        Bounds b = m_collider.bounds;
        s_allAreas.Add(new KeyValuePair<Bounds, EffectArea>(b, this));
        if ((m_type & Type.Burning) != 0)
        {
            Bounds burn = b;
            burn.Expand(0.25f);
            s_BurningAreas.Add(new KeyValuePair<Bounds, EffectArea>(burn, this));
        }
        if ((m_type & Type.NoMonsters) != 0)
        {
            s_noMonsterAreas.Add(new KeyValuePair<Bounds, EffectArea>(b, this));
            Bounds close = b;
            close.Expand(CloseToNoMonsters);
            s_noMonsterCloseToAreas.Add(new KeyValuePair<Bounds, EffectArea>(close, this));
        }
    }

    private void OnDestroy()
    {
        s_allAreas.RemoveAll(e => ReferenceEquals(e.Value, this));
        s_BurningAreas.RemoveAll(e => ReferenceEquals(e.Value, this));
        s_noMonsterAreas.RemoveAll(e => ReferenceEquals(e.Value, this));
        s_noMonsterCloseToAreas.RemoveAll(e => ReferenceEquals(e.Value, this));
    }

    private static EffectArea Search(List<KeyValuePair<Bounds, EffectArea>> areas, Vector3 p, Type type)
    {
        foreach (KeyValuePair<Bounds, EffectArea> e in areas)
        {
            if (e.Value != null && (type == Type.None || (e.Value.m_type & type) != 0) && e.Key.Contains(p))
            {
                return e.Value;
            }
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsPointPlus025InsideBurningArea(Vector3 p) => Search(s_BurningAreas, p, Type.None) != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea GetBurningAreaPointPlus025(Vector3 p) => Search(s_BurningAreas, p, Type.None);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointInsideNoMonsterArea(Vector3 p) => Search(s_noMonsterAreas, p, Type.None);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static EffectArea IsPointCloseToNoMonsterArea(Vector3 p) => Search(s_noMonsterCloseToAreas, p, Type.None);

    public static EffectArea IsPointInsideArea(Vector3 p, Type type) => Search(s_allAreas, p, type);
}

// The day clock (from the network time) and the weather, drawn per period from the world seed.
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public float m_dayLengthSec = 1800f;
    public float m_environmentDuration = 600f;
    public List<string> m_environments = new List<string> { "Clear", "Misty", "Rain", "ThunderStorm" };

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    // 0 at midnight, 0.5 at noon; a new world starts in the morning.
    public float GetDayFraction()
    {
        float day = instance != null ? instance.m_dayLengthSec : 1800f;
        double t = Now() + day * 0.3;
        return (float)(t % day / day);
    }

    public int GetDay()
    {
        float day = instance != null ? instance.m_dayLengthSec : 1800f;
        return (int)((Now() + day * 0.3) / day);
    }

    public static bool IsDay()
    {
        float f = instance != null ? instance.GetDayFraction() : 0.5f;
        return f >= 0.25f && f < 0.75f;
    }

    public static bool IsNight() => !IsDay();

    public string GetCurrentEnvironment()
    {
        long period = (long)(Now() / m_environmentDuration);
        int seed = WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0;
        System.Random rng = new System.Random(unchecked((int)period * 7919 + seed));
        return m_environments[rng.Next(m_environments.Count)];
    }

    public bool IsEnvironment(List<string> names) => names.Contains(GetCurrentEnvironment());
}
