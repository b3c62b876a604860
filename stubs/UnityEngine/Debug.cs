// Stand-in for UnityEngine (Unity engine): Debug logging, printed one line each as BepInEx's console shows the Unity log. Only what the mod, the host and the tests use.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static bool isDebugBuild => false;

        public static void Log(object message) => Console.WriteLine("[Info   : Unity Log] " + message);

        public static void Log(object message, Object context) => Log(message);

        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));

        public static void LogWarning(object message) => Console.WriteLine("[Warning: Unity Log] " + message);

        public static void LogWarning(object message, Object context) => LogWarning(message);

        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));

        public static void LogError(object message) => Console.WriteLine("[Error  : Unity Log] " + message);

        public static void LogError(object message, Object context) => LogError(message);

        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));

        public static void LogException(Exception exception) => Console.WriteLine("[Error  : Unity Log] Exception: " + exception);

        public static void LogException(Exception exception, Object context) => LogException(exception);
    }
}
