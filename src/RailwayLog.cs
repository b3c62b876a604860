/*
 * Wraps a BepInEx log source so the rest of the mod can log statically; messages sent before
 * Initialize are dropped.
 */
using BepInEx.Logging;

namespace ValheimRailway
{
    internal static class RailwayLog
    {
        private static ManualLogSource _source;

        public static void Initialize(ManualLogSource source) { _source = source; }
        public static void Info(object message) { _source?.LogInfo(message); }
        public static void Warning(object message) { _source?.LogWarning(message); }
        public static void Error(object message) { _source?.LogError(message); }
    }
}
