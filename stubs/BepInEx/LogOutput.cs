// Stand-in for BepInEx's console and LogOutput.log: every log line, also kept in memory for the host and tests.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace StandIn
{
    public static class LogOutput
    {
        private static readonly object gate = new object();
        private static readonly List<string> lines = new List<string>();
        private static string filePath;
        private static bool capturingUnity;

        /// <summary>Write each line to the console too (tests switch it off).</summary>
        public static bool ToConsole { get; set; } = true;

        /// <summary>The lines written since the start or the last Clear, e.g. "[Info   :Salvager] text"; a stack trace stays in its line's entry.</summary>
        public static string[] Lines
        {
            get { lock (gate) return lines.ToArray(); }
        }

        /// <summary>Forgets the lines kept in memory (the console and the file keep theirs).</summary>
        public static void Clear()
        {
            lock (gate) lines.Clear();
        }

        internal static void StartFile(string path)
        {
            lock (gate)
            {
                filePath = path;
                File.WriteAllText(path, "");
            }
        }

        // Unity's own log joins the output as source "Unity Log" once the chainloader started.
        internal static void CaptureUnityLog()
        {
            if (capturingUnity) return;
            capturingUnity = true;
            Application.logMessageReceived += (condition, stackTrace, type) =>
            {
                LogLevel level = type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error;
                string text = string.IsNullOrEmpty(stackTrace) ? condition : condition + "\n" + stackTrace.TrimEnd('\n');
                Write(level, "Unity Log", text);
            };
        }

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + LevelName(level).PadRight(7) + ":" + source + "] " + (data == null ? "null" : data.ToString());
            lock (gate)
            {
                lines.Add(line);
                if (ToConsole) Console.WriteLine(line);
                if (filePath != null) File.AppendAllText(filePath, line + Environment.NewLine);
            }
        }

        // The most severe level named in the flags.
        private static string LevelName(LogLevel level)
        {
            foreach (LogLevel l in new[] { LogLevel.Fatal, LogLevel.Error, LogLevel.Warning, LogLevel.Message, LogLevel.Info, LogLevel.Debug })
                if ((level & l) != 0) return l.ToString();
            return level.ToString();
        }
    }
}
