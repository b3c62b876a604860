// Stand-in for UnityEngine (Unity engine): Debug logging, printed one line each as BepInEx's console shows the Unity log. Only what the mod, the host and the tests use.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);

        public static void LogException(Exception exception) => Console.WriteLine("[Error  : Unity Log] Exception: " + exception);
    }
}
