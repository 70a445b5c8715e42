// Stand-in for the game's body components (the game can't be had here): CharacterBody, HealthComponent, HurtBox, teams.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public enum HullClassification { Human = 0, Golem = 1, BeetleQueen = 2 }

    public class CharacterBody : NetworkBehaviour
    {
        [Flags]
        public enum BodyFlags : uint
        {
            None = 0,
            IgnoreFallDamage = 1 << 0,
            Unmovable = 1 << 1,
            Ungrabbable = 1 << 2,
        }

        private static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static readonly ReadOnlyCollection<CharacterBody> readOnlyInstancesList = instances.AsReadOnly();

        public string baseNameToken = "";
        public string subtitleNameToken = "";
        public Texture portraitIcon;
        public Color bodyColor = Color.white;
        public GameObject _defaultCrosshairPrefab;
        public GameObject preferredPodPrefab;
        public BodyFlags bodyFlags;
        public HullClassification hullClassification;
        public bool isChampion;

        public float baseMaxHealth;
        public float baseRegen;
        public float baseArmor;
        public float baseDamage;
        public float baseAttackSpeed = 1f;
        public float baseCrit;
        public float baseMoveSpeed;
        public int baseJumpCount = 1;
        public float levelMaxHealth;
        public float levelRegen;
        public float levelArmor;
        public float levelDamage;
        public float levelMoveSpeed;

        public bool isSprinting;

        // Stats derived by RecalculateStats from the base stats.
        public float maxHealth { get; private set; }
        public float armor { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; } = 1f;
        public float crit { get; private set; }
        public float moveSpeed { get; private set; }

        public BodyIndex bodyIndex { get; internal set; } = BodyIndex.None;
        public float radius { get; internal set; } = 1f;
        [field: NonSerialized] public CharacterMaster master { get; internal set; }
        [field: NonSerialized] public uint skinIndex { get; internal set; }
        [field: NonSerialized] public bool isBoss { get; internal set; }
        [field: NonSerialized] public bool isElite { get; internal set; }
        [field: NonSerialized] public float spreadBloomAngle { get; private set; }

        [NonSerialized] private bool statsDirty = true;
        [NonSerialized] internal readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();

        internal struct TimedBuff
        {
            public BuffDef buffDef;
            public float timer;
        }

        public GameObject defaultCrosshairPrefab
        {
            get => _defaultCrosshairPrefab;
            set => _defaultCrosshairPrefab = value;
        }

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();

        // The stand-in body is a point at its transform until the physics step gives it a shape (later issue).
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position;

        // Authority as the body's NetworkIdentity has it: the server's, or the local client's for a player's body.
        public bool hasEffectiveAuthority => hasAuthority;

        public bool isPlayerControlled => master && master.playerCharacterMasterController;

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        private void FixedUpdate()
        {
            if (statsDirty) RecalculateStats();
        }

        public string GetDisplayName() => Language.GetString(baseNameToken);

        public bool RollCrit() => UnityEngine.Random.value * 100f < crit;

        // Spread bloom widens the crosshair: a pure effect here.
        public void AddSpreadBloom(float value) { }

        public void MarkAllStatsDirty() => statsDirty = true;

        private static readonly On.RoR2.CharacterBody.orig_RecalculateStats recalculateStatsBody = self => self.RecalculateStatsBody();

        // Runs the On.RoR2.CharacterBody.RecalculateStats hooks around the real body.
        public void RecalculateStats() => On.RoR2.CharacterBody.InvokeRecalculateStats(this, recalculateStatsBody);

        // Stand-in: only copies the base stats; level, buffs and items come later.
        private void RecalculateStatsBody()
        {
            statsDirty = false;
            maxHealth = baseMaxHealth;
            armor = baseArmor;
            damage = baseDamage;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            moveSpeed = baseMoveSpeed;
        }

        // Stand-in: buffs are kept; their timers don't run down yet (later issue).
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef) return;
            timedBuffs.Add(new TimedBuff { buffDef = buffDef, timer = duration });
            MarkAllStatsDirty();
        }

        public void ClearTimedBuffs(BuffDef buffDef)
        {
            if (timedBuffs.RemoveAll(b => b.buffDef == buffDef) > 0) MarkAllStatsDirty();
        }

        public bool HasBuff(BuffDef buffDef)
        {
            if (!buffDef) return false;
            foreach (var b in timedBuffs)
                if (b.buffDef == buffDef) return true;
            return false;
        }
    }

    public class HealthComponent : NetworkBehaviour
    {
        public float health;
        public float barrier;
        public bool godMode;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullCombinedHealth => fullHealth;
        public bool alive => health > 0f;

        public void AddBarrier(float value)
        {
            if (!alive) return;
            barrier = Mathf.Min(barrier + value, fullCombinedHealth);
        }

        private static readonly On.RoR2.HealthComponent.orig_TakeDamageProcess takeDamageProcessBody = (self, damageInfo) => self.TakeDamageProcess(damageInfo);

        // Runs the On.RoR2.HealthComponent.TakeDamageProcess hooks around the real damage step.
        public void TakeDamage(DamageInfo damageInfo)
        {
            if (damageInfo == null) return;
            On.RoR2.HealthComponent.InvokeTakeDamageProcess(this, damageInfo, takeDamageProcessBody);
        }

        // Stand-in: computes nothing yet (later issue): health, barrier, godMode, rejected, the damage and death events.
        private void TakeDamageProcess(DamageInfo damageInfo) { }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
    }

    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral = 0,
        Player = 1,
        Monster = 2,
        Lunar = 3,
        Void = 4,
    }

    public struct TeamMask
    {
        private int bits;

        internal bool HasTeam(TeamIndex team) => team >= 0 && (bits & (1 << (int)team)) != 0;

        internal void AddTeam(TeamIndex team)
        {
            if (team >= 0) bits |= 1 << (int)team;
        }

        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            var mask = new TeamMask();
            foreach (TeamIndex team in Enum.GetValues(typeof(TeamIndex)))
                if (team != TeamIndex.None && team != teamIndex) mask.AddTeam(team);
            return mask;
        }
    }

    public class TeamComponent : NetworkBehaviour
    {
        private static readonly List<TeamComponent> instances = new List<TeamComponent>();

        public TeamIndex teamIndex = TeamIndex.None;

        public CharacterBody body => GetComponent<CharacterBody>();

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
            => instances.FindAll(t => t.teamIndex == teamIndex).AsReadOnly();
    }

    public class TeamFilter : NetworkBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.None;
    }

    public static class FriendlyFireManager
    {
        // Stand-in: without friendly fire, a direct hit proceeds only against another team (later issue may add the mode).
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            if (!victim) return false;
            var team = victim.GetComponent<TeamComponent>();
            return !team || team.teamIndex != attackerTeamIndex || attackerTeamIndex == TeamIndex.None;
        }
    }

    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();
    }

    public class SetStateOnHurt : NetworkBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        // Stand-in: computes nothing yet (later issue): the stun state on the body's machine.
        public static void SetStunOnObject(GameObject target, float duration) { }
    }
}
