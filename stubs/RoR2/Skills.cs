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
        public bool mustKeyPress;
        public bool beginSkillCooldownOnSkillEnd;
        public bool resetCooldownTimerOnUse;
        public bool fullRestockOnAssign = true;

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

    // One skill slot of a body: its family, the loadout's choice, overrides, stock and recharge. The stock is full when the
    // body becomes live and again when the def in use changes (per fullRestockOnAssign); each FixedUpdate recharges it,
    // except while a beginSkillCooldownOnSkillEnd def's state still runs.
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
        [NonSerialized] private SkillDef assignedSkill;
        // The state this slot last activated, while it may still hold the cooldown.
        [NonSerialized] private EntityState activatedState;

        public SkillFamily skillFamily
        {
            get => _skillFamily;
            set => _skillFamily = value;
        }

        // The def the loadout chose for this slot; the family's default until the spawn assigns one.
        public SkillDef baseSkill
        {
            get => assignedSkill;
            internal set => AssignBaseSkill(value);
        }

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

        // The loadout's choice for this slot (the spawn calls it); the stock refills if the def in use changes.
        internal void AssignBaseSkill(SkillDef def)
        {
            var before = skillDef;
            assignedSkill = def;
            OnSkillDefChanged(before);
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            foreach (var o in overrides)
                if (o.source == source && o.skillDef == skillDef && o.priority == priority) return;
            var before = this.skillDef;
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            OnSkillDefChanged(before);
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            var before = this.skillDef;
            overrides.RemoveAll(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            OnSkillDefChanged(before);
        }

        private void OnSkillDefChanged(SkillDef before)
        {
            var now = skillDef;
            if (now == before) return;
            activatedState = null;
            if (now && now.fullRestockOnAssign) stock = maxStock;
            else stock = Mathf.Min(stock, maxStock);
        }

        private void Awake() => stock = maxStock;

        private void FixedUpdate()
        {
            var def = skillDef;
            if (activatedState != null && !IsRunning(activatedState)) activatedState = null;
            if (def && def.beginSkillCooldownOnSkillEnd && activatedState != null)
            {
                rechargeStopwatch = 0f;
                return;
            }
            RunRecharge(Time.deltaTime);
        }

        private static bool IsRunning(EntityState state)
            => state.outer && (state.outer.state == state || state.outer.nextState == state);

        // With enough stock, puts the def's state on the machine that activationStateMachineName names, if that machine
        // takes the def's interrupt priority; then spends stockToConsume.
        internal bool ExecuteIfReady()
        {
            var def = skillDef;
            if (!def || stock < def.requiredStock) return false;
            var type = def.activationState.stateType;
            if (type == null || !typeof(EntityState).IsAssignableFrom(type) || type.IsAbstract) return false;
            var machine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            if (!machine || !machine.CanInterruptState(def.interruptPriority)) return false;

            var state = (EntityState)Activator.CreateInstance(type);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = this;
            machine.SetInterruptState(state, def.interruptPriority);
            activatedState = state;
            DeductStock(def.stockToConsume);
            if (def.resetCooldownTimerOnUse) rechargeStopwatch = 0f;
            var body = GetComponent<CharacterBody>();
            if (def.cancelSprintingOnActivation && body) body.isSprinting = false;
            return true;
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
