// Stand-in for UnityEngine (Unity engine): Light and its enums. Data only: nothing is lit. Only what the mod, the host and the tests use.
namespace UnityEngine
{
    /// <summary>
    /// Unity's LightType also has Directional and area kinds, but only these two exist here.
    /// </summary>
    public enum LightType
    {
        Spot = 0,
        Point = 2
    }

    /// <summary>
    /// Unity's Hard and Soft shadow modes are absent here.
    /// </summary>
    public enum LightShadows
    {
        None = 0
    }

    public enum LightRenderMode
    {
        Auto = 0
    }

    public sealed class Light : Behaviour
    {
        [SerializeField] private LightType m_Type = LightType.Point;
        [SerializeField] private Color m_Color = Color.white;
        [SerializeField] private float m_Intensity = 1f;
        [SerializeField] private float m_Range = 10f;
        [SerializeField] private float m_SpotAngle = 30f;
        [SerializeField] private LightShadows m_Shadows = LightShadows.None;
        [SerializeField] private LightRenderMode m_RenderMode = LightRenderMode.Auto;

        public LightType type { get { return m_Type; } set { m_Type = value; } }
        public Color color { get { return m_Color; } set { m_Color = value; } }
        public float intensity { get { return m_Intensity; } set { m_Intensity = value; } }
        public float range { get { return m_Range; } set { m_Range = value; } }
        public float spotAngle { get { return m_SpotAngle; } set { m_SpotAngle = value; } }
        public LightShadows shadows { get { return m_Shadows; } set { m_Shadows = value; } }
        public LightRenderMode renderMode { get { return m_RenderMode; } set { m_RenderMode = value; } }
    }
}
