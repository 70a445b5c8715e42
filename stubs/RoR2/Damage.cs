// Stand-in for the game's damage model and attacks (the game can't be had here): damage info and reports, the damage and death events, bullets, blasts, sphere and target searches.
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

    // What the attacks share: the attacker's team, whether a collider is the attacker's own, and the hit itself.
    internal static class Attacks
    {
        internal static TeamIndex TeamOf(GameObject go)
        {
            var team = go ? go.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }

        internal static TeamIndex TeamOf(HealthComponent health) => health ? TeamOf(health.gameObject) : TeamIndex.None;

        // The collider is on the owner's object or below it, or is a hurt box of the owner's health.
        internal static bool IsOwn(Collider collider, HealthComponent health, GameObject owner)
        {
            if (!owner) return false;
            if (health && health.gameObject == owner) return true;
            for (var t = collider ? collider.transform : null; t != null; t = t.parent)
                if (t.gameObject == owner) return true;
            return false;
        }

        internal static HealthComponent HealthOf(Collider collider, out HurtBox hurtBox)
        {
            hurtBox = collider ? collider.GetComponent<HurtBox>() : null;
            return hurtBox ? hurtBox.healthComponent : null;
        }

        // The damage as the DamageInfo carries it to the victim (its type and proc chain unchanged), then the on-hit calls.
        internal static void Deal(HealthComponent victim, DamageInfo info)
        {
            victim.TakeDamage(info);
            var events = GlobalEventManager.instance;
            if (!events) return;
            if (info.procCoefficient > 0f) events.OnHitEnemy(info, victim.gameObject);
            events.OnHitAll(info, victim.gameObject);
        }
    }

    /// <summary>
    /// A hitscan attack: each of bulletCount bullets goes along aimVector, turned by a random angle between minSpread and
    /// maxSpread degrees, as a ray (or a sphere of radius) up to maxDistance through the colliders of hitMask (the
    /// ground, hurt boxes). Its hits, nearest first, one per body and none of the owner's, go to hitCallback; the bullet
    /// stops at the first hit whose callback returns false. The default callback deals the damage to a live hurt box
    /// that friendly fire lets through and returns false where the collider's layer is in stopperMask.
    /// </summary>
    public class BulletAttack
    {
        public enum FalloffModel { None = 0 }

        public class BulletHit
        {
            public Vector3 point;
            public Collider collider;
            public HurtBox hitHurtBox;
            // The bullet's direction, for the force.
            internal Vector3 direction;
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

        private static bool DefaultHitCallback(BulletAttack bulletAttack, ref BulletHit hitInfo)
        {
            var hurtBox = hitInfo.hitHurtBox;
            var victim = hurtBox ? hurtBox.healthComponent : null;
            if (victim && victim.alive && FriendlyFireManager.ShouldDirectHitProceed(victim, Attacks.TeamOf(bulletAttack.owner)))
            {
                Attacks.Deal(victim, new DamageInfo
                {
                    damage = bulletAttack.damage,
                    crit = bulletAttack.isCrit,
                    attacker = bulletAttack.owner,
                    inflictor = bulletAttack.weapon,
                    position = hitInfo.point,
                    force = hitInfo.direction * bulletAttack.force,
                    procCoefficient = bulletAttack.procCoefficient,
                    damageType = bulletAttack.damageType,
                    damageColorIndex = bulletAttack.damageColorIndex,
                    inflictedHurtbox = hurtBox,
                });
            }
            var collider = hitInfo.collider;
            return !(collider && (bulletAttack.stopperMask.value & (1 << collider.gameObject.layer)) != 0);
        }

        public void Fire()
        {
            Vector3 aim = aimVector.sqrMagnitude > 1e-12f ? aimVector.normalized : Vector3.forward;
            for (uint i = 0; i < Math.Max(1u, bulletCount); i++) FireBullet(Spread(aim));
        }

        private Vector3 Spread(Vector3 aim)
        {
            float angle = UnityEngine.Random.Range(Mathf.Min(minSpread, maxSpread), Mathf.Max(minSpread, maxSpread));
            if (angle <= 0f) return aim;
            Vector3 side = Vector3.Cross(aim, Mathf.Abs(aim.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
            Quaternion roll = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), aim);
            return (roll * Quaternion.AngleAxis(angle, side) * aim).normalized;
        }

        private void FireBullet(Vector3 direction)
        {
            RaycastHit[] hits = radius > 0f
                ? Physics.SphereCastAll(origin, radius, direction, maxDistance, hitMask, queryTriggerInteraction)
                : Physics.RaycastAll(origin, direction, maxDistance, hitMask, queryTriggerInteraction);
            Vector3 end = origin + direction * maxDistance;
            var struck = new HashSet<HealthComponent>();
            foreach (var h in hits)
            {
                var victim = Attacks.HealthOf(h.collider, out HurtBox hurtBox);
                if (Attacks.IsOwn(h.collider, victim, owner) || (victim && !struck.Add(victim))) continue;
                var hit = new BulletHit { point = h.point, collider = h.collider, hitHurtBox = hurtBox, direction = direction };
                if (hitEffectPrefab) EffectManager.SimpleEffect(hitEffectPrefab, hit.point, Util.QuaternionSafeLookRotation(-direction), false);
                if (!(hitCallback ?? defaultHitCallback)(this, ref hit))
                {
                    end = hit.point;
                    break;
                }
            }
            if (tracerEffectPrefab) EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = end, start = origin }, false);
        }
    }

    /// <summary>
    /// An explosion: every live body with a hurt box within radius of position that friendly fire lets the attacker's
    /// team hit (never the attacker with NeverHitSelf) takes baseDamage once, at its nearest hurt box, pushed away from
    /// the centre by baseForce plus bonusForce. Result.hitCount counts the bodies hit.
    /// </summary>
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

        public Result Fire()
        {
            var result = new Result();
            if (radius <= 0f) return result;
            var nearest = new Dictionary<HealthComponent, (HurtBox hurtBox, Vector3 point, float distance)>();
            foreach (var collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var victim = Attacks.HealthOf(collider, out HurtBox hurtBox);
                if (!victim || !victim.alive) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && attacker && victim.gameObject == attacker) continue;
                if (!FriendlyFireManager.ShouldDirectHitProceed(victim, teamIndex)) continue;
                Vector3 point = collider.ClosestPoint(position);
                float distance = Vector3.Distance(point, position);
                if (!nearest.TryGetValue(victim, out var best) || distance < best.distance) nearest[victim] = (hurtBox, point, distance);
            }
            var order = new List<KeyValuePair<HealthComponent, (HurtBox hurtBox, Vector3 point, float distance)>>(nearest);
            order.Sort((a, b) => a.Value.distance.CompareTo(b.Value.distance));
            foreach (var entry in order)
            {
                var victim = entry.Key;
                if (!victim || !victim.alive) continue;
                Vector3 away = (victim.body ? victim.body.corePosition : entry.Value.point) - position;
                Attacks.Deal(victim, new DamageInfo
                {
                    damage = baseDamage,
                    crit = crit,
                    attacker = attacker,
                    inflictor = inflictor,
                    position = entry.Value.point,
                    force = (away.sqrMagnitude > 1e-8f ? away.normalized : Vector3.up) * baseForce + bonusForce,
                    procCoefficient = procCoefficient,
                    damageType = damageType,
                    inflictedHurtbox = entry.Value.hurtBox,
                });
                if (impactEffect != EffectIndex.Invalid) EffectManager.Record("#" + (int)impactEffect, entry.Value.point);
                result.hitCount++;
            }
            return result;
        }
    }

    // Fluent search of hurt boxes in a sphere: the candidates are the hurt boxes of mask touching it, nearest first.
    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        public QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal;

        private readonly List<(HurtBox hurtBox, float distance)> candidates = new List<(HurtBox, float)>();

        public SphereSearch RefreshCandidates()
        {
            candidates.Clear();
            foreach (var collider in Physics.OverlapSphere(origin, radius, mask, queryTriggerInteraction))
            {
                var hurtBox = collider.GetComponent<HurtBox>();
                if (hurtBox) candidates.Add((hurtBox, Vector3.Distance(collider.ClosestPoint(origin), origin)));
            }
            candidates.Sort((a, b) => a.distance.CompareTo(b.distance));
            return this;
        }

        // Keeps the hurt boxes whose body's team is in the mask.
        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask mask)
        {
            candidates.RemoveAll(c => !mask.HasTeam(Attacks.TeamOf(c.hurtBox.healthComponent)));
            return this;
        }

        // Keeps the hurt boxes that the attacker's team may hit.
        public SphereSearch FilterCandidatesByFriendlyFireHitRule(TeamIndex attackerTeam)
        {
            candidates.RemoveAll(c => !FriendlyFireManager.ShouldDirectHitProceed(c.hurtBox.healthComponent, attackerTeam));
            return this;
        }

        // Keeps the nearest hurt box of each body.
        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities()
        {
            var seen = new HashSet<HealthComponent>();
            candidates.RemoveAll(c => c.hurtBox.healthComponent && !seen.Add(c.hurtBox.healthComponent));
            return this;
        }

        public void GetHurtBoxes(List<HurtBox> dest)
        {
            foreach (var c in candidates) dest.Add(c.hurtBox);
        }
    }

    /// <summary>
    /// Search of targets for aiming: the hurt boxes of live bodies of the teams in teamMaskFilter within maxDistanceFilter
    /// of searchOrigin, those with the ground or a wall in the way left out when filterByLoS, one per body when
    /// filterByDistinctEntity, nearest first with SortMode.Distance.
    /// </summary>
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

        private readonly List<(HurtBox hurtBox, float distance)> candidates = new List<(HurtBox, float)>();

        public void RefreshCandidates()
        {
            candidates.Clear();
            var seen = new HashSet<HealthComponent>();
            foreach (var collider in Physics.OverlapSphere(searchOrigin, maxDistanceFilter, LayerIndex.entityPrecise.mask, queryTriggerInteraction))
            {
                var health = Attacks.HealthOf(collider, out HurtBox hurtBox);
                if (!health || !health.alive || !teamMaskFilter.HasTeam(Attacks.TeamOf(health))) continue;
                Vector3 to = hurtBox.transform.position - searchOrigin;
                float distance = to.magnitude;
                if (filterByLoS && distance > 1e-4f && Physics.Raycast(searchOrigin, to / distance, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                candidates.Add((hurtBox, distance));
            }
            if (sortMode == SortMode.Distance) candidates.Sort((a, b) => a.distance.CompareTo(b.distance));
            if (filterByDistinctEntity) candidates.RemoveAll(c => !seen.Add(c.hurtBox.healthComponent));
        }

        public void FilterOutGameObject(GameObject gameObject)
            => candidates.RemoveAll(c => !c.hurtBox || c.hurtBox.healthComponent && c.hurtBox.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults()
        {
            var results = new List<HurtBox>();
            foreach (var c in candidates) results.Add(c.hurtBox);
            return results;
        }
    }
}
