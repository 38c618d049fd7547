// Stand-in for UnityEngine's rendering and physics components (Material, Shader, Renderer, Light, Mesh, Texture,
// Sprite, Gradient, Rigidbody, Collider): plain holders of their values, nothing is drawn or simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> _byName = new Dictionary<string, Shader>();
        /// <summary>
        /// Any name gives a shader here, made on first use and cached, unlike Unity, which returns
        /// null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!_byName.TryGetValue(name, out var s)) _byName[name] = s = new Shader { name = name };
            return s;
        }
        /// <summary>
        /// The ID is the string's hash code, so two names can share one, unlike Unity, which gives
        /// each distinct name its own ID.
        /// </summary>
        public static int PropertyToID(string name) => name.GetHashCode();
        public int renderQueue = 2000;
        public bool isSupported => true;
        public readonly List<(string name, Rendering.ShaderPropertyType type)> _properties = new List<(string, Rendering.ShaderPropertyType)>();
        public int GetPropertyCount() => _properties.Count;
        public string GetPropertyName(int i) => _properties[i].name;
        public Rendering.ShaderPropertyType GetPropertyType(int i) => _properties[i].type;
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = -1;
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            foreach (var kv in source._props) _props[kv.Key] = kv.Value;
            foreach (var k in source._keywords) _keywords.Add(k);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get => _keywords.ToArray(); set { _keywords.Clear(); foreach (var k in value ?? Array.Empty<string>()) _keywords.Add(k); } }
        public bool HasProperty(string name) => _props.ContainsKey(name) || name == "_Color" || name == "_MainTex";
        public bool HasProperty(int id) => _props.Keys.Any(k => k.GetHashCode() == id);
        public void SetColor(string name, Color value) => _props[name] = value;
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) => _props[name] = value;
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => _props[name] = (float)value;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetVector(string name, Vector4 value) => _props[name] = value;
        public Vector4 GetVector(string name) => _props.TryGetValue(name, out var v) && v is Vector4 f ? f : default;
        public void SetTexture(string name, Texture value) => _props[name] = value;
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public void CopyPropertiesFromMaterial(Material m) { foreach (var kv in m._props) _props[kv.Key] = kv.Value; }
        public string[] GetTexturePropertyNames() => _props.Where(kv => kv.Value is Texture).Select(kv => kv.Key).ToArray();
    }

    public class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public void SetColor(string name, Color c) => _props[name] = c;
        public void SetFloat(string name, float f) => _props[name] = f;
        public void Clear() => _props.Clear();
    }

    public class Texture : Object
    {
        public int width, height;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7, DefaultHDR = 9 }

    public class Texture2D : Texture
    {
        private Color32[] _pixels;
        public TextureFormat format;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            _pixels = new Color32[width * height];
        }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain) { }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = c; }
        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge here, whatever wrapMode
        /// says, unlike Unity, which repeats them when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Takes the nearest pixel rather than blending neighbours: (0.5, 0.5) on a 4x4 texture
        /// reads pixel (2, 2) alone, unlike Unity, which filters between the surrounding pixels.
        /// </summary>
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public Color[] GetPixels() => _pixels.Select(p => (Color)p).ToArray();
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels(Color[] colors) { for (int i = 0; i < Math.Min(colors.Length, _pixels.Length); i++) _pixels[i] = colors[i]; }
        public void SetPixels(int x, int y, int w, int h, Color[] colors)
        {
            for (int j = 0; j < h; j++) for (int i = 0; i < w; i++) SetPixel(x + i, y + j, colors[j * w + i]);
        }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < Math.Min(colors.Length, _pixels.Length); i++) _pixels[i] = colors[i]; }
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; _pixels = new Color32[w * h]; return true; }
        /// <summary>The active render texture holds no picture: reading it leaves the texture blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
        public byte[] EncodeToPNG()
        {
            var raw = new byte[width * height * 4];
            for (int i = 0; i < _pixels.Length; i++) { raw[i * 4] = _pixels[i].r; raw[i * 4 + 1] = _pixels[i].g; raw[i * 4 + 2] = _pixels[i].b; raw[i * 4 + 3] = _pixels[i].a; }
            return Png.Encode(width, height, raw);
        }
        /// <summary>
        /// Each read makes a new 4x4 texture, unlike Unity, which returns one shared built-in
        /// texture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); t.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray()); return t; } }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) { }
        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);
        public static RenderTexture GetTemporary(int width, int height, int depth) => new RenderTexture(width, height, depth);
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format) => new RenderTexture(width, height, depth);
        public static void ReleaseTemporary(RenderTexture t) { }
        public bool Create() => true;
        public void Release() { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Blit does nothing in this stub, so dest keeps its old contents, unlike Unity, which
        /// draws source into it.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodeToPNG();
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, pivot = pivot };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public int[] triangles = Array.Empty<int>();
        public Color32[] colors32 = Array.Empty<Color32>();
        public Bounds bounds;
        public int vertexCount => vertices.Length;
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals() { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
        /// <summary>
        /// Reading mesh gives the shared mesh itself here, unlike Unity, which first replaces it
        /// with a copy owned by this filter.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        public int sortingOrder;
        private bool _instanced;
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set { if (sharedMaterials.Length == 0) sharedMaterials = new Material[1]; else sharedMaterials = (Material[])sharedMaterials.Clone(); sharedMaterials[0] = value; }
        }
        public Material[] materials
        {
            get { Instance(); return sharedMaterials; }
            set { sharedMaterials = value; _instanced = true; }
        }
        public Material material { get { Instance(); return sharedMaterial; } set { sharedMaterial = value; _instanced = true; } }
        private void Instance()
        {
            if (_instanced) return;
            _instanced = true;
            sharedMaterials = sharedMaterials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
        }
        /// <summary>
        /// World bounds here are centred on the transform's position with the local size, ignoring
        /// the local centre, rotation and scale that Unity applies.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, localBounds.size);
        public Bounds localBounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null) return mf.sharedMesh.bounds;
                if (this is SkinnedMeshRenderer s && s.sharedMesh != null) return s.sharedMesh.bounds;
                return new Bounds(Vector3.zero, Vector3.one);
            }
        }
        /// <summary>
        /// True whenever the renderer is enabled and active, unlike Unity, where it depends on
        /// whether any camera sees the renderer.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
        public void SetPropertyBlock(MaterialPropertyBlock b) { }
        public void GetPropertyBlock(MaterialPropertyBlock b) { }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform rootBone;
        public Transform[] bones = Array.Empty<Transform>();
        public bool updateWhenOffscreen;
        public void BakeMesh(Mesh mesh) { if (sharedMesh != null) { mesh.vertices = (Vector3[])sharedMesh.vertices.Clone(); mesh.bounds = sharedMesh.bounds; } }
    }
    public class LineRenderer : Renderer { public int positionCount; public float startWidth, endWidth; public Color startColor, endColor; public void SetPosition(int i, Vector3 p) { } }
    public class TrailRenderer : Renderer { public float time; }
    public class SpriteRenderer : Renderer { public Sprite sprite; public Color color = Color.white; }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public float spotAngle = 30f;
        public LightShadows shadows;
        public float shadowStrength = 1f;
        public float bounceIntensity = 1f;
        public int cullingMask = -1;
    }

    public enum RigidbodyConstraints { None = 0, FreezeRotation = 112, FreezeAll = 126 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
        public float drag, angularDrag = 0.05f;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public bool detectCollisions = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Only VelocityChange and Impulse change velocity; Force and Acceleration are ignored
        /// here, unlike Unity, which applies them over the physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (mode == ForceMode.VelocityChange) velocity += force; else if (mode == ForceMode.Impulse) velocity += force / Math.Max(mass, 0.0001f); }
        public void MovePosition(Vector3 p) => transform.position = p;
        public void MoveRotation(Quaternion r) => transform.rotation = r;
        public void WakeUp() { }
        public bool IsSleeping() => velocity.sqrMagnitude < 0.0001f;
        public void Sleep() { }
    }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        /// <summary>
        /// Always gives the collider's position, unlike Unity, which gives the nearest point on the
        /// collider, or the point itself when it lies inside.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 p) => transform.position;
    }
    public class CapsuleCollider : Collider { public float radius = 0.5f; public float height = 2f; public Vector3 center; public int direction = 1; }
    public class SphereCollider : Collider { public float radius = 0.5f; public Vector3 center; }
    public class BoxCollider : Collider { public Vector3 size = Vector3.one; public Vector3 center; }
    public class MeshCollider : Collider { public Mesh sharedMesh; public bool convex; }
    public class Joint : Component { public Rigidbody connectedBody; }
    public class CharacterJoint : Joint { }
    public class ConfigurableJoint : Joint { }

    public class Animator : Behaviour
    {
        public float speed = 1f;
        public bool applyRootMotion;
        public Avatar avatar;
        private readonly Dictionary<string, object> _params = new Dictionary<string, object>();
        public void SetBool(string n, bool v) => _params[n] = v;
        public bool GetBool(string n) => _params.TryGetValue(n, out var v) && v is bool b && b;
        public void SetFloat(string n, float v) => _params[n] = v;
        public void SetTrigger(string n) { }
        public void SetInteger(string n, int v) => _params[n] = v;
        /// <summary>
        /// Always null here, unlike Unity, which gives the bone's transform for a humanoid avatar.
        /// </summary>
        public Transform GetBoneTransform(HumanBodyBones b) => null;
    }
    public sealed class Avatar : Object { }
    public enum HumanBodyBones { Hips, Head = 10, LeftHand = 17, RightHand = 18, Chest = 8 }

    public class AudioSource : Behaviour { public AudioClip clip; public float volume = 1f; public float pitch = 1f; public bool loop; public void Play() { } public void Stop() { } }
    public sealed class AudioClip : Object { }

    [Serializable]
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable]
    public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public enum GradientMode { Blend, Fixed }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientMode mode;
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        public Color Evaluate(float t)
        {
            Color c = Eval(colorKeys, t, k => k.time, k => k.color, (a, b, f) => Color.Lerp(a, b, f));
            float a = Eval(alphaKeys, t, k => k.time, k => k.alpha, (x, y, f) => x + (y - x) * f);
            return new Color(c.r, c.g, c.b, a);
        }
        private T Eval<K, T>(K[] keys, float t, Func<K, float> time, Func<K, T> val, Func<T, T, float, T> lerp)
        {
            if (keys.Length == 0) return default;
            if (t <= time(keys[0])) return val(keys[0]);
            for (int i = 1; i < keys.Length; i++)
                if (t <= time(keys[i]))
                {
                    if (mode == GradientMode.Fixed) return val(keys[i]);
                    float span = time(keys[i]) - time(keys[i - 1]);
                    return lerp(val(keys[i - 1]), val(keys[i]), span > 0 ? (t - time(keys[i - 1])) / span : 1f);
                }
            return val(keys[keys.Length - 1]);
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys = Array.Empty<Keyframe>();
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public static AnimationCurve Constant(float t0, float t1, float v) => new AnimationCurve(new Keyframe(t0, v), new Keyframe(t1, v));
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            return keys[keys.Length - 1].value;
        }
    }
    [Serializable]
    public struct Keyframe { public float time, value; public Keyframe(float time, float value) { this.time = time; this.value = value; } }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
}
