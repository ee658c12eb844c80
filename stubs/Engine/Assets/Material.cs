// Stand-in for Unity's UnityEngine.Shader, Material and MaterialPropertyBlock: shaders found by name with
// their pass and property names, stable property ids, and materials and blocks as real property stores.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static readonly List<Shader> s_shaders = new List<Shader>();
        internal string[] Passes = { "Forward" };
        internal string[] Properties = Array.Empty<string>();

        /// <summary>The game's own shaders that Shader.Find can always reach.</summary>
        static Shader()
        {
            Create("HDRP/Unlit", new[] { "ForwardOnly", "DepthForwardOnly", "ShadowCaster" },
                new[] { "_UnlitColor", "_UnlitColorMap", "_SurfaceType", "_CullMode", "_CullModeForward", "_DoubleSidedEnable" });
            Create("TextMeshPro/Distance Field", null,
                new[] { "_FaceColor", "_FaceDilate", "_OutlineColor", "_OutlineWidth", "_OutlineSoftness", "_MainTex",
                    "_GradientScale", "_ScaleRatioA", "_ScaleRatioB", "_ScaleRatioC", "_TextureWidth", "_TextureHeight",
                    "_WeightNormal", "_WeightBold", "_Stencil", "_StencilComp", "_StencilOp", "_ColorMask" });
        }

        Shader() { }

        /// <summary>Makes a shader that Shader.Find then finds (asset bundles and the game's built-ins use it).</summary>
        internal static Shader Create(string name, string[] passes = null, string[] properties = null)
        {
            var shader = new Shader { name = name, Passes = passes ?? new[] { "Forward" }, Properties = properties ?? Array.Empty<string>() };
            s_shaders.Add(shader);
            return shader;
        }

        public bool isSupported { get; internal set; } = true;

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        public static Shader Find(string name) => s_shaders.FindLast(s => s != null && s.name == name);

        public int GetPropertyCount() => Properties.Length;
        public string GetPropertyName(int propertyIndex) => Properties[propertyIndex];

        internal static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();

        public static void SetGlobalVector(int nameID, Vector4 value) => Globals[nameID] = value;
    }

    public class Material : Object
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            Values = new Dictionary<int, object>(source.Values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }
        /// <summary>
        /// Until it is set, this stub reports a fixed 2000 whatever the shader, whereas Unity
        /// reports the shader's own render queue for a material that has none of its own.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// Here a value set on the material counts as a property even if the shader lacks it,
        /// unlike Unity, where this answers only for the material's shader.
        /// </summary>
        public bool HasProperty(int nameID) =>
            Values.ContainsKey(nameID) || shader != null && Array.Exists(shader.Properties, p => Shader.PropertyToID(p) == nameID);

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public int FindPass(string passName) => shader == null ? -1 : Array.IndexOf(shader.Passes, passName);

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        public void SetFloat(int nameID, float value) => Values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => Values.TryGetValue(nameID, out object v) && v is float f ? f : 0f;
        public void SetColor(int nameID, Color value) => Values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => Values.TryGetValue(nameID, out object v) && v is Color c ? c : Color.white;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => Values[nameID] = value;
        public void SetTexture(int nameID, Texture value) => Values[nameID] = value;
        public Texture GetTexture(int nameID) => Values.TryGetValue(nameID, out object v) ? v as Texture : null;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        public void SetFloat(int nameID, float value) => Values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => Values[nameID] = value;
        public void SetVectorArray(int nameID, Vector4[] values) => Values[nameID] = (Vector4[])values.Clone();
        public void SetTexture(int nameID, Texture value) => Values[nameID] = value;
        public void SetBuffer(int nameID, ComputeBuffer value) => Values[nameID] = value;
    }
}
