// Stand-in for the game's RoR2.Language: the token table that R2API's language module fills.
using System.Collections.Generic;

namespace RoR2
{
    public class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token)
        {
            return token != null && strings.TryGetValue(token, out var text) ? text : token;
        }
    }
}
