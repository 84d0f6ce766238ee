// Stand-in for the Unity engine (UnityEngine): rendering data. Meshes, materials, shaders,
// renderers, cameras, lights, colliders, layers and render settings keep their values; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum BlendMode { One = 1, SrcAlpha = 5 }
    public enum CullMode { Off }
    public enum IndexFormat { UInt16 }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode { Object = 1, ForceNoMotion }
    public enum CameraClearFlags { Skybox = 1 }
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1 }
    public enum LightType { Point = 2 }

    public sealed class Mesh : Object
    {
        Vector3[] m_vertices = new Vector3[0];
        Vector2[] m_uv = new Vector2[0];
        Color[] m_colors = new Color[0];
        List<int[]> m_subMeshes = new List<int[]> { new int[0] };
        internal bool m_dynamic;
        public Bounds bounds;
        public IndexFormat indexFormat;

        // Setting vertices or triangles recalculates the bounds, as in the engine.
        public Vector3[] vertices { get => (Vector3[])m_vertices.Clone(); set { m_vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public Vector2[] uv { get => (Vector2[])m_uv.Clone(); set => m_uv = (Vector2[])value.Clone(); }
        public Color[] colors { get => (Color[])m_colors.Clone(); set => m_colors = (Color[])value.Clone(); }
        public int[] triangles { get => m_subMeshes.SelectMany(t => t).ToArray(); set { m_subMeshes = new List<int[]> { (int[])value.Clone() }; RecalculateBounds(); } }
        public int vertexCount => m_vertices.Length;

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// When the submesh index is past the current count, this stub adds empty submeshes to
        /// reach it; Unity instead reports an out-of-bounds submesh error.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh)
        {
            while (m_subMeshes.Count <= submesh) m_subMeshes.Add(new int[0]);
            m_subMeshes[submesh] = triangles.ToArray();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (var v in m_vertices) b.Encapsulate(v);
            bounds = b;
        }

        public void MarkDynamic() => m_dynamic = true;
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        static Dictionary<string, Shader> s_builtin;
        internal readonly HashSet<int> m_props = new HashSet<int>();
        public int renderQueue { get; }
        /// <summary>
        /// In this stub every shader reports one pass, while in Unity the pass count depends on the
        /// shader.
        /// </summary>
        public int passCount { get; } = 1;

        Shader(string name, int queue, string props)
        {
            this.name = name;
            renderQueue = queue;
            foreach (var p in props.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)) m_props.Add(PropertyToID(p));
        }

        // Built-in shaders (and the game's, loaded with it): name, render queue, declared properties.
        static readonly string[] s_table =
        {
            "Sprites/Default|3000|_MainTex _Color _RendererColor _Flip _AlphaTex _EnableExternalAlpha",
            "Custom/Particle (Unlit)|3000|_MainTex _Color _TintColor",
            "Legacy Shaders/Particles/Additive|3000|_MainTex _TintColor _InvFade",
            "Particles/Standard Unlit|2000|_MainTex _Color _SrcBlend _DstBlend _Cull _ZWrite _Mode",
            "UI/Default|3000|_MainTex _Color",
            "Unlit/Color|2000|_Color",
            "Unlit/Transparent|3000|_MainTex",
            "Standard|2000|_Color _MainTex _Glossiness _Metallic _BumpMap _EmissionColor",
            "Hidden/Internal-Colored|2000|_Color _SrcBlend _DstBlend _Cull _ZWrite _ZTest",
            "Hidden/InternalErrorShader|2000|",
            "Skybox/Procedural|1000|_SkyTint _GroundColor _Exposure _SunSize _StarExposure",
            "Custom/Yggdrasil|2000|_Color _MainTex",
        };

        internal static void LoadBuiltins()
        {
            if (s_builtin != null) return;
            s_builtin = new Dictionary<string, Shader>();
            foreach (var row in s_table)
            {
                var f = row.Split('|');
                s_builtin[f[0]] = new Shader(f[0], int.Parse(f[1]), f[2]);
            }
        }

        public static Shader Find(string name)
        {
            LoadBuiltins();
            return s_builtin.TryGetValue(name, out var s) && s ? s : null;
        }

        /// <summary>
        /// This stub numbers ids from 1 in the order names are first seen, so the values differ
        /// from Unity's; the only thing that holds is that the same name always gives the same id.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }
    }

    // Property values by id; colours and vectors share one store, floats and ints another.
    sealed class PropertyStore
    {
        internal readonly Dictionary<int, float> f = new Dictionary<int, float>();
        internal readonly Dictionary<int, Vector4> v = new Dictionary<int, Vector4>();
        internal readonly Dictionary<int, Texture> t = new Dictionary<int, Texture>();
        internal bool Has(int id) => f.ContainsKey(id) || v.ContainsKey(id) || t.ContainsKey(id);
        internal void Clear() { f.Clear(); v.Clear(); t.Clear(); }
        internal void CopyFrom(PropertyStore o)
        {
            Clear();
            foreach (var kv in o.f) f[kv.Key] = kv.Value;
            foreach (var kv in o.v) v[kv.Key] = kv.Value;
            foreach (var kv in o.t) t[kv.Key] = kv.Value;
        }
    }

    public class Material : Object
    {
        internal readonly PropertyStore m_p = new PropertyStore();
        readonly HashSet<string> m_keywords = new HashSet<string>();
        int m_queue = -1;
        public Shader shader;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            m_queue = source.m_queue;
            m_p.CopyFrom(source.m_p);
            m_keywords.UnionWith(source.m_keywords);
        }
        internal override Object CloneAsset() => new Material(this);

        // -1 goes back to the shader's queue.
        public int renderQueue { get => m_queue >= 0 ? m_queue : shader != null ? shader.renderQueue : 2000; set => m_queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int passCount => shader != null ? shader.passCount : 0;
        public string[] shaderKeywords { get => m_keywords.ToArray(); set { m_keywords.Clear(); m_keywords.UnionWith(value); } }

        // True for what the shader declares and for what was set.
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int id) => shader != null && shader.m_props.Contains(id) || m_p.Has(id);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => m_p.f[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// In this stub a float that was never set reads 0 even when the shader declares it; in
        /// Unity a material starts out with the shader's default values.
        /// </summary>
        public float GetFloat(int id) => m_p.f.TryGetValue(id, out float x) ? x : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetColor(string name, Color value) => m_p.v[Shader.PropertyToID(name)] = value;
        // A declared colour not yet set reads white, the shaders' usual default.
        public Color GetColor(string name) => m_p.v.TryGetValue(Shader.PropertyToID(name), out var x) ? x : HasProperty(name) ? Color.white : default;
        public void SetVector(string name, Vector4 value) => m_p.v[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => m_p.t[Shader.PropertyToID(name)] = value;
        public Texture GetTexture(string name) => m_p.t.TryGetValue(Shader.PropertyToID(name), out var x) ? x : null;
    }

    // Per-renderer values over the material's.
    public sealed class MaterialPropertyBlock
    {
        internal readonly PropertyStore m_p = new PropertyStore();
        public void SetFloat(string name, float value) => m_p.f[Shader.PropertyToID(name)] = value;
        public void SetColor(string name, Color value) => m_p.v[Shader.PropertyToID(name)] = value;
        public Color GetColor(string name) => m_p.v.TryGetValue(Shader.PropertyToID(name), out var x) ? x : default;
        public void SetVector(string name, Vector4 value) => m_p.v[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => m_p.t[Shader.PropertyToID(name)] = value;
    }

    public class Renderer : Component
    {
        public bool enabled = true, forceRenderingOff, receiveShadows = true, allowOcclusionWhenDynamic = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode = MotionVectorGenerationMode.Object;
        Material[] m_materials = new Material[0];
        readonly HashSet<Material> m_owned = new HashSet<Material>();   // instances made for this renderer
        readonly PropertyStore m_block = new PropertyStore();

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set { if (m_materials.Length == 0) m_materials = new Material[1]; m_materials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])value.Clone(); }
        // Reading materials gives this renderer its own copies, once.
        public Material[] materials
        {
            get { for (int i = 0; i < m_materials.Length; i++) Own(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }
        Material Own(int i)
        {
            if (i >= m_materials.Length) return null;
            Material m = m_materials[i];
            if (m != null && !m_owned.Contains(m)) m_owned.Add(m_materials[i] = new Material(m) { name = m.name + " (Instance)" });
            return m_materials[i];
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) m_block.Clear(); else m_block.CopyFrom(properties.m_p); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.m_p.CopyFrom(m_block);

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Bounds localBounds => LocalBounds();
        internal virtual Bounds LocalBounds() => default;
        // The local box's corners through the transform: a world-aligned box.
        public Bounds bounds
        {
            get
            {
                Bounds l = LocalBounds();
                Matrix4x4 m = localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(l.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(l.center + Vector3.Scale(l.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        // Drawn by some camera: on, in its culling mask and within its far plane.
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy && Camera.s_all.Any(c => c && c.isActiveAndEnabled
            && (c.cullingMask & (1 << gameObject.layer)) != 0 && Vector3.Distance(bounds.center, c.transform.position) - bounds.extents.magnitude <= c.farClipPlane);
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds() { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        internal override Bounds LocalBounds() => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    public sealed class Rigidbody : Component { }

    public class RenderTexture : Texture { }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        internal static readonly List<Camera> s_all = new List<Camera>();

        public float nearClipPlane = 0.3f, farClipPlane = 1000f, depth;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public bool allowHDR = true;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        public RenderTexture targetTexture;

        public Camera() { s_all.Add(this); }
        /// <summary>
        /// In this stub UsePlayerSettings always becomes Forward; in Unity it follows the player's
        /// graphics settings.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;

        // The first enabled camera tagged MainCamera, else the first enabled one.
        public static Camera main
        {
            get
            {
                s_all.RemoveAll(c => c.m_dead);
                var on = s_all.Where(c => c.isActiveAndEnabled).ToList();
                // When no enabled camera is tagged MainCamera, this stub returns the first enabled
                // camera instead; Unity returns null.
                return on.FirstOrDefault(c => c.tag == "MainCamera") ?? on.FirstOrDefault();
            }
        }
    }

    public sealed class Skybox : Behaviour
    {
        public Material material;
    }

    public static class RenderSettings
    {
        public static Material skybox;
        public static bool fog;
        public static float fogDensity;
    }

    public struct LayerMask
    {
        // The engine's built-in layers and the game's.
        static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "character", "piece", "terrain", "static_solid", "item", "piece_nonsolid", "Default_small", "effect",
            "vehicle", "character_net", "smoke", "skybox", "hitbox", "WaterVolume", null, null,
            null, null, null, null, null, null, null, null,
        };
        /// <summary>
        /// This stub takes layer names from the fixed table above, not from the project's tag and
        /// layer settings as Unity does.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
    }
}
