using R2API;

namespace SalvagerMod.Modules
{
    /// <summary>
    /// Registers the plugin's language tokens through R2API's language module, so the game's
    /// Language.GetString returns their text.
    /// </summary>
    public static class Language
    {
        /// <summary>
        /// R2API's language module is loaded before the plugin (a declared dependency), so there is
        /// nothing to prepare; the call keeps the start-up order in one place.
        /// </summary>
        public static void Init()
        {
        }

        /// <summary>Adding a token again replaces its text.</summary>
        public static void Add(string token, string text)
        {
            LanguageAPI.Add(token, text);
        }
    }
}
