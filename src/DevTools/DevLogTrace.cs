using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace SalvagerMod.DevTools
{
    // Dev-only (gated on VerboseLogging): captures stack traces for warnings/errors the engine
    // emits and reports the ones that come from Salvager code or match a watched message.
    internal static class DevLogTrace
    {
        private static bool installed;

        internal static void Init()
        {
            // Repeated Init calls must not subscribe OnLog twice; capture stays off unless verbose
            // logging is enabled.
            if (installed || !SalvagerPlugin.VerboseLogging.Value) return;
            installed = true;

            // Script-only traces for warnings and errors.
            Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.ScriptOnly);
            Application.SetStackTraceLogType(LogType.Error, StackTraceLogType.ScriptOnly);

            Application.logMessageReceived += OnLog;
            Log.Info("[Salvager] dev stack-trace capture enabled for warnings/errors (Debug.VerboseLogging)");
        }

        /// <summary>
        /// Per-thread flag set while OnLog writes its report, so messages raised meanwhile are
        /// ignored instead of re-entering.
        /// </summary>
        [ThreadStatic] private static bool inHandler;

        private static void OnLog(string condition, string stackTrace, LogType type)
        {
            if (inHandler || type == LogType.Log || condition == null) return;
            // never echo our own log lines back through the handler
            if (condition.StartsWith("[Salvager]")) return;

            // Relevant if (a) the trace or the handler's own stack contains our frames, or
            // (b) the message matches the watch list.
            bool traceHasOurFrames = stackTrace != null && stackTrace.Contains("SalvagerMod.");
            // Skips the top two frames; this also serves as the fallback trace when Unity passes
            // none.
            string handlerFrame = new StackTrace(2, false).ToString();
            bool handlerFrameIsOurs = OwnFramesMention(handlerFrame);

            bool messageMatches = false;
            foreach (var m in watchList)
                if (condition.Contains(m)) { messageMatches = true; break; }

            if (!traceHasOurFrames && !handlerFrameIsOurs && !messageMatches) return;

            // de-dupe: log each distinct message at most three times
            int seenCount;
            // A missing key leaves seenCount at 0. Counts are keyed on exact text, so the third
            // report of a message is its last.
            seen.TryGetValue(condition, out seenCount);
            if (seenCount >= 3) return;
            seen[condition] = seenCount + 1;

            try
            {
                inHandler = true;
                // Used when both traces are empty or whitespace.
                string native = "  (no managed frames: raised by native engine code)";
                string trace = !string.IsNullOrEmpty(stackTrace) ? stackTrace : handlerFrame;

                Log.Warning($"[Salvager][Trace] {(traceHasOurFrames || handlerFrameIsOurs ? "FROM SALVAGER" : "watched")} {type}: {condition}\n{(string.IsNullOrEmpty(trace.Trim()) ? native : trace)}");
            }
            finally { inHandler = false; }
        }

        private static bool OwnFramesMention(string trace)
        {
            // DevLogTrace lines are excluded, or the handler's own frames would always count as
            // ours.
            foreach (var line in trace.Split('\n'))
                if (line.Contains("SalvagerMod.") && !line.Contains("DevLogTrace")) return true;
            return false;
        }

        // Messages reported even when no Salvager frames are on the stack.
        private static readonly string[] watchList = new[]
        {
            "Invalid Layer Index",
            "Animator.GotoState",
            "ReleasePools called on non-empty pool"
        };
        /// <summary>
        /// Gains one entry per distinct reported message and is never cleared.
        /// </summary>
        private static readonly Dictionary<string, int> seen = new Dictionary<string, int>();
    }
}
