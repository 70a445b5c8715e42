// Stand-in for the game's projectiles (the game can't be had here): the projectile components, FireProjectileInfo, and ProjectileManager, which spawns a projectile and flies it each fixed step to its first contact or the end of its lifetime.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo? damageTypeOverride;
    }

    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
    }

    // A projectile component that reacts when the projectile hits something.
    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    // The projectile's owner, team (its TeamFilter) and proc values; ProjectileManager flies it.
    [RequireComponent(typeof(TeamFilter))]
    public class ProjectileController : NetworkBehaviour
    {
        public bool allowPrediction = true;
        public bool authorityHandlesCollisionEvents;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;

        // The radius of the projectile's collider: the sphere swept along each step of its flight.
        internal float radius = 0.3f;

        [field: NonSerialized] public GameObject owner { get; internal set; }

        public TeamFilter teamFilter => GetComponent<TeamFilter>();

        // The flight, kept by ProjectileManager.
        [NonSerialized] internal Vector3 velocity;
        [NonSerialized] internal bool falls;
        [NonSerialized] internal float age;
    }

    // The damage the projectile carries, as FireProjectileInfo gave it.
    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public DamageTypeCombo damageType;
        internal float force;
        internal DamageColorIndex damageColorIndex;
    }

    // Flies ahead (along its forward, which steering may turn) at desiredForwardSpeed until its lifetime ends. A Rigidbody
    // with useGravity on the prefab makes it fall instead: launched at that speed, then pulled down by gravity.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
    }

    // What a homing projectile flies at: FireProjectileInfo.target.
    public class ProjectileTargetComponent : MonoBehaviour
    {
        [NonSerialized] internal Transform target;
    }

    // Turns the projectile's forward toward its ProjectileTargetComponent's target, at most rotationSpeed degrees a second.
    [RequireComponent(typeof(ProjectileTargetComponent))]
    public class ProjectileSteerTowardTarget : MonoBehaviour
    {
        internal float rotationSpeed = 90f;

        private void FixedUpdate()
        {
            var targeting = GetComponent<ProjectileTargetComponent>();
            if (!targeting || !targeting.target) return;
            Vector3 to = targeting.target.position - transform.position;
            if (to.sqrMagnitude < 1e-8f) return;
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(to), rotationSpeed * Time.fixedDeltaTime);
        }
    }

    // A blast of the projectile's damage (times blastDamageCoefficient) in blastRadius, against the teams its TeamFilter may hit.
    public class ProjectileExplosion : MonoBehaviour
    {
        internal float blastRadius = 3f;
        internal float blastDamageCoefficient = 1f;
        internal float blastProcCoefficient = 1f;
        internal GameObject explosionEffect;

        internal void Detonate(Vector3 position)
        {
            if (!NetworkServer.active) return;
            var controller = GetComponent<ProjectileController>();
            var damage = GetComponent<ProjectileDamage>();
            new BlastAttack
            {
                attacker = controller ? controller.owner : null,
                inflictor = gameObject,
                teamIndex = controller && controller.teamFilter ? controller.teamFilter.teamIndex : TeamIndex.None,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                position = position,
                radius = blastRadius,
                baseDamage = (damage ? damage.damage : 0f) * blastDamageCoefficient,
                baseForce = damage ? damage.force : 0f,
                crit = damage && damage.crit,
                damageType = damage ? damage.damageType : DamageTypeCombo.Generic,
                procCoefficient = (controller ? controller.procCoefficient : 1f) * blastProcCoefficient,
            }.Fire();
            if (explosionEffect) EffectManager.SpawnEffect(explosionEffect, new EffectData { origin = position, scale = blastRadius }, true);
        }
    }

    // Explodes at its first contact, then is gone.
    public class ProjectileImpactExplosion : ProjectileExplosion, IProjectileImpactBehavior
    {
        public void OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            Detonate(impactInfo.estimatedPointOfImpact);
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// Spawns projectiles and flies them. Each fixed step (after the behaviours' FixedUpdate, so after steering) a
    /// projectile moves by its velocity; the sphere of its radius swept along that step finds its contact: the nearest
    /// collider of the world or a live hurt box that its team may hit, never its owner's. On contact it stops there and
    /// every IProjectileImpactBehavior on it is told; a projectile that none of them removes ends there. At the end of its
    /// lifetime it is destroyed.
    /// </summary>
    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; private set; }

        [NonSerialized] private readonly List<ProjectileController> flying = new List<ProjectileController>();

        private void OnEnable()
        {
            instance = this;
            StandIn.Loop.onFixedStep += Fly;
        }

        private void OnDisable()
        {
            StandIn.Loop.onFixedStep -= Fly;
            if (instance == this) instance = null;
        }

        // The prefab at the position and rotation, with the owner, its team, the damage, the target; launched ahead.
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            var info = fireProjectileInfo;
            if (!info.projectilePrefab) return;
            var go = Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            var filter = go.GetComponent<TeamFilter>();
            if (filter) filter.teamIndex = Attacks.TeamOf(info.owner);
            var damage = go.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage;
                damage.crit = info.crit;
                damage.force = info.force;
                damage.damageColorIndex = info.damageColorIndex;
                if (info.damageTypeOverride.HasValue) damage.damageType = info.damageTypeOverride.Value;
            }
            var targeting = go.GetComponent<ProjectileTargetComponent>();
            if (targeting && info.target) targeting.target = info.target.transform;

            var controller = go.GetComponent<ProjectileController>();
            if (!controller) return;
            controller.owner = info.owner;
            var simple = go.GetComponent<ProjectileSimple>();
            controller.velocity = go.transform.forward * (simple ? simple.desiredForwardSpeed : 0f);
            var rigidbody = go.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                // The flight is the manager's, not the physics world's.
                controller.falls = rigidbody.useGravity;
                rigidbody.isKinematic = true;
            }
            flying.Add(controller);
        }

        private void Fly()
        {
            float dt = Time.fixedDeltaTime;
            foreach (var p in flying.ToArray())
            {
                if (!p || !p.gameObject.activeInHierarchy)
                {
                    if (!p) flying.Remove(p);
                    continue;
                }
                var t = p.transform;
                var simple = p.GetComponent<ProjectileSimple>();
                p.age += dt;
                if (simple && p.age >= simple.lifetime)
                {
                    flying.Remove(p);
                    Destroy(p.gameObject);
                    continue;
                }
                if (p.falls)
                {
                    p.velocity += Physics.gravity * dt;
                    if (p.velocity.sqrMagnitude > 1e-8f) t.rotation = Quaternion.LookRotation(p.velocity);
                }
                else p.velocity = t.forward * (simple ? simple.desiredForwardSpeed : p.velocity.magnitude);

                Vector3 from = t.position, step = p.velocity * dt;
                if (Contact(p, from, step, out RaycastHit hit))
                {
                    flying.Remove(p);
                    t.position = from + step.normalized * hit.distance;
                    Impact(p, hit);
                }
                else t.position = from + step;
            }
        }

        private static bool Contact(ProjectileController p, Vector3 from, Vector3 step, out RaycastHit contact)
        {
            contact = default;
            float distance = step.magnitude;
            Vector3 direction = distance > 1e-6f ? step / distance : p.transform.forward;
            TeamIndex team = p.teamFilter ? p.teamFilter.teamIndex : TeamIndex.None;
            foreach (var hit in Physics.SphereCastAll(from, p.radius, direction, distance, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
            {
                var health = Attacks.HealthOf(hit.collider, out _);
                if (Attacks.IsOwn(hit.collider, health, p.owner) || Attacks.IsOwn(hit.collider, null, p.gameObject)) continue;
                if (health && (!health.alive || !FriendlyFireManager.ShouldDirectHitProceed(health, team))) continue;
                contact = hit;
                return true;
            }
            return false;
        }

        private static void Impact(ProjectileController p, RaycastHit hit)
        {
            var impact = new ProjectileImpactInfo { collider = hit.collider, estimatedPointOfImpact = hit.point };
            foreach (var behaviour in p.GetComponents<MonoBehaviour>())
            {
                if (!(behaviour is IProjectileImpactBehavior reacts) || !behaviour.enabled) continue;
                try { reacts.OnProjectileImpact(impact); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (p) Destroy(p.gameObject);
        }
    }
}
