// Stand-in for the Unity engine's log (Debug): every level goes to the console as BepInEx shows Unity's log.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogWarning(object message, Object context) => Write("Warning", message);
        public static void LogWarningFormat(string format, params object[] args) => Write("Warning", string.Format(format, args));
        public static void LogException(Exception exception) => Write("Error", exception);

        private static void Write(string level, object message) => Console.WriteLine($"[{level,-7}: Unity Log] {message}");
    }
}
