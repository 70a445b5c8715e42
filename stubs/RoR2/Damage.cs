// Stand-in for the game's damage model and attacks (the game can't be had here): damage info and reports, bullets, blasts, searches.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum DamageColorIndex { Default = 0, Item = 1, WeakPoint = 2 }

    [Flags]
    public enum DamageType : uint
    {
        Generic = 0,
        Stun1s = 1 << 0,
        IgniteOnHit = 1 << 1,
    }

    [Flags]
    public enum DamageTypeExtended : uint
    {
        Generic = 0,
    }

    // Which skill slot a hit came from.
    [Flags]
    public enum DamageSource : uint
    {
        NoneSpecified = 0,
        Primary = 1 << 0,
        Secondary = 1 << 1,
        Utility = 1 << 2,
        Special = 1 << 3,
    }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageTypeExtended damageTypeExtended;
        public DamageSource damageSource;

        public DamageTypeCombo(DamageType damageType, DamageTypeExtended damageTypeExtended, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageTypeExtended = damageTypeExtended;
            this.damageSource = damageSource;
        }

        public static DamageTypeCombo Generic => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.NoneSpecified);
        public static DamageTypeCombo GenericPrimary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Primary);
        public static DamageTypeCombo GenericSecondary => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Secondary);
        public static DamageTypeCombo GenericUtility => new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Utility);
    }

    public enum ProcType { ChainLightning = 0, Missile = 1 }

    // Which proc effects a hit has already been through; zero on a direct hit.
    public struct ProcChainMask
    {
        public uint mask;

        public void AddProc(ProcType procType) => mask |= 1u << (int)procType;
    }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public HurtBox inflictedHurtbox;
    }

    // What one hit did, as the damage and death events deliver it.
    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex victimTeamIndex = TeamIndex.None;
        public readonly bool victimIsElite;
        public readonly bool victimIsBoss;
        public readonly bool victimIsChampion;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly float damageDealt;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            victimBody = victim ? victim.body : null;
            if (victimBody)
            {
                victimMaster = victimBody.master;
                victimIsElite = victimBody.isElite;
                victimIsBoss = victimBody.isBoss;
                victimIsChampion = victimBody.isChampion;
                if (victimBody.teamComponent) victimTeamIndex = victimBody.teamComponent.teamIndex;
            }
            attackerBody = damageInfo != null && damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
        }
    }

    public class GlobalEventManager : MonoBehaviour
    {
        public static GlobalEventManager instance { get; private set; }

        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        internal static void RaiseServerDamageDealt(DamageReport report) => onServerDamageDealt?.Invoke(report);

        internal static void RaiseCharacterDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);

        // On-hit item procs: none in the stand-in.
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) { }

        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) { }
    }

    // Physics layers of the game's objects: world is the stand-in ground's layer; the other number is the stand-in's own.
    public struct LayerIndex
    {
        public readonly int intVal;

        private LayerIndex(int intVal) { this.intVal = intVal; }

        public LayerMask mask => intVal >= 0 ? (LayerMask)(1 << intVal) : (LayerMask)0;

        public static readonly LayerIndex world = new LayerIndex(StandIn.PhysicsWorld.groundLayer);
        public static readonly LayerIndex entityPrecise = new LayerIndex(12);

        public static class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask | entityPrecise.mask;
        }
    }

    public enum AttackerFiltering { Default = 0, NeverHitSelf = 1 }

    public class BulletAttack
    {
        public enum FalloffModel { None = 0 }

        public class BulletHit
        {
            public Vector3 point;
            public Collider collider;
            public HurtBox hitHurtBox;
        }

        public delegate bool HitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo);

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float minSpread;
        public float maxSpread;
        public uint bulletCount = 1;
        public float damage;
        public float procCoefficient = 1f;
        public float force;
        public bool isCrit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public FalloffModel falloffModel;
        public float maxDistance = 200f;
        public float radius;
        public bool smartCollision;
        public LayerMask hitMask = LayerIndex.CommonMasks.bullet;
        public LayerMask stopperMask = LayerIndex.CommonMasks.bullet;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;
        public string muzzleName = "";
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public HitCallback hitCallback = defaultHitCallback;

        // Deals the bullet's damage to the hit; true lets the bullet go on.
        public static readonly HitCallback defaultHitCallback = DefaultHitCallback;

        // Stand-in: computes nothing yet (later issue).
        private static bool DefaultHitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo) => false;

        // Stand-in: computes nothing yet (later issue): hits along aimVector, hitCallback for each.
        public void Fire() { }
    }

    public class BlastAttack
    {
        public enum FalloffModel { None = 0 }

        public struct Result
        {
            public int hitCount;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public FalloffModel falloffModel;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public DamageTypeCombo damageType;
        public float procCoefficient = 1f;
        public EffectIndex impactEffect = EffectIndex.Invalid;

        // Stand-in: computes nothing yet (later issue): hits nothing.
        public Result Fire() => new Result();
    }

    // Fluent search of hurt boxes in a sphere.
    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;

        private readonly List<HurtBox> candidates = new List<HurtBox>();

        // Stand-in: computes nothing yet (later issue): finds no candidates.
        public SphereSearch RefreshCandidates()
        {
            candidates.Clear();
            return this;
        }

        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask mask) => this;

        public SphereSearch FilterCandidatesByFriendlyFireHitRule(TeamIndex attackerTeam) => this;

        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities() => this;

        public void GetHurtBoxes(List<HurtBox> dest) => dest.AddRange(candidates);
    }

    // Search of targets in a cone or sphere, for aiming.
    public class BullseyeSearch
    {
        public enum SortMode { None = 0, Distance = 1 }

        public CharacterBody viewer;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxDistanceFilter = float.PositiveInfinity;
        public TeamMask teamMaskFilter;
        public SortMode sortMode = SortMode.Distance;
        public bool filterByLoS = true;
        public bool filterByDistinctEntity;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;

        private readonly List<HurtBox> candidates = new List<HurtBox>();

        // Stand-in: computes nothing yet (later issue): finds no candidates.
        public void RefreshCandidates() => candidates.Clear();

        public void FilterOutGameObject(GameObject gameObject)
            => candidates.RemoveAll(h => !h || h.healthComponent && h.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults() => candidates.ToArray();
    }
}
