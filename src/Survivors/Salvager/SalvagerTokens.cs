/*
 * Registers every display string for the Salvager with the language table: name, lore and endings,
 * the passive, evolution tier names and prompts, each evolution option, each skill and its
 * keywords, and the scrap drone names. Most descriptions are built with string.Format from
 * SalvagerConfig and SalvagerStaticValues, so the text reflects whatever values those hold at the
 * moment Init runs. Evolution options go through AddOption, which uses TierOf and
 * EvolutionRules.OptionIds to find the option's tier and look up that tier's Scrap threshold.
 * StatsLine and Seconds format the grey stat summary appended to most descriptions.
 */
using SalvagerMod.Combat;
using SalvagerMod.Modules;
using SalvagerMod.Progression;

namespace SalvagerMod.Survivors.Salvager
{
    public static class SalvagerTokens
    {
        /// <summary>
        /// Each key is the shared prefix plus a suffix, so changing SALVAGER_PREFIX renames every
        /// token at once. Init runs straight through with no branching except small text choices,
        /// so any exception partway leaves the later tokens unregistered.
        /// </summary>
        public static void Init()
        {
            string pre = SalvagerSurvivor.SALVAGER_PREFIX;
            // Ability tuning is read once into a; later reads of a see the same settings object
            // for the rest of Init.
            AbilitySettings a = SalvagerConfig.Abilities;

            // Paragraphs are separated by two NewLines. The color tag opens after the first
            // sentence and closes at the end of the last tip, so only the tips are tinted. An edit
            // that drops or moves the closing tag changes that.
            string desc = "The Salvager is an industrial reclamation unit that rebuilds itself mid-run into a walking arsenal.<color=#CCD3E0>"
                + System.Environment.NewLine + System.Environment.NewLine + "< ! > Scrapcaster fires constantly and procs reliably; keep it trained on priority targets."
                + System.Environment.NewLine + System.Environment.NewLine + "< ! > Reclamation Harpoon only goes on cooldown when it hooks something; a miss costs nothing. Hook light enemies to drag them in, hook walls to grapple."
                + System.Environment.NewLine + System.Environment.NewLine + "< ! > Scrap Thrusters are a jetpack: hold to fly, look up to climb, and keep your momentum when it cuts out."
                + System.Environment.NewLine + System.Environment.NewLine + "< ! > Overdrive is a timed burst window. Save it for elites, bosses, or the teleporter."
                + System.Environment.NewLine + System.Environment.NewLine + "< ! > Plan your evolution in the Loadout tab: pick one upgrade for each of the 4 milestones. Kills near you build Scrap, and each milestone installs your pick automatically, mid-fight, without stopping you."
                + System.Environment.NewLine + System.Environment.NewLine + "< ! > PUBLIC ALPHA: every evolution tier changes how you fight; all numbers are first-pass and still being playtested, and multiplayer is untested.</color>"
                + System.Environment.NewLine;

            Language.Add(pre + "NAME", "The Salvager");
            Language.Add(pre + "SUBTITLE", "Rebuild. Repurpose. Reclaim.");
            Language.Add(pre + "DESCRIPTION", desc);
            Language.Add(pre + "LORE", "ID R-27 began as an autonomous reclamation platform designed to find value in failed expeditions. The wreckage of Petrichor V gave it everything its creators never intended: ammunition, armor, and a growing catalog of threats. It stopped asking what an object was made for, and started asking what it could become.");
            Language.Add(pre + "OUTRO_FLAVOR", "..and so it left, carrying more of the planet than it arrived with.");
            Language.Add(pre + "OUTRO_FAILURE", "..and so it vanished, its furnace cooling among the scrap it came to claim.");

            Language.Add(pre + "PLACEHOLDER_SKIN_NAME", "Placeholder Chassis");

            Language.Add(pre + "PASSIVE_NAME", "Reclamation Protocol");
            // barrierPerSalvage and similar values are fractions, scaled by 100 and printed with
            // no decimals, so 0.04 shows as "4% barrier". The format rounds to a whole number
            // rather than cutting off the decimals.
            Language.Add(pre + "PASSIVE_DESCRIPTION",
                "Nearby enemy deaths grant <style=cIsUtility>Scrap</style>, and every piece patches your hull for "
                + string.Format("<style=cIsHealing>{0:0}% barrier</style>. ", a.barrierPerSalvage * 100f)
                + "At <style=cIsUtility>4 milestones</style> your frame "
                + "automatically installs the evolution upgrades chosen in your <style=cIsUtility>Loadout</style>"
                + string.Format(", each adding <style=cIsHealing>+{0:0} armor</style>. ", a.armorPerTier)
                + "Hold <style=cIsUtility>Jump</style> in the air to slow your fall with the heel boosters. Immune to fall damage."
                + StatsLine("Always active",
                    string.Format("Scrap from kills within {0:0} m", SalvagerConfig.Evolution.radiusMeters)));

            Language.Add(pre + "TIER_SCAVENGER_NAME", "SCAVENGER");
            Language.Add(pre + "TIER_RETROFIT_NAME", "RETROFIT");
            Language.Add(pre + "TIER_HEAVY_RETROFIT_NAME", "HEAVY RETROFIT");
            Language.Add(pre + "TIER_WARFRAME_NAME", "WARFRAME");
            Language.Add(pre + "TIER_APEX_RECLAIMER_NAME", "APEX RECLAIMER");
            // The prompts are numbered 1 to 4, matching the four tiers TierOf searches and the
            // four thresholds read below.
            Language.Add(pre + "TIER_1_PROMPT", "choose a PRIMARY CORE");
            Language.Add(pre + "TIER_2_PROMPT", "choose a PRIMARY MODIFICATION");
            Language.Add(pre + "TIER_3_PROMPT", "choose a SHOULDER SYSTEM");
            Language.Add(pre + "TIER_4_PROMPT", "choose an OVERDRIVE SPECIALIZATION");

            // The spin figures in this description sentence (7 to 11, 1.2 s, -10%) are written as
            // text. Only the stats line reads them from SalvagerConfig.Shredder.
            AddOption(pre, "PRIMARY_SHREDDER", "Shredder Core",
                "Six-barrel rotary cannon. 65% per bullet; holding fire spins up from 7 to 11 bullets/s over 1.2 s. Full spin: wider spread, -10% move speed.",
                StatsLine("No cooldown",
                    string.Format("{0:0}-{1:0} shots/s", SalvagerConfig.Shredder.minShotsPerSecond, SalvagerConfig.Shredder.maxShotsPerSecond),
                    string.Format("Range {0:0} m", SalvagerConfig.Shredder.rangeMeters)));
            SiegeSettings s = SalvagerConfig.Siege;
            // "0.0#" always shows at least one decimal and at most two, so an interval of 1 prints
            // "1.0" and 0.75 prints "0.75". These string.Format calls pass no culture, so the
            // decimal separator follows the current culture. Seconds, by contrast, always uses
            // ".".
            AddOption(pre, "PRIMARY_SIEGE", "Siege Core",
                string.Format("Explosive cannon. Every {0:0.0#} s: {1:0}% to the enemy hit and {2:0}% splash to others within {3:0} m.",
                    s.fireIntervalSeconds, s.directDamageCoefficient * 100f, s.splashDamageCoefficient * 100f, s.splashRadiusMeters),
                StatsLine("No cooldown", "1 shot per " + Seconds(s.fireIntervalSeconds)));
            ArcSettings arc = SalvagerConfig.Arc;
            // chainJumps is printed with plain {2} and no format, while chainFalloff is a fraction
            // scaled to a percent. For example, 0.7 reads "70% of the previous hit".
            AddOption(pre, "PRIMARY_ARC", "Arc Core",
                string.Format("Discharge cannon. {0:0}% at {1:0.0#} shots/s; each discharge chains to {2} more enemies within {3:0} m, {4:0}% of the previous hit each.",
                    arc.damageCoefficient * 100f, arc.shotsPerSecond, arc.chainJumps, arc.chainRangeMeters, arc.chainFalloff * 100f),
                StatsLine("No cooldown", string.Format("{0:0.0#} shots/s", arc.shotsPerSecond), string.Format("Range {0:0} m", arc.rangeMeters)));
            AddOption(pre, "MOD_ACCELERATED_FEED", "Accelerated Feed",
                string.Format("After {0:0.#} s of continuous fire, +{1:0}% primary fire rate until you stop firing.", a.accelFeedDelay, a.accelFeedBonus * 100f),
                StatsLine("No cooldown"));
            AddOption(pre, "MOD_FRAGMENTATION", "Fragmentation Chamber",
                string.Format("Direct primary hits trigger a {0:0}% blast in {1:0} m (once every {2:0.#} s). The blast never triggers other effects.", a.fragDamage * 100f, a.fragRadius, a.fragCooldown),
                StatsLine("Internal cooldown " + Seconds(a.fragCooldown)));
            AddOption(pre, "MOD_OVERCHARGED", "Overcharged Ammunition",
                string.Format("Deal {0:0}% direct primary damage to one enemy to release a {1:0}% electrical burst that slows nearby enemies ({2:0.#} s cooldown).", a.overchargeThreshold * 100f, a.overchargeDamage * 100f, a.overchargeCooldown),
                StatsLine("Internal cooldown " + Seconds(a.overchargeCooldown)));
            // The per-turret cycle is the gaps inside one burst plus the recovery. With 5 rounds,
            // a 0.1 s interval and 1 s recovery, that is 4 × 0.1 + 1 = 1.4, which Seconds prints
            // as "1.4 s".
            AddOption(pre, "SHOULDER_ROTARY", "Rotary Turrets",
                string.Format("Two shoulder miniguns aim on their own at enemies within {0:0} m in any direction, firing bursts of {1} rounds for {2:0}% each.", a.rotaryRange, a.rotaryBurstRounds, a.rotaryDamagePerGun * 100f),
                StatsLine("Burst every " + Seconds((a.rotaryBurstRounds - 1) * a.rotaryInterval + a.rotaryBurstRecovery) + " per turret", string.Format("Range {0:0} m", a.rotaryRange), "Automatic"));
            AddOption(pre, "SHOULDER_MISSILES", "Missile Pods",
                string.Format("Every {0:0.#} s, lock on to enemies ahead within {1:0} m and fire {2} homing missiles for {3:0}% each.", a.missileInterval, a.missileRange, a.missileCount, a.missileDamage * 100f),
                StatsLine("Volley every " + Seconds(a.missileInterval), string.Format("Range {0:0} m", a.missileRange), "Automatic"));
            AddOption(pre, "SHOULDER_TESLA", "Tesla Coils",
                string.Format("Every {0:0.#} s, lightning strikes up to {1} enemies within {2:0} m for {3:0}%.", a.teslaInterval, a.teslaTargets, a.teslaRange, a.teslaDamage * 100f),
                StatsLine("Every " + Seconds(a.teslaInterval), string.Format("Range {0:0} m", a.teslaRange), "Automatic"));
            AddOption(pre, "OVERDRIVE_WEAPONS_FREE", "Weapons Free",
                string.Format("During Overdrive: +{0:0}% primary fire rate, shoulder weapons fire {1:0}% more often and the rotary turrets double up.", a.weaponsFreePrimaryRate * 100f, a.weaponsFreeAuxFrequency * 100f),
                StatsLine("Active during Overdrive"));
            // The slow is shown as the share of speed removed. A move multiplier of 0.7 gives (1 −
            // 0.7) × 100 = "30% slower".
            AddOption(pre, "OVERDRIVE_SIEGE_PROTOCOL", "Siege Protocol",
                string.Format("During Overdrive: +{0:0} armor and {1:0}% slower; your first direct primary hit every {2:0.#} s adds a {3:0}% explosion.", a.siegeProtocolArmor, (1f - a.siegeProtocolMoveMultiplier) * 100f, a.siegeProtocolExplosionInterval, a.siegeProtocolExplosionDamage * 100f),
                StatsLine("Active during Overdrive", "Explosion every " + Seconds(a.siegeProtocolExplosionInterval)));
            AddOption(pre, "OVERDRIVE_ASSIMILATION", "Assimilation",
                string.Format("During Overdrive: kills are rebuilt into Scrap Drones (gunner, rocket, torch or mender, at random) that fight for you for {0:0} s (up to {1}); healing keeps them going longer.", a.assimilationDroneSeconds, a.assimilationMaxDrones),
                StatsLine("Active during Overdrive", string.Format("Up to {0} drones", a.assimilationMaxDrones)));

            // Thresholds are indexed tier − 1, so the array must hold at least four entries or the
            // loop throws. tierLabels keeps a null at index 0 so each label sits at its tier
            // number.
            int[] thresholds = SalvagerConfig.Evolution.tierThresholds;
            string[] tierLabels = { null, "Core", "Weapon Mod", "Shoulders", "Apex" };
            for (int tier = 1; tier <= 4; tier++)
            {
                // Each loadout title pairs the tier label with its Scrap cost. With thresholds[0]
                // = 10, tier 1 reads "Core (10 Scrap)".
                Language.Add(SalvagerEvolutionLoadout.LoadoutTitleToken(tier),
                    string.Format("{0} ({1} Scrap)", tierLabels[tier], thresholds[tier - 1]));
            }

            // Shredder, Siege and Arc are registered twice: once above under OPT_ keys as
            // evolution options, and again here under PRIMARY_ keys as skills with their own
            // descriptions.
            Language.Add(pre + "PRIMARY_SCRAPCASTER_NAME", "Scrapcaster");
            Language.Add(pre + "PRIMARY_SCRAPCASTER_DESCRIPTION",
                "Fire improvised metal slugs for " + Tokens.DamageValueText(SalvagerConfig.ScrapDamage.Value) + ". "
                + "<style=cIsUtility>Overdrive:</style> twin firing ports."
                + StatsLine("No cooldown",
                    string.Format("{0:0.#} shots/s", SalvagerConfig.ScrapShotsPerSecond.Value),
                    string.Format("Range {0:0} m", SalvagerConfig.ScrapRange.Value)));

            Language.Add(pre + "PRIMARY_SHREDDER_NAME", "Shredder Core");
            // As in the option text, the spin rate, the 10% slow and the +20% Overdrive rate are
            // written as text. Only the stats line reads config.
            Language.Add(pre + "PRIMARY_SHREDDER_DESCRIPTION",
                "Hold to fire a rotary cannon for " + Tokens.DamageValueText(SalvagerConfig.Shredder.damageCoefficient)
                + " per bullet. The barrels <style=cIsDamage>spin up</style> from "
                + "7 to 11 shots per second"
                + "; at full spin you move 10% slower. "
                + "<style=cIsUtility>Overdrive:</style> instant full spin, +20% maximum fire rate."
                + StatsLine("No cooldown",
                    string.Format("{0:0}-{1:0} shots/s", SalvagerConfig.Shredder.minShotsPerSecond, SalvagerConfig.Shredder.maxShotsPerSecond),
                    string.Format("Range {0:0} m", SalvagerConfig.Shredder.rangeMeters)));

            Language.Add(pre + "PRIMARY_SIEGE_NAME", "Siege Core");
            Language.Add(pre + "PRIMARY_SIEGE_DESCRIPTION",
                "Fire an explosive shell for " + Tokens.DamageValueText(SalvagerConfig.Siege.directDamageCoefficient) + " to the enemy hit and "
                + string.Format("<style=cIsDamage>{0:0}%</style> to other enemies within {1:0} m. ",
                    SalvagerConfig.Siege.splashDamageCoefficient * 100f, SalvagerConfig.Siege.splashRadiusMeters)
                + "<style=cIsUtility>Overdrive:</style> each shot also releases two bursting bomblets."
                + StatsLine("No cooldown", "1 shot per " + Seconds(SalvagerConfig.Siege.fireIntervalSeconds)));

            Language.Add(pre + "PRIMARY_ARC_NAME", "Arc Core");
            Language.Add(pre + "PRIMARY_ARC_DESCRIPTION",
                "Fire an electric discharge for " + Tokens.DamageValueText(SalvagerConfig.Arc.damageCoefficient) + " that <style=cIsDamage>chains</style> to "
                + string.Format("{0} more enemies within {1:0} m, each jump dealing {2:0}% of the previous hit. ",
                    SalvagerConfig.Arc.chainJumps, SalvagerConfig.Arc.chainRangeMeters, SalvagerConfig.Arc.chainFalloff * 100f)
                + "<style=cIsUtility>Overdrive:</style> +20% damage, chains to 5."
                + StatsLine("No cooldown", string.Format("{0:0.0#} shots/s", SalvagerConfig.Arc.shotsPerSecond), string.Format("Range {0:0} m", SalvagerConfig.Arc.rangeMeters)));

            Language.Add(pre + "SECONDARY_HARPOON_NAME", "Reclamation Harpoon");
            // The harpoon's stats line states that the cooldown applies only on a hit.
            // harpoonKillRefund is a fraction printed as a whole percent.
            Language.Add(pre + "SECONDARY_HARPOON_DESCRIPTION",
                string.Format("Launch a harpoon up to {0:0} m for {1} that applies a <style=cIsUtility>Reclamation Mark</style>. ",
                    SalvagerConfig.Harpoon.rangeMeters, Tokens.DamageValueText(SalvagerConfig.Harpoon.damageCoefficient))
                + "Light enemies are <style=cIsUtility>dragged in and stunned</style>; hold to reel yourself toward heavy ones. Hit terrain to <style=cIsUtility>grapple</style>. "
                + string.Format("A miss reels back with <style=cIsUtility>no cooldown</style>; a kill refunds <style=cIsUtility>{0:0}%</style> of it.", a.harpoonKillRefund * 100f)
                + StatsLine("Cooldown " + Seconds(SalvagerConfig.Harpoon.cooldownSeconds) + " (only on a hit)", string.Format("Range {0:0} m", SalvagerConfig.Harpoon.rangeMeters),
                    "Tether " + Seconds(SalvagerConfig.Harpoon.grappleMaxTetherSeconds)));
            // Each drone variant carries its own token key and display name, so adding a variant
            // to ScrapDrones.Variants registers its name without changes here.
            foreach (ScrapDrones.Variant v in ScrapDrones.Variants)
            {
                Language.Add(v.Token, v.DisplayName);
            }
            // markDurationSeconds and the scaled bonus use plain {0} and {1} with no number
            // format, so a fractional value prints with all its digits instead of being rounded.
            // The +1/+2/+3 Salvage figures are written as text.
            Language.Add(pre + "KEYWORD_RECLAMATION_MARK", Tokens.KeywordText("Reclamation Mark",
                string.Format("For {0} s your direct primary hits deal <style=cIsDamage>+{1}% damage</style> to the target. ",
                    SalvagerConfig.Harpoon.markDurationSeconds, SalvagerConfig.Harpoon.markDirectPrimaryBonus * 100f)
                + "Killing it grants <style=cIsUtility>bonus Salvage</style> (+1 normal, +2 elite, +3 boss)."));
            // The quick-click sentence appears only when grappleClickPullSeconds is above zero. At
            // zero or below, an empty string is joined in its place.
            Language.Add(pre + "KEYWORD_GRAPPLE", Tokens.KeywordText("Grapple",
                string.Format("Hold the harpoon button to reel straight in, faster as you get close; let go to release with your momentum (max {0:0.#} s). ",
                    SalvagerConfig.Harpoon.grappleMaxTetherSeconds)
                + (SalvagerConfig.Harpoon.grappleClickPullSeconds > 0f ? string.Format("A quick click gives a short {0:0.#} s pull. ", SalvagerConfig.Harpoon.grappleClickPullSeconds) : "")
                + "Jump to let go with an upward fling, or Scrap Thrusters to launch in any direction."));

            Language.Add(pre + "SECONDARY_RAILSPIKE_NAME", "Rail Spike");
            // Pierce count and charge time come from ability settings. The damage text comes from
            // Tokens.DamageValueText, like the other skill damage figures.
            Language.Add(pre + "SECONDARY_RAILSPIKE_DESCRIPTION",
                string.Format("Charge for {0:0.#} s, then fire a hyper-velocity spike that <style=cIsDamage>pierces</style> up to {1} enemies for {2} each and leaves them <style=cIsDamage>Impaled</style>. ",
                    a.railSpikeChargeSeconds, a.railSpikePierce, Tokens.DamageValueText(a.railSpikeDamage))
                + "Charges between the claw rails while your gun keeps firing."
                + StatsLine("Cooldown " + Seconds(a.railSpikeCooldown), string.Format("Range {0:0} m", a.railSpikeRange)));
            // Impale duration and radius print as whole numbers, so a fractional setting is
            // rounded in the text.
            Language.Add(pre + "KEYWORD_IMPALED", Tokens.KeywordText("Impaled",
                string.Format("For {0:0} s, your next direct primary hit on the target detonates the embedded charge for <style=cIsDamage>{1:0}% damage</style> in {2:0} m. Once per target.",
                    a.impaleSeconds, a.impaleDamage * 100f, a.impaleRadius)));

            Language.Add(pre + "UTILITY_THRUSTERS_NAME", "Scrap Thrusters");
            // thrusterCharges of exactly 1 reads "1 charge". Any other value, including 0, uses
            // the plural form.
            Language.Add(pre + "UTILITY_THRUSTERS_DESCRIPTION",
                string.Format("<style=cIsUtility>Hold</style> to fly on your jetpack for up to <style=cIsUtility>{0:0.#} s</style>: look up to climb, look down to hold your height, ", a.thrusterBurnSeconds)
                + "steer with the move keys. Enemies you fly into take " + Tokens.DamageValueText(a.thrusterRamDamage) + " and are <style=cIsDamage>stunned</style>."
                + StatsLine("Cooldown " + Seconds(a.thrusterCooldown) + " after the burn", a.thrusterCharges == 1 ? "1 charge" : string.Format("{0} charges", a.thrusterCharges), "Burn up to " + Seconds(a.thrusterBurnSeconds)));

            Language.Add(pre + "UTILITY_PISTONLEAP_NAME", "Piston Leap");
            // Piston Leap's charge count is written as "1 charge" directly, unlike the thrusters,
            // which read it from config.
            Language.Add(pre + "UTILITY_PISTONLEAP_DESCRIPTION",
                "Compress the hydraulic legs and <style=cIsUtility>launch high into the air</style>. <style=cIsUtility>Press again</style> to slam down. "
                + "Landing sends out a shockwave for " + Tokens.DamageValueText(a.pistonDamage) + ", up to " + Tokens.DamageValueText(a.pistonMaxDamage) + " the harder you land; a slam also <style=cIsDamage>stuns</style>."
                + StatsLine("Cooldown " + Seconds(a.pistonCooldown), "1 charge"));

            Language.Add(pre + "SPECIAL_OVERDRIVE_NAME", "Overdrive");
            // Duration and cooldown come from SalvagerStaticValues rather than SalvagerConfig. The
            // duration is printed unformatted in the sentence but through Seconds in the stats
            // line. The 120% marked-hit bonus is written as text.
            Language.Add(pre + "SPECIAL_OVERDRIVE_DESCRIPTION",
                string.Format("Vent the furnace in a {0:0} m blast for {1} that <style=cIsDamage>ignites</style> and knocks enemies back, then push every system past safe limits for ", a.ignitionRadius, Tokens.DamageValueText(a.ignitionDamage))
                + string.Format("<style=cIsUtility>{0} seconds</style>: your primary weapon unlocks its <style=cIsDamage>Overdrive form</style>, ", SalvagerStaticValues.overdriveDuration)
                + string.Format("you move <style=cIsUtility>{0:0}% faster</style>, shoulder weapons fire faster, and your first primary hit on each harpoon-marked enemy adds an extra <style=cIsDamage>120% damage</style> hit.", a.overdriveMoveSpeedBonus * 100f)
                + StatsLine("Cooldown " + Seconds(SalvagerStaticValues.overdriveCooldown), "Lasts " + Seconds(SalvagerStaticValues.overdriveDuration)));
        }

        /// <summary>
        /// Null and empty parts are dropped, so callers can pass conditional pieces without
        /// checking them. The rest are joined with "  |  " inside a cStack style and preceded by a
        /// blank line. StatsLine("No cooldown", "", "Range 40 m") yields two newlines then
        /// "&lt;style=cStack&gt;No cooldown  |  Range 40 m&lt;/style&gt;".
        /// </summary>
        internal static string StatsLine(params string[] parts)
        {
            System.Collections.Generic.List<string> kept = new System.Collections.Generic.List<string>();
            foreach (string p in parts)
            {
                if (!string.IsNullOrEmpty(p)) kept.Add(p);
            }
            // With nothing left to show it returns "", so appending the result never adds stray
            // newlines or empty tags.
            if (kept.Count == 0) return "";
            return System.Environment.NewLine + System.Environment.NewLine + "<style=cStack>" + string.Join("  |  ", kept.ToArray()) + "</style>";
        }

        /// <summary>
        /// One or two decimals are shown only when the value is under 10 and more than 0.01 away
        /// from a whole number. Otherwise it is rounded to an integer: 0.25 gives "0.25 s", 3.004
        /// gives "3 s" and 12.3 gives "12 s". InvariantCulture keeps the decimal point a "."
        /// regardless of system locale.
        /// </summary>
        private static string Seconds(float s)
        {
            return s.ToString(s < 10f && System.Math.Abs(s - System.Math.Round(s)) > 0.01f ? "0.0#" : "0", System.Globalization.CultureInfo.InvariantCulture) + " s";
        }

        /// <summary>
        /// Writes three tokens per option. NAME is the bare name. DESC is the description without
        /// stats. LOADOUT_DESC is the install-threshold sentence, a newline, the description, then
        /// the stats. Because stats defaults to "", an option added without stats gets no stat
        /// line.
        /// </summary>
        private static void AddOption(string prefix, string id, string name, string description, string stats = "")
        {
            Language.Add(prefix + "OPT_" + id + "_NAME", name);
            Language.Add(prefix + "OPT_" + id + "_DESC", description);
            // TierOf throws for an id not listed in EvolutionRules.OptionIds. That exception
            // leaves Init, so every token after this option is left unregistered.
            int tier = TierOf(id);
            // Tier numbers start at 1 while the threshold array starts at 0, hence tier − 1. A
            // tier-2 option reads thresholds[1].
            int need = SalvagerConfig.Evolution.tierThresholds[tier - 1];
            Language.Add(prefix + "OPT_" + id + "_LOADOUT_DESC",
                string.Format("<style=cIsUtility>Installs automatically at {0} Scrap.</style>", need)
                + System.Environment.NewLine + description + stats);
        }

        /// <summary>
        /// Searches the option lists of tiers 1 to 4 in order and returns the first tier containing
        /// the id. An id listed in two tiers therefore resolves to the lower tier. Index 0 of
        /// OptionIds is never searched.
        /// </summary>
        private static int TierOf(string optionId)
        {
            for (int t = 1; t <= 4; t++)
            {
                if (System.Array.IndexOf(EvolutionRules.OptionIds[t], optionId) >= 0) return t;
            }
            throw new System.ArgumentException("unknown evolution option " + optionId);
        }
    }
}
