// Stand-in for Unity's renderer: Shader (properties read from the real .shader file), Material, Texture2D,
// Gradient, Camera, and Graphics/Gizmos, which record their draws for the host instead of drawing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, ExplicitIndex, CustomProvided }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> Names = new List<string>();

        private readonly HashSet<int> _properties = new HashSet<int>();

        private Shader()
        {
        }

        /// <summary>One id per name for the whole process.</summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id))
                {
                    id = Names.Count + 1;
                    Ids.Add(name, id);
                    Names.Add(name);
                }

                return id;
            }
        }

        internal static string NameOfId(int id)
        {
            lock (Ids)
            {
                return id >= 1 && id <= Names.Count ? Names[id - 1] : null;
            }
        }

        internal bool Declares(int id) => _properties.Contains(id);

        /// <summary>Stand-in only: reads the name line and the Properties { ... } block of a ShaderLab file.</summary>
        internal static Shader LoadFromFile(string path)
        {
            var shader = new Shader();
            string text = Regex.Replace(File.ReadAllText(path), @"//[^\n]*", "");
            Match nameMatch = Regex.Match(text, "Shader\\s*\"([^\"]*)\"");
            shader.name = nameMatch.Success ? nameMatch.Groups[1].Value : Path.GetFileNameWithoutExtension(path);

            Match block = Regex.Match(text, @"\bProperties\s*\{");
            if (!block.Success)
            {
                return shader;
            }

            int depth = 1;
            int end = block.Index + block.Length;
            while (end < text.Length && depth > 0)
            {
                if (text[end] == '{') depth++;
                else if (text[end] == '}') depth--;
                end++;
            }

            string body = text.Substring(block.Index + block.Length, end - block.Index - block.Length);
            foreach (Match m in Regex.Matches(body, @"^\s*(?:\[[^\]]*\]\s*)*([A-Za-z_]\w*)\s*\(", RegexOptions.Multiline))
            {
                shader._properties.Add(PropertyToID(m.Groups[1].Value));
            }

            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Texture> _textures = new Dictionary<int, Texture>();
        private readonly Dictionary<int, ComputeBuffer> _buffers = new Dictionary<int, ComputeBuffer>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            enableInstancing = source.enableInstancing;
            _floats = new Dictionary<int, float>(source._floats);
            _textures = new Dictionary<int, Texture>(source._textures);
            _buffers = new Dictionary<int, ComputeBuffer>(source._buffers);
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        /// <summary>True only for properties the shader's Properties block declares.</summary>
        public bool HasProperty(int nameID) => shader != null && shader.Declares(nameID);

        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        /// <summary>
        /// An unset float gives 0 here; Unity gives the default value written in the shader's
        /// Properties block.
        /// </summary>
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float v) ? v : 0f;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetTexture(int nameID, Texture value) => _textures[nameID] = value;
        public Texture GetTexture(int nameID) => _textures.TryGetValue(nameID, out Texture t) ? t : null;

        public void SetBuffer(int nameID, ComputeBuffer value) => _buffers[nameID] = value;

        /// <summary>Stand-in only: the buffer bound under that id, or null.</summary>
        public ComputeBuffer GetBuffer(int nameID) => _buffers.TryGetValue(nameID, out ComputeBuffer b) ? b : null;
        public ComputeBuffer GetBuffer(string name) => GetBuffer(Shader.PropertyToID(name));
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color[] _pixels;

        /// <summary>
        /// The format and mip chain arguments are ignored here; pixels are kept as one Color per
        /// texel.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        /// <summary>Row by row from the bottom, as Unity.</summary>
        public void SetPixels(Color[] colors)
        {
            // Any length is taken here; Unity throws when the array is smaller than width times
            // height.
            _pixels = (Color[])colors.Clone();
        }

        public Color GetPixel(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = Mathf.Clamp(x, 0, width - 1);
                y = Mathf.Clamp(y, 0, height - 1);
            }

            return _pixels[y * width + x];
        }

        /// <summary>
        /// Does nothing here; Unity uploads the pixels to the GPU, and draws use them only after
        /// that.
        /// </summary>
        public void Apply()
        {
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>Blend mode only: linear between keys, clamped outside them. Starts white and opaque, as Unity.</summary>
    public class Gradient
    {
        private GradientColorKey[] _colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] _alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])_colorKeys.Clone(); }
            set { SetKeys(value, _alphaKeys); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            _colorKeys = (GradientColorKey[])colorKeys.Clone();
            _alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(_colorKeys, (a, b) => a.time.CompareTo(b.time));
            Array.Sort(_alphaKeys, (a, b) => a.time.CompareTo(b.time));
        }

        public Color Evaluate(float time)
        {
            Vector4 c = Blend(_colorKeys.Length, i => _colorKeys[i].time, i => _colorKeys[i].color, time);
            c.w = Blend(_alphaKeys.Length, i => _alphaKeys[i].time, i => new Vector4(_alphaKeys[i].alpha, 0f, 0f, 0f), time).x;
            return c;
        }

        private static Vector4 Blend(int count, Func<int, float> timeOf, Func<int, Vector4> valueOf, float t)
        {
            if (count == 0) return new Vector4(1f, 1f, 1f, 1f);
            if (t <= timeOf(0)) return valueOf(0);
            for (int i = 1; i < count; i++)
            {
                if (t <= timeOf(i))
                {
                    float span = timeOf(i) - timeOf(i - 1);
                    float f = span > 0f ? (t - timeOf(i - 1)) / span : 1f;
                    return valueOf(i - 1) + (valueOf(i) - valueOf(i - 1)) * f;
                }
            }

            return valueOf(count - 1);
        }
    }

    public sealed class MaterialPropertyBlock
    {
    }

    public sealed class LightProbeProxyVolume : Behaviour
    {
    }

    /// <summary>Stand-in only: one recorded Graphics.DrawMeshInstancedProcedural call.</summary>
    public sealed class DrawCall
    {
        public Mesh mesh;
        public Material material;
        public Bounds bounds;
        public int count;
    }

    public static class Graphics
    {
        /// <summary>Stand-in only: the draws issued since the host last cleared it (every frame).</summary>
        public static readonly List<DrawCall> Draws = new List<DrawCall>();

        public static void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, Bounds bounds, int count,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On,
            bool receiveShadows = true, int layer = 0, Camera camera = null,
            LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes, LightProbeProxyVolume lightProbeProxyVolume = null)
        {
            // Only mesh, material, bounds and count are kept; the submesh index, property block,
            // shadow, layer, camera and light probe arguments are dropped, though Unity applies
            // each of them to the draw.
            Draws.Add(new DrawCall { mesh = mesh, material = material, bounds = bounds, count = count });
        }
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        /// <summary>
        /// A fixed 16:9 default here; Unity starts a camera's aspect at the ratio of its screen or
        /// render target.
        /// </summary>
        public float aspect { get; set; } = 16f / 9f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;

        /// <summary>The first enabled camera on an active GameObject tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera cam in FindObjectsByType<Camera>(FindObjectsInactive.Exclude))
                {
                    if (cam.enabled && cam.gameObject.activeInHierarchy && cam.gameObject.tag == "MainCamera")
                    {
                        return cam;
                    }
                }

                return null;
            }
        }

        /// <summary>View space looks down -z, as Unity (OpenGL convention).</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;

        /// <summary>OpenGL-style perspective projection (clip z from -w to w).</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float f = 1f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
                float n = nearClipPlane, fa = farClipPlane;
                return new Matrix4x4
                {
                    m00 = f / aspect,
                    m11 = f,
                    m22 = -(fa + n) / (fa - n),
                    m23 = -2f * fa * n / (fa - n),
                    m32 = -1f
                };
            }
        }
    }

    /// <summary>Stand-in only: one recorded gizmo ("WireCube" or "Sphere").</summary>
    public sealed class GizmoDraw
    {
        public string kind;
        public Vector3 center;
        public Vector3 size;
        public float radius;
        public Color color;
    }

    public static class Gizmos
    {
        /// <summary>Stand-in only: the gizmos drawn since the host last cleared it.</summary>
        public static readonly List<GizmoDraw> Draws = new List<GizmoDraw>();

        public static Color color { get; set; } = Color.white;

        /// <summary>
        /// Recorded whenever called here; Unity draws gizmos only in the editor and only from
        /// OnDrawGizmos or OnDrawGizmosSelected.
        /// </summary>
        public static void DrawWireCube(Vector3 center, Vector3 size) =>
            Draws.Add(new GizmoDraw { kind = "WireCube", center = center, size = size, color = color });

        public static void DrawSphere(Vector3 center, float radius) =>
            Draws.Add(new GizmoDraw { kind = "Sphere", center = center, radius = radius, color = color });
    }
}
