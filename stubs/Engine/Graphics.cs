// Stand-in for Unity's rendering objects. Textures really hold pixels (row-major, bottom row first), Blit and
// ReadPixels copy and scale them, PNG encoding hands on to StbImageWriteSharp; materials and property blocks are
// property bags; particle modules write through to their system. Nothing is drawn: there is no GPU.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum GradientMode { Blend, Fixed }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }

    public class Texture : Object
    {
        internal Color32[] m_pixels = new Color32[0];
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            m_pixels = new Color32[w * h];
        }

        internal Color32 Sample(float u, float v)
        {
            int x = Math.Min(width - 1, (int)(u * width)), y = Math.Min(height - 1, (int)(v * height));
            return m_pixels[y * width + x];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => Resize(width, height);

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, m_pixels, Math.Min(colors.Length, m_pixels.Length));
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) m_pixels[y * width + x] = color; }
        /// <summary>
        /// Both overloads do nothing here, because SetPixel and SetPixels32 already write the array
        /// that GetPixels32, ReadPixels and EncodeToPNG read, whereas in Unity Apply uploads the
        /// pixels to the GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies from the active render texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render texture nothing is copied here, whereas Unity then reads from
            // the screen.
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        m_pixels[dy * width + dx] = from.m_pixels[sy * from.width + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) => Resize(width, height);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        /// <summary>Copies the source into the destination, scaled to its size.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Each destination pixel takes the nearest source pixel under its centre, whatever the
            // filterMode: a 4-wide source blitted into a 2-wide target gives u = 0.25 and 0.75, so
            // source columns 1 and 3. Unity draws on the GPU and filters as the texture is set.
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var rgba = new byte[tex.width * tex.height * 4];
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    Color32 c = tex.m_pixels[(tex.height - 1 - y) * tex.width + x];
                    int i = (y * tex.width + x) * 4;
                    rgba[i] = c.r; rgba[i + 1] = c.g; rgba[i + 2] = c.b; rgba[i + 3] = c.a;
                }
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(rgba, tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
            => new Sprite { texture = texture, rect = rect, border = border, name = texture != null ? texture.name : "" };
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private readonly List<(string name, ShaderPropertyType type, Vector2 range)> m_properties = new List<(string, ShaderPropertyType, Vector2)>();

        /// <summary>Host side: a shader with the given properties.</summary>
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            foreach (var p in properties) m_properties.Add((p.name, p.type, new Vector2(-1f, 1f)));
        }

        /// <summary>Host side: declares a range property.</summary>
        public Shader Range(string property, float min, float max)
        {
            m_properties.Add((property, ShaderPropertyType.Range, new Vector2(min, max)));
            return this;
        }

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        internal bool Declares(int id) => m_properties.Any(p => PropertyToID(p.name) == id);
        public int FindPropertyIndex(string propertyName) => m_properties.FindIndex(p => p.name == propertyName);
        public int GetPropertyCount() => m_properties.Count;
        public string GetPropertyName(int propertyIndex) => m_properties[propertyIndex].name;
        public ShaderPropertyType GetPropertyType(int propertyIndex) => m_properties[propertyIndex].type;
        public Vector2 GetPropertyRangeLimits(int propertyIndex) => m_properties[propertyIndex].range;
    }

    public class Material : Object
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        public Shader shader { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.m_values) m_values[kv.Key] = kv.Value;
        }

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// A name that has been set on the material counts here even if its shader does not declare
        /// it, whereas Unity asks only the shader.
        /// </summary>
        public bool HasProperty(int nameID) => m_values.ContainsKey(nameID) || (shader != null && shader.Declares(nameID));
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_values.TryGetValue(nameID, out object v) ? v as Texture : null;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_values[nameID] = value;
        public Color GetColor(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) && v is Color c ? c : Color.clear;
        public void SetColor(string name, Color value) => m_values[Shader.PropertyToID(name)] = value;
        public float GetFloat(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) && v is float f ? f : 0f;
        public void SetFloat(string name, float value) => m_values[Shader.PropertyToID(name)] = value;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        public void Clear() => m_values.Clear();
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_values[nameID] = value;
        public float GetFloat(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) && v is float f ? f : 0f;
        public Texture GetTexture(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) ? v as Texture : null;
        public Color GetColor(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object v) && v is Color c ? c : Color.clear;
    }

    public class Renderer : Component
    {
        private readonly Dictionary<int, MaterialPropertyBlock> m_blocks = new Dictionary<int, MaterialPropertyBlock>();
        private Material m_instance;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>The renderer's own copy of its first material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (m_instance == null && sharedMaterial != null)
                {
                    // The copy keeps the source's name, whereas Unity appends " (Instance)" to the
                    // name of the material it makes here.
                    m_instance = new Material(sharedMaterial);
                    sharedMaterials = new[] { m_instance }.Concat(sharedMaterials.Skip(1)).ToArray();
                }
                return m_instance;
            }
            set { m_instance = value; sharedMaterial = value; }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            properties.Clear();
            if (m_blocks.TryGetValue(materialIndex, out MaterialPropertyBlock stored))
                foreach (var kv in stored.m_values) properties.m_values[kv.Key] = kv.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { m_blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            foreach (var kv in properties.m_values) copy.m_values[kv.Key] = kv.Value;
            m_blocks[materialIndex] = copy;
        }

        /// <summary>Host side: what a property block holds for one material slot (null for none).</summary>
        public MaterialPropertyBlock PropertyBlockAt(int materialIndex) => m_blocks.TryGetValue(materialIndex, out var b) ? b : null;
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }
    public class TrailRenderer : Renderer { public Gradient colorGradient { get; set; } = new Gradient(); }
    public class LineRenderer : Renderer { public Gradient colorGradient { get; set; } = new Gradient(); }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        private GradientColorKey[] m_colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_colors.Clone(); set => m_colors = (GradientColorKey[])value.Clone(); }
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_alphas.Clone(); set => m_alphas = (GradientAlphaKey[])value.Clone(); }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }

        /// <summary>
        /// Alpha keys are not read here, so the result's alpha is that of the colour keys, whereas
        /// Unity takes the alpha from the alpha keys.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = m_colors[0].color;
            for (int i = 1; i < m_colors.Length; i++)
                if (time >= m_colors[i - 1].time)
                {
                    float span = m_colors[i].time - m_colors[i - 1].time;
                    c = mode == GradientMode.Fixed || span <= 0f ? m_colors[i].color : Color.Lerp(m_colors[i - 1].color, m_colors[i].color, (time - m_colors[i - 1].time) / span);
                }
            return c;
        }
    }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightType type { get; set; } = LightType.Point;
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        public bool allowHDR { get; set; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; }
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public float farClipPlane { get; set; } = 1000f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float fieldOfView { get; set; } = 60f;
        public RenderTexture targetTexture { get; set; }
    }

    public class Canvas : Behaviour { }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class ParticleSystem : Component
    {
        internal MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        internal MinMaxGradient m_lifetimeColor = new MinMaxGradient(Color.white);
        internal bool m_lifetimeEnabled, m_customEnabled, m_trailsEnabled, m_lightsEnabled, m_useParticleColor = true;
        internal int m_maxParticles = 1000;
        internal readonly MinMaxGradient[] m_custom = { new MinMaxGradient(Color.white), new MinMaxGradient(Color.white) };
        internal readonly ParticleSystemCustomDataMode[] m_customModes = new ParticleSystemCustomDataMode[2];
        internal MinMaxGradient m_trailLifetime = new MinMaxGradient(Color.white), m_trailOver = new MinMaxGradient(Color.white);
        internal Light m_light;

        public MainModule main => new MainModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public CustomDataModule customData => new CustomDataModule(this);
        public TrailModule trails => new TrailModule(this);
        public LightsModule lights => new LightsModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem m_ps;
            internal MainModule(ParticleSystem ps) { m_ps = ps; }
            public MinMaxGradient startColor { get => m_ps.m_startColor; set => m_ps.m_startColor = value; }
            public int maxParticles { get => m_ps.m_maxParticles; set => m_ps.m_maxParticles = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_lifetimeEnabled; set => m_ps.m_lifetimeEnabled = value; }
            public MinMaxGradient color { get => m_ps.m_lifetimeColor; set => m_ps.m_lifetimeColor = value; }
        }

        public struct CustomDataModule
        {
            private readonly ParticleSystem m_ps;
            internal CustomDataModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_customEnabled; set => m_ps.m_customEnabled = value; }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) => m_ps.m_customModes[(int)stream];
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) => m_ps.m_custom[(int)stream];
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient) => m_ps.m_custom[(int)stream] = gradient;
        }

        public struct TrailModule
        {
            private readonly ParticleSystem m_ps;
            internal TrailModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_trailsEnabled; set => m_ps.m_trailsEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => m_ps.m_trailLifetime; set => m_ps.m_trailLifetime = value; }
            public MinMaxGradient colorOverTrail { get => m_ps.m_trailOver; set => m_ps.m_trailOver = value; }
        }

        public struct LightsModule
        {
            private readonly ParticleSystem m_ps;
            internal LightsModule(ParticleSystem ps) { m_ps = ps; }
            public bool enabled { get => m_ps.m_lightsEnabled; set => m_ps.m_lightsEnabled = value; }
            public Light light { get => m_ps.m_light; set => m_ps.m_light = value; }
            public bool useParticleColor { get => m_ps.m_useParticleColor; set => m_ps.m_useParticleColor = value; }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; private set; }
            public Color colorMin { get; private set; }
            public Color colorMax { get; private set; }
            public Gradient gradient { get; private set; }
            public Gradient gradientMin { get; private set; }
            public Gradient gradientMax { get; private set; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public Color Evaluate(float time)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return color;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, 0.5f);
                    case ParticleSystemGradientMode.Gradient: return gradient?.Evaluate(time) ?? Color.white;
                    case ParticleSystemGradientMode.TwoGradients: return gradientMax?.Evaluate(time) ?? Color.white;
                    default: return gradient != null ? gradient.Evaluate(time) : colorMax;
                }
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
}
