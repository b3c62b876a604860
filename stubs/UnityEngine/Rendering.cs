// Stand-in for UnityEngine (Unity engine): renderers, meshes, materials, shaders, property blocks and LOD groups. Data only: nothing is drawn. Only what the mod, the host and the tests use.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum GraphicsDeviceType
    {
        OpenGL2 = 0,
        Null = 4,
        Vulkan = 21
    }
}

namespace UnityEngine
{
    public enum MotionVectorGenerationMode
    {
        Camera = 0,
        Object = 1
    }

    public enum SkinQuality
    {
        Auto = 0
    }

    public enum LODFadeMode
    {
        None = 0
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always reports Vulkan in this stub, whereas Unity reports the graphics API actually in
        /// use.
        /// </summary>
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

        /// <summary>
        /// Any non-empty name gives a shader here: an unknown name creates one and caches it, so
        /// later calls with that name return the same object. Unity instead returns null for a name
        /// that matches no shader.
        /// </summary>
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

        public Material(Shader shader)
        {
            this.shader = shader;
            name = "";
            SetColor("_Color", Color.white);
        }

        public Shader shader { get; set; }

        public void SetColor(string name, Color value) { _values[Shader.PropertyToID(name)] = value; }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public bool isEmpty { get { return _values.Count == 0; } }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            _values.Clear();
            if (source == null) return;
            foreach (KeyValuePair<int, object> pair in source._values) _values[pair.Key] = pair.Value;
        }
    }

    public sealed class Mesh : Object
    {
        private readonly List<string> _blendShapes = new List<string>();

        public Mesh()
        {
            name = "";
        }

        public Bounds bounds { get; set; }
        /// <summary>
        /// Always zero in this stub, since nothing ever adds to the list, whereas Unity counts the
        /// blend shapes stored in the mesh.
        /// </summary>
        public int blendShapeCount { get { return _blendShapes.Count; } }
    }

    public sealed class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get { return m_Mesh; }
            set { m_Mesh = value; }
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
        [NonSerialized] private MaterialPropertyBlock _block;
        [NonSerialized] private Dictionary<int, MaterialPropertyBlock> _slotBlocks;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public bool forceRenderingOff { get { return m_ForceRenderingOff; } set { m_ForceRenderingOff = value; } }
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

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(m_Materials);
        }

        public void SetSharedMaterials(List<Material> materials) { m_Materials = materials.ToArray(); }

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
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private LOD[] m_LODs = new LOD[0];
        [SerializeField] private Vector3 m_LocalReferencePoint;
        [SerializeField] private float m_Size = 1f;
        [SerializeField] private LODFadeMode m_FadeMode;
        [SerializeField] private bool m_AnimateCrossFading;

        public bool enabled { get { return m_Enabled; } set { m_Enabled = value; } }
        public Vector3 localReferencePoint { get { return m_LocalReferencePoint; } set { m_LocalReferencePoint = value; } }
        public float size { get { return m_Size; } set { m_Size = value; } }
        public LODFadeMode fadeMode { get { return m_FadeMode; } set { m_FadeMode = value; } }
        public bool animateCrossFading { get { return m_AnimateCrossFading; } set { m_AnimateCrossFading = value; } }

        public LOD[] GetLODs() { return CopyLods(m_LODs); }
        public void SetLODs(LOD[] lods) { m_LODs = CopyLods(lods); }

        private static LOD[] CopyLods(LOD[] source)
        {
            if (source == null) return new LOD[0];
            LOD[] copy = (LOD[])source.Clone();
            for (int i = 0; i < copy.Length; i++) if (copy[i].renderers != null) copy[i].renderers = (Renderer[])copy[i].renderers.Clone();
            return copy;
        }
    }
}
