using EntityStates;
using EntityStates.GolemMonster;
using RoR2;
using SalvagerMod.Art;
using SalvagerMod.Combat;
using SalvagerMod.Progression;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Survivors.Salvager.SkillStates.Harpoon
{
    /// <summary>
    /// The body reels toward an anchor. The authority drives velocity; release, jump, arrival, a
    /// stall, the tether cap or another movement tool ends the ride.
    /// </summary>
    public class ReclamationHarpoonGrapple : BaseSkillState
    {
        private Vector3 anchor;
        private HarpoonCable cable;
        private Transform muzzle;
        private EntityStateMachine bodyMachine;
        /// <summary>
        /// Non-authority machines never build this; FixedUpdate returns before using it there.
        /// </summary>
        private GrappleReelInput input;   // authority-only: holds grounded pull + in-air brake
        private float stallTimer;         // throttles the stall probe to a few ticks a second
        private Vector3 stallCheckPosition;
        private float peakSpeed;          // logging only: fastest the body got during the ride
        private float attachDistance;     // logging only: tether length on entry

        public ReclamationHarpoonGrapple() { }

        public ReclamationHarpoonGrapple(Vector3 anchor)
        {
            this.anchor = anchor;
        }

        public override void OnEnter()
        {
            base.OnEnter();

            ChildLocator locator = GetModelChildLocator();
            muzzle = locator ? locator.FindChild("MuzzleLeft") : null;
            cable = new HarpoonCable();

            bodyMachine = EntityStateMachine.FindByCustomName(gameObject, "Body");

            if (isAuthority)
            {
                // The distance is measured on entry and used both in logging and in the reel
                // velocity curve.
                attachDistance = characterBody ? Vector3.Distance(characterBody.corePosition, anchor) : 0f;

                // The pull follows the held bind for as long as it is held: release stops the
                // movement itself, not just the cable.
                bool held = inputBank && inputBank.skill2.down;
                input = new GrappleReelInput(held, SalvagerConfig.Harpoon.grappleClickPullSeconds);

                // Only when the bind is held on entry is the body lifted off, so a grounded motor
                // cannot pin it in place.
                if (input.Reeling && characterMotor && characterMotor.Motor)
                    characterMotor.Motor.ForceUnground();   // lift off so the reel can pull
            }

            stallCheckPosition = transform.position;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!isAuthority) return;

            HarpoonSettings s = SalvagerConfig.Harpoon;
            float dt = Time.fixedDeltaTime;

            // Fallback when the input tracker was not built on entry.
            if (input == null) input = new GrappleReelInput(false, 0f);

            bool held = inputBank && inputBank.skill2.down;
            GrappleInputEvent inputEvent = input.Step(held, dt);

            Vector3 toAnchor = anchor - characterBody.corePosition;
            float distance = toAnchor.magnitude;

            // Detach tests, in the order the player would meet them.
            string detach = null;
            // Detach reasons are checked in priority order; the first match wins and names the log
            // entry.
            if (!characterMotor) detach = "no motor";
            else if (inputEvent == GrappleInputEvent.Released) detach = "released";
            else if (inputEvent == GrappleInputEvent.AutoPullEnded) detach = "click pull done";
            else if (inputBank && inputBank.jump.justPressed) detach = "jump";
            else
            {
                // Utility power (Scrap Thrusters / Piston Leap) detaches: two movement tools
                // fighting each other is not a way to play.
                if (bodyMachine && (bodyMachine.state is ScrapThrusters || bodyMachine.state is PistonLeap))
                    detach = "utility";
                else if (fixedAge >= s.grappleMaxTetherSeconds) detach = "max tether";
                else if (distance <= s.grappleArriveDistance) detach = "arrived";
            }

            // Stall: the tether is pulling us but the body is going nowhere (a wall is stopping us).
            // Throttled, and measured against where we were three tenths of a second ago.
            stallTimer += dt;
            // The probe runs every 0.3 s and is skipped during the first 0.3 s, so the initial
            // lift-off is not mistaken for a stall.
            if (stallTimer >= 0.30f)
            {
                if (detach == null && fixedAge > 0.3f)
                {
                    Vector3 moved = transform.position - stallCheckPosition;
                    // 0.0625 is 0.25 squared, so moving less than 0.25 m in 0.3 s counts as
                    // stalled.
                    if (moved.sqrMagnitude < 0.0625f) detach = "stalled";   // < 0.25 m
                }

                stallTimer = 0f;
                stallCheckPosition = transform.position;
            }

            if (detach != null)
            {
                // Jumping off the line adds an upward slingshot on top of any upward speed.
                if (detach == "jump" && characterMotor)
                {
                    Vector3 v = characterMotor.velocity;
                    characterMotor.velocity = new Vector3(
                        v.x, Mathf.Max(v.y, 0f) + SalvagerConfig.Abilities.grappleSlingshotUp, v.z);
                }

                if (SalvagerPlugin.VerboseLogging.Value)
                    Log.Debug($"[Salvager] grapple detached ({detach}) after {fixedAge:0.00}s, speed {(characterMotor ? characterMotor.velocity.magnitude : 0f):0.0} m/s " +
                              $"(peak {peakSpeed:0.0}), attached at {attachDistance:0.0} m, now {distance:0.0} m, " +
                              $"auto-reel {input.AutoPulledSeconds:0.00}s, reel presses {input.ReelPresses}");

                outer.SetNextStateToMain();
                return;
            }

            // The reel: velocity toward the anchor with sideways damping and gravity compensation.
            Vector3 v0 = characterMotor.velocity;
            float ux = v0.x, uy = v0.y, uz = v0.z;
            // With gravity -9.81, a 0.02 s tick and compensation 1, this adds back about 0.196 m/s
            // each tick.
            float gravityCompensation = -Physics.gravity.y * dt *
                                        s.grappleGravityCompensation;
            CombatRules.ReelVelocity(
                ref ux,
                ref uy,
                ref uz,
                toAnchor.x,
                toAnchor.y,
                toAnchor.z,
                attachDistance,
                s.grappleArriveDistance,
                s.grappleReelSpeed,
                s.grappleReelCloseBoost,
                s.grappleReelAcceleration,
                s.grappleMaxSpeed,
                s.grappleSidewaysDamping,
                gravityCompensation,
                dt);

            // Anchors less than 0.5 m above the body do not unground it, so near-level pulls keep
            // ground contact.
            if (characterMotor.isGrounded && toAnchor.y > 0.5f &&
                characterMotor.Motor)
            {
                // The anchor is above: leave the ground so the reel can lift the body.
                characterMotor.Motor.ForceUnground();
            }

            characterMotor.velocity = new Vector3(ux, uy, uz);

            peakSpeed = Mathf.Max(peakSpeed, characterMotor.velocity.magnitude);
        }

        public override void Update()
        {
            base.Update();

            if (cable == null || !characterBody) return;

            // Every machine draws its own cable from the muzzle to the anchor.
            Vector3 muzzlePos = muzzle ? muzzle.position : characterBody.corePosition;
            cable.Update(muzzlePos, anchor, characterBody.HasBuff(SalvagerBuffs.overdriveBuff));
        }

        public override void OnExit()
        {
            if (cable != null) cable.Destroy();
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(anchor);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            anchor = reader.ReadVector3();
        }

        /// <summary>
        /// This state can only be interrupted by PrioritySkill or higher, a stricter threshold than
        /// the other skills' Skill level.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }
}
