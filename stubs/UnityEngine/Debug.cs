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
        public static void LogWarning(object message) => Application.Raise(Text(message), LogType.Warning, null);
        public static void LogError(object message) => Application.Raise(Text(message), LogType.Error, null);

        // The trace is the exception's own, from where it was thrown to where it was caught.
        public static void LogException(Exception exception)
        {
            var traceType = Application.GetStackTraceLogType(LogType.Exception);
            Application.Raise(exception.GetType().Name + ": " + exception.Message, LogType.Exception,
                traceType == StackTraceLogType.None ? "" : Application.Trace(new StackTrace(exception, true), traceType == StackTraceLogType.ScriptOnly));
        }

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

        public static string version => "stand-in";

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => traceTypes[logType] = stackTraceType;

        public static StackTraceLogType GetStackTraceLogType(LogType logType) => traceTypes[logType];

        // Called on the caller's thread, at once, like the engine's; the trace is the caller's (below).
        internal static void Raise(string condition, LogType type, string stackTrace)
        {
            if (stackTrace == null)
            {
                var traceType = traceTypes[type];
                stackTrace = traceType == StackTraceLogType.None ? "" : Trace(new StackTrace(1, true), traceType == StackTraceLogType.ScriptOnly);
            }
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        // One "Type:Method () (at file:line)" line a frame, from the caller of Debug outward. In the engine the frames
        // below the scripts' entry (Update, a coroutine step, a console line) are native and not in a ScriptOnly trace;
        // here that is where the stand-in's own loop and host (namespace StandIn) begin, so ScriptOnly stops there.
        internal static string Trace(StackTrace trace, bool scriptOnly)
        {
            var sb = new StringBuilder();
            bool inCaller = false;
            foreach (var frame in trace.GetFrames() ?? Array.Empty<StackFrame>())
            {
                var m = frame.GetMethod();
                var type = m != null ? m.DeclaringType : null;
                if (!inCaller && (type == typeof(Debug) || type == typeof(Application))) continue;
                inCaller = true;
                if (m == null) continue;
                if (scriptOnly && type != null && type.Namespace == "StandIn") break;
                sb.Append(type != null ? type.FullName : "?").Append(':').Append(m.Name).Append(" ()");
                if (frame.GetFileName() != null) sb.Append(" (at ").Append(frame.GetFileName()).Append(':').Append(frame.GetFileLineNumber()).Append(')');
                sb.Append('\n');
            }
            return sb.ToString();
        }
    }
}
