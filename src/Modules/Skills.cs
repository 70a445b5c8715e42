/*
 * Builds the skill setup of a body prefab in three steps. ClearGenericSkills removes the slots the
 * prefab came with. CreateGenericSkillWithSkillFamily adds a GenericSkill holding a new empty
 * SkillFamily and, for the four main slots, binds it on the SkillLocator. The Add...Skills methods
 * then append SkillDefs made by CreateSkillDef to those families. The Add methods find a family
 * through the SkillLocator, so they work only after that slot is created and bound. Every family
 * and def made here is also registered with Content.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SalvagerMod.Modules
{
    /// <summary>
    /// Skill slots (GenericSkill with its own family) and skill defs for the body prefab.
    /// </summary>
    internal static class Skills
    {
        /// <summary>
        /// DestroyImmediate removes the components at once, so slots added right after are the only
        /// GenericSkills left. The SkillLocator's primary to special fields are not cleared; they
        /// point at destroyed components until the slot overload rebinds them.
        /// </summary>
        internal static void ClearGenericSkills(GameObject bodyPrefab)
        {
            foreach (GenericSkill skill in bodyPrefab.GetComponents<GenericSkill>())
                Object.DestroyImmediate(skill);
        }

        /// <summary>
        /// Adds the slot and binds it on the SkillLocator.
        /// </summary>
        internal static GenericSkill CreateGenericSkillWithSkillFamily(GameObject bodyPrefab, SkillSlot skillSlot, bool hidden = false)
        {
            // On a prefab without a SkillLocator, the assignments below throw
            // NullReferenceException.
            SkillLocator skillLocator = bodyPrefab.GetComponent<SkillLocator>();
            switch (skillSlot)
            {
                case SkillSlot.Primary:
                    // The assignment both binds the new slot on the locator and returns it. The
                    // slot name serves as both family name and skill name.
                    return skillLocator.primary = CreateGenericSkillWithSkillFamily(bodyPrefab, "Primary", "Primary", hidden);
                case SkillSlot.Secondary:
                    return skillLocator.secondary = CreateGenericSkillWithSkillFamily(bodyPrefab, "Secondary", "Secondary", hidden);
                case SkillSlot.Utility:
                    return skillLocator.utility = CreateGenericSkillWithSkillFamily(bodyPrefab, "Utility", "Utility", hidden);
                case SkillSlot.Special:
                    return skillLocator.special = CreateGenericSkillWithSkillFamily(bodyPrefab, "Special", "Special", hidden);
            }
            // Any other SkillSlot value adds no component and returns null after logging.
            Log.Error("No slot to bind for " + skillSlot);
            return null;
        }

        /// <summary>
        /// Adds a slot that the SkillLocator doesn't bind; skillName is how it is found again.
        /// </summary>
        internal static GenericSkill CreateGenericSkillWithSkillFamily(GameObject bodyPrefab, string familyName, string skillName, bool hidden = false)
        {
            GenericSkill skill = bodyPrefab.AddComponent<GenericSkill>();
            skill.skillName = skillName;
            skill.hideInLoadoutSelect = hidden;

            SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
            // The family name joins the prefab name, the family name and a suffix: a prefab named
            // FooBody with Primary gives FooBodyPrimaryFamily.
            family.name = bodyPrefab.name + familyName + "Family";
            // The family starts with no variants; AddSkillToFamily grows the array one entry at a
            // time.
            family.variants = new SkillFamily.Variant[0];
            skill._skillFamily = family;

            // The family is registered as soon as the slot is made, even if no skill is ever added
            // to it.
            Content.AddSkillFamily(family);
            return skill;
        }

        internal static SkillDef CreateSkillDef(SkillDefInfo skillDefInfo)
        {
            SkillDef skillDef = ScriptableObject.CreateInstance<SkillDef>();
            // Both the object's name and skillName take skillDefInfo.skillName.
            skillDef.name = skillDefInfo.skillName;
            skillDef.skillName = skillDefInfo.skillName;
            skillDef.skillNameToken = skillDefInfo.skillNameToken;
            skillDef.skillDescriptionToken = skillDefInfo.skillDescriptionToken;
            skillDef.keywordTokens = skillDefInfo.keywordTokens;
            skillDef.icon = skillDefInfo.skillIcon;

            skillDef.activationState = skillDefInfo.activationState;
            skillDef.activationStateMachineName = skillDefInfo.activationStateMachineName;
            skillDef.interruptPriority = skillDefInfo.interruptPriority;

            skillDef.baseRechargeInterval = skillDefInfo.baseRechargeInterval;
            skillDef.baseMaxStock = skillDefInfo.baseMaxStock;
            skillDef.rechargeStock = skillDefInfo.rechargeStock;
            skillDef.requiredStock = skillDefInfo.requiredStock;
            skillDef.stockToConsume = skillDefInfo.stockToConsume;

            skillDef.isCombatSkill = skillDefInfo.isCombatSkill;
            skillDef.cancelSprintingOnActivation = skillDefInfo.cancelSprintingOnActivation;
            skillDef.mustKeyPress = skillDefInfo.mustKeyPress;
            skillDef.beginSkillCooldownOnSkillEnd = skillDefInfo.beginSkillCooldownOnSkillEnd;

            // Every def made here is registered, whether or not it is ever added to a family.
            Content.AddSkillDef(skillDef);
            return skillDef;
        }

        internal static void AddPrimarySkills(GameObject bodyPrefab, params SkillDef[] skillDefs)
        {
            // Reads the slot bound by CreateGenericSkillWithSkillFamily. Called before that,
            // primary is null and this throws; the same holds for the three methods below.
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().primary.skillFamily, skillDefs);
        }

        internal static void AddSecondarySkills(GameObject bodyPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().secondary.skillFamily, skillDefs);
        }

        internal static void AddUtilitySkills(GameObject bodyPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().utility.skillFamily, skillDefs);
        }

        internal static void AddSpecialSkills(GameObject bodyPrefab, params SkillDef[] skillDefs)
        {
            AddSkillsToFamily(bodyPrefab.GetComponent<SkillLocator>().special.skillFamily, skillDefs);
        }

        internal static void AddSkillsToFamily(SkillFamily skillFamily, params SkillDef[] skillDefs)
        {
            // Variants added this way carry no UnlockableDef.
            foreach (SkillDef skillDef in skillDefs)
                AddSkillToFamily(skillFamily, skillDef, null);
        }

        /// <summary>
        /// Appends the def as the family's next variant, so variant numbers follow the order added.
        /// </summary>
        internal static void AddSkillToFamily(SkillFamily skillFamily, SkillDef skillDef, UnlockableDef unlockableDef)
        {
            SkillFamily.Variant[] variants = skillFamily.variants;
            // Array.Resize puts a copy one entry longer into the local. The next lines write the
            // new variant at its end and store the array back; without that store the family would
            // keep its old array. With two variants, the new def lands at index 2 of an array of
            // three.
            System.Array.Resize(ref variants, variants.Length + 1);
            variants[variants.Length - 1] = new SkillFamily.Variant
            {
                skillDef = skillDef,
                unlockableDef = unlockableDef,
            };
            skillFamily.variants = variants;
        }
    }

    /// <summary>
    /// The settings of one skill def, as CreateSkillDef writes them.
    /// </summary>
    internal class SkillDefInfo
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        /// <summary>
        /// Starts as an empty array rather than null, so a def made without keyword tokens still
        /// gets an array.
        /// </summary>
        public string[] keywordTokens = new string[0];
        public Sprite skillIcon;

        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        /// <summary>
        /// With these defaults a skill has one charge, spends one per use, can be interrupted by
        /// anything, counts as a combat skill and stops sprinting.
        /// </summary>
        public InterruptPriority interruptPriority = InterruptPriority.Any;

        public float baseRechargeInterval;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;

        public bool isCombatSkill = true;
        public bool cancelSprintingOnActivation = true;
        public bool mustKeyPress;
        public bool beginSkillCooldownOnSkillEnd;

        public SkillDefInfo() { }

        /// <summary>
        /// A primary weapon: no cooldown and no stock spent, so it fires as often as its state
        /// allows; with mustKeyPress false it keeps firing while the button is held.
        /// </summary>
        public SkillDefInfo(string skillName, string skillNameToken, string skillDescriptionToken, Sprite skillIcon,
            SerializableEntityStateType activationState, string activationStateMachineName, bool mustKeyPress)
        {
            this.skillName = skillName;
            this.skillNameToken = skillNameToken;
            this.skillDescriptionToken = skillDescriptionToken;
            this.skillIcon = skillIcon;
            this.activationState = activationState;
            this.activationStateMachineName = activationStateMachineName;
            this.mustKeyPress = mustKeyPress;

            // baseMaxStock and rechargeStock keep their default of 1.
            baseRechargeInterval = 0f;
            requiredStock = 0;
            stockToConsume = 0;
        }
    }
}
