// Stand-in for UnityEngine (Unity engine): SceneManagement.Scene and SceneManager (one loaded scene, "main", plus DontDestroyOnLoad). Only what the mod, the host and the tests use.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int m_Handle;

        internal Scene(int handle)
        {
            m_Handle = handle;
        }

        public int handle => m_Handle;

        public bool IsValid() => m_Handle != 0;

        public bool isLoaded => IsValid();

        public string name => m_Handle == 1 ? "main" : m_Handle == 2 ? "DontDestroyOnLoad" : null;

        public int buildIndex => m_Handle == 1 ? 0 : -1;

        public int rootCount => GetRootGameObjects().Length;

        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in EngineLoop.s_GameObjects)
                if (!go.m_Destroyed && go.transform.parent is null && go.scene.m_Handle == m_Handle && m_Handle != 0)
                    roots.Add(go);
            return roots.ToArray();
        }

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;

        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;

        public override bool Equals(object other) => other is Scene scene && scene.m_Handle == m_Handle;

        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        public static int sceneCount => 1;

        public static Scene GetActiveScene() => new Scene(1);
    }
}
