// Stand-in for the game's FX and audio managers: lamps, FX zones, shader globals, sounds and music.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Audio;

public sealed class FXManager : MonoBehaviour
{
    public static FXManager fxMan;
    public static Action<Camera> OnPreRenderFX;
    // The zone with the lowest priority wins the frame.
    public static PriorityQueue<FXZoneStore, int> fxZones = new PriorityQueue<FXZoneStore, int>();
    public static FXData fxData;
    public static bool showFog = true;
    public static bool fullBright;

    public FXData defaultLook = new FXData();
    public List<CL_Lamp> lamps = new List<CL_Lamp>();

    [Serializable]
    public class FXData
    {
        public bool affectGeneral = true;
        public int roundVerts = 120;
        public float ditherLevels = 16f;
        public int ditherMinimum = 4;
        public Vector3 worldWiggle = new Vector3(0.01f, 1f, 2f);
        public Vector4 worldWarp;
        public bool affectLighting = true;
        public float worldBright = 0.5f;
        public float entityBright = 0.8f;
        public float lightOffset = 0.1f;
        public Color brightCol = Color.white;
        public float lightmapMult = 1f;
        public float worldLightDistance = 800f;
        public bool affectFog = true;
        public float fogMultiplier = 0.0035f;
        public int fogDitherLevels = 8;
        public float fogDitherAmount = 0.2f;
        public Color fog = new Color(0.2f, 0.2f, 0.22f);
        public Color fogTop = new Color(0.3f, 0.3f, 0.32f);
        public float fogTwoToneBlend;
        public float fogTwoToneDist = 1f;
        public float fogTwoToneOffset;
        public bool affectColor = true;
        public Color minCol = Color.black;
        public Color worldTint = Color.white;
        public float gamma = 1f;
        public float offset;
        public float invert;
        public bool affectHSV;
        public Vector3 hsv = new Vector3(0f, 1f, 1f);
        public bool affectNoise;
        public Vector2 noise;
        public bool affectScreenWarp;
        public bool affectDust;
        public float dustMult = 1f;
        public Color dustColor = Color.white;
        public Vector3 dustWind;
        public float dustNoise;
    }

    public class FXZoneStore
    {
        public float blend;
        public int priority;
        public FXData data;
    }

    void Awake() => fxMan = this;

    public void UpdateLamp(CL_Lamp lamp)
    {
        lamps.RemoveAll(l => l == null);
        if (!lamps.Contains(lamp)) lamps.Add(lamp);
    }

    public void MoveLampToFrontOfQueue(CL_Lamp lamp)
    {
        lamps.Remove(lamp);
        lamps.Insert(0, lamp);
    }

    // The render step: the winning zone, or the default look, becomes fxData and the shader globals.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void FXRender()
    {
        FXData d = fxZones.Count > 0 ? fxZones.Peek().data : defaultLook;
        fxZones.Clear();
        fxData = d;
        Shader.SetGlobalInt("_ROUND", d.roundVerts);
        Shader.SetGlobalVector("_WORLDWIGGLE", d.worldWiggle);
        if (showFog && !fullBright)
        {
            Shader.SetGlobalVector("_FOG", new Vector4(d.fog.r, d.fog.g, d.fog.b, d.fogMultiplier));
            Shader.SetGlobalFloat("_FOGMULT", d.fogMultiplier);
            Shader.SetGlobalFloat("_FOGTONEDIST", d.fogTwoToneDist);
            Shader.SetGlobalFloat("_FOGTONEOFFSET", d.fogTwoToneOffset);
            Shader.SetGlobalColor("_FOGCOLORTOP", d.fogTop);
            Shader.SetGlobalColor("_FOGCOLORBOTTOM", d.fog);
            Shader.SetGlobalFloat("_FOGDITHERAMOUNT", d.fogDitherAmount);
            Shader.SetGlobalInt("_FOGDITHERLEVELS", d.fogDitherLevels);
        }
        if (!fullBright)
        {
            Shader.SetGlobalFloat("_WORLDBRIGHT", d.worldBright);
            Shader.SetGlobalFloat("_ENTITYBRIGHT", d.entityBright);
            Shader.SetGlobalFloat("_LIGHTOFFSET", d.lightOffset);
            Shader.SetGlobalInt("_DITHERMINIMUM", d.ditherMinimum);
            Shader.SetGlobalInt("_DITHERLEVELS", Mathf.RoundToInt(d.ditherLevels));
        }
        Shader.SetGlobalVector("_BRIGHTCOL", d.brightCol);
        Shader.SetGlobalVector("_WORLDMIN", d.minCol);
        Shader.SetGlobalVector("_WORLDTINT", d.worldTint);
    }

    internal static void ResetStatics()
    {
        OnPreRenderFX = null;
        fxZones = new PriorityQueue<FXZoneStore, int>();
        fxData = null;
        showFog = true;
        fullBright = false;
    }
}

public sealed class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public List<Soundtrack> music = new List<Soundtrack>();

    [Serializable]
    public class Soundtrack
    {
        public string name;
        public AudioClip clip;
        public float volume = 1f;
    }

    void Awake() => instance = this;

    public static void PlaySound(AudioClip clip, Vector3 position, float volume, float pitch, float spatialBlend, bool loop, float range, AudioMixerGroup group, string channel) =>
        Host.Print("[Sound] " + clip.name);

    public static void PlayTrack(AudioClip clip, bool loop, float volume, bool fade, float fadeTime) =>
        Host.Print($"[Music] {clip.name} (volume {volume:0.00})");

    public static void FadeOutMusic(float fadeTime, int layer) => Host.Print($"[Music] Fading out over {fadeTime:0.#} s.");
}
