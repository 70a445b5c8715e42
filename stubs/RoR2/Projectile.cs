// Stand-in for the game's projectiles (the game can't be had here): projectile components, FireProjectileInfo, ProjectileManager.
using System;
using UnityEngine;
using UnityEngine.Networking;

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

    [RequireComponent(typeof(TeamFilter))]
    public class ProjectileController : NetworkBehaviour
    {
        public bool allowPrediction = true;
        public bool authorityHandlesCollisionEvents;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;

        [field: NonSerialized] public GameObject owner { get; internal set; }

        public TeamFilter teamFilter => GetComponent<TeamFilter>();
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public DamageTypeCombo damageType;
    }

    // Flies straight ahead for its lifetime.
    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed;
        public float lifetime = 5f;
    }

    public class ProjectileExplosion : MonoBehaviour
    {
    }

    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; private set; }

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        // Stand-in: computes nothing yet (later issue): spawning the projectile with its owner, damage and team.
        public void FireProjectile(FireProjectileInfo fireProjectileInfo) { }
    }
}
