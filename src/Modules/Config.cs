/*
 * Binds BepInEx config entries through one shared ConfigFile taken from the plugin instance, and
 * checks keyboard shortcuts against Unity input. Descriptions are normalized before binding: a
 * missing one falls back to a default text or the entry name, and entries that need a restart get
 * a suffix. Every Bind overload funnels into the five-float BindAndOptions.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace SalvagerMod.Modules
{
    public static class Config
    {
        /// <summary>
        /// This static initializer runs the first time any member of Config is touched, so
        /// SalvagerPlugin.instance must already be assigned by then.
        /// </summary>
        public static ConfigFile MyConfig = SalvagerPlugin.instance.Config;

        public static ConfigEntry<bool> CharacterEnableConfig(string section, string characterName, string description = "", bool enabledByDefault = true)
        {
            if (string.IsNullOrEmpty(description))
                description = "Set to false to disable this character and as much of its code and content as possible";

            // For characterName "X" the key becomes "Enable X", and because restartRequired is
            // passed as true the description gains " (restart required)".
            return BindAndOptions(section, "Enable " + characterName, enabledByDefault, description, true);
        }

        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, string description = "", bool restartRequired = false)
        {
            // Without an explicit range, this overload forwards a default range of 0 to 20.
            return BindAndOptions<T>(section, name, defaultValue, 0f, 20f, description, restartRequired);
        }

        public static ConfigEntry<T> BindAndOptions<T>(string section, string name, T defaultValue, float min, float max, string description = "", bool restartRequired = false)
        {
            // An empty description is replaced by the key itself, and then the restart suffix is
            // added if needed.
            if (string.IsNullOrEmpty(description)) description = name;

            if (restartRequired)
                description = description + " (restart required)";

            var entry = MyConfig.Bind(section, name, defaultValue, description);
            Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");
            return entry;
        }

        public static ConfigEntry<float> BindAndOptionsSlider(string section, string name, float defaultValue, string description, float min = 0f, float max = 20f, bool restartRequired = false)
        {
            return BindAndOptions<float>(section, name, defaultValue, min, max, description, restartRequired);
        }

        [System.Runtime.CompilerServices.MethodImpl(
            System.Runtime.CompilerServices.MethodImplOptions.NoInlining |
            System.Runtime.CompilerServices.MethodImplOptions.NoOptimization)]
        private static void TryRegisterOption<T>(ConfigEntry<T> entry, float min, float max, bool restartRequired)
        {
        }

        /// <summary>
        /// Returns true only on the frame the main key goes down while every modifier is held; with
        /// no modifiers only the main key matters.
        /// </summary>
        public static bool GetKeyPressed(KeyboardShortcut entry)
        {
            foreach (var key in entry.Modifiers)
            {
                if (!Input.GetKey(key))
                {
                    return false;
                }
            }
            return Input.GetKeyDown(entry.MainKey);
        }
    }
}
