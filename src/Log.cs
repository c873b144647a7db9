/*
 * Forwards info and warning messages to the BepInEx log source set by Plugin.Awake; messages sent
 * before that are dropped.
 */
using BepInEx.Logging;

namespace NewtSortingChests
{
    internal static class Log                     // null-safe logger
    {
        internal static ManualLogSource Src;
        public static void Info(string m) { Src?.LogInfo(m); }
        public static void Warn(string m) { Src?.LogWarning(m); }
    }
}
