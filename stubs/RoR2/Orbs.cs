// Stand-in for the game's orbs (the game can't be had here): homing damage carriers such as chain lightning, run by OrbManager.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public abstract class Orb
    {
        public Vector3 origin;
        public HurtBox target;
    }

    // Lightning that strikes its target and bounces to the next.
    public class LightningOrb : Orb
    {
        public enum LightningType { MageLightning = 0, Loader = 1 }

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

        // Stand-in: computes nothing yet (later issue): finds no target.
        public HurtBox PickNextTarget(Vector3 position) => null;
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

    public class OrbManager : MonoBehaviour
    {
        public static OrbManager instance { get; private set; }

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        // Stand-in: computes nothing yet (later issue): the orb's travel, damage and bounces.
        public void AddOrb(Orb orb) { }
    }
}
