/*
 * Builds four evolution loadout slots on the Salvager body prefab and records the created
 * GenericSkills and SkillDefs in static arrays indexed by tier 1 to 4, with index 0 unused.
 * TryReadPlan later finds those same slots in the body catalog by their skill name and reads which
 * variant the master's loadout selected for each tier, producing a plan array. Describe turns an
 * EvolutionState's planned choices into text using EvolutionRules option ids. The token helpers
 * derive language keys from tier and option numbers.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using SalvagerMod.Modules;
using SalvagerMod.Modules.Characters;
using SalvagerMod.Progression;
using UnityEngine;

namespace SalvagerMod.Survivors.Salvager {
    /// <summary>
    /// The loadout-select evolution slots. Four GenericSkill slots on the body prefab
    /// (EvolutionCore/Mod/Shoulders/Apex, each 3 equippable variants = 81 builds).
    /// </summary>
    public static class SalvagerEvolutionLoadout {
        /// <summary>
        /// Index 0 is null so that tier numbers index directly. Each name is also the GenericSkill
        /// skillName that FindSlotIndex matches at runtime, so renaming a slot here also changes
        /// the lookup.
        /// </summary>
        public static readonly string[] SlotNames = { null, "EvolutionCore", "EvolutionMod", "EvolutionShoulders", "EvolutionApex" };

        /// <summary>
        /// Rows follow SlotNames by tier and columns follow option index 0 to 2. CreateSlots pairs
        /// these by position with IconNames and EvolutionRules.OptionIds, so all three tables must
        /// keep the same order.
        /// </summary>
        public static readonly string[][] SkillNames = {
            new string[0],
            new[] { "SalvagerEvoShredderCore", "SalvagerEvoSiegeCore", "SalvagerEvoArcCore" },
            new[] { "SalvagerEvoAcceleratedFeed", "SalvagerEvoFragmentationChamber", "SalvagerEvoOverchargedAmmunition" },
            new[] { "SalvagerEvoRotaryTurrets", "SalvagerEvoMissilePods", "SalvagerEvoTeslaCoils" },
            new[] { "SalvagerEvoWeaponsFree", "SalvagerEvoSiegeProtocol", "SalvagerEvoAssimilation" }
        };

        private static readonly string[][] IconNames = {
            new string[0],
            new[] { "texEvoShredderCore", "texEvoSiegeCore", "texEvoArcCore" },
            new[] { "texEvoAcceleratedFeed", "texEvoFragmentationChamber", "texEvoOverchargedAmmunition" },
            new[] { "texEvoRotaryTurrets", "texEvoMissilePods", "texEvoTeslaCoils" },
            new[] { "texEvoWeaponsFree", "texEvoSiegeProtocol", "texEvoAssimilation" }
        };

        /// <summary>
        /// Filled by CreateSlots for tiers 1 to 4; element 0 stays null.
        /// </summary>
        public static readonly GenericSkill[] prefabSlots = new GenericSkill[5];
        public static readonly SkillDef[][] skillDefs = { new SkillDef[0], new SkillDef[3], new SkillDef[3], new SkillDef[3], new SkillDef[3] };

        /// <summary>
        /// For example, tier 2 gives "ZENLAVEX_SALVAGER_LOADOUT_EVO_2_TITLE".
        /// </summary>
        public static string LoadoutTitleToken(int tier) => "ZENLAVEX_SALVAGER_LOADOUT_EVO_" + tier + "_TITLE";

        /// <summary>
        /// Keys are built from EvolutionRules.OptionIds rather than skill names, so tier and option
        /// must be within that table's bounds.
        /// </summary>
        public static string LoadoutDescriptionToken(int tier, int option) => "ZENLAVEX_SALVAGER_OPT_" + EvolutionRules.OptionIds[tier][option] + "_LOADOUT_DESC";

        public static string OptionNameToken(int tier, int option) => "ZENLAVEX_SALVAGER_OPT_" + EvolutionRules.OptionIds[tier][option] + "_NAME";

        public static void CreateSlots(GameObject bodyPrefab) {
            for (int tier = 1; tier <= 4; tier++) {
                // The slot name is passed as the skill name, which is what FindSlotIndex searches
                // for later.
                GenericSkill slot = Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SlotNames[tier], SlotNames[tier], true);
                slot.loadoutTitleToken = LoadoutTitleToken(tier);
                slot.hideInLoadoutSelect = false;
                prefabSlots[tier] = slot;
                for (int option = 0; option < 3; option++) {
                    // Each variant is a passive marker. Activation enters Idle on the "Evolution"
                    // state machine with no recharge, and stockToConsume is 0, so triggering it
                    // spends nothing; what matters is which variant the loadout selects.
                    SkillDef def = Skills.CreateSkillDef(new SkillDefInfo {
                        skillName = SkillNames[tier][option],
                        skillNameToken = OptionNameToken(tier, option),
                        skillDescriptionToken = LoadoutDescriptionToken(tier, option),
                        skillIcon = SalvagerAssets.LoadSprite(IconNames[tier][option]),
                        activationState = new SerializableEntityStateType(typeof(Idle)),
                        activationStateMachineName = "Evolution",
                        interruptPriority = InterruptPriority.Any,
                        baseRechargeInterval = 0,
                        baseMaxStock = 1,
                        rechargeStock = 1,
                        requiredStock = 1,
                        stockToConsume = 0,
                        isCombatSkill = false,
                        cancelSprintingOnActivation = false,
                        mustKeyPress = true
                    });
                    skillDefs[tier][option] = def;
                    Skills.AddSkillToFamily(slot.skillFamily, def, null); // all variants always unlocked
                }
            }
            Log.Info("[Salvager] evolution loadout: 4 slots x 3 options registered (81 combinations)");
        }

        /// <summary>
        /// Read the player's chosen loadout from the CharacterMaster (index 0 when the
        /// slot variant is 0 -- either kit, or T3 unlocked with no loadout saved yet).
        /// </summary>
        public static bool TryReadPlan(CharacterMaster master, BodyIndex bodyIndex, out int[] plan, out string detail) {
            // plan[0] is a fixed -1 placeholder and tiers fill indices 1 to 4. On failure, entries
            // not yet read stay 0, and detail names the reason.
            plan = new int[5];
            plan[0] = -1;
            detail = null;
            if (!master || master.loadout == null || bodyIndex == BodyIndex.None) {
                detail = "no master/loadout/body index";
                return false;
            }
            // The loadout manager stores variants by the prefab's slot position, so each slot's
            // index is found by name rather than assumed.
            GenericSkill[] slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
            if (slots == null) {
                detail = "body has no skill slots";
                return false;
            }
            for (int tier = 1; tier <= 4; tier++) {
                int slotIndex = FindSlotIndex(slots, SlotNames[tier]);
                // A single missing slot fails the whole read, even though earlier tiers have
                // already been written to plan.
                if (slotIndex < 0) {
                    detail = "slot '" + SlotNames[tier] + "' not found on body " + BodyCatalog.GetBodyName(bodyIndex);
                    return false;
                }
                uint variant = master.loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, slotIndex);
                // Variants above int.MaxValue read as -1; for example 3000000000 reads as -1 and not
                // as a large negative number.
                plan[tier] = variant > int.MaxValue ? -1 : (int)variant;
            }
            return true;
        }

        /// <summary>
        /// Linear scan where the first name match wins; null slots are skipped and -1 means no
        /// match.
        /// </summary>
        private static int FindSlotIndex(GenericSkill[] slots, string skillName) {
            for (int i = 0; i < slots.Length; i++) {
                if (slots[i] && slots[i].skillName == skillName) {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Once the plan is locked, the result is a comma-separated list per tier, e.g. planned 0,
        /// 2, 1, -1 gives "id0, id2, id1, ?".
        /// </summary>
        public static string Describe(Progression.EvolutionState state) {
            if (!state.PlanLocked) {
                return "not locked yet";
            }
            string text = "";
            for (int tier = 1; tier <= 4; tier++) {
                int chosen = state.GetPlanned(tier);
                // A negative planned value prints "?" instead of indexing OptionIds.
                text += (tier > 1 ? ", " : "") + (chosen >= 0 ? EvolutionRules.OptionIds[tier][chosen] : "?");
            }
            return text;
        }
    }
}
