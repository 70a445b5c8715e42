/*
 * Runs the latched phase of the harpoon for a victim object that is handed in through the
 * constructor and sent to other machines by OnSerialize. On entry the server checks that the
 * target is alive, valid, hostile and in range with slack, then marks it and starts a pull if it
 * is light; heavy targets are not moved. The authority's FixedUpdate grants a late kill refund,
 * decides once whether to reel the player toward a heavy target while M2 is held, and ends the
 * state on timeout, death, a finished heavy latch or arrival. Update redraws the cable each frame,
 * and OnExit destroys it.
 */
using EntityStates;
using RoR2;
using SalvagerMod.Combat;
using SalvagerMod.Progression;
using SalvagerMod.Art;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Survivors.Salvager.SkillStates.Harpoon
{
    // The actual M2 capability. The client predicts the cable; the server owns the pull.
    public class ReclamationHarpoonLatch : BaseSkillState
    {
        private GameObject victimObject;
        private CharacterBody victim;
        private HarpoonCable cable;
        private Transform muzzle;
        /// <summary>
        /// selfPullDecided makes the hold check run once; selfPulling is true while the player is
        /// reeled, and selfPullTravelled adds up the distance moved each tick, measured from
        /// lastPosition.
        /// </summary>
        private bool selfPullDecided;
        private bool selfPulling;
        private float selfPullTravelled;
        private Vector3 lastPosition;
        private float duration;

        // Hit-confirmation gate for the kill refund: the confirming hit can arrive after
        // the hit itself, so the refund check stays alive briefly.
        private bool hadVictim;
        private bool refundChecked;
        /// <summary>
        /// True when a victim object was passed to the constructor; hadVictim falls back on it when
        /// the body lookup finds nothing.
        /// </summary>
        private readonly bool hitConfirmed;

        public ReclamationHarpoonLatch() { }

        public ReclamationHarpoonLatch(GameObject victimObject)
        {
            this.victimObject = victimObject;
            this.hitConfirmed = victimObject;
        }

        public override void OnEnter()
        {
            base.OnEnter();

            var cfg = SalvagerConfig.Harpoon;
            victim = victimObject ? victimObject.GetComponent<CharacterBody>() : null;
            hadVictim = victim || hitConfirmed;
            // The state lasts the longer of the light-pull limit and the hold check plus the time
            // to reel the full self-pull distance, plus 0.1 s. For example, 1.5 s, 0.25 s, 20 m
            // and 40 m/s give max(1.5, 0.75) + 0.1 = 1.6 s. The speed is floored at 1 so the
            // division stays finite.
            duration = Mathf.Max(cfg.lightPullMaxSeconds,
                                 cfg.heavySelfPullHoldCheckSeconds + cfg.heavySelfPullMaxMeters / Mathf.Max(1f, cfg.heavySelfPullSpeed)) + 0.1f;

            // Cable drawn from the muzzle.
            var childLocator = GetModelChildLocator();
            muzzle = childLocator ? childLocator.FindChild("MuzzleLeft") : null;

            cable = new HarpoonCable();

            // Only the server marks and moves the target; other machines only draw the cable.
            if (NetworkServer.active)
                ServerApply(cfg);

            // Seeds the distance measurement so that the first tick counts travel from here.
            lastPosition = transform.position;
        }

        private static bool IsHeavy(CharacterBody b) =>
            HarpoonTargeting.IsHeavy(b, SalvagerConfig.Harpoon, out _);

        private void ServerApply(HarpoonSettings s)
        {
            if (!victim || !victim.healthComponent || !victim.healthComponent.alive)
            {
                Log.Debug("[Salvager] latch rejected: target missing or dead");
                return;
            }
            if (!HarpoonTargeting.IsValidTarget(victim))
            {
                Log.Warning("[Salvager] latch rejected: " + victim.name + " is not a valid harpoon target");
                return;
            }

            // Without a team component the player team is assumed, and a victim without one is
            // rejected.
            var myTeam = teamComponent ? teamComponent.teamIndex : TeamIndex.Player;
            if (!(victim.teamComponent && victim.teamComponent.teamIndex != myTeam))
            {
                Log.Warning("[Salvager] latch rejected: target not hostile");
                return;
            }

            // Range gets 12 m of slack over the configured value, so 40 m allows 52 m. The
            // comparison uses squared lengths, which avoids a square root.
            float allow = s.rangeMeters + 12f;
            if ((victim.corePosition - characterBody.corePosition).sqrMagnitude > allow * allow)
            {
                Log.Warning("[Salvager] latch rejected: target out of range for " + characterBody.name);
                return;
            }

            ReclamationMarks.ServerApplyMark(victim, characterBody);

            bool heavy = HarpoonTargeting.IsHeavy(victim, s, out var cls);
            if (!heavy)
                HarpoonPullController.Begin(victim, characterBody, s);

            Log.Info("[Salvager] harpoon latched " + victim.name + ": " +
                     (heavy ? "HEAVY -> not moved" : "LIGHT -> pulled to " + s.lightPullStopDistance.ToString() + " m") +
                     " (" + cls + ")");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Refund, self-pull and exit logic all run only where this body has authority.
            if (!isAuthority) return;

            var s = SalvagerConfig.Harpoon;

            // Late kill confirmation: if our hit didn't kill synchronously (the hit and
            // its kill confirmation can land on opposite fixed updates), the target is
            // dead shortly after. Award the refund once it is, before the latch ends.
            if (!refundChecked && hadVictim && fixedAge <= 0.8f &&
                (!victim || !victim.healthComponent || !victim.healthComponent.alive))
            {
                refundChecked = true;
                var sec = skillLocator ? skillLocator.secondary : null;
                // The refund is a fraction of the cooldown, so 6 s × 0.5 gives 3 s back. It is
                // checked at most once and only within the first 0.8 s.
                float refund = s.cooldownSeconds * SalvagerConfig.Abilities.harpoonKillRefund;
                if (sec && refund > 0f)
                {
                    sec.RunRecharge(refund);
                    Log.Debug($"[Salvager] harpoon kill: cooldown -{refund:0.0} s");
                }
            }

            if (!selfPullDecided && fixedAge >= s.heavySelfPullHoldCheckSeconds)
            {
                selfPullDecided = true;
                // Self-pull needs a heavy target that is still present, M2 still held at check
                // time and a positive distance cap; otherwise it stays off for the rest of the
                // state.
                selfPulling = victim && IsHeavy(victim) && inputBank && inputBank.skill2.down && s.heavySelfPullMaxMeters > 0f;

                if (selfPulling && characterMotor && characterMotor.Motor)
                    characterMotor.Motor.ForceUnground();

                if (selfPulling)
                    Log.Info($"[Salvager] heavy target + M2 held: reeling self toward {victim.name} (max {s.heavySelfPullMaxMeters} m)");
            }

            if (selfPulling)
            {
                selfPullTravelled += (transform.position - lastPosition).magnitude;

                // Reeling stops when the target is gone, the travelled distance reaches the cap,
                // or Jump is pressed.
                bool stop = !victim || !characterMotor ||
                            selfPullTravelled >= s.heavySelfPullMaxMeters ||
                            (inputBank && inputBank.jump.justPressed);

                if (!stop)
                {
                    var to = victim.corePosition - characterBody.corePosition;
                    float d = to.magnitude;
                    // Per-tick step toward the relinquish line (see CombatRules.PullStepSpeed).
                    float step = CombatRules.PullStepSpeed(d, 3.5f, s.heavySelfPullSpeed, Time.fixedDeltaTime);
                    // A step of under 1 cm means the player has reached the 3.5 m stop distance;
                    // the step closes the gap exactly, so the player lands on it, never inside.
                    if (step * Time.fixedDeltaTime < 0.01f)
                        stop = true;
                    else
                        characterMotor.velocity = (to / d) * step;
                }

                if (stop)
                {
                    selfPulling = false;
                    // Halving on stop leaves some momentum instead of the full reel speed.
                    if (characterMotor)
                        characterMotor.velocity *= 0.5f;
                }
            }

            // Updated every tick so that the next travelled-distance sample covers only one tick.
            lastPosition = transform.position;

            bool timeout = fixedAge >= duration;

            // Shortcut exits. They must not run during an active self-pull.
            if (!timeout && !selfPulling && fixedAge >= 0.35f)
            {
                // Arrival counts within 1.5 m beyond the light stop distance, so a 4 m stop ends
                // the state at 5.5 m. A heavy target ends it once the hold check has passed
                // without an active reel.
                if (!victim || !victim.healthComponent || !victim.healthComponent.alive)
                    timeout = true;      // killed or gone
                else if (selfPullDecided && IsHeavy(victim))
                    timeout = true;      // heavy: we moved, not them
                else if ((victim.corePosition - characterBody.corePosition).sqrMagnitude <=
                         Mathf.Pow(s.lightPullStopDistance + 1.5f, 2f))
                    timeout = true;      // arrived
            }

            // A timeout never cuts off an active self-pull, so the state can outlast duration
            // until the reel stops.
            if (timeout && !selfPulling)
                outer.SetNextStateToMain();
        }

        public override void Update()
        {
            base.Update();
            if (cable == null) return;

            // With no muzzle child the cable starts at the body's core; with no victim it shrinks
            // to a single point.
            Vector3 start = muzzle ? muzzle.position : characterBody.corePosition;
            Vector3 end = victim ? victim.corePosition : start;
            cable.Update(start, end, characterBody && characterBody.HasBuff(SalvagerBuffs.overdriveBuff));
        }

        public override void OnExit()
        {
            if (cable != null) cable.Destroy();
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Only the victim object is written; receivers look up the body again in OnEnter,
            // while hitConfirmed is set only by the constructor.
            writer.Write(victimObject);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            victimObject = reader.ReadGameObject();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
