// Stand-in for the game's orbs (the game can't be had here): damage carriers that travel to a hurt box, such as chain lightning, run by OrbManager.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;

        // Seconds from AddOrb to the arrival; Begin sets it.
        internal float duration;

        internal virtual void Begin() { }

        internal abstract void OnArrival();
    }

    /// <summary>
    /// Lightning that flies from origin to its target at 120 m/s (its bolt recorded as the Mage's or the Loader's lightning
    /// effect), deals damageValue there, then, while bouncesRemaining &gt; 0, bounces on to PickNextTarget from the struck
    /// hurt box with damageValue times damageCoefficientPerBounce, adding the struck body to bouncedObjects.
    /// </summary>
    public class LightningOrb : Orb
    {
        public enum LightningType { MageLightning = 0, Loader = 1 }

        private const float speed = 120f;

        public LightningType lightningType;
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex = TeamIndex.None;
        public float damageValue;
        public bool isCrit;
        public float procCoefficient = 1f;
        public ProcChainMask procChainMask;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public int bouncesRemaining;
        public float damageCoefficientPerBounce = 1f;
        public float range = 20f;
        public List<HealthComponent> bouncedObjects = new List<HealthComponent>();

        // The nearest live hurt box within range of the position whose body is of an enemy team and not in bouncedObjects.
        public HurtBox PickNextTarget(Vector3 position)
        {
            var enemies = TeamMask.GetEnemyTeams(teamIndex);
            HurtBox best = null;
            float bestDistance = float.MaxValue;
            foreach (var collider in Physics.OverlapSphere(position, range, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var health = Attacks.HealthOf(collider, out HurtBox hurtBox);
                if (!health || !health.alive || !enemies.HasTeam(Attacks.TeamOf(health))) continue;
                if (bouncedObjects != null && bouncedObjects.Contains(health)) continue;
                float distance = (collider.ClosestPoint(position) - position).sqrMagnitude;
                if (distance < bestDistance)
                {
                    best = hurtBox;
                    bestDistance = distance;
                }
            }
            return best;
        }

        internal override void Begin()
        {
            if (!target) return;
            Vector3 to = target.transform.position;
            duration = Vector3.Distance(origin, to) / speed;
            var bolt = StandIn.AssetWorld.Get(lightningType == LightningType.Loader
                ? "RoR2/Base/Loader/LoaderLightningOrbEffect.prefab" : "RoR2/Base/Mage/MageLightningOrbEffect.prefab");
            EffectManager.SpawnEffect(bolt, new EffectData { origin = to, start = origin, genericFloat = duration }, true);
        }

        internal override void OnArrival()
        {
            var victim = target ? target.healthComponent : null;
            if (!victim) return;
            Vector3 at = target.transform.position;
            if (victim.alive)
            {
                Attacks.Deal(victim, new DamageInfo
                {
                    damage = damageValue,
                    crit = isCrit,
                    attacker = attacker,
                    inflictor = inflictor,
                    position = at,
                    procCoefficient = procCoefficient,
                    procChainMask = procChainMask,
                    damageType = damageType,
                    damageColorIndex = damageColorIndex,
                    inflictedHurtbox = target,
                });
            }
            if (bouncesRemaining <= 0 || !OrbManager.instance) return;
            bouncedObjects ??= new List<HealthComponent>();
            if (!bouncedObjects.Contains(victim)) bouncedObjects.Add(victim);
            var next = PickNextTarget(at);
            if (!next) return;
            var bounce = (LightningOrb)MemberwiseClone();
            bounce.origin = at;
            bounce.target = next;
            bounce.damageValue = damageValue * damageCoefficientPerBounce;
            bounce.bouncesRemaining = bouncesRemaining - 1;
            OrbManager.instance.AddOrb(bounce);
        }
    }

    // The visual of an orb in flight, along a bezier curve.
    public class OrbEffect : MonoBehaviour
    {
        public BezierCurveLine bezierCurveLine;
        public Vector3 startVelocity1;
        public Vector3 startVelocity2;
        public Vector3 endVelocity1;
        public Vector3 endVelocity2;
        public AnimationCurve movementCurve;
    }

    // The orbs in flight: each arrives (and does its work) in the first fixed step at or after its arrival time.
    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance { get; private set; }

        [NonSerialized] private readonly List<(Orb orb, float arrival)> traveling = new List<(Orb, float)>();

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        public void AddOrb(Orb orb)
        {
            if (orb == null) return;
            orb.Begin();
            traveling.Add((orb, Time.fixedTime + orb.duration));
        }

        private void FixedUpdate()
        {
            for (int i = 0; i < traveling.Count;)
            {
                if (traveling[i].arrival > Time.fixedTime)
                {
                    i++;
                    continue;
                }
                var orb = traveling[i].orb;
                traveling.RemoveAt(i);
                try { orb.OnArrival(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
