// Stand-in for UnityEngine's runtime services: time, input, screen, IMGUI, resources, audio, events and Addressables.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Fixed at 0.02 s in this stub, so 50 frames make one second; Unity measures each frame's
        /// real duration.
        /// </summary>
        public static float deltaTime => 0.02f;
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height are fixed at 1280×720 in this stub, while Unity reports the actual
        /// window or display size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
    }

    public enum KeyCode
    {
        None = 0,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> next = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);

        // Keys queued by the host go down at the start of the next frame and up at its end.
        internal static void BeginFrame() { pressed.UnionWith(next); next.Clear(); }
        internal static void EndFrame() => pressed.Clear();
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public sealed class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { fontSize = 12 };
    }

    // Records what OnGUI drew this frame, since nothing is shown on a screen here.
    public static class GUI
    {
        internal static readonly List<(Rect rect, string text, Color color)> labels = new List<(Rect, string, Color)>();
        internal static int textures;

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;

        public static void Label(Rect position, string text, GUIStyle style) => labels.Add((position, text, color));
        public static void DrawTexture(Rect position, Texture image) => textures++;

        internal static void BeginFrame()
        {
            labels.Clear();
            textures = 0;
            color = Color.white;
            matrix = Matrix4x4.identity;
        }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 p = new Vector3(pivotPoint.x, pivotPoint.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, Vector3.one) * Matrix4x4.TRS(Vector3.zero, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                         * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    public static class Resources
    {
        // Every live object of the type, inactive objects and assets included.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.objects.OfType<T>().Where(o => !o.destroyed).ToArray();
    }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>
        /// Stop does nothing in this stub, unlike Unity, where it halts the clip that is playing.
        /// </summary>
        public void Stop() { }
    }

    public enum AudioReverbPreset { Off, Hangar = 23 }

    public sealed class AudioReverbZone : Behaviour
    {
        public AudioReverbPreset reverbPreset;
        public float minDistance = 10f;
        public float maxDistance = 15f;
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject>
    {
        internal bool valid;
        public AsyncOperationStatus Status { get; internal set; }
        public TObject Result { get; internal set; }
        public bool IsValid() => valid;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    // A key whose asset is built only when it is loaded, as Addressables keeps assets out of memory until then.
    public class AssetReference
    {
        readonly Func<GameObject> build;
        internal AssetReference(Func<GameObject> build) { this.build = build; }
        public bool RuntimeKeyIsValid() => build != null;
        internal GameObject Build() => build();
    }

    public static class Addressables
    {
        /// <summary>
        /// Builds the asset and completes at once, so the returned handle is already finished,
        /// while Unity's Addressables loads asynchronously.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(AssetReference key) where TObject : Object
        {
            TObject result = key.Build() as TObject;
            return new AsyncOperationHandle<TObject>
            {
                valid = true,
                Status = result != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed,
                Result = result
            };
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle)
        {
            if (handle.Result is Object o) Engine.DestroyNow(o);
        }
    }
}
