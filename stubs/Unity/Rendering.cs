// Plain stand-in for Unity's rendering types (textures, fonts, materials, meshes, renderers, lights, animators, cameras), written from Hearthfolk's calls.
// Nothing is drawn: each keeps what is set on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32, RGBA32, RGB24 }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_white;
        private readonly Color[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; _pixels = new Color[Math.Max(0, width * height)];
        }
        public static Texture2D whiteTexture => s_white ??= Filled(Color.white);
        private static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); for (int i = 0; i < 16; i++) t._pixels[i] = c; return t; }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        public void LoadRawTextureData(byte[] data)
        {
            // Reads four bytes per pixel whatever the format and stops quietly on short data,
            // where Unity throws when given too little data.
            for (int i = 0; i < _pixels.Length && i * 4 + 3 < data.Length; i++)
                _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public int antiAliasing { get; set; } = 1;
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture?.name ?? "" };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }

    public sealed class Font : Object
    {
        public string[] fontNames { get; private set; } = new string[0];
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font { name = string.Join(",", fontnames), fontNames = fontnames };
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always returns a new shader; Unity returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; renderQueue = source.renderQueue; foreach (var p in source._properties) _properties[p.Key] = p.Value; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; }
        public void SetColor(string name, Color c) => _properties[name] = c;
        public void SetTexture(string name, Texture t) => _properties[name] = t;
        /// <summary>
        /// True only for names set through SetColor or SetTexture; Unity answers from the shader's
        /// declared properties.
        /// </summary>
        public bool HasProperty(string name) => _properties.ContainsKey(name);
        public void EnableKeyword(string k) { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Same object as sharedMaterial here; Unity's material getter hands back a per-renderer
        /// copy.
        /// </summary>
        public Material material { get; set; }
        public Material sharedMaterial { get => material; set => material = value; }
        public Material[] materials { get; set; } = new Material[0];
        public Material[] sharedMaterials { get => materials; set => materials = value; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }
    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateTangents() { }
    }
    /// <summary>
    /// The two meshes are independent fields here; in Unity reading mesh copies sharedMesh on first
    /// use.
    /// </summary>
    public sealed class MeshFilter : Component { public Mesh mesh { get; set; } public Mesh sharedMesh { get; set; } }

    public sealed class LineRenderer : Renderer
    {
        private Vector3[] _points = new Vector3[0];
        public int positionCount { get => _points.Length; set => Array.Resize(ref _points, value); }
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public void SetPosition(int index, Vector3 p) => _points[index] = p;
        public Vector3 GetPosition(int index) => _points[index];
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => Host.AllObjects.SelectCamera();
        public RenderTexture targetTexture { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public Color backgroundColor { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; }
        public bool allowMSAA { get; set; }
        public int cullingMask { get; set; } = ~0;
        public int renderCount { get; private set; }
        /// <summary>Counts the render; nothing is drawn.</summary>
        public void Render() => renderCount++;
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public sealed class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode { get; set; }
    }

    internal static class CameraQuery
    {
        internal static Camera SelectCamera(this IEnumerable<GameObject> objects)
        {
            foreach (var go in objects)
                if (go.activeInHierarchy && go.CompareTag("MainCamera") && go.GetComponent<Camera>() is Camera c && c.enabled) return c;
            return null;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
