// Stand-in for the game's body components (the game can't be had here): CharacterBody (stats, timed buffs), HealthComponent (damage, death), HurtBox, teams, death and stun behaviours, and the stun state.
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

        public bool isSprinting;

        // Stats derived by RecalculateStats from the base stats and the buffs (level scaling is left out).
        public float maxHealth { get; private set; }
        public float armor { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; } = 1f;
        public float crit { get; private set; }
        public float moveSpeed { get; private set; }
        // Health regained per second, by the HealthComponent.
        internal float regen { get; private set; }

        public BodyIndex bodyIndex { get; internal set; } = BodyIndex.None;
        public float radius { get; internal set; } = 1f;
        [field: NonSerialized] public CharacterMaster master { get; internal set; }
        [field: NonSerialized] public uint skinIndex { get; internal set; }
        [field: NonSerialized] public bool isBoss { get; internal set; }
        [field: NonSerialized] public bool isElite { get; internal set; }
        [field: NonSerialized] public float spreadBloomAngle { get; private set; }

        [NonSerialized] private bool statsDirty = true;
        [NonSerialized] internal readonly List<TimedBuff> timedBuffs = new List<TimedBuff>();
        [NonSerialized] private HurtBox mainHurtBox;

        internal struct TimedBuff
        {
            public BuffDef buffDef;
            public float timer;
        }

        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();

        // The body's centre is its hurt box's centre (its feet if it has none); the feet are its transform.
        public Vector3 corePosition
        {
            get
            {
                if (!mainHurtBox) mainHurtBox = GetComponentInChildren<HurtBox>();
                return mainHurtBox ? mainHurtBox.transform.position : transform.position;
            }
        }

        public Vector3 footPosition => transform.position;

        // Authority as the body's NetworkIdentity has it: the server's, or the local client's for a player's body.
        public bool hasEffectiveAuthority => hasAuthority;

        public bool isPlayerControlled => master && master.playerCharacterMasterController;

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        // Each fixed step the timed buffs run down (an expired one marks the stats dirty), then dirty stats are recalculated.
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var b = timedBuffs[i];
                b.timer -= dt;
                if (b.timer > 0f) timedBuffs[i] = b;
                else
                {
                    timedBuffs.RemoveAt(i);
                    statsDirty = true;
                }
            }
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

        // The base stats as they are during the call (hooks may change them around it), then the game's own buffs:
        // Slow50 halves the move speed, Entangle roots. Health above a lowered maximum is cut.
        private void RecalculateStatsBody()
        {
            statsDirty = false;
            maxHealth = baseMaxHealth;
            regen = baseRegen;
            armor = baseArmor;
            damage = baseDamage;
            attackSpeed = baseAttackSpeed;
            crit = baseCrit;
            float speed = baseMoveSpeed;
            if (HasBuff(RoR2Content.Buffs.Slow50)) speed *= 0.5f;
            if (HasBuff(RoR2Content.Buffs.Entangle)) speed = 0f;
            moveSpeed = speed;
            var health = healthComponent;
            if (health && health.health > maxHealth) health.health = maxHealth;
        }

        // A buff that can't stack is refreshed to the longer time; one that can gets another stack with its own timer.
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            if (!buffDef || duration <= 0f) return;
            if (!buffDef.canStack)
            {
                for (int i = 0; i < timedBuffs.Count; i++)
                {
                    if (timedBuffs[i].buffDef != buffDef) continue;
                    var b = timedBuffs[i];
                    b.timer = Mathf.Max(b.timer, duration);
                    timedBuffs[i] = b;
                    return;
                }
            }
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

    /// <summary>
    /// The body's health. TakeDamage runs the On.RoR2.HealthComponent.TakeDamageProcess hooks around the damage step
    /// (server only): a dead victim, a hit already rejected or god mode take nothing (god mode rejects the hit); the damage,
    /// doubled on a crit, is cut by armor (× 100/(100+armor), or × (2 - 100/(100-armor)) below zero); the barrier absorbs
    /// first, then health; the force pushes the body; GlobalEventManager.onServerDamageDealt gets the report; at 0 health
    /// the body dies (onCharacterDeathGlobal, CharacterDeathBehavior, its hurt boxes off, its master told, the body
    /// destroyed after deathDestroySeconds), else a Stun1s hit stuns it for 1 s. Each fixed step a live body regains
    /// regen × dt.
    /// </summary>
    public class HealthComponent : NetworkBehaviour
    {
        // How long a dead body stays before it is destroyed.
        internal const float deathDestroySeconds = 1f;

        public float health;
        public float barrier;
        public bool godMode;

        [NonSerialized] private bool killed;

        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullCombinedHealth => fullHealth;
        public bool alive => health > 0f;

        // A body that was never spawned through its master (so never given its health) starts at full health.
        private void Start()
        {
            var b = body;
            if (killed || health > 0f || !b) return;
            b.RecalculateStats();
            health = fullHealth;
        }

        private void FixedUpdate()
        {
            var b = body;
            if (!alive || !b || health >= fullHealth) return;
            health = Mathf.Min(fullHealth, health + b.regen * Time.fixedDeltaTime);
        }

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

        private void TakeDamageProcess(DamageInfo damageInfo)
        {
            if (!NetworkServer.active || !alive || damageInfo.rejected) return;
            if (godMode)
            {
                damageInfo.rejected = true;
                return;
            }
            var b = body;
            float damage = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            float armor = b ? b.armor : 0f;
            damage = Mathf.Max(0f, damage * (armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor)));

            float rest = damage;
            float absorbed = Mathf.Min(barrier, rest);
            barrier -= absorbed;
            rest -= absorbed;
            health = Mathf.Max(0f, health - rest);
            Push(b, damageInfo.force);

            var report = new DamageReport(damageInfo, this, damage);
            GlobalEventManager.RaiseServerDamageDealt(report);
            if (!alive) Die(report);
            else if ((damageInfo.damageType.damageType & DamageType.Stun1s) != 0) SetStateOnHurt.SetStunOnObject(gameObject, 1f);
        }

        // Health lost to decay (the HealthDecay item, run by the master's Inventory): neither the barrier nor armor
        // stops it, and no damage event is raised; at 0 the body dies with no attacker.
        internal void Decay(float amount)
        {
            if (!NetworkServer.active || !alive || amount <= 0f) return;
            health = Mathf.Max(0f, health - amount);
            if (!alive) Die(new DamageReport(new DamageInfo { position = body ? body.corePosition : transform.position }, this, amount));
        }

        private static void Push(CharacterBody b, Vector3 force)
        {
            if (!b || force.sqrMagnitude <= 0f || (b.bodyFlags & CharacterBody.BodyFlags.Unmovable) != 0) return;
            var motor = b.characterMotor;
            if (motor)
            {
                motor.ApplyForce(force, true);
                return;
            }
            var rigidMotor = b.GetComponent<RigidbodyMotor>();
            if (rigidMotor && rigidMotor.rigid) rigidMotor.rigid.AddForce(force, ForceMode.Impulse);
        }

        private void Die(DamageReport report)
        {
            if (killed) return;
            killed = true;
            GlobalEventManager.RaiseCharacterDeath(report);
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
            foreach (var hurtBox in GetComponentsInChildren<HurtBox>(true))
            {
                var collider = hurtBox.GetComponent<Collider>();
                if (collider) collider.enabled = false;
            }
            var b = body;
            if (b && b.master) b.master.OnBodyDeath(b);
            Destroy(gameObject, deathDestroySeconds);
        }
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
        // The game runs without friendly fire: a direct hit proceeds only against a body of another team (or of none).
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeamIndex)
        {
            if (!victim) return false;
            var team = victim.GetComponent<TeamComponent>();
            return !team || team.teamIndex != attackerTeamIndex || attackerTeamIndex == TeamIndex.None;
        }
    }

    // On death the deathStateMachine enters deathState and each idleStateMachine goes Idle, at once.
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        internal void OnDeath()
        {
            if (deathStateMachine) deathStateMachine.SetState(EntityStateMachine.NewState(deathState));
            foreach (var machine in idleStateMachine)
                if (machine) machine.SetState(new Idle());
        }
    }

    // Stuns its body: the targetStateMachine enters StunState for the time, each idleStateMachine goes Idle.
    public class SetStateOnHurt : NetworkBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public EntityStateMachine[] idleStateMachine = Array.Empty<EntityStateMachine>();

        // On the server, a live body with a SetStateOnHurt is stunned from its next fixed step.
        public static void SetStunOnObject(GameObject target, float duration)
        {
            if (!NetworkServer.active || !target || duration <= 0f) return;
            var onHurt = target.GetComponent<SetStateOnHurt>();
            var health = target.GetComponent<HealthComponent>();
            if (!onHurt || (health && !health.alive) || !onHurt.targetStateMachine) return;
            onHurt.targetStateMachine.SetNextState(new StunState { stunDuration = duration });
            foreach (var machine in onHurt.idleStateMachine)
                if (machine) machine.SetNextState(new Idle());
        }
    }
}

namespace EntityStates
{
    // A stunned body: it stands still for stunDuration, then its machine goes back to its main state.
    public class StunState : BaseState
    {
        public float stunDuration = 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            var motor = characterMotor;
            if (motor) motor.moveDirection = Vector3.zero;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (fixedAge >= stunDuration && isAuthority) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
