namespace SalvagerMod.Modules
{
    /// <summary>
    /// Text pieces shared by the skill descriptions, in the game's rich-text styles.
    /// </summary>
    internal static class Tokens
    {
        /// <summary>
        /// A damage coefficient as a percentage, e.g. 2.5 gives "250% damage".
        /// </summary>
        internal static string DamageValueText(float coefficient)
        {
            return "<style=cIsDamage>" + (coefficient * 100f).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "% damage</style>";
        }

        /// <summary>
        /// A keyword popup: its name, then its explanation.
        /// </summary>
        internal static string KeywordText(string keyword, string sub)
        {
            return "<style=cKeywordName>" + keyword + "</style><style=cSub>" + sub + "</style>";
        }
    }
}
