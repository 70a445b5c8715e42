/*
 * Holds a body on the server: Begin records where its core is, where it should go and for how
 * long, and FixedUpdate moves it there each physics tick and keeps it still. Begin keeps one
 * component per body and removes any HarpoonPullController, so only one of the two moves the body
 * at a time. The component removes itself once the body dies or disappears, the server stops, or
 * the hold runs out.
 */
using RoR2;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;
using Log = SalvagerMod.Log;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// Moves a body's core to a point over an optional travel time, holds it there, then
    /// releases it. One per body; replaces any harpoon pull. Server only.
    /// </summary>
    public class RailPinController : MonoBehaviour
    {
        private CharacterBody body;
        private CharacterMotor motor;
        private RigidbodyMotor rigidMotor;
        private Vector3 startCore;
        private Vector3 targetCore;
        private Vector3 coreOffset;
        private float startTime, travel, endTime;

        /// <summary>Start (or replace) a pin: travel from here to targetCore, then hold for seconds.</summary>
        public static void Begin(CharacterBody body, Vector3 targetCore, float travel, float seconds)
        {
            // A hold of zero or fewer seconds starts nothing, even when a travel time is given.
            if (!NetworkServer.active || !body || seconds <= 0f) return;
            HarpoonPullController pull = body.GetComponent<HarpoonPullController>();
            if (pull) Destroy(pull);
            // Reusing the body's existing component means a second Begin overwrites the first
            // pin's fields rather than adding another controller.
            RailPinController controller = body.GetComponent<RailPinController>() ?? body.gameObject.AddComponent<RailPinController>();
            controller.body = body;
            controller.motor = body.characterMotor;
            controller.rigidMotor = body.GetComponent<RigidbodyMotor>();
            // The core-to-transform offset is measured once, so the core target can be turned into
            // a transform position on every tick.
            controller.coreOffset = body.corePosition - body.transform.position;
            controller.startCore = body.corePosition;
            controller.targetCore = targetCore;
            controller.startTime = Time.fixedTime;
            controller.travel = Mathf.Max(0f, travel);
            // Example: travel 0.12 and seconds 2 at fixedTime 10 give endTime 12.12.
            controller.endTime = Time.fixedTime + controller.travel + seconds;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive || Time.fixedTime > endTime)
            {
                Destroy(this);
                return;
            }

            // Example: with travel 0.12 and 0.06 s elapsed, t is 0.5 (halfway). With zero travel t
            // is 1 at once, so the body snaps to the target.
            float t = travel > 0f ? Mathf.Clamp01((Time.fixedTime - startTime) / travel) : 1f;
            Vector3 corePos = Vector3.Lerp(startCore, targetCore, t);
            Vector3 bodyPos = corePos - coreOffset;

            if (motor && motor.Motor)
            {
                motor.Motor.SetPosition(bodyPos);
                // Velocity is cleared every tick so motion built up while pinned cannot carry the
                // body off the point.
                motor.velocity = Vector3.zero;
            }
            else if (rigidMotor && rigidMotor.rigid)
            {
                rigidMotor.rigid.position = bodyPos;
                rigidMotor.rigid.velocity = Vector3.zero;
                rigidMotor.rigid.angularVelocity = Vector3.zero;
            }
            else
            {
                body.transform.position = bodyPos;
            }
        }
    }
}
