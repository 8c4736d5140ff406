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
        NoMonsters = 32
    }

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
        s_allAreas.Add(Filed(0f));
        if ((m_type & Type.Burning) != 0)
        {
            s_BurningAreas.Add(Filed(0.25f));
        }
        if ((m_type & Type.NoMonsters) != 0)
        {
            s_noMonsterAreas.Add(Filed(0f));
            s_noMonsterCloseToAreas.Add(Filed(CloseToNoMonsters));
        }
    }

    private KeyValuePair<Bounds, EffectArea> Filed(float grow)
    {
        Bounds b = m_collider.bounds;
        b.Expand(grow);
        return KeyValuePair.Create(b, this);
    }

    private void OnDestroy()
    {
        foreach (List<KeyValuePair<Bounds, EffectArea>> areas in new[] { s_allAreas, s_BurningAreas, s_noMonsterAreas, s_noMonsterCloseToAreas })
        {
            areas.RemoveAll(e => ReferenceEquals(e.Value, this));
        }
    }

    private static EffectArea Search(List<KeyValuePair<Bounds, EffectArea>> areas, Vector3 p, Type type) =>
        areas.Find(e => e.Value != null && (type == Type.None || (e.Value.m_type & type) != 0) && e.Key.Contains(p)).Value;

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

    private void Awake() => instance = this;

    private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;

    // Days since the world began (a fraction of .5 is noon); a new world starts in the morning.
    private double Days() => (Now() + m_dayLengthSec * 0.3) / m_dayLengthSec;

    public int GetDay() => (int)Days();

    public static bool IsDay()
    {
        double f = instance.Days() % 1.0;
        return f >= 0.25 && f < 0.75;
    }

    public static bool IsNight() => !IsDay();

    /// <summary>
    /// A name is drawn uniformly from one flat list, whatever the biome. The game instead chooses
    /// weighted environment setups per biome.
    /// </summary>
    public string GetCurrentEnvironment()
    {
        long period = (long)(Now() / m_environmentDuration);
        System.Random rng = new System.Random(unchecked((int)period * 7919 + WorldGenerator.instance.GetSeed()));
        return m_environments[rng.Next(m_environments.Count)];
    }

    public bool IsEnvironment(List<string> names) => names.Contains(GetCurrentEnvironment());
}
