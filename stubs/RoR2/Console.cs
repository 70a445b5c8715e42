// Stand-in for the game's console, pause and chat (the game can't be had here): console commands, PauseManager, ChatBox, ConsoleWindow.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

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

    // The game's console: the [ConCommand] methods it knows (the game's own, and each assembly registered through R2API's
    // CommandHelper), and the lines typed into it. Each frame it also runs the pause key (Escape) as the "pause" command
    // (unless Escape is closing the open chat), and the console key (BackQuote) opens and closes its window.
    public class Console : MonoBehaviour
    {
        internal sealed class ConCommand
        {
            public ConVarFlags flags;
            public string helpText;
            public Action<ConCommandArgs> action;
        }

        internal static readonly Dictionary<string, ConCommand> concommandCatalog = new Dictionary<string, ConCommand>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<Assembly> registered = new HashSet<Assembly>();
        private static Console current;

        static Console() => RegisterCommands(typeof(Console).Assembly);

        // Made on demand (the game makes it at start) on an object kept across loads; the chat box comes with it.
        public static Console instance
        {
            get
            {
                if (!current)
                {
                    var go = new GameObject("Console");
                    DontDestroyOnLoad(go);
                    current = go.AddComponent<Console>();
                    go.AddComponent<UI.ChatBox>();
                }
                return current;
            }
        }

        private void OnEnable()
        {
            if (!current) current = this;
            RoR2.Run.onRunDestroyGlobal += OnRunEnd;
        }

        private void OnDisable()
        {
            if (current == this) current = null;
            RoR2.Run.onRunDestroyGlobal -= OnRunEnd;
        }

        // Leaving a run closes the chat input and the pause menu.
        private static void OnRunEnd(RoR2.Run run)
        {
            UI.ChatBox.IsActive = false;
            PauseManager.Unpause();
        }

        // Runs before the chat box's Update (same object, added first), so the chat is still open when Escape closes it.
        private void Update()
        {
            if (current != this) return;
            if (Input.GetKeyDown(KeyCode.Escape) && !UI.ChatBox.IsActive) SubmitCmd(LocalNetworkUser(), "pause");
            if (Input.GetKeyDown(KeyCode.BackQuote))
            {
                bool open = UI.ConsoleWindow.instance;
                if (open) Destroy(UI.ConsoleWindow.instance.gameObject);
                else new GameObject("ConsoleWindow").AddComponent<UI.ConsoleWindow>();
                Debug.Log(open ? "[console] window closed" : "[console] window opened");
            }
        }

        // Adds every static [ConCommand] method of the assembly to the catalog, once per assembly.
        internal static void RegisterCommands(Assembly assembly)
        {
            if (assembly == null || !registered.Add(assembly)) return;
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

        // The local player's user: the one that is the local player, else the one with a LocalUser.
        internal static NetworkUser LocalNetworkUser()
        {
            NetworkUser withLocalUser = null;
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                if (!user) continue;
                if (user.isLocalPlayer) return user;
                if (!withLocalUser && user.localUser != null) withLocalUser = user;
            }
            return withLocalUser;
        }

        /// <summary>Runs one typed line as the local player: RoR2.Console.instance.SubmitCmd(local user, line).</summary>
        public static void Run(string line) => instance.SubmitCmd(LocalNetworkUser(), line);

        // Splits the line into words (double quotes keep spaces) and runs the command that the first word names; output
        // goes to the log. An ExecuteOnServer command runs here when this process is the server (the host always is).
        public void SubmitCmd(NetworkUser sender, string cmd)
        {
            var words = Split(cmd);
            if (words.Count == 0) return;
            string commandName = words[0];
            words.RemoveAt(0);
            if (!concommandCatalog.TryGetValue(commandName, out var command))
            {
                Debug.Log("Unknown command \"" + commandName + "\".");
                return;
            }
            if ((command.flags & ConVarFlags.ExecuteOnServer) != 0 && !NetworkServer.active)
            {
                Debug.Log("\"" + commandName + "\" runs on the server, and this process is not the server.");
                return;
            }
            var args = new ConCommandArgs { userArgs = words, sender = sender, commandName = commandName };
            try { command.action(args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static List<string> Split(string line)
        {
            var words = new List<string>();
            if (string.IsNullOrEmpty(line)) return words;
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) words.Add(word.ToString());
                    word.Clear();
                    any = false;
                }
                else { word.Append(c); any = true; }
            }
            if (any) words.Add(word.ToString());
            return words;
        }
    }

    // The game's pause: the "pause" command toggles it through its On hook; paused, the game clock stops (Time.timeScale 0).
    public static class PauseManager
    {
        private static bool paused;

        // Paused while the clock stands still (a fresh start of the loop, which restarts the clock, unpauses).
        public static bool isPaused
        {
            get => paused && Time.timeScale <= 0f;
            private set
            {
                paused = value;
                Time.timeScale = value ? 0f : 1f;
            }
        }

        private static readonly On.RoR2.PauseManager.orig_CCTogglePause togglePauseBody = args =>
        {
            isPaused = !isPaused;
            Debug.Log(isPaused ? "[pause] game paused" : "[pause] game resumed");
        };

        internal static void Unpause()
        {
            if (isPaused) isPaused = false;
        }

        // Runs the On.RoR2.PauseManager.CCTogglePause hooks around the toggle.
        [ConCommand(commandName = "pause", flags = ConVarFlags.None, helpText = "Toggles the pause menu.")]
        private static void CCTogglePause(ConCommandArgs args) => On.RoR2.PauseManager.InvokeCCTogglePause(args, togglePauseBody);
    }
}

namespace RoR2.UI
{
    // The chat box: Return (or the keypad's Enter) opens its input; while it is open, Return sends the message (the host
    // types none, so nothing is sent) and Escape cancels, both closing it.
    public class ChatBox : MonoBehaviour
    {
        // True while the chat input is open.
        public static bool IsActive { get; internal set; }

        private static readonly On.RoR2.UI.ChatBox.orig_Update updateBody = self => self.ChatFrame();

        // Runs the On.RoR2.UI.ChatBox.Update hooks each frame around the chat's own frame.
        private void Update() => On.RoR2.UI.ChatBox.InvokeUpdate(this, updateBody);

        private void ChatFrame()
        {
            bool enter = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            if (!IsActive && enter) IsActive = true;
            else if (IsActive && (enter || Input.GetKeyDown(KeyCode.Escape))) IsActive = false;
            else return;
            Debug.Log(IsActive ? "[chat] opened" : "[chat] closed");
        }

        // The chat input closes with the chat box.
        private void OnDisable() => IsActive = false;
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
