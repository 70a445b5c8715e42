// Stand-in for UnityEngine's Debug and Application logging (the engine can't be had here): messages go to Application.logMessageReceived.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace UnityEngine
{
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public enum StackTraceLogType { None = 0, ScriptOnly = 1, Full = 2 }

    public static class Debug
    {
        public static void Log(object message) => Application.Raise(Text(message), LogType.Log, null);
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogWarning(object message) => Application.Raise(Text(message), LogType.Warning, null);
        public static void LogWarningFormat(string format, params object[] args) => LogWarning(string.Format(format, args));
        public static void LogError(object message) => Application.Raise(Text(message), LogType.Error, null);
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));

        public static void LogException(Exception exception)
        {
            Application.Raise(exception.GetType().Name + ": " + exception.Message, LogType.Exception,
                exception.StackTrace ?? "");
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }

        private static string Text(object message) => message == null ? "Null" : message.ToString();
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        private static readonly Dictionary<LogType, StackTraceLogType> traceTypes = new Dictionary<LogType, StackTraceLogType>
        {
            { LogType.Log, StackTraceLogType.None }, { LogType.Warning, StackTraceLogType.None },
            { LogType.Error, StackTraceLogType.None }, { LogType.Assert, StackTraceLogType.None },
            { LogType.Exception, StackTraceLogType.ScriptOnly },
        };

        public static event LogCallback logMessageReceived;

        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static string version => "stand-in";
        public static string unityVersion => "stand-in";
        public static string productName => "stand-in";
        public static int targetFrameRate { get; set; } = -1;
        public static string persistentDataPath => System.IO.Directory.GetCurrentDirectory();
        public static string dataPath => System.IO.Directory.GetCurrentDirectory();

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => traceTypes[logType] = stackTraceType;

        public static StackTraceLogType GetStackTraceLogType(LogType logType) => traceTypes[logType];

        internal static void Raise(string condition, LogType type, string stackTrace)
        {
            // The trace holds the managed frames of the caller, skipping the logging calls themselves.
            if (stackTrace == null)
                stackTrace = traceTypes[type] == StackTraceLogType.None ? "" : CallerTrace();
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        private static string CallerTrace()
        {
            var sb = new StringBuilder();
            foreach (var frame in new StackTrace(3, false).GetFrames() ?? Array.Empty<StackFrame>())
            {
                var m = frame.GetMethod();
                if (m == null) continue;
                sb.Append(m.DeclaringType != null ? m.DeclaringType.FullName : "?").Append(':').Append(m.Name).Append("()\n");
            }
            return sb.ToString();
        }

        public static void Quit() { }
    }
}
