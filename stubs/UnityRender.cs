// Stand-in for Unity's rendering, audio and 2D physics types. Nothing is drawn or heard: renderers,
// meshes, textures and sprites keep the values set on them. Physics2D answers ray, line and circle
// queries against the live 2D colliders, which is what the project's callers ask of it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Values set on these types are kept but do not drive any rendering, sound or motion, and
    /// nothing moves a body unless code sets its position. Physics2D queries and
    /// Collider2D.GetContacts are worked out at each call. They scan the colliders that
    /// Object.FindObjectsOfType returns and test each one's shape against a segment or circle,
    /// rather than reading results from a physics step.
    /// </summary>
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View, TransformZ }
    public enum MeshTopology { Triangles, Lines, LineStrip, Points }

    public class Shader : Object
    {
        /// <summary>
        /// Unity returns null for a shader name it cannot find; this stub always returns a new
        /// Shader carrying the name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material other) { shader = other.shader; color = other.color; mainTexture = other.mainTexture; foreach (var kv in other.values) values[kv.Key] = kv.Value; }
        public Shader shader { get; set; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = Vector2.one;
        public int renderQueue { get; set; }
        public void SetColor(string p, Color c) { values[p] = c; if (p == "_Color") color = c; }
        /// <summary>
        /// Values set by id are stored under the id's decimal text, so GetColor with the property's
        /// name does not find them, whereas Unity maps the id and the name to the same property.
        /// </summary>
        public void SetColor(int p, Color c) => values[p.ToString()] = c;
        public Color GetColor(string p) => values.TryGetValue(p, out var v) ? (Color)v : color;
        public void SetFloat(string p, float f) => values[p] = f;
        public void SetFloat(int p, float f) => values[p.ToString()] = f;
        public float GetFloat(string p) => values.TryGetValue(p, out var v) ? (float)v : 0f;
        public void SetInt(string p, int i) => values[p] = i;
        public void SetTexture(string p, Texture t) { values[p] = t; if (p == "_MainTex") mainTexture = t; }
        public void SetVector(string p, Vector4 v) => values[p] = v;
        /// <summary>
        /// Unity answers false when the material's shader lacks the property; this stub always
        /// answers true.
        /// </summary>
        public bool HasProperty(string p) => true;
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; this.format = format; pixels = new Color[Math.Max(0, width * height)]; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4); white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); } return white; } }
        public static Texture2D blackTexture => new Texture2D(4, 4);
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => x >= 0 && y >= 0 && x < width && y < height ? pixels[y * width + x] : Color.clear;
        /// <summary>
        /// Unity blends the nearest pixels; this stub truncates to a single pixel, so u = 0.5 on a
        /// texture 4 pixels wide reads column (int)(0.5 * 3) = 1.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(Mathf.Repeat(u, 1) * (width - 1)), (int)(Mathf.Repeat(v, 1) * (height - 1)));
        public void SetPixels(Color[] c) { Array.Copy(c, pixels, Math.Min(c.Length, pixels.Length)); }
        public void SetPixels(int x, int y, int w, int h, Color[] c) { for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, c[j * w + i]); }
        public void SetPixels32(Color32[] c) => SetPixels(c.Select(p => (Color)p).ToArray());
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color[] GetPixels(int x, int y, int w, int h) { var r = new Color[w * h]; for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) r[j * w + i] = GetPixel(x + i, y + j); return r; }
        public Color32[] GetPixels32() => pixels.Select(p => (Color32)p).ToArray();
        public void Apply() { }
        public void Apply(bool mip) { }
        public void Apply(bool mip, bool readOnly) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; return true; }
        public bool Resize(int w, int h) => Reinitialize(w, h);
        /// <summary>Reads the PNG header for its size; pixel data stays blank, as art is a placeholder here.</summary>
        public bool LoadImage(byte[] data)
        {
            // Unity also decodes JPG data; this stub returns false unless bytes 1 to 3 spell PNG.
            if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            int w = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], h = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return Reinitialize(w, h);
        }
        /// <summary>
        /// Unity returns the encoded PNG bytes; this stub always returns an empty array.
        /// </summary>
        public byte[] EncodeToPNG() => new byte[0];
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public static RenderTexture active { get; set; }
        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Rect textureRect => rect;
        /// <summary>
        /// Unity offsets the bounds' centre by the pivot; this stub always centres them on zero.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0));
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType type) => Create(texture, rect, pivot, pixelsPerUnit);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType type, Vector4 border) => Create(texture, rect, pivot, pixelsPerUnit);
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public static Font CreateDynamicFontFromOSFont(string name, int size) => new Font(name);
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) => new Font(names.FirstOrDefault());
        /// <summary>
        /// Unity lists the fonts installed on the machine; this stub returns one fixed name.
        /// </summary>
        public static string[] GetOSInstalledFontNames() => new[] { "Arial" };
        public Material material { get; set; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public int[] triangles { get; set; } = new int[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = value.Select(c => (Color)c).ToArray(); }
        public int subMeshCount => triangles.Length > 0 ? 1 : 0;
        public uint GetIndexCount(int submesh) => submesh == 0 ? (uint)triangles.Length : 0;
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; uv = new Vector2[0]; colors = new Color[0]; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// Topology and submesh are ignored and the indices replace the whole triangle list, while
        /// Unity stores them for the given submesh with that topology.
        /// </summary>
        public void SetIndices(int[] i, MeshTopology t, int submesh) => triangles = i;
        public void RecalculateBounds() { if (vertices.Length == 0) { bounds = default; return; } var min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z)); var max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z)); bounds = new Bounds((min + max) / 2, max - min); }
        /// <summary>
        /// Unity computes normals from the triangles; this stub points every normal along
        /// Vector3.back, whatever the shape.
        /// </summary>
        public void RecalculateNormals() { normals = vertices.Select(_ => Vector3.back).ToArray(); }
        public void MarkDynamic() { }
    }

    public class Renderer : Component
    {
        Material material_;
        public bool enabled { get; set; } = true;
        public bool isVisible => enabled;
        /// <summary>
        /// Unity's material getter gives the renderer its own copy of the shared material; here
        /// material and sharedMaterial are one object, so editing either changes both.
        /// </summary>
        public Material material { get => material_ ??= new Material((Shader)null); set => material_ = value; }
        public Material sharedMaterial { get => material; set => material = value; }
        public Material[] materials { get => new[] { material }; set => material = value.FirstOrDefault(); }
        public Material[] sharedMaterials { get => materials; set => materials = value; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        /// <summary>
        /// Unity's bounds enclose what the renderer draws; this stub returns a unit box at the
        /// transform's position.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties; }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { if (block != null) properties.CopyFrom(block); }
    }
    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) { colors[name] = value; }
        public Color GetColor(string name) => colors.TryGetValue(name, out var c) ? c : default;
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var kv in other.colors) colors[kv.Key] = kv.Value; }
    }
    public static class SortingLayer
    {
        /// <summary>Layers are ordered by their id in this stand-in.</summary>
        public static int GetLayerValueFromID(int id) => id;
    }
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsOfType<T>();
    }
    /// <summary>No asset bundles exist outside the game; LoadAsset finds nothing.</summary>
    public class AssetBundle : Object
    {
        public string[] GetAllAssetNames() => new string[0];
        public T LoadAsset<T>(string name) where T : Object => null;
    }

    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public Vector2 size { get; set; } = Vector2.one;
    }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color c, float t) { color = c; time = t; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float a, float t) { alpha = a; time = t; } }
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];
        public void SetKeys(GradientColorKey[] c, GradientAlphaKey[] a) { colorKeys = c; alphaKeys = a; }
        /// <summary>
        /// Unity blends between keys and applies the alpha keys; this stub ignores alpha keys and
        /// returns the colour of the key nearest t, so keys at 0 and 1 with t = 0.4 give the first
        /// key's colour.
        /// </summary>
        public Color Evaluate(float t) => colorKeys.Length == 0 ? Color.white : colorKeys.OrderBy(k => Math.Abs(k.time - t)).First().color;
    }
    public struct Keyframe { public float time, value; public Keyframe(float t, float v) { time = t; value = v; } }
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve Constant(float t0, float t1, float v) => Linear(t0, v, t1, v);
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0; if (t <= keys[0].time) return keys[0].value;
            // Each segment is a straight line between neighbouring keys, while Unity shapes it
            // with the keys' tangents.
            for (int i = 1; i < keys.Length; i++) if (t <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[keys.Length - 1].value;
        }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public void SetPosition(int i, Vector3 p) { if (i >= 0 && i < points.Length) points[i] = p; }
        public Vector3 GetPosition(int i) => points[i];
        public void SetPositions(Vector3[] p) { points = (Vector3[])p.Clone(); }
        public int GetPositions(Vector3[] p) { Array.Copy(points, p, Math.Min(p.Length, points.Length)); return points.Length; }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = .1f;
        public int numCapVertices { get; set; }
        public void Clear() { }
    }

    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box, Circle = 10, Edge = 12 }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        /// <summary>Particles emitted so far (no simulation: a count the host and tests can read).</summary>
        public int emitted { get; private set; }
        public void Play() { isPlaying = true; }
        public void Play(bool children) { isPlaying = true; }
        public void Stop() { isPlaying = false; }
        public void Stop(bool children) { isPlaying = false; }
        public void Clear() { }
        public void Emit(int count) { emitted += count; }
        public void Emit(EmitParams emitParams, int count) { emitted += count; }
        public MainModule main => new MainModule(this);
        public ShapeModule shape { get; } = new ShapeModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public ToggleModule collision { get; } = new ToggleModule();
        public ToggleModule trigger { get; } = new ToggleModule();
        public class ToggleModule { public bool enabled { get; set; } }
        public struct MainModule
        {
            readonly ParticleSystem owner;
            internal MainModule(ParticleSystem p) { owner = p; }
            public MinMaxGradient startColor { get => owner.color; set => owner.color = value; }
            public MinMaxCurve startSize { get => owner.size; set => owner.size = value; }
            public MinMaxCurve startLifetime { get => owner.lifetime; set => owner.lifetime = value; }
            public MinMaxCurve startSpeed { get => owner.speed; set => owner.speed = value; }
            public bool loop { get => owner.looping; set => owner.looping = value; }
            public float duration { get => owner.duration; set => owner.duration = value; }
            public int maxParticles { get => owner.maxParticles; set => owner.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => owner.space; set => owner.space = value; }
            public bool playOnAwake { get => owner.playOnAwake; set => owner.playOnAwake = value; }
            public ParticleSystemStopAction stopAction { get => owner.stopAction; set => owner.stopAction = value; }
        }
        MinMaxGradient color; MinMaxCurve size, lifetime, speed; bool looping, playOnAwake = true; float duration; int maxParticles;
        ParticleSystemSimulationSpace space; ParticleSystemStopAction stopAction;
        public struct MinMaxCurve { public float constant, constantMin, constantMax; public MinMaxCurve(float c) { constant = constantMin = constantMax = c; } public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; constant = max; } public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c); }
        public struct MinMaxGradient { public Color color, colorMin, colorMax; public Gradient gradient; public MinMaxGradient(Color c) { color = colorMin = colorMax = c; gradient = null; } public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = color = max; gradient = null; } public MinMaxGradient(Gradient g) { gradient = g; color = colorMin = colorMax = g.Evaluate(0); } public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c); public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g); }
        public class ShapeModule { public ParticleSystemShapeType shapeType { get; set; } public float radius { get; set; } = 1f; public float arc { get; set; } = 360f; }
        public class EmissionModule { Burst[] bursts = new Burst[0]; public bool enabled { get; set; } = true; public MinMaxCurve rateOverTime { get; set; } = 10f; public void SetBursts(Burst[] b) { bursts = b; } public int burstCount => bursts.Length; }
        public class ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } }
        public struct Burst { public float time; public short count; public Burst(float time, short count) { this.time = time; this.count = count; } }
        public struct EmitParams { public Vector3 position { get; set; } public Vector3 velocity { get; set; } public Color32 startColor { get; set; } public float startSize { get; set; } public float startLifetime { get; set; } public float rotation { get; set; } }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }
        public static AudioClip Create(string name, int samples, int channels, int frequency, bool stream) => new AudioClip { name = name, length = samples / (float)frequency, frequency = frequency, channels = channels };
        public bool SetData(float[] data, int offset) => true;
    }
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop is called, whereas in Unity it turns false once a
        /// non-looping clip ends.
        /// </summary>
        public void Play() { isPlaying = clip != null; }
        public void Stop() { isPlaying = false; }
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float volume) { }
        public static void PlayClipAtPoint(AudioClip c, Vector3 p, float volume) { }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public class Camera : Behaviour
    {
        static Camera main_;
        /// <summary>The scene's camera, a 2D orthographic view centred on the origin.</summary>
        public static Camera main { get { if (!main_) { main_ = new GameObject("Main Camera").AddComponent<Camera>(); main_.transform.position = new Vector3(0, 0, -100); } return main_; } }
        public float orthographicSize { get; set; } = 20f;
        public bool orthographic { get; set; } = true;
        public float aspect => Screen.width / (float)Screen.height;
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            // The orthographic formula is used even when orthographic is false, and camera
            // rotation is ignored, unlike Unity.
            Vector3 c = transform.position; float scale = Screen.height / (2f * orthographicSize);
            return new Vector3((p.x - c.x) * scale + Screen.width / 2f, (p.y - c.y) * scale + Screen.height / 2f, p.z - c.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 p)
        {
            Vector3 c = transform.position; float scale = Screen.height / (2f * orthographicSize);
            return new Vector3((p.x - Screen.width / 2f) / scale + c.x, (p.y - Screen.height / 2f) / scale + c.y, p.z + c.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 p) { var s = WorldToScreenPoint(p); return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z); }
        public Vector3 ViewportToWorldPoint(Vector3 p) => ScreenToWorldPoint(new Vector3(p.x * Screen.width, p.y * Screen.height, p.z));
        public void Render() { }
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        public static int GetMask(params string[] names) => names.Aggregate(0, (m, n) => m | 1 << NameToLayer(n));
        /// <summary>
        /// Names outside this table give 12, where Unity returns -1 for an unknown layer name.
        /// </summary>
        public static int NameToLayer(string name) => name switch { "Default" => 0, "IgnorePlayer" => 8, "Player" => 9, "Projectile" => 10, "IgnoreMap" => 11, _ => 12 };
        /// <summary>
        /// Unity returns the layer's name; this stub returns its number as text.
        /// </summary>
        public static string LayerToName(int layer) => layer.ToString();
    }

    public enum RigidbodyType2D { Dynamic, Kinematic, Static }
    public enum CollisionDetectionMode2D { Discrete, Continuous }
    public enum RigidbodyInterpolation2D { None, Interpolate, Extrapolate }
    public enum RigidbodyConstraints2D { None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4, FreezePosition = 3, FreezeAll = 7 }
    public class Rigidbody2D : Component
    {
        public Vector2 velocity { get; set; }
        public float angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float gravityScale { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; }
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        public bool simulated { get; set; } = true;
        public bool freezeRotation { get; set; }
        public RigidbodyType2D bodyType { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public RigidbodyConstraints2D constraints { get; set; }
        public Vector2 position { get => transform.position; set => transform.position = value; }
        public float rotation { get => transform.eulerAngles.z; set => transform.rotation = Quaternion.Euler(0, 0, value); }
        public void AddForce(Vector2 f) => velocity += f / mass * Time.fixedDeltaTime;
        public void AddForce(Vector2 f, ForceMode2D mode) => velocity += mode == ForceMode2D.Impulse ? f / mass : f / mass * Time.fixedDeltaTime;
        public void AddTorque(float t) => angularVelocity += t;
        /// <summary>
        /// Unity moves the body during the next physics step; this stub sets the transform at once.
        /// </summary>
        public void MovePosition(Vector2 p) => position = p;
        public void MoveRotation(float a) => rotation = a;
        public void Sleep() { }
        public void WakeUp() { }
    }
    public enum ForceMode2D { Force, Impulse }

    public class PhysicsMaterial2D : Object
    {
        public PhysicsMaterial2D() { }
        public PhysicsMaterial2D(string name) { this.name = name; }
        public float friction { get; set; } = .4f;
        public float bounciness { get; set; }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();
        public Bounds bounds => new Bounds(Center, (Vector3)(Extents * 2f));
        internal Vector2 Center => (Vector2)transform.position + offset;
        internal virtual Vector2 Extents => Vector2.zero;
        /// <summary>Distance along a segment at which it first touches this collider, or -1.</summary>
        internal virtual float Cast(Vector2 from, Vector2 dir, float length, out Vector2 normal) { normal = -dir; return -1f; }
        internal virtual bool Overlaps(Vector2 point, float radius) => false;
        public bool OverlapPoint(Vector2 p) => Overlaps(p, 0f);
        /// <summary>
        /// The point is clamped to a circle of radius Extents.magnitude around the centre, not to
        /// the shape, so for a 2 by 2 box a point 5 units to the right gives about 1.41 here, while
        /// Unity gives 1.
        /// </summary>
        public Vector2 ClosestPoint(Vector2 p) => Center + Vector2.ClampMagnitude(p - Center, Extents.magnitude);
        /// <summary>Fills the contacts with the solid colliders this one overlaps; returns how many.</summary>
        public int GetContacts(ContactPoint2D[] contacts)
        {
            int n = 0; float reach = Extents.magnitude;
            foreach (var other in Object.FindObjectsOfType<Collider2D>())
            {
                if (n >= contacts.Length) break;
                if (other == this || !other.enabled || other.isTrigger || !other.Overlaps(Center, reach)) continue;
                var point = other.ClosestPoint(Center); var normal = (Center - point).normalized;
                contacts[n++] = new ContactPoint2D { point = point, normal = normal, collider = other, otherCollider = this };
            }
            return n;
        }
    }
    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = .5f;
        float World => radius * Math.Max(Math.Abs(transform.lossyScale.x), Math.Abs(transform.lossyScale.y));
        internal override Vector2 Extents => new Vector2(World, World);
        internal override bool Overlaps(Vector2 point, float r) => (point - Center).magnitude <= World + r;
        internal override float Cast(Vector2 from, Vector2 dir, float length, out Vector2 normal)
        {
            Vector2 m = from - Center; float b = Vector2.Dot(m, dir), c = m.sqrMagnitude - World * World; normal = -dir;
            if (c > 0 && b > 0) return -1; float disc = b * b - c; if (disc < 0) return -1;
            float t = Math.Max(0, -b - (float)Math.Sqrt(disc)); if (t > length) return -1;
            normal = (from + dir * t - Center).normalized; return t;
        }
    }
    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        internal override Vector2 Extents => new Vector2(Math.Abs(size.x * transform.lossyScale.x) / 2, Math.Abs(size.y * transform.lossyScale.y) / 2);
        internal override bool Overlaps(Vector2 point, float r) { Vector2 d = point - Center, e = Extents; return Math.Abs(d.x) <= e.x + r && Math.Abs(d.y) <= e.y + r; }
        internal override float Cast(Vector2 from, Vector2 dir, float length, out Vector2 normal)
        {
            Vector2 e = Extents, min = Center - e, max = Center + e; float tmin = 0, tmax = length; normal = -dir;
            for (int i = 0; i < 2; i++)
            {
                if (Math.Abs(dir[i]) < 1e-8f) { if (from[i] < min[i] || from[i] > max[i]) return -1; continue; }
                float t1 = (min[i] - from[i]) / dir[i], t2 = (max[i] - from[i]) / dir[i]; Vector2 n = Vector2.zero; n[i] = -Math.Sign(dir[i]);
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tmin) { tmin = t1; normal = n; }
                tmax = Math.Min(tmax, t2); if (tmin > tmax) return -1;
            }
            return tmin;
        }
    }
    /// <summary>
    /// Without a Cast or Overlaps override this collider is never hit by a ray or overlap query
    /// here, unlike Unity, which tests the polygon.
    /// </summary>
    public class PolygonCollider2D : Collider2D { public Vector2[] points { get; set; } = new Vector2[0]; }

    public struct ContactPoint2D { public Vector2 point, normal; public Collider2D collider, otherCollider; }
    public class Collision2D
    {
        public Collider2D collider, otherCollider;
        public Rigidbody2D rigidbody;
        public ContactPoint2D[] contacts = new ContactPoint2D[0];
        public Vector2 relativeVelocity;
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public ContactPoint2D GetContact(int i) => contacts[i];
        public int contactCount => contacts.Length;
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public float fraction { get; set; }
        public Transform transform => collider ? collider.transform : null;
        public Rigidbody2D rigidbody => collider ? collider.attachedRigidbody : null;
        public static implicit operator bool(RaycastHit2D h) => h.collider;
    }

    public struct ContactFilter2D { public bool useTriggers; public LayerMask layerMask; public bool useLayerMask; }

    public static class Physics2D
    {
        public static Vector2 gravity { get; set; } = new Vector2(0, -9.81f);
        public const int DefaultRaycastLayers = -5, AllLayers = -1;
        static readonly HashSet<(Collider2D, Collider2D)> ignored = new HashSet<(Collider2D, Collider2D)>();
        static IEnumerable<Collider2D> Colliders(int mask) => Object.FindObjectsOfType<Collider2D>().Where(c => c.enabled && !c.isTrigger && (mask & 1 << c.gameObject.layer) != 0);
        static RaycastHit2D[] Cast(Vector2 from, Vector2 dir, float length, int mask)
        {
            dir = dir.normalized; var hits = new List<RaycastHit2D>();
            foreach (var c in Colliders(mask)) { float t = c.Cast(from, dir, length, out Vector2 n); if (t >= 0) hits.Add(new RaycastHit2D { collider = c, point = from + dir * t, normal = n, distance = t, fraction = length > 0 ? t / length : 0 }); }
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static RaycastHit2D Raycast(Vector2 from, Vector2 dir) => Raycast(from, dir, float.PositiveInfinity, DefaultRaycastLayers);
        public static RaycastHit2D Raycast(Vector2 from, Vector2 dir, float distance) => Raycast(from, dir, distance, DefaultRaycastLayers);
        public static RaycastHit2D Raycast(Vector2 from, Vector2 dir, float distance, int mask) => Cast(from, dir, Math.Min(distance, 1e6f), mask).FirstOrDefault();
        public static RaycastHit2D[] RaycastAll(Vector2 from, Vector2 dir, float distance, int mask = DefaultRaycastLayers) => Cast(from, dir, Math.Min(distance, 1e6f), mask);
        public static int RaycastNonAlloc(Vector2 from, Vector2 dir, RaycastHit2D[] results, float distance, int mask = DefaultRaycastLayers) => Fill(Cast(from, dir, Math.Min(distance, 1e6f), mask), results);
        public static RaycastHit2D Linecast(Vector2 a, Vector2 b) => Linecast(a, b, DefaultRaycastLayers);
        public static RaycastHit2D Linecast(Vector2 a, Vector2 b, int mask) => Cast(a, b - a, (b - a).magnitude, mask).FirstOrDefault();
        public static RaycastHit2D[] LinecastAll(Vector2 a, Vector2 b, int mask = DefaultRaycastLayers) => Cast(a, b - a, (b - a).magnitude, mask);
        public static int LinecastNonAlloc(Vector2 a, Vector2 b, RaycastHit2D[] results, int mask = DefaultRaycastLayers) => Fill(Cast(a, b - a, (b - a).magnitude, mask), results);
        /// <summary>
        /// The radius is ignored and a thin ray is cast, while Unity sweeps a circle.
        /// </summary>
        public static RaycastHit2D CircleCast(Vector2 from, float radius, Vector2 dir, float distance, int mask = DefaultRaycastLayers) => Raycast(from, dir, distance, mask);
        public static Collider2D OverlapCircle(Vector2 p, float r, int mask = DefaultRaycastLayers) => OverlapCircleAll(p, r, mask).FirstOrDefault();
        public static Collider2D[] OverlapCircleAll(Vector2 p, float r, int mask = DefaultRaycastLayers) => Object.FindObjectsOfType<Collider2D>().Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0 && c.Overlaps(p, r)).ToArray();
        public static int OverlapCircleNonAlloc(Vector2 p, float r, Collider2D[] results, int mask = DefaultRaycastLayers) => Fill(OverlapCircleAll(p, r, mask), results);
        public static Collider2D OverlapPoint(Vector2 p, int mask = DefaultRaycastLayers) => OverlapCircle(p, 0f, mask);
        public static void IgnoreCollision(Collider2D a, Collider2D b, bool ignore = true) { if (ignore) ignored.Add((a, b)); else ignored.Remove((a, b)); }
        public static bool GetIgnoreCollision(Collider2D a, Collider2D b) => ignored.Contains((a, b)) || ignored.Contains((b, a));
        /// <summary>
        /// Unity stops collisions between the two layers; this stub records nothing.
        /// </summary>
        public static void IgnoreLayerCollision(int a, int b, bool ignore = true) { }
        static int Fill<T>(T[] found, T[] results) { int n = Math.Min(found.Length, results.Length); Array.Copy(found, results, n); return n; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public class SortingGroup : Behaviour { public int sortingOrder { get; set; } public int sortingLayerID { get; set; } }
}
