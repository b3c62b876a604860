// Stand-in for UnityEngine (Unity engine): SceneManagement.Scene (one loaded scene, "main", plus DontDestroyOnLoad). Only what the mod, the host and the tests use.

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public bool IsValid() => m_Handle != 0;

        public override bool Equals(object other) => other is Scene scene && scene.m_Handle == m_Handle;

        public override int GetHashCode() => m_Handle;
    }
}
