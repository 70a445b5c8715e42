using HG;
using RoR2;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// The Harpoon's light-pull window. A server-side component briefly drags the struck enemy toward
    /// the puller's CURRENT position, gives it a short light stun, then destroys itself. Server only;
    /// clients see the victim's own synced motion.
    /// </summary>
    public class HarpoonPullController : MonoBehaviour
    {
        private CharacterBody victim;
        private CharacterBody puller;
        private CharacterMotor motor;
        private RigidbodyMotor rigidMotor;
        private float timeLeft;
        private float stopDistance;
        private float speed;
        private float stunSeconds;

        public static void Begin(CharacterBody victim, CharacterBody puller, HarpoonSettings s)
        {
            if (!NetworkServer.active || !victim || !puller) return;
            // A repeat hit refreshes the existing pull instead of stacking a second controller.
            HarpoonPullController c = victim.GetComponent<HarpoonPullController>();
            if (!c) c = victim.gameObject.AddComponent<HarpoonPullController>();
            c.victim = victim;
            c.puller = puller;
            c.motor = victim.characterMotor;
            c.rigidMotor = victim.GetComponent<RigidbodyMotor>();
            c.timeLeft = s.lightPullMaxSeconds;
            c.stopDistance = s.lightPullStopDistance;
            c.speed = s.lightPullSpeed;
            c.stunSeconds = SalvagerConfig.Abilities.pulledStunSeconds;
        }

        private void FixedUpdate()
        {
            // Any lost reference, death, host change or elapsed window ends the pull.
            if (!NetworkServer.active || !victim || !puller || !victim.healthComponent || !victim.healthComponent.alive || timeLeft <= 0f)
            {
                Finish();
                return;
            }
            timeLeft -= Time.fixedDeltaTime;

            Vector3 toPuller = puller.corePosition - victim.corePosition;   // live puller position each tick
            float desired = CombatRules.PullStepSpeed(toPuller.magnitude, stopDistance, speed, Time.fixedDeltaTime);
            // Zero or negative speed means the victim is within the stop distance, so the pull
            // ends.
            if (desired <= 0f) { Finish(); return; }
            // Normalised direction times speed; the positive-speed check above keeps this off the
            // stop-distance case.
            Vector3 velocity = toPuller / toPuller.magnitude * desired;

            if (motor)
            {
                // Briefly lifts the victim off the ground so the motor applies the velocity
                // instead of snapping back.
                if (motor.Motor) motor.Motor.ForceUnground(0.1f);
                motor.velocity = velocity;
            }
            else if (rigidMotor && rigidMotor.rigid)
            {
                rigidMotor.rigid.velocity = velocity;
            }
            else
            {
                // No motor to drive, so there is nothing to pull.
                Finish();
            }
        }

        private void Finish()
        {
            // brief drop of built-up speed so the victim lands with the stun rather than skating on
            if (motor) motor.velocity *= 0.15f;
            else if (rigidMotor && rigidMotor.rigid) rigidMotor.rigid.velocity *= 0.15f;
            if (victim && victim.healthComponent && victim.healthComponent.alive && stunSeconds > 0f)
            {
                SetStateOnHurt.SetStunOnObject(victim.gameObject, stunSeconds);
            }
            // Removes only this component; the victim stays.
            Destroy(this);
        }
    }

    /// <summary>
    /// Reclamation Harpoon target validation and heavy classification. Champion, boss, large-hull,
    /// ungrabbable, unmovable, motorless or high-mass enemies are judged by the configured heavy rules.
    /// </summary>
    public static class HarpoonTargeting
    {
        public static bool IsValidTarget(CharacterBody b)
        {
            // Masterless bodies and projectile bodies are passed through so the rules can reject
            // them.
            return b && EvolutionRules.IsSalvageableVictim(
                b.master, b.GetComponent<RoR2.Projectile.ProjectileController>(), b.name);
        }

        /// <summary>True when the configured heavy rules see this body as a heavy target.</summary>
        public static bool IsHeavy(CharacterBody b, HarpoonSettings s, out string why)
        {
            CharacterMotor motor = b.characterMotor;
            RigidbodyMotor rb = b.GetComponent<RigidbodyMotor>();
            bool hasMotor = motor || (rb && rb.rigid);
            // Mass 0 when there is no motor; the no-motor flag is passed separately.
            float mass = motor ? motor.mass : rb && rb.rigid ? rb.rigid.mass : 0f;
            bool largeHull = b.hullClassification != HullClassification.Human;
            bool ungrabbable = (b.bodyFlags & CharacterBody.BodyFlags.Ungrabbable) != 0;
            bool unmovable = (b.bodyFlags & CharacterBody.BodyFlags.Unmovable) != 0;
            bool heavy = CombatRules.IsHeavy(b.isChampion, b.isBoss, ungrabbable, unmovable,
                hasMotor, largeHull, mass, s.largeHullIsHeavy, s.heavyMassThreshold);
            why = $"hull={b.hullClassification} mass={mass:0} champion={b.isChampion} boss={b.isBoss}"
                  + (ungrabbable ? " Ungrabbable" : "") + (unmovable ? " Unmovable" : "") + (hasMotor ? "" : " no-motor");
            return heavy;
        }
    }
}
