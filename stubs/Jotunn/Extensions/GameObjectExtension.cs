// Stand-in for Jotunn (Valheim modding library): GameObject extensions. Only what the mod, the host and the tests use.
using UnityEngine;

namespace Jotunn.Extensions
{
    public static class GameObjectExtension
    {
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
        {
            T component = gameObject.GetComponent<T>();
            return component != null ? component : gameObject.AddComponent<T>();
        }
    }
}
