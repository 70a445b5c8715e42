/*
 * Turns raw evolution values (scrap total, tier, tier thresholds) into display strings and numbers
 * for the custom HUD, with no rendering of its own. Build makes the progress lane, InstalledBanner
 * and ReadyBanner make the transient banner views, PlainText cleans an upgrade description for the
 * banner, and HoldSeconds picks how long a banner stays up. Every method returns a new object or
 * value and keeps no state between calls.
 */
using System;
using SalvagerMod.Progression;

namespace SalvagerMod.UI
{
    /// <summary>Pure lane text for the custom HUD.</summary>
    public sealed class EvolutionHudRows
    {
        public bool isMax;
        public string topLeft;
        public string topRight;
        public float fill;
        public string bottomLabel;
        public string bottomValue;
        public string bottomRight;
    }

    /// <summary>Transient banner view (installed / evolution ready).</summary>
    public sealed class EvolutionBanner
    {
        public string header;
        public string tierLabel;
        public string name;
        public string more;
        public bool showCheck;
        /// <summary>Chosen upgrade effect. Shown only on INSTALLED banners that have one.</summary>
        public string description;
    }

    public static class EvolutionHudModel
    {
        /// <summary>
        /// Full lane rows from live HUD values. The caller resolves nextOptionName.
        /// </summary>
        public static EvolutionHudRows Build(int total, int tier, int[] thresholds, bool showNext, string nextOptionName, string maxTierName)
        {
            // Fewer than four thresholds falls back to the defaults instead of letting the
            // threshold lookup below run on a short array.
            if (thresholds == null || thresholds.Length < 4) thresholds = EvolutionSettings.DefaultThresholds;
            total = Math.Max(0, total);
            // Tier is clamped to 0..4, and 4 is treated as max, so an out-of-range tier shows as
            // the nearest valid state.
            tier = Math.Max(0, Math.Min(4, tier));

            if (tier >= 4)
            {
                return new EvolutionHudRows
                {
                    isMax = true,
                    topLeft = string.IsNullOrEmpty(maxTierName) ? "APEX RECLAIMER" : maxTierName,
                    topRight = string.Format("{0} SCRAP", total),
                    fill = 1f,
                    bottomLabel = "MAX EVOLUTION"
                };
            }

            int cur = EvolutionRules.ThresholdForTier(tier, thresholds);
            int next = EvolutionRules.ThresholdForTier(tier + 1, thresholds);
            // Fill is the fraction of the way from this tier's threshold to the next: with cur
            // 100, next 250 and total 175 it is 75 / 150 = 0.5. If next is not above cur, the bar
            // shows full so there is no division by zero.
            float f = next > cur ? (float)(total - cur) / (next - cur) : 1f;

            var rows = new EvolutionHudRows
            {
                isMax = false,
                topLeft = string.Format("SCRAP {0} / {1}", total, next),
                topRight = string.Format("TIER {0:00}", tier),
                fill = f < 0f ? 0f : (f > 1f ? 1f : f)
            };
            // When showNext is false, the three bottom fields stay null.
            if (showNext)
            {
                rows.bottomLabel = "NEXT:";
                rows.bottomValue = string.IsNullOrEmpty(nextOptionName) ? "waiting for loadout..." : nextOptionName;
                rows.bottomRight = next.ToString();
            }
            return rows;
        }

        public static EvolutionBanner InstalledBanner(int tier, string optionName, int installedCount, string description = null)
        {
            // The first installed option is the one named on the banner, so installedCount 3 gives
            // "+2 MORE", and a count of 0 or 1 leaves more null.
            int more = Math.Max(0, installedCount - 1);
            return new EvolutionBanner
            {
                description = PlainText(description),
                header = "UPGRADE INSTALLED",
                tierLabel = string.Format("TIER {0:00}", Math.Max(0, tier)),
                name = string.IsNullOrEmpty(optionName) ? "UNKNOWN UPGRADE" : optionName.ToUpperInvariant(),
                more = more > 0 ? "+" + more + " MORE" : null,
                showCheck = true
            };
        }
        /// <summary>Strip rich-text tags and collapse whitespace for the banner strip. Null if nothing readable remains.</summary>
        public static string PlainText(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            // Removes anything between angle brackets and then squeezes whitespace runs, so
            // "<b>Fire</b>\n  rate" becomes "Fire rate".
            string s = System.Text.RegularExpressions.Regex.Replace(text, @"<[^>]*>", "");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
            return s.Length == 0 ? null : s;
        }

        /// <summary>Hold time for the install banner. Longer banners (those carrying the
        /// chosen upgrade's description) get ~8s so there's time to read what you took.</summary>
        public static float HoldSeconds(EvolutionBanner b)
        {
            // A null banner, or one without a description, gets the short 3.6 s hold.
            return (b != null && !string.IsNullOrEmpty(b.description)) ? 8f : 3.6f;
        }

        /// <summary>
        /// toggleKey is placed in the text as given, so the caller supplies the key's display name.
        /// </summary>
        public static EvolutionBanner ReadyBanner(int tier, string toggleKey)
        {
            return new EvolutionBanner
            {
                header = "EVOLUTION READY",
                tierLabel = string.Format("TIER {0:00}", Math.Max(0, tier)),
                name = "PRESS " + toggleKey + " TO CHOOSE",
                more = null,
                showCheck = false
            };
        }
    }
}
