using BepInEx.Logging;

namespace SalvagerMod
{
    /// <summary>
    /// The plugin's log, written through the BepInEx logger handed to Init. Messages sent before
    /// Init are dropped.
    /// </summary>
    public static class Log
    {
        private static ManualLogSource logSource;

        public static void Init(ManualLogSource source)
        {
            logSource = source;
        }

        /// <summary>Written only while Debug.VerboseLogging is bound and on.</summary>
        public static void Debug(string message)
        {
            if (Verbose) logSource?.LogDebug(message);
        }

        public static void Info(string message)
        {
            logSource?.LogInfo(message);
        }

        /// <summary>With verbose logging the caller's stack trace follows the message.</summary>
        public static void Warning(string message)
        {
            if (Verbose)
                message = message + "\n" + new System.Diagnostics.StackTrace(1, false).ToString().TrimEnd();
            logSource?.LogWarning(message);
        }

        public static void Error(string message)
        {
            logSource?.LogError(message);
        }

        public static void Fatal(string message)
        {
            logSource?.LogFatal(message);
        }

        // SalvagerPlugin.VerboseLogging is bound in Awake, after Init, so it can still be null here.
        private static bool Verbose => SalvagerPlugin.VerboseLogging != null && SalvagerPlugin.VerboseLogging.Value;
    }
}
