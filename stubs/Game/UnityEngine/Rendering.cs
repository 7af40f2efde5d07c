// Stand-in for the game's engine (Unity): meshes, materials, shaders, renderers, lights, particles and animators hold values only (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] ownVertices = Array.Empty<Vector3>();
        private Vector3[] ownNormals = Array.Empty<Vector3>();
        private Vector2[] ownUv = Array.Empty<Vector2>();
        private int[] ownTriangles = Array.Empty<int>();

        public IndexFormat indexFormat { get; set; }

        /// <summary>The box around the vertices in the mesh's own space (set with the vertices, as in Unity).</summary>
        internal Vector3 BoundsMin { get; private set; }
        internal Vector3 BoundsMax { get; private set; }

        public Il2CppStructArray<Vector3> vertices
        {
            get => (Vector3[])ownVertices.Clone();
            set { ownVertices = ((Vector3[])value ?? Array.Empty<Vector3>()).ToArray(); RecalculateBounds(); }
        }

        public Il2CppStructArray<Vector3> normals
        {
            get => (Vector3[])ownNormals.Clone();
            set => ownNormals = ((Vector3[])value ?? Array.Empty<Vector3>()).ToArray();
        }

        public Il2CppStructArray<Vector2> uv
        {
            get => (Vector2[])ownUv.Clone();
            set => ownUv = ((Vector2[])value ?? Array.Empty<Vector2>()).ToArray();
        }

        public Il2CppStructArray<int> triangles
        {
            get => (int[])ownTriangles.Clone();
            // Indices are stored unchecked and the bounds are left as they are. Unity rejects
            // indices that reach past the vertex count and recalculates the bounds when triangles
            // are assigned.
            set => ownTriangles = ((int[])value ?? Array.Empty<int>()).ToArray();
        }

        public void RecalculateBounds()
        {
            BoundsMin = ownVertices.Length == 0 ? Vector3.zero : ownVertices.Aggregate((a, b) => new Vector3(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z)));
            BoundsMax = ownVertices.Length == 0 ? Vector3.zero : ownVertices.Aggregate((a, b) => new Vector3(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z)));
        }

        /// <summary>Each vertex normal is the normalized sum of its triangles' area-weighted face normals.</summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[ownVertices.Length];
            for (var i = 0; i + 2 < ownTriangles.Length; i += 3)
            {
                int a = ownTriangles[i], b = ownTriangles[i + 1], c = ownTriangles[i + 2];
                var face = Vector3.Cross(ownVertices[b] - ownVertices[a], ownVertices[c] - ownVertices[a]);
                sums[a] += face;
                sums[b] += face;
                sums[c] += face;
            }
            ownNormals = sums.Select(n => n.normalized).ToArray();
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
        public Mesh sharedMesh { get => mesh; set => mesh = value; }
    }

    public sealed class Shader : Object
    {
        /// <summary>The built-in render pipeline's shaders and their properties; other names are not in the build.</summary>
        private static readonly Dictionary<string, string> BuiltIn = new()
        {
            ["Standard"] = "_Color _MainTex _Cutoff _Glossiness _GlossMapScale _SmoothnessTextureChannel _Metallic _MetallicGlossMap _SpecularHighlights _GlossyReflections _BumpScale _BumpMap _Parallax _ParallaxMap _OcclusionStrength _OcclusionMap _EmissionColor _EmissionMap _DetailMask _DetailAlbedoMap _DetailNormalMapScale _DetailNormalMap _UVSec _Mode _SrcBlend _DstBlend _ZWrite",
            ["Unlit/Texture"] = "_MainTex",
            ["Unlit/Color"] = "_Color",
            ["Sprites/Default"] = "_MainTex _Color _RendererColor _Flip _AlphaTex _EnableExternalAlpha PixelSnap",
            ["UI/Default"] = "_MainTex _Color _StencilComp _Stencil _StencilOp _StencilWriteMask _StencilReadMask _ColorMask _UseUIAlphaClip",
        };

        private static readonly Dictionary<string, Shader> Loaded = new();

        private Shader() { }

        internal HashSet<string> Properties { get; private set; }

        public static Shader Find(string name)
        {
            if (name is null || !BuiltIn.TryGetValue(name, out var properties))
                return null;
            if (!Loaded.TryGetValue(name, out var shader) || !shader)
                Loaded[name] = shader = new Shader { name = name, Properties = new HashSet<string>(properties.Split(' ')) };
            return shader;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> values = new();
        private readonly HashSet<string> keywords = new();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        /// <summary>The shared default material of primitives.</summary>
        internal static Material Default => defaultMaterial ? defaultMaterial : defaultMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
        private static Material defaultMaterial;

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => values.TryGetValue("_MainTex", out var texture) ? texture as Texture : null;
            set => SetTexture("_MainTex", value);
        }

        public bool HasProperty(string nameId) => shader is not null && shader.Properties.Contains(nameId);

        public void SetColor(string nameId, Color value) => values[nameId] = value;
        /// <summary>
        /// A color that was never set gives all zeros here, where Unity gives the shader's default
        /// for the property (white for the Standard shader's _Color).
        /// </summary>
        public Color GetColor(string nameId) => values.TryGetValue(nameId, out var value) && value is Color color ? color : default;
        public void SetFloat(string nameId, float value) => values[nameId] = value;
        public void SetInt(string nameId, int value) => values[nameId] = (float)value;
        public void SetTexture(string nameId, Texture value) => values[nameId] = value;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
    }

    public class Renderer : Component
    {
        private Material[] shared = Array.Empty<Material>();
        private Renderer instancedFor;

        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public bool forceRenderingOff { get; set; }

        public Material sharedMaterial
        {
            get => shared.FirstOrDefault();
            set
            {
                shared = value is null ? Array.Empty<Material>() : new[] { value }.Concat(shared.Skip(1)).ToArray();
                instancedFor = null;
            }
        }

        /// <summary>This renderer's own copy of its first material, made on first read as in Unity.</summary>
        public Material material
        {
            get => materials.FirstOrDefault();
            set
            {
                sharedMaterial = value;
                instancedFor = this;
            }
        }

        /// <summary>This renderer's own copies of its materials, made on first read as in Unity.</summary>
        public Material[] materials
        {
            get
            {
                if (instancedFor != this)
                {
                    shared = shared.Select(m => m ? new Material(m) { name = m.name + " (Instance)" } : m).ToArray();
                    instancedFor = this;
                }
                return (Material[])shared.Clone();
            }
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public LightRenderMode renderMode { get; set; }
        public float bounceIntensity { get; set; } = 1f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        /// <summary>Plays from its start, as a system set to play on awake does.</summary>
        public bool isPlaying { get; private set; } = true;

        public void Play(bool withChildren)
        {
            foreach (var system in Family(withChildren))
                system.isPlaying = true;
        }

        /// <summary>
        /// stopBehavior is ignored, so StopEmitting ends play at once just as StopEmittingAndClear
        /// does. In Unity, StopEmitting lets the particles already alive finish.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var system in Family(withChildren))
                system.isPlaying = false;
        }

        private IEnumerable<ParticleSystem> Family(bool withChildren) =>
            withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
    }

    public sealed class Animator : Behaviour
    {
    }
}
