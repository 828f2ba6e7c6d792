// Stand-in for UnityEngine's rendering types: meshes, renderers, materials, shaders, textures and the camera.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum ColorSpace { Gamma, Linear }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public static class QualitySettings
    {
        /// <summary>
        /// Always Linear here. Unity reports the color space set for the project.
        /// </summary>
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public Vector3[] normals = Array.Empty<Vector3>();
        public Color[] colors = Array.Empty<Color>();
        public int[] triangles = Array.Empty<int>();
        /// <summary>
        /// Changes only through RecalculateBounds here. In Unity, assigning triangles also
        /// recalculates the bounds.
        /// </summary>
        public Bounds bounds;

        public int vertexCount => vertices.Length;

        public void RecalculateBounds()
        {
            bounds = vertices.Length == 0 ? new Bounds()
                : Bounds.FromMinMax(vertices.Aggregate(Vector3.Min), vertices.Aggregate(Vector3.Max));
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        [SerializeField] Material[] materials = Array.Empty<Material>();
        [NonSerialized] bool instanced;
        [NonSerialized] MaterialPropertyBlock block;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;

        public Material sharedMaterial
        {
            get => materials.Length > 0 ? materials[0] : null;
            set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        // Unity gives each renderer its own copy of the first material on first use.
        public Material material
        {
            get
            {
                if (!instanced && sharedMaterial != null)
                {
                    sharedMaterial = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    instanced = true;
                }
                return sharedMaterial;
            }
        }

        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? new Bounds(transform.position, Vector3.zero) : mesh.bounds.Transformed(transform.localToWorldMatrix);
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            if (block != null) foreach (var kv in block.values) properties.values[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block = new MaterialPropertyBlock();
            foreach (var kv in properties.values) block.values[kv.Key] = kv.Value;
        }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void SetColor(string name, Color value) => values[name] = value;
    }

    public sealed class Shader : Object
    {
        internal static readonly SortedDictionary<string, object> globals = new SortedDictionary<string, object>(StringComparer.Ordinal);
        internal string[] properties = Array.Empty<string>();

        public static Shader Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s.name == name);
        public static void SetGlobalInt(string name, int value) => globals[name] = value;
        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;
        public static void SetGlobalColor(string name, Color value) => globals[name] = value;
    }

    public class Material : Object
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Shader shader;
        public int renderQueue = 2000;
        public bool enableInstancing;

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
            foreach (var kv in source.values) values[kv.Key] = kv.Value;
        }

        public bool HasProperty(string name) => shader != null && shader.properties.Contains(name);
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetTextureOffset(string name, Vector2 value) => values[name + "_ST.offset"] = value;
        public void SetTextureScale(string name, Vector2 value) => values[name + "_ST.scale"] = value;
    }

    public class Texture : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        static Texture2D white, black;
        Color[] pixels;

        /// <summary>
        /// The format and mipChain arguments are ignored here, while Unity honours both.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public static Texture2D whiteTexture => white != null ? white : white = Solid("UnityWhite", Color.white);
        public static Texture2D blackTexture => black != null ? black : black = Solid("UnityBlack", Color.black);

        static Texture2D Solid(string name, Color c)
        {
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = name };
            Array.Fill(t.pixels, c);
            return t;
        }

        // Pixels can be written until Apply makes the texture no longer readable.
        Color[] Pixels => pixels ?? throw new InvalidOperationException("Texture '" + name + "' is not readable.");
        public void SetPixel(int x, int y, Color color) => Pixels[y * width + x] = color;
        public void SetPixels(Color[] colors) => Array.Copy(colors, Pixels, Pixels.Length);
        /// <summary>
        /// Only makeNoLongerReadable has an effect here. Unity's Apply also uploads the pixels to
        /// the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) pixels = null; }

        internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
    }

    public sealed class Sprite : Object { }

    public static class ImageConversion
    {
        // Reads the size from a PNG's header; the pixels are not needed by anything here.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Anything that doesn't start with the PNG signature fails here, unlike Unity, which
            // also decodes JPG data.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature)) return false;
            int Int(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
            tex.Resize(Int(16), Int(20));
            return true;
        }
    }

    public sealed class Camera : Behaviour
    {
        internal static Camera mainCamera;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public float farClipPlane = 1000f;
        public float fieldOfView = 60f;

        /// <summary>
        /// Returns only the camera held in mainCamera. Unity looks up an enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main => mainCamera != null && mainCamera.enabled && mainCamera.gameObject.activeInHierarchy ? mainCamera : null;

        // Perspective projection: x and y across the screen, z the distance along the view axis.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = transform.worldToLocalMatrix.MultiplyPoint3x4(position);
            float halfHeight = MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * local.z;
            float halfWidth = halfHeight * Screen.width / Screen.height;
            return new Vector3(0.5f + 0.5f * local.x / halfWidth, 0.5f + 0.5f * local.y / halfHeight, local.z);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
