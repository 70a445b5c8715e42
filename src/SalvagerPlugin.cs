/*
 * Runs the mod's startup when the plugin loads. It records the plugin instance, sets up logging
 * and config, loads language text, registers the survivor, installs the progression, combat,
 * report and UI hooks, enables console commands and finally builds the content packs. Each
 * subsystem is started by one static or instance Init call, in a fixed order inside Awake.
 */
using BepInEx;
using BepInEx.Configuration;
using R2API;
using R2API.Utils;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;

namespace SalvagerMod
{
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.commandhelper")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin(MODUID, MODNAME, MODVERSION)]
    public class SalvagerPlugin : BaseUnityPlugin
    {
        public const string MODUID = "com.zenlavex.salvager";
        public const string MODNAME = "Salvager";
        public const string MODVERSION = "0.8.2";

        public const string DEVELOPER_PREFIX = "ZENLAVEX";

        public static SalvagerPlugin instance;

        /// <summary>Dev/alpha diagnostics. Salvage Reports and awards log regardless; verbose = extra spam.</summary>
        public static ConfigEntry<bool> VerboseLogging;

        private void Awake()
        {
            // Set before any other step so that code started later in Awake can reach the plugin
            // through this static.
            instance = this;

            // Logging is started before config and module setup, so messages from those steps have
            // a logger.
            Log.Init(Logger);
            // Defaults to off; per the description, report and award lines are logged either way
            // and this only adds extra diagnostics.
            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false, "Development diagnostics (catalog registration, skin/model checks, per-shot debug lines, stack traces for warnings). Multiplayer reports (Scrap awards, upgrades, SALVAGER REPORT blocks) are always written to the log.");

            SalvagerConfig.Init(Config);
            DevTools.DevLogTrace.Init();

            Modules.Language.Init();

            new SalvagerSurvivor().Initialize();

            Progression.SalvageAwarder.Init();
            Combat.ReclamationMarks.Init();
            Combat.ArcChains.Init();
            Combat.SalvagerCombatHooks.Init();
            Combat.RailSpikeImpale.Init();
            DevTools.SalvagerReport.Init();
            UI.SelectorInputGuards.Init();
            CommandHelper.AddToConsoleWhenReady();

            // Runs last, after the survivor and every hook module above has been initialized.
            new Modules.ContentPacks().Initialize();

            Log.Info("Salvager " + MODVERSION + " Awake complete (public alpha).");
        }
    }
}
