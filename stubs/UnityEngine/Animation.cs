// Stand-in for UnityEngine (Unity engine): Animator and Animation. Data only: nothing is animated. Only what the mod, the host and the tests use.

namespace UnityEngine
{
    public enum AnimatorCullingMode
    {
        AlwaysAnimate = 0
    }

    public sealed class Animator : Behaviour
    {
        [SerializeField] private AnimatorCullingMode m_CullingMode = AnimatorCullingMode.AlwaysAnimate;

        public AnimatorCullingMode cullingMode { get { return m_CullingMode; } set { m_CullingMode = value; } }
    }

    public sealed class Animation : Behaviour
    {
    }
}
