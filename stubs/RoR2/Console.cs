// Stand-in for the game's console, pause and chat (the game can't be had here): console commands, PauseManager, ChatBox, ConsoleWindow.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace RoR2
{
    [Flags]
    public enum ConVarFlags
    {
        None = 0,
        ExecuteOnServer = 1 << 0,
    }

    // Marks a static void(ConCommandArgs) method as a console command.
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText = "";
    }

    // One typed command: its name, its arguments and who sent it.
    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public string commandName;

        public int Count => userArgs != null ? userArgs.Count : 0;

        public string this[int i] => userArgs[i];

        public CharacterBody senderBody => sender && sender.master ? sender.master.GetBody() : null;

        public string GetArgString(int index)
        {
            if (index < 0 || index >= Count) throw new ArgumentException("Argument " + index + " is missing.");
            return userArgs[index];
        }

        public int? TryGetArgInt(int index)
            => index >= 0 && index < Count && int.TryParse(userArgs[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : (int?)null;

        public float? TryGetArgFloat(int index)
            => index >= 0 && index < Count && float.TryParse(userArgs[index], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : (float?)null;
    }

    // The game's console: the [ConCommand] methods it knows, and the lines typed into it.
    public class Console : MonoBehaviour
    {
        internal sealed class ConCommand
        {
            public ConVarFlags flags;
            public string helpText;
            public Action<ConCommandArgs> action;
        }

        internal static readonly Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>(StringComparer.OrdinalIgnoreCase);

        public static Console instance { get; private set; }

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        // Adds every static [ConCommand] method of the assembly to the catalog.
        internal static void RegisterCommands(Assembly assembly)
        {
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
            foreach (var type in types)
                foreach (var method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    foreach (ConCommandAttribute attribute in method.GetCustomAttributes(typeof(ConCommandAttribute), false))
                    {
                        var m = method;
                        concommandCatalog[attribute.commandName] = new ConCommand
                        {
                            flags = attribute.flags,
                            helpText = attribute.helpText,
                            action = args => m.Invoke(null, new object[] { args }),
                        };
                    }
        }

        // Stand-in: computes nothing yet (later issue): splits the line and runs the command.
        public void SubmitCmd(NetworkUser sender, string cmd) { }
    }

    public static class PauseManager
    {
        public static bool isPaused { get; private set; }

        private static readonly On.RoR2.PauseManager.orig_CCTogglePause togglePauseBody = args => isPaused = !isPaused;

        // Runs the On.RoR2.PauseManager.CCTogglePause hooks around the toggle.
        [ConCommand(commandName = "pause", flags = ConVarFlags.None, helpText = "Toggles the pause menu.")]
        private static void CCTogglePause(ConCommandArgs args) => On.RoR2.PauseManager.InvokeCCTogglePause(args, togglePauseBody);
    }
}

namespace RoR2.UI
{
    public class ChatBox : MonoBehaviour
    {
        // True while the chat input is open.
        public static bool IsActive { get; internal set; }

        private static readonly On.RoR2.UI.ChatBox.orig_Update updateBody = self => { };

        // Runs the On.RoR2.UI.ChatBox.Update hooks each frame; the chat's own frame (later issue) is the innermost step.
        private void Update() => On.RoR2.UI.ChatBox.InvokeUpdate(this, updateBody);
    }

    public class ConsoleWindow : MonoBehaviour
    {
        public static ConsoleWindow instance { get; private set; }

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }
}
