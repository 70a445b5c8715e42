/*
 * Checks what the booted game looks like once the plugin has loaded: the boot log, the catalogs,
 * the written cfg file, the language tokens, the body prefab and a started run. Every test reads
 * the one shared booted game of the "Booted game" collection, so they all see the same boot log
 * and the same cfg. BodyPrefab looks the survivor up again on every use. The two tests that start
 * a run end it in a finally block, so a failed assertion never leaves a run behind for the next
 * test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using RoR2;
using RoR2.Skills;
using SalvagerMod.Art;
using SalvagerMod.Modules;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using StandIn;
using UnityEngine;
using Xunit;
using static SalvagerMod.Tests.Host.Host;

namespace SalvagerMod.Tests.Host
{
    // Jobs J1-J5 of shared/JOBS.md with the plugin booted as examples/Host boots it.
    [Collection("Booted game")]
    public class StartTests
    {
        /// <summary>
        /// The body is looked up by name on every read instead of being kept, so each test sees
        /// whatever prefab the catalog holds at that moment.
        /// </summary>
        private static GameObject BodyPrefab => BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("SalvagerR27Body"));

        [Fact]
        public void J1_AwakeEndsWithTheCompleteLine_AndTheCatalogsHoldTheContent()
        {
            var log = BootedGame.BootLog;
            // The Awake line must appear word for word, version and tag included; IndexOf gives -1
            // when it is missing, and the next assert rejects that.
            int awake = Array.IndexOf(log, "[Info   :Salvager] Salvager 0.8.2 Awake complete (public alpha).");
            Assert.True(awake >= 0);
            // After Awake the plugin writes only the catalog check (J5), at RoR2Application.onLoad.
            Assert.All(log.Skip(awake + 1).Where(l => l.Contains(":Salvager]")), l => Assert.Contains("[Diagnostics] catalog check:", l));
            // Any error, fatal or warning line from any source during the boot fails the test, not
            // only the plugin's own lines.
            Assert.DoesNotContain(log, l => l.StartsWith("[Error") || l.StartsWith("[Fatal") || l.StartsWith("[Warning"));

            // Assert.True on a GameObject uses Unity's implicit bool conversion, so a null or
            // destroyed prefab fails here.
            Assert.True(BodyPrefab);
            var master = MasterCatalog.FindMasterPrefab("SalvagerR27MonsterMaster");
            // The master must point at the very object the body catalog returns, because
            // Assert.Same compares references.
            Assert.Same(BodyPrefab, master.GetComponent<CharacterMaster>().bodyPrefab);
            Assert.Equal("SalvagerR27Body", SurvivorCatalog.FindSurvivorDefFromBody(BodyPrefab).cachedName);
            // A negative or missing index means that catalog did not take the entry; the message
            // argument names the failing entry.
            Assert.All(ContentPacks.skillDefs, d => Assert.True(d.skillIndex >= 0, d.skillName));
            Assert.All(ContentPacks.skillFamilies, f => Assert.True(f.catalogIndex >= 0, f.name));
            Assert.All(ContentPacks.buffDefs, b => Assert.NotEqual(BuffIndex.None, b.buffIndex));
            Assert.All(ContentPacks.effectDefs, e => Assert.NotEqual(EffectIndex.Invalid, EffectCatalog.FindEffectIndexFromPrefab(e.prefab)));
            Assert.All(ContentPacks.projectilePrefabs, p => Assert.True(ProjectileCatalog.GetProjectileIndex(p) >= 0, p.name));
            Assert.All(ContentPacks.entityStates, t => Assert.True(EntityStateCatalog.GetStateIndex(t) >= 0, t.Name));
            // Assert.All passes on an empty list, so these named entries must also be present,
            // which stops an empty content pack from passing the checks above.
            Assert.Contains(ContentPacks.projectilePrefabs, p => p.name == "SalvagerSiegeShell");
            Assert.Contains(ContentPacks.buffDefs, b => b == SalvagerBuffs.overdriveBuff);
            Assert.Contains(ContentPacks.effectDefs, e => e.prefab.name == "SalvagerArcBolt");
            Assert.Contains(typeof(Survivors.Salvager.SkillStates.Scrapcaster), ContentPacks.entityStates);
        }

        [Fact]
        public void J2_TheCfgHoldsEverySetting_AndTheValuesEditedBeforeTheStart()
        {
            // Every key written to the file is collected as Section.Key, with each key line filed
            // under the last header seen.
            var written = new HashSet<string>();
            string section = "";
            foreach (string line in File.ReadAllLines(BootedGame.CfgPath).Select(l => l.Trim()))
            {
                // A header line sets the current section, and comment lines or lines without " = "
                // are skipped. The key is the text before the first " = ", so under a header [A]
                // the line "Key = 12" yields "A.Key".
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.Contains(" = ") && !line.StartsWith("#")) written.Add(section + "." + line.Substring(0, line.IndexOf(" = ")));
            }
            // Reflection finds every public static ConfigEntryBase field of SalvagerConfig and
            // then adds the plugin's VerboseLogging entry, so a new setting is checked without any
            // change to the test.
            var entries = typeof(SalvagerConfig).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => typeof(ConfigEntryBase).IsAssignableFrom(f.FieldType))
                .Select(f => (ConfigEntryBase)f.GetValue(null)).Append(SalvagerPlugin.VerboseLogging).ToList();
            // The lower bound stops the check from passing when the reflection finds no fields at
            // all.
            Assert.True(entries.Count > 150);
            Assert.All(entries, e => Assert.Contains(e.Definition.Section + "." + e.Definition.Key, written));

            // These are the values edited into the cfg before the start, so they show that the
            // entries were bound to the edited file.
            Assert.True(SalvagerPlugin.VerboseLogging.Value);
            Assert.Equal(12f, SalvagerConfig.PostureHunch.Value);
            // The "\n" requires the line to end right after 12, so a value such as 12.5 or a
            // trailing comment fails, and the file must use LF line endings.
            Assert.Contains("PostureHunch = 12\n", File.ReadAllText(BootedGame.CfgPath));
        }

        [Fact]
        public void J3_EverySalvagerTokenResolvesToItsText()
        {
            // The fixed name, subtitle and lore tokens are listed first. Then come the tokens
            // referenced by the survivor def, the passive, each skill def with its keywords, each
            // titled skill slot and each skin.
            var tokens = new List<string> { "ZENLAVEX_SALVAGER_NAME", "ZENLAVEX_SALVAGER_SUBTITLE", "ZENLAVEX_SALVAGER_LORE" };
            var survivor = SurvivorCatalog.FindSurvivorDefFromBody(BodyPrefab);
            tokens.AddRange(new[] { survivor.displayNameToken, survivor.descriptionToken, survivor.outroFlavorToken, survivor.mainEndingEscapeFailureFlavorToken });
            var passive = BodyPrefab.GetComponent<SkillLocator>().passiveSkill;
            tokens.AddRange(new[] { passive.skillNameToken, passive.skillDescriptionToken });
            foreach (SkillDef def in ContentPacks.skillDefs)
                tokens.AddRange(new[] { def.skillNameToken, def.skillDescriptionToken }.Concat(def.keywordTokens));
            foreach (var slot in BodyPrefab.GetComponents<GenericSkill>())
                if (!string.IsNullOrEmpty(slot.loadoutTitleToken)) tokens.Add(slot.loadoutTitleToken);
            foreach (var skin in BodyPrefab.GetComponentInChildren<ModelSkinController>().skins) tokens.Add(skin.nameToken);
            // Tiers 0 to 4 each get a name token keyed by EvolutionRules.TierIds. Tier 0 stops
            // there, while tiers 1 to 4 also add a prompt keyed by the tier number and three
            // tokens for each option id of that tier.
            for (int tier = 0; tier <= 4; tier++)
            {
                tokens.Add("ZENLAVEX_SALVAGER_TIER_" + EvolutionRules.TierIds[tier] + "_NAME");
                if (tier == 0) continue;
                tokens.Add("ZENLAVEX_SALVAGER_TIER_" + tier + "_PROMPT");
                foreach (string id in EvolutionRules.OptionIds[tier])
                    tokens.AddRange(new[] { "_NAME", "_DESC", "_LOADOUT_DESC" }.Select(s => "ZENLAVEX_SALVAGER_OPT_" + id + s));
            }

            // This guards against the gathering above coming up short without anyone noticing.
            Assert.True(tokens.Count > 80);
            Assert.All(tokens, t =>
            {
                // A skill, slot or skin that points at a token without the mod's prefix fails
                // here, even if that token resolves.
                Assert.StartsWith("ZENLAVEX_SALVAGER_", t);
                string text = RoR2.Language.GetString(t);
                // Text that is blank or equal to the token itself counts as unresolved, and the
                // message names the token.
                Assert.False(string.IsNullOrWhiteSpace(text) || text == t, t + " does not resolve");
            });
        }

        [Fact]
        public void J4_TheSurvivorsBodySkillsSkinsDisplayAndMaster()
        {
            var body = BodyPrefab.GetComponent<CharacterBody>();
            // The three base stats are compared as one tuple, so a failure shows all of them at
            // once.
            Assert.Equal((160f, 12f, 7f), (body.baseMaxHealth, body.baseDamage, body.baseMoveSpeed));
            // GetComponents returns the machines in component order, so both the names and their
            // order must match.
            Assert.Equal(new[] { "Body", "Weapon", "Weapon2", "Overdrive", "Evolution" },
                BodyPrefab.GetComponents<EntityStateMachine>().Select(m => m.customName));
            var locator = BodyPrefab.GetComponent<SkillLocator>();
            // Variant counts per slot are one primary, two secondaries, two utilities and one
            // special.
            Assert.Equal(new[] { 1, 2, 2, 1 },
                new[] { locator.primary, locator.secondary, locator.utility, locator.special }.Select(s => s.skillFamily.variants.Length));
            // The first entry of SlotNames is skipped; each remaining name must match exactly one
            // GenericSkill, since Single throws otherwise, and that slot must offer three
            // variants.
            Assert.Equal(new[] { 3, 3, 3, 3 }, SalvagerEvolutionLoadout.SlotNames.Skip(1)
                .Select(n => BodyPrefab.GetComponents<GenericSkill>().Single(s => s.skillName == n).skillFamily.variants.Length));
            // A null or destroyed icon fails through Unity's bool conversion, and the message
            // names the skill.
            Assert.All(ContentPacks.skillDefs, d => Assert.True(d.icon, d.skillName + " has no icon"));
            Assert.Equal(SalvagerSkins.Count, SkinCatalog.GetBodySkinCount(body.bodyIndex));

            var display = SurvivorCatalog.FindSurvivorDefFromBody(BodyPrefab).displayPrefab;
            // The character-select display must preview this exact prefab and carry as many skins
            // as the skin catalog counts for the body.
            Assert.Same(BodyPrefab, display.GetComponentInChildren<CharacterSelectSurvivorPreviewDisplayController>().bodyPrefab);
            Assert.Equal(SalvagerSkins.Count, display.GetComponentInChildren<ModelSkinController>().skins.Length);
            Assert.True(MasterCatalog.FindMasterPrefab("SalvagerR27MonsterMaster").GetComponent<BaseAI>());
        }

        [Fact]
        public void J4_TheRunsPlayerSpawnsWithTheLoadoutAndSkinPicked()
        {
            // The loadout picks secondary variant 1 and EvolutionCore variant 2, and the second
            // argument is the skin, which is checked below as 1u.
            var master = Game.StartRun(Loadout("secondary=1,EvolutionCore=2"), 1);
            try
            {
                var body = master.GetBody();
                // The body must start undamaged at its base 160 max health.
                Assert.Equal((160f, 160f), (body.healthComponent.health, body.healthComponent.fullHealth));
                Assert.Equal("SalvagerRailSpike", body.skillLocator.secondary.skillDef.skillName);
                Assert.Equal(1u, body.skinIndex);
                // The plan is read back from the master, and the 2 picked for EvolutionCore must
                // land at index 1.
                Assert.True(SalvagerEvolutionLoadout.TryReadPlan(master, body.bodyIndex, out int[] plan, out _));
                Assert.Equal(2, plan[1]);
            }
            finally { Game.EndRun(); }
        }

        [Fact]
        public void J5_VerboseLoggingWritesTheCatalogCheck_AndThePlaceholderCheckOnceTheBodyShows()
        {
            // All catalog check lines from the boot log are joined, so each check below may match
            // any one of them.
            string check = string.Join("\n", BootedGame.BootLog.Where(l => l.Contains("[Salvager][Diagnostics] catalog check:")));
            // The index in the log line must equal the one the catalog gives now, cast to int as
            // the log prints it.
            Assert.Contains("BodyCatalog index: " + (int)BodyCatalog.FindBodyIndex("SalvagerR27Body") + " (ok)", check);
            Assert.Contains("SurvivorDef: SalvagerR27Body", check);
            Assert.Contains("Language NAME token resolves to: 'The Salvager'", check);

            // The log is counted before the run, so only lines written during the run are
            // searched.
            int before = LogOutput.Lines.Length;
            Game.StartRun();
            try
            {
                // Half a second of frames lets the body spawn and its model show before the
                // placeholder line is looked for.
                Loop.Run(0.5f);
                Assert.Contains(LogOutput.Lines.Skip(before), l => l.Contains("[Salvager][Diagnostics] placeholder model on 'mdlCommandoDualies': model visible"));
            }
            finally { Game.EndRun(); }
        }
    }
}
