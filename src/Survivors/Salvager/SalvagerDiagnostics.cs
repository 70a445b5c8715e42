/*
 * When verbose logging is enabled, Init subscribes once to the game's load event. After loading,
 * OnGameLoaded removes itself, queries the body, survivor, skin, skill, buff and language catalogs
 * for the Salvager, and builds one multi-line report in a StringBuilder that it sends to Log.Info.
 * AppendFamily writes each skill slot's family and variants into that same builder. The subscribed
 * flag stops repeated Init calls from attaching the handler twice.
 */
using System.Text;
using RoR2;
using SalvagerMod.Modules.Characters;
using UnityEngine;

namespace SalvagerMod.Survivors.Salvager {
    /// <summary>
    /// Opt-in catalog/registration check (SalvagerPlugin.VerboseLogging) that confirms the
    /// real game catalogs see what was registered.
    /// </summary>
    internal static class SalvagerDiagnostics {
        /// <summary>
        /// Set once in Init and never cleared, so the handler is attached at most once per process
        /// even if Init runs again.
        /// </summary>
        private static bool subscribed;

        internal static void Init() {
            // The setting is read only when Init runs; if it is off at that moment, nothing is
            // subscribed.
            if (subscribed || !SalvagerPlugin.VerboseLogging.Value) {
                return;
            }
            subscribed = true;
            RoR2Application.onLoad += OnGameLoaded;
        }

        private static void OnGameLoaded() {
            // The handler unsubscribes first so the check runs once per subscription, even if
            // onLoad is raised again.
            RoR2Application.onLoad -= OnGameLoaded;
            StringBuilder lines = new StringBuilder("[Salvager][Diagnostics] catalog check:\n");
            // BodyIndex.None means the body name is not registered; every lookup below that needs
            // the body depends on this value.
            BodyIndex bodyIndex = BodyCatalog.FindBodyIndex(CharacterBase<SalvagerSurvivor>.instance.bodyName);
            lines.AppendLine($"  BodyCatalog index: {(int)bodyIndex} ({(bodyIndex == BodyIndex.None ? "MISSING" : "ok")})");
            GameObject bodyPrefab = bodyIndex != BodyIndex.None ? BodyCatalog.GetBodyPrefab(bodyIndex) : null;
            SurvivorDef survivorDef = bodyIndex != BodyIndex.None ? SurvivorCatalog.FindSurvivorDefFromBody(bodyPrefab) : null;
            // Unity's object truthiness is used here, so both a null def and a destroyed def print
            // MISSING.
            lines.AppendLine(survivorDef ? $"  SurvivorDef: {survivorDef.cachedName} index {(int)survivorDef.survivorIndex}" : "  SurvivorDef: MISSING");
            if (bodyIndex != BodyIndex.None) {
                lines.AppendLine($"  Skins registered for body: {SkinCatalog.GetBodySkinCount(bodyIndex)}");
                SkillLocator skills = bodyPrefab.GetComponent<SkillLocator>();
                // AppendFamily reports a missing GenericSkill or SkillFamily itself rather than
                // failing on it.
                AppendFamily(lines, "Primary", skills.primary);
                AppendFamily(lines, "Secondary", skills.secondary);
                AppendFamily(lines, "Utility", skills.utility);
                AppendFamily(lines, "Special", skills.special);
            }
            lines.AppendLine($"  Overdrive buff index: {(SalvagerBuffs.overdriveBuff ? ((int)SalvagerBuffs.overdriveBuff.buffIndex).ToString() : "MISSING")}");
            lines.AppendLine($"  Language NAME token resolves to: '{Language.GetString("ZENLAVEX_SALVAGER_NAME")}'");
            Log.Info(lines.ToString());
        }

        private static void AppendFamily(StringBuilder sb, string slot, GenericSkill skill) {
            if (!skill || !skill.skillFamily) {
                sb.AppendLine($"  {slot}: MISSING GenericSkill/SkillFamily");
                return;
            }
            RoR2.Skills.SkillFamily family = skill.skillFamily;
            sb.Append($"  {slot}: family '{family.name}' catalogIndex {family.catalogIndex}, variants:");
            // Variants are printed in family array order, e.g. " A(skillIndex 10) B(skillIndex
            // 11)"; an entry without a SkillDef prints NULL.
            foreach (RoR2.Skills.SkillFamily.Variant variant in family.variants) {
                sb.Append($" {(variant.skillDef ? variant.skillDef.skillName + "(skillIndex " + variant.skillDef.skillIndex + ")" : "NULL")}");
            }
            sb.AppendLine();
        }
    }
}
