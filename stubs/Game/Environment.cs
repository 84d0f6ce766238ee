// Stand-in for the game's classes: biomes, the world generator, the day and the weather (EnvMan),
// and the game camera.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32,
        DeepNorth = 64, Ocean = 256, Mistlands = 512
    }

    public static Biome FindBiome(Vector3 point) =>
        WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
}

// Flat ground at height 0; the biomes lie in 1000 m rings around the centre.
public class WorldGenerator
{
    public static WorldGenerator instance;
    static readonly Heightmap.Biome[] s_rings =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public Heightmap.Biome GetBiome(float wx, float wy) =>
        s_rings[Mathf.Min(s_rings.Length - 1, (int)(Mathf.Sqrt(wx * wx + wy * wy) / 1000f))];
}

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_isWet;
    public float m_fogDensityNight, m_fogDensityMorning, m_fogDensityDay, m_fogDensityEvening;
    public float m_cloudOpacityNight, m_cloudOpacityMorning, m_cloudOpacityDay, m_cloudOpacityEvening;
    public float m_rainCloudAlpha;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800;
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public string m_debugEnv = "";
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public MeshRenderer m_clouds, m_rainClouds, m_rainCloudsDownside;
    EnvSetup m_currentEnv;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
    public int GetDay() => (int)(Now / m_dayLengthSec);
    // 0 = midnight, 0.25 = sunrise, 0.5 = noon, 0.75 = sunset.
    public float GetDayFraction() => m_debugTimeOfDay ? m_debugTime : (float)(Now % m_dayLengthSec / m_dayLengthSec);
    public static bool IsNight() { float f = instance.GetDayFraction(); return f < 0.25f || f > 0.75f; }

    void Update()
    {
        m_currentEnv = m_environments.Find(e => e.m_name == m_debugEnv) ?? m_environments[0];
        // The clouds stay overhead.
        var cam = Camera.main;
        if (cam != null && m_clouds != null)
            m_clouds.transform.parent.position = new Vector3(cam.transform.position.x, 0f, cam.transform.position.z);
        // Each part of the day peaks at its time and blends into the next; the four add up to 1.
        float f = GetDayFraction();
        float morning = Peak(f, 0.25f), day = Peak(f, 0.5f), evening = Peak(f, 0.75f);
        float night = Mathf.Clamp01(1f - Mathf.Min(f, 1f - f) / 0.25f);
        SetEnv(m_currentEnv, day, night, morning, evening, Time.deltaTime);
    }

    static float Peak(float f, float at) => Mathf.Clamp01(1f - Mathf.Abs(f - at) / 0.25f);

    /// <summary>
    /// This stub sets only fog density and whether the rain cloud layers show; the game's SetEnv
    /// also sets sun, ambient light, wind and cloud opacity from the setup.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        RenderSettings.fogDensity = env.m_fogDensityNight * nightInt + env.m_fogDensityMorning * morningInt
                                    + env.m_fogDensityDay * dayInt + env.m_fogDensityEvening * eveningInt;
        bool rain = env.m_isWet && env.m_rainCloudAlpha > 0f;
        if (m_rainClouds != null) m_rainClouds.gameObject.SetActive(rain);
        if (m_rainCloudsDownside != null) m_rainCloudsDownside.gameObject.SetActive(rain);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_skyCamera;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    // The camera sits at the player's eyes, looking where the player looks.
    void LateUpdate() => Follow();

    /// <summary>
    /// The camera sits a fixed 1.8 m above the player's feet here, where the game's camera stands
    /// behind the player at a zoomable distance.
    /// </summary>
    public void Follow()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        transform.position = player.transform.position + Vector3.up * 1.8f;
        transform.rotation = player.GetLookRotation();
    }
}
