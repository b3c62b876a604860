// Stand-in for UnityEngine (Unity engine): renderers, meshes, materials, shaders, property blocks and LOD groups. Data only: nothing is drawn. Only what the mod, the host and the tests use.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        UseProxyVolume = 2,
        CustomProvided = 4
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1,
        BlendProbesAndSkybox = 2,
        Simple = 3
    }

    public enum GraphicsDeviceType
    {
        OpenGL2 = 0,
        Direct3D9 = 1,
        Direct3D11 = 2,
        PlayStation3 = 3,
        Null = 4,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21
    }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1,
        ForceNoMotion = 2
    }

    public enum SkinQuality
    {
        Auto = 0,
        Bone1 = 1,
        Bone2 = 2,
        Bone4 = 4
    }

    public enum LODFadeMode
    {
        None = 0,
        CrossFade = 1,
        SpeedTree = 2
    }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get { return GraphicsDeviceType.Vulkan; } }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();

        private Shader(string shaderName)
        {
            name = shaderName;
        }

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            Shader shader;
            if (!Shaders.TryGetValue(name, out shader) || shader == null)
            {
                shader = new Shader(name);
                Shaders[name] = shader;
            }
            return shader;
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!PropertyIds.TryGetValue(name, out id))
            {
                id = PropertyIds.Count + 1;
                PropertyIds[name] = id;
            }
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
            SetColor("_Color", Color.white);
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public string[] shaderKeywords { get { return new List<string>(_keywords).ToArray(); } set { _keywords.Clear(); if (value != null) _keywords.UnionWith(value); } }

        public bool HasProperty(string name) { return _values.ContainsKey(Shader.PropertyToID(name)); }
        public bool HasProperty(int nameID) { return _values.ContainsKey(nameID); }
        public void SetColor(string name, Color value) { _values[Shader.PropertyToID(name)] = value; }
        public void SetColor(int nameID, Color value) { _values[nameID] = value; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { object value; return _values.TryGetValue(nameID, out value) && value is Color c ? c : Color.black; }
        public void SetFloat(string name, float value) { _values[Shader.PropertyToID(name)] = value; }
        public void SetFloat(int nameID, float value) { _values[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { object value; return _values.TryGetValue(nameID, out value) && value is float f ? f : 0f; }
        public void SetInt(string name, int value) { SetFloat(name, value); }
        public int GetInt(string name) { return (int)GetFloat(name); }
        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return _keywords.Contains(keyword); }

        public void CopyPropertiesFromMaterial(Material mat)
        {
            _values.Clear();
            foreach (KeyValuePair<int, object> pair in mat._values) _values[pair.Key] = pair.Value;
            _keywords.Clear();
            _keywords.UnionWith(mat._keywords);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public bool isEmpty { get { return _values.Count == 0; } }

        public void Clear() { _values.Clear(); }
        public bool HasProperty(string name) { return _values.ContainsKey(Shader.PropertyToID(name)); }
        public bool HasProperty(int nameID) { return _values.ContainsKey(nameID); }
        public void SetColor(string name, Color value) { _values[Shader.PropertyToID(name)] = value; }
        public void SetColor(int nameID, Color value) { _values[nameID] = value; }
        public Color GetColor(string name) { return GetColor(Shader.PropertyToID(name)); }
        public Color GetColor(int nameID) { object value; return _values.TryGetValue(nameID, out value) && value is Color c ? c : Color.black; }
        public void SetFloat(string name, float value) { _values[Shader.PropertyToID(name)] = value; }
        public void SetFloat(int nameID, float value) { _values[nameID] = value; }
        public float GetFloat(string name) { return GetFloat(Shader.PropertyToID(name)); }
        public float GetFloat(int nameID) { object value; return _values.TryGetValue(nameID, out value) && value is float f ? f : 0f; }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            _values.Clear();
            if (source == null) return;
            foreach (KeyValuePair<int, object> pair in source._values) _values[pair.Key] = pair.Value;
        }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];
        private Vector3[] _normals = new Vector3[0];
        private Vector2[] _uv = new Vector2[0];
        private int[] _triangles = new int[0];
        private readonly List<string> _blendShapes = new List<string>();

        public Mesh()
        {
            name = "";
        }

        public Bounds bounds { get; set; }
        public bool isReadable { get { return true; } }
        public int vertexCount { get { return _vertices.Length; } }
        public int subMeshCount { get { return 1; } set { } }
        public int blendShapeCount { get { return _blendShapes.Count; } }

        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set { _vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])_normals.Clone(); }
            set { _normals = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        }

        public Vector2[] uv
        {
            get { return (Vector2[])_uv.Clone(); }
            set { _uv = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        }

        public int[] triangles
        {
            get { return (int[])_triangles.Clone(); }
            set { _triangles = value != null ? (int[])value.Clone() : new int[0]; RecalculateBounds(); }
        }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        public void SetTriangles(int[] inTriangles, int submesh) { triangles = inTriangles; }
        public void SetTriangles(List<int> inTriangles, int submesh) { triangles = inTriangles.ToArray(); }
        public int[] GetTriangles(int submesh) { return triangles; }
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents) { if (!_blendShapes.Contains(shapeName)) _blendShapes.Add(shapeName); }
        public string GetBlendShapeName(int shapeIndex) { return _blendShapes[shapeIndex]; }

        public void Clear()
        {
            _vertices = new Vector3[0];
            _normals = new Vector3[0];
            _uv = new Vector2[0];
            _triangles = new int[0];
            _blendShapes.Clear();
            bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = new Bounds();
                return;
            }
            Bounds b = new Bounds(_vertices[0], Vector3.zero);
            for (int i = 1; i < _vertices.Length; i++) b.Encapsulate(_vertices[i]);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            Vector3[] result = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 n = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                result[a] += n;
                result[b] += n;
                result[c] += n;
            }
            for (int i = 0; i < result.Length; i++) result[i] = result[i].normalized;
            _normals = result;
        }

        internal Mesh Copy()
        {
            Mesh copy = new Mesh();
            copy.name = name + " Instance";
            copy._vertices = (Vector3[])_vertices.Clone();
            copy._normals = (Vector3[])_normals.Clone();
            copy._uv = (Vector2[])_uv.Clone();
            copy._triangles = (int[])_triangles.Clone();
            copy._blendShapes.AddRange(_blendShapes);
            copy.bounds = bounds;
            return copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        [NonSerialized] private Mesh _instance;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; }
        }

        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null) return null;
                if (_instance == null || m_Mesh != _instance)
                {
                    _instance = m_Mesh.Copy();
                    m_Mesh = _instance;
                }
                return _instance;
            }
            set
            {
                m_Mesh = value;
                _instance = value;
            }
        }
    }

    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private bool m_ForceRenderingOff;
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] private bool m_ReceiveShadows = true;
        [SerializeField] private LightProbeUsage m_LightProbeUsage = LightProbeUsage.BlendProbes;
        [SerializeField] private ReflectionProbeUsage m_ReflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
        [SerializeField] private Transform m_ProbeAnchor;
        [SerializeField] private MotionVectorGenerationMode m_MotionVectors = MotionVectorGenerationMode.Object;
        [SerializeField] private bool m_AllowOcclusionWhenDynamic = true;
        [SerializeField] private int m_SortingLayerID;
        [SerializeField] private int m_SortingOrder;
        [SerializeField] private uint m_RenderingLayerMask = 1;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private bool m_HasLocalBounds;
        [SerializeField] private Bounds m_LocalBounds;
        [SerializeField] private bool m_HasWorldBounds;
        [SerializeField] private Bounds m_WorldBounds;
        [NonSerialized] private HashSet<Material> _instancedMaterials;
        [NonSerialized] private MaterialPropertyBlock _block;
        [NonSerialized] private Dictionary<int, MaterialPropertyBlock> _slotBlocks;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool forceRenderingOff { get { return m_ForceRenderingOff; } set { m_ForceRenderingOff = value; } }
        public bool isVisible { get { return false; } }
        public ShadowCastingMode shadowCastingMode { get { return m_CastShadows; } set { m_CastShadows = value; } }
        public bool receiveShadows { get { return m_ReceiveShadows; } set { m_ReceiveShadows = value; } }
        public LightProbeUsage lightProbeUsage { get { return m_LightProbeUsage; } set { m_LightProbeUsage = value; } }
        public ReflectionProbeUsage reflectionProbeUsage { get { return m_ReflectionProbeUsage; } set { m_ReflectionProbeUsage = value; } }
        public Transform probeAnchor { get { return m_ProbeAnchor; } set { m_ProbeAnchor = value; } }
        public MotionVectorGenerationMode motionVectorGenerationMode { get { return m_MotionVectors; } set { m_MotionVectors = value; } }
        public bool allowOcclusionWhenDynamic { get { return m_AllowOcclusionWhenDynamic; } set { m_AllowOcclusionWhenDynamic = value; } }
        public int sortingLayerID { get { return m_SortingLayerID; } set { m_SortingLayerID = value; } }
        public int sortingOrder { get { return m_SortingOrder; } set { m_SortingOrder = value; } }
        public uint renderingLayerMask { get { return m_RenderingLayerMask; } set { m_RenderingLayerMask = value; } }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        }

        public Material material
        {
            get
            {
                if (m_Materials.Length == 0) return null;
                InstanceMaterial(0);
                return m_Materials[0];
            }
            set { sharedMaterial = value; }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < m_Materials.Length; i++) InstanceMaterial(i);
                return (Material[])m_Materials.Clone();
            }
            set { sharedMaterials = value; }
        }

        private void InstanceMaterial(int index)
        {
            Material shared = m_Materials[index];
            if (shared == null) return;
            if (_instancedMaterials == null) _instancedMaterials = new HashSet<Material>();
            if (_instancedMaterials.Contains(shared)) return;
            Material copy = new Material(shared);
            copy.name = shared.name + " (Instance)";
            _instancedMaterials.Add(copy);
            m_Materials = (Material[])m_Materials.Clone();
            m_Materials[index] = copy;
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_Materials);
        }

        public void SetSharedMaterials(List<Material> materials) { m_Materials = materials.ToArray(); }

        public void GetMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(materials);
        }

        public void SetMaterials(List<Material> materials) { m_Materials = materials.ToArray(); }

        public bool HasPropertyBlock()
        {
            if (_block != null) return true;
            return _slotBlocks != null && _slotBlocks.Count > 0;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.CopyFrom(_block); }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            MaterialPropertyBlock block = null;
            if (_slotBlocks != null) _slotBlocks.TryGetValue(materialIndex, out block);
            properties.CopyFrom(block);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _block = null;
                return;
            }
            _block = new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                if (_slotBlocks != null) _slotBlocks.Remove(materialIndex);
                return;
            }
            if (_slotBlocks == null) _slotBlocks = new Dictionary<int, MaterialPropertyBlock>();
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            _slotBlocks[materialIndex] = copy;
        }

        public Bounds localBounds
        {
            get { return m_HasLocalBounds ? m_LocalBounds : GetDefaultLocalBounds(); }
            set
            {
                m_LocalBounds = value;
                m_HasLocalBounds = true;
            }
        }

        public void ResetLocalBounds() { m_HasLocalBounds = false; }

        public Bounds bounds
        {
            get
            {
                if (m_HasWorldBounds) return m_WorldBounds;
                Bounds local = localBounds;
                Vector3 c = local.center;
                Vector3 e = local.extents;
                Bounds world = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                {
                    Vector3 offset = new Vector3((corner & 1) != 0 ? e.x : -e.x, (corner & 2) != 0 ? e.y : -e.y, (corner & 4) != 0 ? e.z : -e.z);
                    world.Encapsulate(transform.TransformPoint(c + offset));
                }
                return world;
            }
            set
            {
                m_WorldBounds = value;
                m_HasWorldBounds = true;
            }
        }

        public void ResetBounds() { m_HasWorldBounds = false; }

        protected virtual Bounds GetDefaultLocalBounds() { return new Bounds(); }
    }

    public class MeshRenderer : Renderer
    {
        protected override Bounds GetDefaultLocalBounds()
        {
            TextMesh text = GetComponent<TextMesh>();
            if (text != null) return text.ComputeLocalBounds();
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) return filter.sharedMesh.bounds;
            return new Bounds();
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private Transform[] m_Bones = new Transform[0];
        [SerializeField] private Transform m_RootBone;
        [SerializeField] private SkinQuality m_Quality;
        [SerializeField] private bool m_UpdateWhenOffscreen;
        [SerializeField] private List<float> m_BlendShapeWeights = new List<float>();

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }
        public Transform[] bones { get { return (Transform[])m_Bones.Clone(); } set { m_Bones = value != null ? (Transform[])value.Clone() : new Transform[0]; } }
        public Transform rootBone { get { return m_RootBone; } set { m_RootBone = value; } }
        public SkinQuality quality { get { return m_Quality; } set { m_Quality = value; } }
        public bool updateWhenOffscreen { get { return m_UpdateWhenOffscreen; } set { m_UpdateWhenOffscreen = value; } }

        public float GetBlendShapeWeight(int index) { return index >= 0 && index < m_BlendShapeWeights.Count ? m_BlendShapeWeights[index] : 0f; }

        public void SetBlendShapeWeight(int index, float value)
        {
            if (index < 0) return;
            while (m_BlendShapeWeights.Count <= index) m_BlendShapeWeights.Add(0f);
            m_BlendShapeWeights[index] = value;
        }

        protected override Bounds GetDefaultLocalBounds() { return m_Mesh != null ? m_Mesh.bounds : new Bounds(); }
    }

    [Serializable]
    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private LOD[] m_LODs = new LOD[0];
        [SerializeField] private Vector3 m_LocalReferencePoint;
        [SerializeField] private float m_Size = 1f;
        [SerializeField] private LODFadeMode m_FadeMode;
        [SerializeField] private bool m_AnimateCrossFading;
        [NonSerialized] private int _forcedLod = -1;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public Vector3 localReferencePoint { get { return m_LocalReferencePoint; } set { m_LocalReferencePoint = value; } }
        public float size { get { return m_Size; } set { m_Size = value; } }
        public LODFadeMode fadeMode { get { return m_FadeMode; } set { m_FadeMode = value; } }
        public bool animateCrossFading { get { return m_AnimateCrossFading; } set { m_AnimateCrossFading = value; } }
        public int lodCount { get { return m_LODs.Length; } }

        public LOD[] GetLODs() { return CopyLods(m_LODs); }
        public void SetLODs(LOD[] lods) { m_LODs = CopyLods(lods); }
        public void ForceLOD(int index) { _forcedLod = index; }

        public void RecalculateBounds()
        {
            bool any = false;
            Bounds total = new Bounds();
            foreach (LOD lod in m_LODs)
            {
                if (lod.renderers == null) continue;
                foreach (Renderer renderer in lod.renderers)
                {
                    if (renderer == null) continue;
                    if (!any) total = renderer.bounds;
                    else total.Encapsulate(renderer.bounds);
                    any = true;
                }
            }
            if (!any) return;
            m_LocalReferencePoint = transform.InverseTransformPoint(total.center);
            Vector3 s = total.size;
            m_Size = Mathf.Max(s.x, s.y, s.z);
        }

        private static LOD[] CopyLods(LOD[] source)
        {
            if (source == null) return new LOD[0];
            LOD[] copy = (LOD[])source.Clone();
            for (int i = 0; i < copy.Length; i++) if (copy[i].renderers != null) copy[i].renderers = (Renderer[])copy[i].renderers.Clone();
            return copy;
        }
    }
}
