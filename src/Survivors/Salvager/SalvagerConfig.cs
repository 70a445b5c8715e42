using System;
using BepInEx.Configuration;
using SalvagerMod.Progression;
using UnityEngine;

namespace SalvagerMod.Survivors.Salvager
{
    /// <summary>
    /// Single read point for settings.
    /// </summary>
    public static class SalvagerConfig
    {
        public static ConfigEntry<string> TierThresholds;
        public static ConfigEntry<float> SalvageRadius;
        public static ConfigEntry<int> RewardNormal;
        public static ConfigEntry<int> RewardElite;
        public static ConfigEntry<int> RewardLarge;
        public static ConfigEntry<int> RewardBoss;
        public static ConfigEntry<bool> ShowHud;
        public static ConfigEntry<float> HudScale;

        // Evolution selector input.
        public static ConfigEntry<KeyboardShortcut> SelectorToggleKey;
        public static ConfigEntry<KeyboardShortcut> SelectorOption1Key;
        public static ConfigEntry<KeyboardShortcut> SelectorOption2Key;
        public static ConfigEntry<KeyboardShortcut> SelectorOption3Key;
        public static ConfigEntry<KeyboardShortcut> SelectorConfirmKey;
        public static ConfigEntry<KeyboardShortcut> SelectorCloseKey;

        // Developer commands: off in the public build.
        public static ConfigEntry<bool> EnableDevCommands;

        // Primitive-placeholder visuals (cosmetic, local).
        public static ConfigEntry<bool> PlaceholderHardware;
        public static ConfigEntry<bool> RobotBlockout;
        public static ConfigEntry<string> ModelSource; // ConceptModel | HandoffPreview (default) | M1Preview | Blockout
        // ConceptModel pose (cosmetic, per-player): in-pose lean + gun-arm swing.
        public static ConfigEntry<float> PostureHunch;     // degrees the chest leans forward (added on top of the animation)
        public static ConfigEntry<float> PostureHeadUp;    // degrees the head tilts back up to compensate
        public static ConfigEntry<float> PostureGunArmOut; // degrees the gun arm swings outward
        public static ConfigEntry<bool> StabilisersAutoStow; // Overdrive legs fold while moving/airborne, plant when still
        public static ConfigEntry<bool> ManualEvolutionPicker; // dev: old V selector instead of Loadout picks

        // Balance: Rotary Scrapcaster (Primary).
        public static ConfigEntry<float> ScrapDamage;
        public static ConfigEntry<float> ScrapShotsPerSecond;
        public static ConfigEntry<float> ScrapProc;
        public static ConfigEntry<float> ScrapRange;
        public static ConfigEntry<bool> ScrapOverdriveTwinPorts;
        public static ConfigEntry<int> ScrapOverdriveShots;
        public static ConfigEntry<float> ScrapOverdriveDamage;
        public static ConfigEntry<float> ScrapOverdriveProc;
        public static ConfigEntry<float> OverdriveGenericPrimaryFireRateBonus;

        // Balance: Reclamation Harpoon (Secondary).
        public static ConfigEntry<float> HarpoonDamage;
        public static ConfigEntry<float> HarpoonProc;
        public static ConfigEntry<float> HarpoonCooldown;
        public static ConfigEntry<float> HarpoonRange;
        public static ConfigEntry<float> HarpoonRetryDelay;

        public static ConfigEntry<float> MarkDuration;
        public static ConfigEntry<float> MarkPrimaryBonus;
        public static ConfigEntry<float> MarkOverdriveBonusDamage;
        public static ConfigEntry<int> MarkBonusNormal;
        public static ConfigEntry<int> MarkBonusElite;
        public static ConfigEntry<int> MarkBonusBoss;

        // Light enemies
        public static ConfigEntry<float> PullStopDistance;
        public static ConfigEntry<float> PullSpeed;
        public static ConfigEntry<float> PullMaxSeconds;

        // Heavy enemies / self
        public static ConfigEntry<float> SelfPullMeters;
        public static ConfigEntry<float> SelfPullSpeed;

        // Classification
        public static ConfigEntry<float> HeavyMassThreshold;
        public static ConfigEntry<bool> LargeHullIsHeavy;

        // Grapple path
        public static ConfigEntry<float> GrappleMaxTether;
        public static ConfigEntry<float> GrappleReelSpeed;
        public static ConfigEntry<float> GrappleReelAccel;
        public static ConfigEntry<float> GrappleMaxSpeed;

        public static ConfigEntry<float> GrappleClickPull;
        public static ConfigEntry<float> GrappleCloseBoost;
        public static ConfigEntry<float> GrappleGravityComp;
        public static ConfigEntry<float> GrappleSidewaysDamping;

        public static void Init(ConfigFile cfg)
        {
            TierThresholds = cfg.Bind("Evolution", "TierThresholds", "70,190,390,640",
                "Cumulative salvage for Tier 01..04, comma separated, strictly increasing. Host's value is used in multiplayer.");
            SalvageRadius = cfg.Bind("Evolution", "SalvageRadius", 70f,
                "Meters: enemy deaths within this range of a living Salvager award salvage.");
            RewardNormal = cfg.Bind("Evolution", "RewardNormal", 1, "Salvage per normal enemy.");
            RewardElite = cfg.Bind("Evolution", "RewardElite", 4, "Salvage per elite (non-champion, non-boss).");
            RewardLarge = cfg.Bind("Evolution", "RewardLarge", 8, "Salvage per champion/large non-boss enemy.");
            RewardBoss = cfg.Bind("Evolution", "RewardBoss", 20, "Salvage per boss.");

            ShowHud = cfg.Bind("UI", "ShowSalvageHud", true, "Show the salvage counter overlay.");
            HudScale = cfg.Bind("UI", "HudScale", 1f, "Overlay scale multiplier.");

            SelectorToggleKey = cfg.Bind("UI.EvolutionSelector", "ToggleSelector",
                new KeyboardShortcut(KeyCode.V),
                "[Debug picker only - see Debug.ManualEvolutionPicker] Open/close the evolution selector (only when an evolution is ready). The game is never paused.");
            SelectorOption1Key = cfg.Bind("UI.EvolutionSelector", "HighlightOption1",
                new KeyboardShortcut(KeyCode.Alpha1), "Highlight the first upgrade.");
            SelectorOption2Key = cfg.Bind("UI.EvolutionSelector", "HighlightOption2",
                new KeyboardShortcut(KeyCode.Alpha2), "Highlight the second upgrade.");
            SelectorOption3Key = cfg.Bind("UI.EvolutionSelector", "HighlightOption3",
                new KeyboardShortcut(KeyCode.Alpha3), "Highlight the third upgrade.");
            SelectorConfirmKey = cfg.Bind("UI.EvolutionSelector", "ConfirmInstall",
                new KeyboardShortcut(KeyCode.Return),
                "Permanently install the highlighted upgrade. While the selector is open this key will not open chat.");
            SelectorCloseKey = cfg.Bind("UI.EvolutionSelector", "CloseSelector",
                new KeyboardShortcut(KeyCode.Escape),
                "Close the selector without choosing. While the selector is open this key will not open the pause menu.");

            EnableDevCommands = cfg.Bind("Debug", "EnableDevCommands", false,
                "Allow the developer salvager_* console commands (give Scrap, set tier, swap upgrades; host only). Off in the public build. salvager_status, salvager_report and salvager_perf always work.");

            PlaceholderHardware = cfg.Bind("Debug", "PlaceholderHardware", true,
                "Build the primitive placeholder visuals (robot body + evolution hardware). false = plain vanilla placeholder model, no parts at all.");
            RobotBlockout = cfg.Bind("Visuals", "RobotBlockout", true,
                "0.5.1: hide the borrowed Commando meshes and show the primitive R-27 robot body (sensor head, gun arm, claw, hydraulic legs, cranes). false = show the vanilla model with only the evolution hardware attached (0.5.0 look). Cosmetic, local; each player's own setting.");
            ModelSource = cfg.Bind("Visuals", "ModelSource", "HandoffPreview",
                new ConfigDescription(
                    "0.6.0 default: HandoffPreview (the only model with the skin-specific parts). 0.5.4: ConceptModel = the rounded R-27 built from SalvagerModel.smp (a development pack, not in the public package); HandoffPreview (0.5.9) = the Modeling Handoff 01 model, Milestones 1 + 2, from SalvagerModel_Handoff.smp (new head, torso, shoulders, arms, claw with under-wrist harpoon, opening chest/back armour; the approved Scrapcaster, Shredder, Siege and Arc fronts, Accelerated Feed and Overcharged mods, rotary/missile/Tesla shoulders, the Weapons Free rotary layout and the tier 1 shoulder patch + collar yoke; Fragmentation Chamber is a provisional stand-in, tier 2-4 armour, Overdrive states, Siege Protocol and Assimilation are not modelled; the gun arm is not swung out); M1Preview = the 0.5.8 name for the same option; Blockout = the 0.5.3 primitive blockout (rollback). Falls back to Blockout automatically if the pack is missing. Cosmetic, local.",
                    new AcceptableValueList<string>("ConceptModel", "HandoffPreview", "M1Preview", "Blockout")));
            PostureHunch = cfg.Bind("Visuals", "PostureHunch", 10f,
                new ConfigDescription("ConceptModel only: degrees the chest leans forward on top of the animation (the reference's hunched silhouette). Visual only; 0 = off.",
                    new AcceptableValueRange<float>(0f, 25f)));
            PostureHeadUp = cfg.Bind("Visuals", "PostureHeadUp", 6f,
                new ConfigDescription("ConceptModel only: degrees the head bone tilts back up to compensate the hunch. Visual only.",
                    new AcceptableValueRange<float>(0f, 25f)));
            PostureGunArmOut = cfg.Bind("Visuals", "PostureGunArmOut", 14f,
                new ConfigDescription("ConceptModel only: degrees the gun arm swings outward so the weapon clears the hull for the gameplay camera. Visual only (shots are aimed by the camera; the muzzle only places the flash and tracer start). 0 = off.",
                    new AcceptableValueRange<float>(0f, 30f)));
            StabilisersAutoStow = cfg.Bind("Visuals", "StabilisersAutoStow", true,
                "ConceptModel only: Overdrive stabiliser legs fold up while moving or airborne and plant when standing still. false = always planted.");
            ManualEvolutionPicker = cfg.Bind("Debug", "ManualEvolutionPicker", false,
                "Developer tool. false (normal): evolution upgrades are chosen in the pregame Loadout tab and install automatically at each milestone. true: ignore the Loadout selections and choose each upgrade in-run with the old V selector (0.3.x behaviour). Only the host's setting matters.");

            // Rotary Scrapcaster defaults.
            ScrapDamage = cfg.Bind("Balance.Scrapcaster", "DamageCoefficient", 1.20f, "Damage per shot (1.2 = 120%).");
            ScrapShotsPerSecond = cfg.Bind("Balance.Scrapcaster", "ShotsPerSecond", 3.0f, "Base fire rate (scales with attack speed).");
            ScrapProc = cfg.Bind("Balance.Scrapcaster", "ProcCoefficient", 1.0f, "V1.3: 1.0");
            ScrapRange = cfg.Bind("Balance.Scrapcaster", "RangeMeters", 50f, "V1.3 'effective range' implemented as maximum range.");
            ScrapOverdriveTwinPorts = cfg.Bind("Balance.Scrapcaster", "OverdriveTwinPorts", true, "V1.3 Overdrive: fire a twin volley instead of one shot.");
            ScrapOverdriveShots = cfg.Bind("Balance.Scrapcaster", "OverdriveShots", 2, "Projectiles per attack cycle during Overdrive.");
            ScrapOverdriveDamage = cfg.Bind("Balance.Scrapcaster", "OverdriveShotDamage", 0.90f, "Damage per Overdrive projectile.");
            ScrapOverdriveProc = cfg.Bind("Balance.Scrapcaster", "OverdriveShotProc", 0.50f, "Proc coefficient per Overdrive projectile.");

            OverdriveGenericPrimaryFireRateBonus = cfg.Bind("Balance.Overdrive", "GenericPrimaryFireRateBonus", 0f,
                "Original GDD: +0.25 primary fire rate in Overdrive. V1.3 replaces it with primary-specific Overdrive effects, so default 0. Set 0.25 to restore.");

            // Reclamation Harpoon defaults come from HarpoonSettings.
            HarpoonSettings h = new HarpoonSettings();
            HarpoonDamage = cfg.Bind("Balance.ReclamationHarpoon", "DamageCoefficient", h.damageCoefficient, "Direct hit damage (4.0 = 400%).");
            HarpoonProc = cfg.Bind("Balance.ReclamationHarpoon", "ProcCoefficient", h.procCoefficient, "");
            HarpoonCooldown = cfg.Bind("Balance.ReclamationHarpoon", "CooldownSeconds", h.cooldownSeconds, "Applied only after a confirmed enemy hit or terrain attachment. Restart required.");
            HarpoonRange = cfg.Bind("Balance.ReclamationHarpoon", "RangeMeters", h.rangeMeters, "");
            HarpoonRetryDelay = cfg.Bind("Balance.ReclamationHarpoon", "MissRetryDelaySeconds", h.missRetryDelaySeconds, "Delay after a miss (no cooldown is consumed).");

            MarkDuration = cfg.Bind("Balance.ReclamationHarpoon", "MarkDurationSeconds", h.markDurationSeconds, "");
            MarkPrimaryBonus = cfg.Bind("Balance.ReclamationHarpoon", "MarkDirectPrimaryBonus", h.markDirectPrimaryBonus, "Extra damage fraction for YOUR direct primary hits on YOUR marked target.");
            MarkOverdriveBonusDamage = cfg.Bind("Balance.ReclamationHarpoon", "OverdriveMarkBonusDamage", h.overdriveMarkBonusDamageCoefficient, "Extra hit (proc 0) on the first direct primary hit per mark during Overdrive.");
            MarkBonusNormal = cfg.Bind("Balance.ReclamationHarpoon", "MarkKillBonusNormal", h.markKillBonusNormal, "Bonus salvage when a marked normal enemy dies.");
            MarkBonusElite = cfg.Bind("Balance.ReclamationHarpoon", "MarkKillBonusElite", h.markKillBonusElite, "Bonus salvage for marked elites and non-boss champions.");
            MarkBonusBoss = cfg.Bind("Balance.ReclamationHarpoon", "MarkKillBonusBoss", h.markKillBonusBoss, "Bonus salvage for marked bosses.");

            PullStopDistance = cfg.Bind("Balance.ReclamationHarpoon", "LightPullStopDistance", h.lightPullStopDistance, "Light enemies stop this far from you.");
            PullSpeed = cfg.Bind("Balance.ReclamationHarpoon", "LightPullSpeed", h.lightPullSpeed, "");
            PullMaxSeconds = cfg.Bind("Balance.ReclamationHarpoon", "LightPullMaxSeconds", h.lightPullMaxSeconds, "");

            SelfPullMeters = cfg.Bind("Balance.ReclamationHarpoon", "HeavySelfPullMaxMeters", h.heavySelfPullMaxMeters, "Hold M2 through a heavy hit to pull yourself up to this far.");
            SelfPullSpeed = cfg.Bind("Balance.ReclamationHarpoon", "HeavySelfPullSpeed", h.heavySelfPullSpeed, "");

            LargeHullIsHeavy = cfg.Bind("Balance.ReclamationHarpoon", "LargeHullIsHeavy", h.largeHullIsHeavy,
                "Enemies with the large ('Golem') hull are never pulled (Stone Golem, Beetle Guard, Bison, Elder Lemurian, Greater Wisp...).");
            HeavyMassThreshold = cfg.Bind("Balance.ReclamationHarpoon", "HeavyMassThreshold", h.heavyMassThreshold,
                "Enemies at or above this mass are never pulled (game data: small enemies 40-100, large 200-500). 0 disables.");

            GrappleMaxTether = cfg.Bind("Balance.ReclamationHarpoon", "GrappleMaxTetherSeconds", h.grappleMaxTetherSeconds, "");
            GrappleClickPull = cfg.Bind("Balance.ReclamationHarpoon", "GrappleClickPullSeconds", h.grappleClickPullSeconds,
                "If the harpoon button was already released when the harpoon lands on terrain (a click), reel automatically for this long, then let go. 0 = a click does nothing.");
            GrappleCloseBoost = cfg.Bind("Balance.ReclamationHarpoon", "GrappleReelCloseBoost", h.grappleReelCloseBoost,
                "0.8.0: extra reel speed at the anchor, as a fraction of GrappleReelSpeed (0.2 = 40 -> 48 m/s as you close in).");
            GrappleGravityComp = cfg.Bind("Balance.ReclamationHarpoon", "GrappleGravityCompensation", h.grappleGravityCompensation,
                "0.8.0: share of gravity the reel cancels while pulling (1 = straight line, 0 = the path sags).");
            GrappleSidewaysDamping = cfg.Bind("Balance.ReclamationHarpoon", "GrappleSidewaysDamping", h.grappleSidewaysDamping,
                "0.8.0: how fast (1/s) sideways speed fades while reeling.");
            GrappleReelSpeed = cfg.Bind("Balance.ReclamationHarpoon", "GrappleReelSpeed", h.grappleReelSpeed, "Target reel speed toward the anchor (m/s).");
            GrappleReelAccel = cfg.Bind("Balance.ReclamationHarpoon", "GrappleReelAcceleration", h.grappleReelAcceleration, "");
            GrappleMaxSpeed = cfg.Bind("Balance.ReclamationHarpoon", "GrappleMaxSpeed", h.grappleMaxSpeed, "Hard cap on total speed while tethered.");

            BindWeapons(cfg);
            BindAbilities(cfg);
            MigrateBalance(cfg);

            cfg.SettingChanged += (s, e) => { cachedEvolution = null; cachedHarpoon = null; cachedShredder = null; cachedSiege = null; cachedArc = null; cachedAbilities = null; };
        }

        // ---- Ability tuning ----

        public static ConfigEntry<float> AbBarrierPerSalvage;
        public static ConfigEntry<float> AbBarrierMaxPerAward;
        public static ConfigEntry<float> AbArmorPerTier;
        public static ConfigEntry<float> AbHoverMaxFall;
        public static ConfigEntry<bool> AbHoverEnabled;
        public static ConfigEntry<int> AbThrusterCharges;
        public static ConfigEntry<float> AbThrusterCooldown;
        public static ConfigEntry<float> AbThrusterRamDamage;
        public static ConfigEntry<float> AbThrusterRamStun;
        public static ConfigEntry<float> AbThrusterExitSpeed;
        public static ConfigEntry<float> AbJetBurn;
        public static ConfigEntry<float> AbJetClimb;
        public static ConfigEntry<float> AbJetLevelClimb;
        public static ConfigEntry<float> AbJetHoldPitch;
        public static ConfigEntry<float> AbJetVAccel;
        public static ConfigEntry<float> AbJetSpeed;
        public static ConfigEntry<float> AbJetHAccel;
        public static ConfigEntry<float> AbHarpoonSpeed;
        public static ConfigEntry<float> AbHarpoonRetractSpeed;
        public static ConfigEntry<float> AbHarpoonKillRefund;
        public static ConfigEntry<float> AbPulledStun;
        public static ConfigEntry<float> AbGrappleSlingshot;
        public static ConfigEntry<float> AbIgnitionDamage;
        public static ConfigEntry<float> AbIgnitionRadius;
        public static ConfigEntry<float> AbOverdriveMoveBonus;
        public static ConfigEntry<float> AbOverdriveAuxBonus;
        public static ConfigEntry<float> AbAccelDelay;
        public static ConfigEntry<float> AbAccelBonus;
        public static ConfigEntry<float> AbFragDamage;
        public static ConfigEntry<float> AbFragRadius;
        public static ConfigEntry<float> AbFragCooldown;
        public static ConfigEntry<float> AbOverchargeThreshold;
        public static ConfigEntry<float> AbOverchargeDamage;
        public static ConfigEntry<float> AbOverchargeCooldown;
        public static ConfigEntry<float> AbRotaryInterval;
        public static ConfigEntry<float> AbRotaryDamage;
        public static ConfigEntry<float> AbMissileInterval;
        public static ConfigEntry<float> AbMissileDamage;
        public static ConfigEntry<float> AbMissileProc;
        public static ConfigEntry<float> AbTeslaInterval;
        public static ConfigEntry<float> AbTeslaDamage;
        public static ConfigEntry<float> AbTeslaRange;
        public static ConfigEntry<int> AbMissileCount;
        public static ConfigEntry<int> AbTeslaTargets;
        public static ConfigEntry<int> AbAssimilationMaxDrones;
        public static ConfigEntry<float> AbRotaryRecovery;
        public static ConfigEntry<float> AbRotaryProc;
        public static ConfigEntry<float> AbRotaryRange;
        public static ConfigEntry<float> AbTurretYawSpeed;
        public static ConfigEntry<float> AbTurretPitchSpeed;
        public static ConfigEntry<float> AbTurretAimTolerance;
        public static ConfigEntry<float> AbMissileRange;
        public static ConfigEntry<float> AbMissileCone;
        public static ConfigEntry<float> AbMissileLock;
        public static ConfigEntry<int> AbRotaryRounds;
        public static ConfigEntry<float> AbWeaponsFreeRate;
        public static ConfigEntry<float> AbWeaponsFreeAux;
        public static ConfigEntry<float> AbSiegeProtocolArmor;
        public static ConfigEntry<float> AbSiegeProtocolMove;
        public static ConfigEntry<float> AbSiegeProtocolBlast;
        public static ConfigEntry<float> AbSiegeProtocolBlastInterval;
        public static ConfigEntry<float> AbSiegeProtocolBlastRadius;
        public static ConfigEntry<float> AbAssimilationSeconds;
        public static ConfigEntry<float> AbRailCharge;
        public static ConfigEntry<float> AbRailDamage;
        public static ConfigEntry<float> AbRailCooldown;
        public static ConfigEntry<float> AbRailRange;
        public static ConfigEntry<float> AbImpaleSeconds;
        public static ConfigEntry<float> AbImpaleDamage;
        public static ConfigEntry<float> AbImpaleRadius;
        public static ConfigEntry<int> AbRailPierce;
        public static ConfigEntry<float> AbPistonCooldown;
        public static ConfigEntry<float> AbPistonLaunch;
        public static ConfigEntry<float> AbPistonHorizontal;
        public static ConfigEntry<float> AbPistonSlamSpeed;
        public static ConfigEntry<float> AbPistonDamage;
        public static ConfigEntry<float> AbPistonMaxDamage;
        public static ConfigEntry<float> AbPistonRadius;

        private static AbilitySettings cachedAbilities;

        private static void BindAbilities(ConfigFile cfg)
        {
            const string passive = "Balance.Abilities.Passive";
            const string thrusters = "Balance.Abilities.Thrusters";
            const string harpoon = "Balance.Abilities.Harpoon";
            const string overdrive = "Balance.Abilities.Overdrive";
            const string mods = "Balance.Abilities.WeaponMods";
            const string shoulders = "Balance.Abilities.ShoulderWeapons";
            const string apex = "Balance.Abilities.Apex";
            const string rail = "Balance.Abilities.RailSpike";
            const string piston = "Balance.Abilities.PistonLeap";

            AbilitySettings d = new AbilitySettings();
            AbBarrierPerSalvage = cfg.Bind(passive, "BarrierPerSalvage", d.barrierPerSalvage, "Salvaged Plating: barrier per salvage point received (fraction of max health).");
            AbBarrierMaxPerAward = cfg.Bind(passive, "BarrierMaxPerAward", d.barrierMaxPerAward, "Cap on the barrier from one kill (fraction of max health).");
            AbArmorPerTier = cfg.Bind(passive, "ArmorPerTier", d.armorPerTier, "Armor gained at each evolution tier (+12 at Apex).");
            AbHoverEnabled = cfg.Bind(passive, "HeelBoosterHover", d.hoverEnabled, "Hold Jump while falling to slow the fall.");
            AbHoverMaxFall = cfg.Bind(passive, "HoverMaxFallSpeed", d.hoverMaxFallSpeed, "Fall speed cap (m/s) while hovering.");

            AbThrusterCharges = cfg.Bind(thrusters, "Charges", d.thrusterCharges, "");
            AbThrusterCooldown = cfg.Bind(thrusters, "CooldownSeconds", d.thrusterCooldown, "0.7.2: starts when the burn ends.");
            AbJetBurn = cfg.Bind(thrusters, "BurnSeconds", d.thrusterBurnSeconds, "0.7.2 jetpack: longest burn while Utility is held.");
            AbJetClimb = cfg.Bind(thrusters, "ClimbSpeed", d.jetClimbSpeed, "Climb rate (m/s) looking 30 degrees or more up.");
            AbJetLevelClimb = cfg.Bind(thrusters, "LevelClimbSpeed", d.jetLevelClimbSpeed, "Climb rate (m/s) looking level.");
            AbJetHoldPitch = cfg.Bind(thrusters, "HoldAltitudePitch", d.jetHoldPitch, "Looking this many degrees down or more holds your height.");
            AbJetVAccel = cfg.Bind(thrusters, "VerticalAcceleration", d.jetVerticalAcceleration, "");
            AbJetSpeed = cfg.Bind(thrusters, "FlySpeedMultiplier", d.jetSpeedMultiplier, "Flying speed with the move keys, x move speed.");
            AbJetHAccel = cfg.Bind(thrusters, "HorizontalAcceleration", d.jetHorizontalAcceleration, "");
            AbThrusterRamDamage = cfg.Bind(thrusters, "RamDamageCoefficient", d.thrusterRamDamage, "Damage to enemies you fly into (2.5 = 250%), once per enemy per burn. 0 disables the ram.");
            AbThrusterRamStun = cfg.Bind(thrusters, "RamStunSeconds", d.thrusterRamStunSeconds, "");
            AbThrusterExitSpeed = cfg.Bind(thrusters, "ExitSpeedMultiplier", d.thrusterExitSpeed, "Horizontal speed kept when the burn ends, x your move speed.");

            AbHarpoonSpeed = cfg.Bind(harpoon, "ProjectileSpeed", d.harpoonSpeed, "Harpoon head speed (m/s).");
            AbHarpoonRetractSpeed = cfg.Bind(harpoon, "RetractSpeed", d.harpoonRetractSpeed, "Reel-in speed after a miss (m/s).");
            AbHarpoonKillRefund = cfg.Bind(harpoon, "KillCooldownRefund", d.harpoonKillRefund, "Fraction of the cooldown returned when the harpoon hit kills its target.");
            AbPulledStun = cfg.Bind(harpoon, "PulledEnemyStunSeconds", d.pulledStunSeconds, "Light enemies reeled in are stunned on arrival.");
            AbGrappleSlingshot = cfg.Bind(harpoon, "GrappleJumpBoost", d.grappleSlingshotUp, "Upward speed added when you jump off a grapple.");

            AbIgnitionDamage = cfg.Bind(overdrive, "IgnitionBlastDamage", d.ignitionDamage, "Blast around you when Overdrive starts (6.0 = 600%). 0 disables.");
            AbIgnitionRadius = cfg.Bind(overdrive, "IgnitionBlastRadius", d.ignitionRadius, "");
            AbOverdriveMoveBonus = cfg.Bind(overdrive, "MoveSpeedBonus", d.overdriveMoveSpeedBonus, "");
            AbOverdriveAuxBonus = cfg.Bind(overdrive, "ShoulderWeaponFrequencyBonus", d.overdriveAuxFrequencyBonus, "");

            AbAccelDelay = cfg.Bind(mods, "AcceleratedFeedDelay", d.accelFeedDelay, "Seconds of continuous fire before the bonus.");
            AbAccelBonus = cfg.Bind(mods, "AcceleratedFeedBonus", d.accelFeedBonus, "Fire rate bonus.");
            AbFragDamage = cfg.Bind(mods, "FragmentationDamage", d.fragDamage, "");
            AbFragRadius = cfg.Bind(mods, "FragmentationRadius", d.fragRadius, "");
            AbFragCooldown = cfg.Bind(mods, "FragmentationCooldown", d.fragCooldown, "");
            AbOverchargeThreshold = cfg.Bind(mods, "OverchargeThreshold", d.overchargeThreshold, "Nominal direct-primary damage needed on one enemy (7 = 700%).");
            AbOverchargeDamage = cfg.Bind(mods, "OverchargeBurstDamage", d.overchargeDamage, "");
            AbOverchargeCooldown = cfg.Bind(mods, "OverchargeCooldown", d.overchargeCooldown, "");

            AbRotaryInterval = cfg.Bind(shoulders, "RotaryInterval", d.rotaryInterval, "0.7.0: seconds between rounds during a burst, per turret (0.6.x: seconds between single volleys).");
            AbRotaryRounds = cfg.Bind(shoulders, "RotaryBurstRounds", d.rotaryBurstRounds, "Rounds per burst, per turret.");
            AbRotaryRecovery = cfg.Bind(shoulders, "RotaryBurstRecovery", d.rotaryBurstRecovery, "Cooling after a full burst (seconds). A burst cut short cools for the part it fired.");
            AbRotaryDamage = cfg.Bind(shoulders, "RotaryDamagePerGun", d.rotaryDamagePerGun, "Damage per round (0.2 = 20%).");
            AbRotaryProc = cfg.Bind(shoulders, "RotaryProc", d.rotaryProc, "Proc coefficient per round.");
            AbRotaryRange = cfg.Bind(shoulders, "RotaryRange", d.rotaryRange, "");
            AbTurretYawSpeed = cfg.Bind(shoulders, "TurretTraverseSpeed", d.turretYawSpeed, "Turret traverse (deg/s).");
            AbTurretPitchSpeed = cfg.Bind(shoulders, "TurretElevationSpeed", d.turretPitchSpeed, "Turret elevation (deg/s).");
            AbTurretAimTolerance = cfg.Bind(shoulders, "TurretAimTolerance", d.turretAimTolerance, "A turret fires once it points within this many degrees of its target.");
            AbMissileRange = cfg.Bind(shoulders, "MissileRange", d.missileRange, "");
            AbMissileCone = cfg.Bind(shoulders, "MissileConeHalfAngle", d.missileConeHalfAngle, "Targets within this angle of the body's facing (horizontal; any elevation) can be locked. 85 = a 170 degree cone.");
            AbMissileLock = cfg.Bind(shoulders, "MissileLockSeconds", d.missileLockSeconds, "Doors open and the pods turn for this long before a volley leaves.");
            AbMissileInterval = cfg.Bind(shoulders, "MissileInterval", d.missileInterval, "");
            AbMissileCount = cfg.Bind(shoulders, "MissilesPerVolley", d.missileCount, "");
            AbMissileDamage = cfg.Bind(shoulders, "MissileDamage", d.missileDamage, "");
            AbMissileProc = cfg.Bind(shoulders, "MissileProc", d.missileProc, "0.6.1: proc coefficient of each shoulder missile (0.6.0 ignored this and used the vanilla prefab's 1.0).");
            AbTeslaInterval = cfg.Bind(shoulders, "TeslaInterval", d.teslaInterval, "");
            AbTeslaTargets = cfg.Bind(shoulders, "TeslaTargets", d.teslaTargets, "");
            AbTeslaDamage = cfg.Bind(shoulders, "TeslaDamage", d.teslaDamage, "");
            AbTeslaRange = cfg.Bind(shoulders, "TeslaRange", d.teslaRange, "");

            AbWeaponsFreeRate = cfg.Bind(apex, "WeaponsFreePrimaryRate", d.weaponsFreePrimaryRate, "Primary fire rate bonus during Overdrive.");
            AbWeaponsFreeAux = cfg.Bind(apex, "WeaponsFreeShoulderFrequency", d.weaponsFreeAuxFrequency, "Extra shoulder weapon frequency during Overdrive.");
            AbSiegeProtocolArmor = cfg.Bind(apex, "SiegeProtocolArmor", d.siegeProtocolArmor, "");
            AbSiegeProtocolMove = cfg.Bind(apex, "SiegeProtocolMoveMultiplier", d.siegeProtocolMoveMultiplier, "");
            AbSiegeProtocolBlast = cfg.Bind(apex, "SiegeProtocolExplosionDamage", d.siegeProtocolExplosionDamage, "During Overdrive the first direct primary hit every interval adds an explosion (1.8 = 180%, proc 0).");
            AbSiegeProtocolBlastInterval = cfg.Bind(apex, "SiegeProtocolExplosionInterval", d.siegeProtocolExplosionInterval, "");
            AbSiegeProtocolBlastRadius = cfg.Bind(apex, "SiegeProtocolExplosionRadius", d.siegeProtocolExplosionRadius, "");
            AbAssimilationMaxDrones = cfg.Bind(apex, "AssimilationMaxDrones", d.assimilationMaxDrones, "");
            AbAssimilationSeconds = cfg.Bind(apex, "AssimilationDroneSeconds", d.assimilationDroneSeconds, "");

            AbRailCharge = cfg.Bind(rail, "ChargeSeconds", d.railSpikeChargeSeconds, "Charge time before the spike fires (shortened by attack speed).");
            AbRailDamage = cfg.Bind(rail, "DamageCoefficient", d.railSpikeDamage, "6.5 = 650% to every enemy pierced.");
            AbRailCooldown = cfg.Bind(rail, "CooldownSeconds", d.railSpikeCooldown, "");
            AbRailRange = cfg.Bind(rail, "RangeMeters", d.railSpikeRange, "");
            AbRailPierce = cfg.Bind(rail, "MaxEnemiesPierced", d.railSpikePierce, "Proc 1.0 on the first, 0.5 on the rest.");
            AbImpaleSeconds = cfg.Bind(rail, "ImpaleSeconds", d.impaleSeconds, "How long the embedded charge waits for a direct primary hit.");
            AbImpaleDamage = cfg.Bind(rail, "ImpaleExplosionDamage", d.impaleDamage, "Explosion when a direct primary hit detonates the charge (proc 0).");
            AbImpaleRadius = cfg.Bind(rail, "ImpaleExplosionRadius", d.impaleRadius, "");

            AbPistonCooldown = cfg.Bind(piston, "CooldownSeconds", d.pistonCooldown, "");
            AbPistonLaunch = cfg.Bind(piston, "LaunchSpeed", d.pistonLaunchSpeed, "Upward launch speed (m/s).");
            AbPistonHorizontal = cfg.Bind(piston, "ForwardSpeed", d.pistonHorizontalSpeed, "Speed carried in the move direction (m/s).");
            AbPistonSlamSpeed = cfg.Bind(piston, "SlamSpeed", d.pistonSlamSpeed, "Press Utility again in the air to slam down at this speed.");
            AbPistonDamage = cfg.Bind(piston, "LandingDamage", d.pistonDamage, "Landing shockwave at a soft landing (4 = 400%).");
            AbPistonMaxDamage = cfg.Bind(piston, "LandingMaxDamage", d.pistonMaxDamage, "Landing shockwave at full fall speed (a slam).");
            AbPistonRadius = cfg.Bind(piston, "LandingRadius", d.pistonRadius, "");
        }

        public static AbilitySettings Abilities
        {
            get
            {
                if (cachedAbilities != null) return cachedAbilities;
                cachedAbilities = new AbilitySettings
                {
                    barrierPerSalvage = Mathf.Clamp(AbBarrierPerSalvage.Value, 0f, 1f),
                    barrierMaxPerAward = Mathf.Clamp(AbBarrierMaxPerAward.Value, 0f, 1f),
                    armorPerTier = Mathf.Clamp(AbArmorPerTier.Value, 0f, 100f),
                    hoverEnabled = AbHoverEnabled.Value,
                    hoverMaxFallSpeed = Mathf.Clamp(AbHoverMaxFall.Value, 0.5f, 50f),
                    thrusterCharges = Mathf.Clamp(AbThrusterCharges.Value, 1, 5),
                    thrusterCooldown = Mathf.Clamp(AbThrusterCooldown.Value, 0.5f, 60f),
                    thrusterRamDamage = Mathf.Max(0f, AbThrusterRamDamage.Value),
                    thrusterRamStunSeconds = Mathf.Clamp(AbThrusterRamStun.Value, 0f, 5f),
                    thrusterExitSpeed = Mathf.Clamp(AbThrusterExitSpeed.Value, 0.5f, 3f),
                    thrusterBurnSeconds = Mathf.Clamp(AbJetBurn.Value, 0.3f, 6f),
                    jetClimbSpeed = Mathf.Clamp(AbJetClimb.Value, 0f, 40f),
                    jetLevelClimbSpeed = Mathf.Clamp(AbJetLevelClimb.Value, 0f, 40f),
                    jetHoldPitch = Mathf.Clamp(AbJetHoldPitch.Value, -89f, -1f),
                    jetVerticalAcceleration = Mathf.Clamp(AbJetVAccel.Value, 5f, 300f),
                    jetSpeedMultiplier = Mathf.Clamp(AbJetSpeed.Value, 0.5f, 5f),
                    jetHorizontalAcceleration = Mathf.Clamp(AbJetHAccel.Value, 5f, 300f),
                    harpoonSpeed = Mathf.Clamp(AbHarpoonSpeed.Value, 20f, 800f),
                    harpoonRetractSpeed = Mathf.Clamp(AbHarpoonRetractSpeed.Value, 20f, 800f),
                    harpoonKillRefund = Mathf.Clamp01(AbHarpoonKillRefund.Value),
                    pulledStunSeconds = Mathf.Clamp(AbPulledStun.Value, 0f, 5f),
                    grappleSlingshotUp = Mathf.Clamp(AbGrappleSlingshot.Value, 0f, 30f),
                    ignitionDamage = Mathf.Max(0f, AbIgnitionDamage.Value),
                    ignitionRadius = Mathf.Clamp(AbIgnitionRadius.Value, 1f, 40f),
                    overdriveMoveSpeedBonus = Mathf.Clamp(AbOverdriveMoveBonus.Value, 0f, 2f),
                    overdriveAuxFrequencyBonus = Mathf.Clamp(AbOverdriveAuxBonus.Value, 0f, 5f),
                    accelFeedDelay = Mathf.Clamp(AbAccelDelay.Value, 0f, 10f),
                    accelFeedBonus = Mathf.Clamp(AbAccelBonus.Value, 0f, 5f),
                    fragDamage = Mathf.Max(0f, AbFragDamage.Value),
                    fragRadius = Mathf.Clamp(AbFragRadius.Value, 0.5f, 30f),
                    fragCooldown = Mathf.Clamp(AbFragCooldown.Value, 0f, 30f),
                    overchargeThreshold = Mathf.Clamp(AbOverchargeThreshold.Value, 0.1f, 100f),
                    overchargeDamage = Mathf.Max(0f, AbOverchargeDamage.Value),
                    overchargeCooldown = Mathf.Clamp(AbOverchargeCooldown.Value, 0f, 30f),
                    rotaryInterval = Mathf.Clamp(AbRotaryInterval.Value, 0.03f, 30f),
                    rotaryBurstRounds = Mathf.Clamp(AbRotaryRounds.Value, 1, 100),
                    rotaryBurstRecovery = Mathf.Clamp(AbRotaryRecovery.Value, 0f, 30f),
                    rotaryDamagePerGun = Mathf.Max(0f, AbRotaryDamage.Value),
                    rotaryProc = Mathf.Clamp01(AbRotaryProc.Value),
                    rotaryRange = Mathf.Clamp(AbRotaryRange.Value, 5f, 200f),
                    turretYawSpeed = Mathf.Clamp(AbTurretYawSpeed.Value, 30f, 3600f),
                    turretPitchSpeed = Mathf.Clamp(AbTurretPitchSpeed.Value, 30f, 3600f),
                    turretAimTolerance = Mathf.Clamp(AbTurretAimTolerance.Value, 0.5f, 45f),
                    missileRange = Mathf.Clamp(AbMissileRange.Value, 5f, 250f),
                    missileConeHalfAngle = Mathf.Clamp(AbMissileCone.Value, 10f, 180f),
                    missileLockSeconds = Mathf.Clamp(AbMissileLock.Value, 0f, 2f),
                    missileInterval = Mathf.Clamp(AbMissileInterval.Value, 0.25f, 60f),
                    missileCount = Mathf.Clamp(AbMissileCount.Value, 1, 12),
                    missileDamage = Mathf.Max(0f, AbMissileDamage.Value),
                    missileProc = Mathf.Clamp(AbMissileProc.Value, 0f, 1f),
                    teslaInterval = Mathf.Clamp(AbTeslaInterval.Value, 0.25f, 60f),
                    teslaTargets = Mathf.Clamp(AbTeslaTargets.Value, 1, 12),
                    teslaDamage = Mathf.Max(0f, AbTeslaDamage.Value),
                    teslaRange = Mathf.Clamp(AbTeslaRange.Value, 1f, 100f),
                    weaponsFreePrimaryRate = Mathf.Clamp(AbWeaponsFreeRate.Value, 0f, 5f),
                    weaponsFreeAuxFrequency = Mathf.Clamp(AbWeaponsFreeAux.Value, 0f, 5f),
                    siegeProtocolArmor = Mathf.Clamp(AbSiegeProtocolArmor.Value, 0f, 500f),
                    siegeProtocolMoveMultiplier = Mathf.Clamp(AbSiegeProtocolMove.Value, 0.1f, 2f),
                    siegeProtocolExplosionDamage = Mathf.Max(0f, AbSiegeProtocolBlast.Value),
                    siegeProtocolExplosionInterval = Mathf.Clamp(AbSiegeProtocolBlastInterval.Value, 0f, 30f),
                    siegeProtocolExplosionRadius = Mathf.Clamp(AbSiegeProtocolBlastRadius.Value, 0.5f, 30f),
                    assimilationMaxDrones = Mathf.Clamp(AbAssimilationMaxDrones.Value, 0, 10),
                    assimilationDroneSeconds = Mathf.Clamp(AbAssimilationSeconds.Value, 1f, 60f),
                    railSpikeChargeSeconds = Mathf.Clamp(AbRailCharge.Value, 0f, 5f),
                    railSpikeDamage = Mathf.Max(0f, AbRailDamage.Value),
                    railSpikeCooldown = Mathf.Clamp(AbRailCooldown.Value, 0.5f, 120f),
                    railSpikeRange = Mathf.Clamp(AbRailRange.Value, 5f, 500f),
                    railSpikePierce = Mathf.Clamp(AbRailPierce.Value, 1, 20),
                    impaleSeconds = Mathf.Clamp(AbImpaleSeconds.Value, 0.5f, 30f),
                    impaleDamage = Mathf.Max(0f, AbImpaleDamage.Value),
                    impaleRadius = Mathf.Clamp(AbImpaleRadius.Value, 0.5f, 30f),
                    pistonCooldown = Mathf.Clamp(AbPistonCooldown.Value, 0.5f, 120f),
                    pistonLaunchSpeed = Mathf.Clamp(AbPistonLaunch.Value, 5f, 80f),
                    pistonHorizontalSpeed = Mathf.Clamp(AbPistonHorizontal.Value, 0f, 40f),
                    pistonSlamSpeed = Mathf.Clamp(AbPistonSlamSpeed.Value, 10f, 150f),
                    pistonDamage = Mathf.Max(0f, AbPistonDamage.Value),
                    pistonMaxDamage = Mathf.Max(0f, AbPistonMaxDamage.Value),
                    pistonRadius = Mathf.Clamp(AbPistonRadius.Value, 1f, 40f),
                };
                return cachedAbilities;
            }
        }

        public static ConfigEntry<int> ConfigVersion;

        public static HarpoonSettings Harpoon
        {
            get
            {
                if (cachedHarpoon != null) return cachedHarpoon;
                cachedHarpoon = new HarpoonSettings
                {
                    damageCoefficient = HarpoonDamage.Value,
                    procCoefficient = HarpoonProc.Value,
                    cooldownSeconds = Mathf.Max(0.5f, HarpoonCooldown.Value),
                    rangeMeters = Mathf.Clamp(HarpoonRange.Value, 5f, 250f),
                    missRetryDelaySeconds = Mathf.Max(0.05f, HarpoonRetryDelay.Value),
                    markDurationSeconds = Mathf.Max(0.1f, MarkDuration.Value),
                    markDirectPrimaryBonus = Mathf.Max(0f, MarkPrimaryBonus.Value),
                    overdriveMarkBonusDamageCoefficient = Mathf.Max(0f, MarkOverdriveBonusDamage.Value),
                    markKillBonusNormal = Mathf.Max(0, MarkBonusNormal.Value),
                    markKillBonusElite = Mathf.Max(0, MarkBonusElite.Value),
                    markKillBonusBoss = Mathf.Max(0, MarkBonusBoss.Value),
                    lightPullStopDistance = Mathf.Max(1f, PullStopDistance.Value),
                    lightPullSpeed = Mathf.Clamp(PullSpeed.Value, 1f, 80f),
                    lightPullMaxSeconds = Mathf.Clamp(PullMaxSeconds.Value, 0.05f, 3f),
                    heavySelfPullMaxMeters = Mathf.Clamp(SelfPullMeters.Value, 0f, 30f),
                    heavySelfPullSpeed = Mathf.Clamp(SelfPullSpeed.Value, 1f, 60f),
                    largeHullIsHeavy = LargeHullIsHeavy.Value,
                    heavyMassThreshold = Mathf.Max(0f, HeavyMassThreshold.Value),
                    grappleMaxTetherSeconds = Mathf.Clamp(GrappleMaxTether.Value, 0.1f, 5f),
                    grappleClickPullSeconds = Mathf.Clamp(GrappleClickPull.Value, 0f, 1.5f),
                    grappleReelCloseBoost = Mathf.Clamp(GrappleCloseBoost.Value, 0f, 1f),
                    grappleGravityCompensation = Mathf.Clamp(GrappleGravityComp.Value, 0f, 1f),
                    grappleSidewaysDamping = Mathf.Clamp(GrappleSidewaysDamping.Value, 0f, 20f),
                    grappleReelSpeed = Mathf.Clamp(GrappleReelSpeed.Value, 1f, 60f),
                    grappleReelAcceleration = Mathf.Clamp(GrappleReelAccel.Value, 1f, 400f),
                    grappleMaxSpeed = Mathf.Clamp(GrappleMaxSpeed.Value, 5f, 60f)
                };
                return cachedHarpoon;
            }
        }
        private static HarpoonSettings cachedHarpoon;

        // Shredder, Siege Core and Arc Core tuning.
        public static ConfigEntry<float> ShredderDamage;
        public static ConfigEntry<float> ShredderProc;
        public static ConfigEntry<float> ShredderRange;
        public static ConfigEntry<float> ShredderMinRate;
        public static ConfigEntry<float> ShredderMaxRate;
        public static ConfigEntry<float> ShredderSpinUp;
        public static ConfigEntry<float> ShredderSpinDown;
        public static ConfigEntry<float> ShredderSpinGrace;
        public static ConfigEntry<float> ShredderMinSpread;
        public static ConfigEntry<float> ShredderMaxSpread;
        public static ConfigEntry<float> ShredderMovePenalty;
        public static ConfigEntry<float> ShredderOverdriveRateBonus;
        public static ConfigEntry<float> SiegeDirect;
        public static ConfigEntry<float> SiegeSplash;
        public static ConfigEntry<float> SiegeDirectProc;
        public static ConfigEntry<float> SiegeSplashProc;
        public static ConfigEntry<float> SiegeInterval;
        public static ConfigEntry<float> SiegeRadius;
        public static ConfigEntry<float> SiegeShellSpeed;
        public static ConfigEntry<float> SiegeBreachDamage;
        public static ConfigEntry<float> SiegeBreachRadius;
        public static ConfigEntry<float> SiegeBreachSpread;
        public static ConfigEntry<int> SiegeBreachCount;
        public static ConfigEntry<float> ArcDamage;
        public static ConfigEntry<float> ArcProc;
        public static ConfigEntry<float> ArcRate;
        public static ConfigEntry<float> ArcRange;
        public static ConfigEntry<float> ArcChainRange;
        public static ConfigEntry<float> ArcChainFalloff;
        public static ConfigEntry<float> ArcChainProc;
        public static ConfigEntry<float> ArcOverdriveDamageBonus;
        public static ConfigEntry<int> ArcChainJumps;
        public static ConfigEntry<int> ArcOverdriveChainJumps;

        private static ArcSettings cachedArc;

        private static void BindWeapons(ConfigFile cfg)
        {
            ShredderSettings s = new ShredderSettings();
            ShredderDamage = cfg.Bind("Balance.ShredderCore", "DamageCoefficient", s.damageCoefficient, "Damage per bullet (0.65 = 65%).");
            ShredderProc = cfg.Bind("Balance.ShredderCore", "ProcCoefficient", s.procCoefficient, "");
            ShredderRange = cfg.Bind("Balance.ShredderCore", "RangeMeters", s.rangeMeters, "Maximum bullet range.");
            ShredderMinRate = cfg.Bind("Balance.ShredderCore", "MinShotsPerSecond", s.minShotsPerSecond, "Fire rate when the barrels start spinning (x attack speed).");
            ShredderMaxRate = cfg.Bind("Balance.ShredderCore", "MaxShotsPerSecond", s.maxShotsPerSecond, "Fire rate at full spin (x attack speed).");
            ShredderSpinUp = cfg.Bind("Balance.ShredderCore", "SpinUpSeconds", s.spinUpSeconds, "Time held to reach full spin.");
            ShredderSpinDown = cfg.Bind("Balance.ShredderCore", "SpinDownSeconds", s.spinDownSeconds, "Time for the barrels to coast from full spin to stopped after release.");
            ShredderSpinGrace = cfg.Bind("Balance.ShredderCore", "SpinGraceSeconds", s.spinGraceSeconds, "Releasing the trigger for less than this keeps the spin.");
            ShredderMinSpread = cfg.Bind("Balance.ShredderCore", "MinSpreadDegrees", s.minSpreadDegrees, "");
            ShredderMaxSpread = cfg.Bind("Balance.ShredderCore", "MaxSpreadDegrees", s.maxSpreadDegrees, "Spread at full spin.");
            ShredderMovePenalty = cfg.Bind("Balance.ShredderCore", "FullSpinMovePenalty", s.fullSpinMovePenalty, "Movement penalty at full spin (0.10 = -10%).");
            ShredderOverdriveRateBonus = cfg.Bind("Balance.ShredderCore", "OverdriveMaxRateBonus", s.overdriveMaxRateBonus, "Overdrive: maximum fire rate bonus (spin is instantly full).");
            SiegeSettings g = new SiegeSettings();
            SiegeDirect = cfg.Bind("Balance.SiegeCore", "DirectDamageCoefficient", g.directDamageCoefficient, "Damage to the enemy the shell hits (5.5 = 550%).");
            SiegeSplash = cfg.Bind("Balance.SiegeCore", "SplashDamageCoefficient", g.splashDamageCoefficient, "Damage to every OTHER enemy within the radius.");
            SiegeDirectProc = cfg.Bind("Balance.SiegeCore", "DirectProcCoefficient", g.directProcCoefficient, "");
            SiegeSplashProc = cfg.Bind("Balance.SiegeCore", "SplashProcCoefficient", g.splashProcCoefficient, "");
            SiegeInterval = cfg.Bind("Balance.SiegeCore", "FireIntervalSeconds", g.fireIntervalSeconds, "Seconds between shells (divided by attack speed).");
            SiegeRadius = cfg.Bind("Balance.SiegeCore", "SplashRadiusMeters", g.splashRadiusMeters, "");
            SiegeShellSpeed = cfg.Bind("Balance.SiegeCore", "ShellSpeed", g.shellSpeed, "Projectile speed in m/s. Restart required.");
            SiegeBreachCount = cfg.Bind("Balance.SiegeCore", "OverdriveBreachCount", g.breachCount, "Overdrive: extra bursting projectiles per shot.");
            SiegeBreachDamage = cfg.Bind("Balance.SiegeCore", "OverdriveBreachDamage", g.breachDamageCoefficient, "Damage of each bursting projectile's blast (proc 0).");
            SiegeBreachRadius = cfg.Bind("Balance.SiegeCore", "OverdriveBreachRadiusMeters", g.breachRadiusMeters, "");
            SiegeBreachSpread = cfg.Bind("Balance.SiegeCore", "OverdriveBreachSpreadDegrees", g.breachSpreadDegrees, "Angle between the main shell and each bursting projectile.");
            ArcSettings a = new ArcSettings();
            ArcDamage = cfg.Bind("Balance.ArcCore", "DamageCoefficient", a.damageCoefficient, "Direct discharge damage (2.3 = 230%).");
            ArcProc = cfg.Bind("Balance.ArcCore", "ProcCoefficient", a.procCoefficient, "Direct discharge proc coefficient.");
            ArcRate = cfg.Bind("Balance.ArcCore", "ShotsPerSecond", a.shotsPerSecond, "x attack speed.");
            ArcRange = cfg.Bind("Balance.ArcCore", "RangeMeters", a.rangeMeters, "Direct discharge range.");
            ArcChainJumps = cfg.Bind("Balance.ArcCore", "ChainJumps", a.chainJumps, "Additional enemies hit by the chain.");
            ArcChainRange = cfg.Bind("Balance.ArcCore", "ChainRangeMeters", a.chainRangeMeters, "Maximum distance of each jump.");
            ArcChainFalloff = cfg.Bind("Balance.ArcCore", "ChainFalloff", a.chainFalloff, "Each jump deals this fraction of the preceding hit.");
            ArcChainProc = cfg.Bind("Balance.ArcCore", "ChainProcCoefficient", a.chainProcCoefficient, "");
            ArcOverdriveChainJumps = cfg.Bind("Balance.ArcCore", "OverdriveChainJumps", a.overdriveChainJumps, "Overdrive (Storm Conductor) chain jumps.");
            ArcOverdriveDamageBonus = cfg.Bind("Balance.ArcCore", "OverdriveDamageBonus", a.overdriveDamageBonus, "Overdrive: initial damage bonus (0.2 = +20%).");

            ConfigVersion = cfg.Bind("Internal", "ConfigVersion", 0, "Do not edit. Records which one-time default changes were applied to this file.");
            if (ConfigVersion.Value < 1)
            {
                MigrateFrom(SiegeDirect, 9f);
                MigrateFrom(SiegeSplash, 5.5f);
                MigrateFrom(SiegeDirectProc, 1f);
                MigrateFrom(SiegeSplashProc, 0.3f);
                MigrateFrom(SiegeInterval, 1.8f);
                MigrateFrom(ArcDamage, 2.3f);
                MigrateFrom(ArcProc, 0.8f);
                MigrateFrom(ArcRate, 2.2f);
                MigrateFrom(ArcChainProc, 0.1f);
                ConfigVersion.Value = 1;
                Log.Info("[Salvager] config migration 1 (0.5.1 faster Siege/Arc defaults) applied once");
            }
        }

        // Later one-time default changes, applied in version order.
        private static void MigrateBalance(ConfigFile cfg)
        {
            if (ConfigVersion.Value < 2)
            {
                MigrateFrom(HarpoonRange, 40f);
                MigrateFrom(GrappleMaxTether, 1.8f);
                MigrateFrom(GrappleReelSpeed, 30f);
                MigrateFrom(GrappleReelAccel, 90f);
                MigrateFrom(GrappleMaxSpeed, 36f);
                MigrateFrom(PullSpeed, 40f);
                MigrateFrom(PullMaxSeconds, 0.6f);
                MigrateFrom(SelfPullMeters, 10f);
                MigrateFrom(SelfPullSpeed, 30f);
                MigrateFrom(ModelSource, "ConceptModel");
                ConfigVersion.Value = 2;
                Log.Info("[Salvager] config migration 2 (0.6.0 harpoon/grapple defaults) applied once");
            }
            if (ConfigVersion.Value < 3)
            {
                MigrateFrom(HarpoonRange, 75f);
                MigrateFrom(PullSpeed, 45f);
                MigrateFrom(PullMaxSeconds, 1.6f);
                MigrateFrom(GrappleMaxTether, 2.5f);
                MigrateFrom(AbHarpoonSpeed, 160f);
                MigrateFrom(AbHarpoonRetractSpeed, 220f);
                MigrateFrom(AbRotaryInterval, 0.8f);
                MigrateFrom(AbRotaryDamage, 0.45f);
                MigrateFrom(AbTeslaRange, 15f);
                ConfigVersion.Value = 3;
                Log.Info("[Salvager] config migration 3 (0.7.0 harpoon range, grapple rope, shoulder weapons) applied once");
            }
            if (ConfigVersion.Value < 4)
            {
                // Silent: only the charge count moves, without a log line.
                var chargesDefault = (int)AbThrusterCharges.DefaultValue;
                if (AbThrusterCharges.Value == 2 && chargesDefault != 2)
                    AbThrusterCharges.Value = chargesDefault;
                MigrateFrom(AbThrusterExitSpeed, 1.35f);
                ConfigVersion.Value = 4;
                Log.Info("[Salvager] config migration 4 (0.7.2 jetpack thrusters) applied once");
            }
            if (ConfigVersion.Value < 5)
            {
                MigrateFrom(TierThresholds, "35,95,195,320");
                MigrateFrom(AbBarrierPerSalvage, 0.03f);
                MigrateFrom(AbBarrierMaxPerAward, 0.15f);
                MigrateFrom(AbArmorPerTier, 5f);
                MigrateFrom(ArcRate, 3.2f);
                MigrateFrom(ArcRange, 60f);
                MigrateFrom(ArcChainRange, 12f);
                MigrateFrom(AbTeslaRange, 38f);
                ConfigVersion.Value = 5;
                Log.Info("[Salvager] config migration 5 (0.8.0 evolution pace, toughness, Arc Core and Tesla) applied once");
            }
            if (ConfigVersion.Value < 6)
            {
                MigrateFrom(AbAssimilationMaxDrones, 3);
                MigrateFrom(AbAssimilationSeconds, 8f);
                MigrateFrom(AbIgnitionDamage, 3f);
                MigrateFrom(AbIgnitionRadius, 10f);
                ConfigVersion.Value = 6;
                Log.Info("[Salvager] config migration 6 (0.8.1 Assimilation drones, Overdrive blast) applied once");
            }
        }

        private static EvolutionSettings cachedEvolution;

        // One-time defaults migration. An unmodified old default becomes the new default.

        private static void MigrateFrom(ConfigEntry<string> entry, string oldDefault)
        {
            var def = (string)entry.DefaultValue;
            if (entry.Value == oldDefault && oldDefault != def)
            {
                Log.Info("[Salvager] config " + entry.Definition.Section + "." + entry.Definition.Key + ": old default " + oldDefault + " -> new default " + def);
                entry.Value = def;
            }
        }

        private static void MigrateFrom(ConfigEntry<int> entry, int oldDefault)
        {
            var def = (int)entry.DefaultValue;
            if (entry.Value == oldDefault && oldDefault != def)
            {
                Log.Info("[Salvager] config " + entry.Definition.Section + "." + entry.Definition.Key
                         + ": old default " + oldDefault + " -> new default " + def);
                entry.Value = def;
            }
        }

        private static void MigrateFrom(ConfigEntry<float> entry, float oldDefault)
        {
            var def = (float)entry.DefaultValue;
            if (Mathf.Approximately(entry.Value, oldDefault) && !Mathf.Approximately(oldDefault, def))
            {
                Log.Info("[Salvager] config " + entry.Definition.Section + "." + entry.Definition.Key
                         + ": old default " + oldDefault + " -> new default " + def);
                entry.Value = def;
            }
        }

        public static ShredderSettings Shredder
        {
            get
            {
                if (cachedShredder != null) return cachedShredder;
                float min = Mathf.Clamp(ShredderMinRate.Value, 0.5f, 60f);
                cachedShredder = new ShredderSettings
                {
                    damageCoefficient = Mathf.Max(0f, ShredderDamage.Value),
                    procCoefficient = Mathf.Clamp(ShredderProc.Value, 0f, 2f),
                    rangeMeters = Mathf.Max(5f, ShredderRange.Value),
                    minShotsPerSecond = min,
                    maxShotsPerSecond = Mathf.Clamp(ShredderMaxRate.Value, min, 60f),
                    spinUpSeconds = Mathf.Clamp(ShredderSpinUp.Value, 0.05f, 10f),
                    spinDownSeconds = Mathf.Clamp(ShredderSpinDown.Value, 0.05f, 10f),
                    spinGraceSeconds = Mathf.Clamp(ShredderSpinGrace.Value, 0f, 5f),
                    minSpreadDegrees = Mathf.Clamp(ShredderMinSpread.Value, 0f, 20f),
                    maxSpreadDegrees = Mathf.Clamp(ShredderMaxSpread.Value, 0f, 20f),
                    fullSpinMovePenalty = Mathf.Clamp(ShredderMovePenalty.Value, 0f, 0.9f),
                    overdriveMaxRateBonus = Mathf.Clamp(ShredderOverdriveRateBonus.Value, 0f, 5f)
                };
                return cachedShredder;
            }
        }
        private static ShredderSettings cachedShredder;

        public static SiegeSettings Siege
        {
            get
            {
                if (cachedSiege != null) return cachedSiege;
                cachedSiege = new SiegeSettings
                {
                    directDamageCoefficient = Mathf.Max(0f, SiegeDirect.Value),
                    splashDamageCoefficient = Mathf.Max(0f, SiegeSplash.Value),
                    directProcCoefficient = Mathf.Clamp(SiegeDirectProc.Value, 0f, 2f),
                    splashProcCoefficient = Mathf.Clamp(SiegeSplashProc.Value, 0f, 2f),
                    fireIntervalSeconds = Mathf.Clamp(SiegeInterval.Value, 0.1f, 10f),
                    splashRadiusMeters = Mathf.Clamp(SiegeRadius.Value, 0.5f, 30f),
                    shellSpeed = Mathf.Clamp(SiegeShellSpeed.Value, 10f, 400f),
                    breachCount = Mathf.Clamp(SiegeBreachCount.Value, 0, 8),
                    breachDamageCoefficient = Mathf.Max(0f, SiegeBreachDamage.Value),
                    breachRadiusMeters = Mathf.Clamp(SiegeBreachRadius.Value, 0.5f, 20f),
                    breachSpreadDegrees = Mathf.Clamp(SiegeBreachSpread.Value, 0f, 45f)
                };
                return cachedSiege;
            }
        }
        private static SiegeSettings cachedSiege;

        public static ArcSettings Arc
        {
            get
            {
                if (cachedArc != null) return cachedArc;
                cachedArc = new ArcSettings
                {
                    damageCoefficient = Mathf.Max(0f, ArcDamage.Value),
                    procCoefficient = Mathf.Clamp(ArcProc.Value, 0f, 2f),
                    shotsPerSecond = Mathf.Clamp(ArcRate.Value, 0.1f, 30f),
                    rangeMeters = Mathf.Max(5f, ArcRange.Value),
                    chainJumps = Mathf.Clamp(ArcChainJumps.Value, 0, 20),
                    chainRangeMeters = Mathf.Clamp(ArcChainRange.Value, 1f, 60f),
                    chainFalloff = Mathf.Clamp(ArcChainFalloff.Value, 0f, 1f),
                    chainProcCoefficient = Mathf.Clamp(ArcChainProc.Value, 0f, 1f),
                    overdriveChainJumps = Mathf.Clamp(ArcOverdriveChainJumps.Value, 0, 20),
                    overdriveDamageBonus = Mathf.Clamp(ArcOverdriveDamageBonus.Value, 0f, 5f)
                };
                return cachedArc;
            }
        }

        public static EvolutionSettings Evolution
        {
            get
            {
                if (cachedEvolution != null) return cachedEvolution;
                var s = new EvolutionSettings();
                if (EvolutionSettings.TryParseThresholds(TierThresholds.Value, out var parsed, out var err))
                    s.tierThresholds = parsed;
                else
                    Log.Warning("[Salvager] Invalid Evolution.TierThresholds '" + TierThresholds.Value + "' (" + err + "); using defaults 70,190,390,640.");
                s.radiusMeters = Mathf.Max(0f, SalvageRadius.Value);
                s.rewardNormal = Mathf.Max(0, RewardNormal.Value);
                s.rewardElite = Mathf.Max(0, RewardElite.Value);
                s.rewardLarge = Mathf.Max(0, RewardLarge.Value);
                s.rewardBoss = Mathf.Max(0, RewardBoss.Value);
                cachedEvolution = s;
                return s;
            }
        }
    }
}
