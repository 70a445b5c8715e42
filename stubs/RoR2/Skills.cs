// Stand-in for the game's skills (the game can't be had here): skill defs and families, GenericSkill slots, SkillLocator.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.Skills
{
    // What a skill does when activated and how its stock recharges.
    public class SkillDef : ScriptableObject
    {
        public string skillName = "";
        public string skillNameToken = "";
        public string skillDescriptionToken = "";
        public string[] keywordTokens = Array.Empty<string>();
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName = "";
        public InterruptPriority interruptPriority = InterruptPriority.Any;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool isCombatSkill = true;
        public bool cancelSprintingOnActivation = true;
        public bool canceledFromSprinting;
        public bool forceSprintDuringState;
        public bool mustKeyPress;
        public bool beginSkillCooldownOnSkillEnd;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;
        public bool dontAllowPastMaxStocks;

        public int skillIndex { get; internal set; } = -1;
    }

    // The skill defs one slot can hold, chosen in the loadout.
    public class SkillFamily : ScriptableObject
    {
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
        }

        public Variant[] variants = Array.Empty<Variant>();
        public uint defaultVariantIndex;

        public int catalogIndex { get; internal set; } = -1;

        public SkillDef defaultSkillDef => defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;
    }
}

namespace RoR2
{
    public enum SkillSlot
    {
        None = -1,
        Primary = 0,
        Secondary = 1,
        Utility = 2,
        Special = 3,
    }

    // One skill slot of a body: its family, the loadout's choice, overrides, stock and recharge.
    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority
        {
            Upgrade = 0,
        }

        private struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public SkillFamily _skillFamily;
        public string skillName = "";
        public bool hideInLoadoutSelect;
        public string loadoutTitleToken = "";

        [NonSerialized] public int stock;
        [NonSerialized] private float rechargeStopwatch;
        [NonSerialized] private readonly List<SkillOverride> overrides = new List<SkillOverride>();

        public SkillFamily skillFamily
        {
            get => _skillFamily;
            set => _skillFamily = value;
        }

        // The def the loadout chose for this slot; the family's default until the spawn assigns one.
        [field: NonSerialized] public SkillDef baseSkill { get; internal set; }

        // The def in use: the latest override of the highest priority, else the base skill.
        public SkillDef skillDef
        {
            get
            {
                bool found = false;
                var best = new SkillOverride();
                foreach (var o in overrides)
                    if (!found || o.priority >= best.priority) { best = o; found = true; }
                if (found) return best.skillDef;
                if (baseSkill) return baseSkill;
                return _skillFamily ? _skillFamily.defaultSkillDef : null;
            }
        }

        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;

        public float cooldownRemaining
        {
            get
            {
                var def = skillDef;
                if (!def || stock >= maxStock) return 0f;
                return Mathf.Max(0f, def.baseRechargeInterval - rechargeStopwatch);
            }
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            foreach (var o in overrides)
                if (o.source == source && o.skillDef == skillDef && o.priority == priority) return;
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            overrides.RemoveAll(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
        }

        public void DeductStock(int count) => stock = Mathf.Max(0, stock - count);

        // Advances the recharge by the given seconds; a full interval restocks rechargeStock.
        public void RunRecharge(float dt)
        {
            var def = skillDef;
            if (!def || stock >= maxStock) return;
            rechargeStopwatch += dt;
            while (stock < maxStock && rechargeStopwatch >= def.baseRechargeInterval)
            {
                rechargeStopwatch -= def.baseRechargeInterval;
                stock = Mathf.Min(maxStock, stock + Mathf.Max(1, def.rechargeStock));
                if (def.baseRechargeInterval <= 0f) break;
            }
            if (stock >= maxStock) rechargeStopwatch = 0f;
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken;
            public string skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill primary;
        public GenericSkill secondary;
        public GenericSkill utility;
        public GenericSkill special;
        public PassiveSkill passiveSkill;

        public GenericSkill[] allSkills => GetComponents<GenericSkill>();

        internal SkillSlot FindSkillSlot(GenericSkill skill)
        {
            if (!skill) return SkillSlot.None;
            if (skill == primary) return SkillSlot.Primary;
            if (skill == secondary) return SkillSlot.Secondary;
            if (skill == utility) return SkillSlot.Utility;
            if (skill == special) return SkillSlot.Special;
            return SkillSlot.None;
        }
    }
}
