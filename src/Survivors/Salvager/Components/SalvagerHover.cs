using RoR2;
using SalvagerMod.Progression;
using UnityEngine;

namespace SalvagerMod.Survivors.Salvager.Components
{
    // A short extra hover while Jump is held and you're falling. Not flight —
    // never rising, never while grounded, and it clamps your fall to a glide
    // instead of pulling you up.
    //
    // The vertical transition lives in SalvagerMod.Progression.AbilityRules.
    public class SalvagerHover : MonoBehaviour
    {
        public bool hovering { get; private set; }

        private CharacterBody body;
        private CharacterMotor motor;
        private InputBankTest input;
        private float fxTimer;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            motor = GetComponent<CharacterMotor>();
            input = GetComponent<InputBankTest>();
        }

        private void FixedUpdate()
        {
            if (!body || !motor || !input) return;

            var s = SalvagerConfig.Abilities;
            bool jumpHeld = input.jump.down;

            // Visual state is the same predicate every tick, on every machine.
            float vy = motor.velocity.y;
            // Hovering starts within 0.5 m/s of the glide speed, so falls already slower than the
            // clamp count as not hovering.
            hovering = s.hoverEnabled && jumpHeld && !motor.isGrounded && vy <= -s.hoverMaxFallSpeed + 0.5f;

            // Authority applies the slower fall; the decision is in AbilityRules.
            if (body.hasEffectiveAuthority)
            {
                float nextVy = AbilityRules.HoverVerticalSpeed(vy, jumpHeld, motor.isGrounded, s);
                // Velocity is written back only when the rule changes it, so a non-hovering tick
                // leaves the motor untouched.
                if (nextVy != vy)
                    motor.velocity = new Vector3(motor.velocity.x, nextVy, motor.velocity.z);
            }

            if (!hovering) return;

            // Visible exhaust flare, same effect Commando's dodge uses, rate-limited.
            fxTimer -= Time.fixedDeltaTime;
            if (fxTimer > 0f) return;
            // At most one pair of flares every 0.18 s, about 5.5 per second.
            fxTimer = 0.18f;

            Flare();
        }

        private void Flare()
        {
            var prefab = EntityStates.Commando.DodgeState.jetEffect;
            var mlocator = body.modelLocator;
            var childLocator = mlocator && mlocator.modelTransform ? mlocator.modelTransform.GetComponent<ChildLocator>() : null;
            if (!prefab || !childLocator) return;

            bool pooled = EffectManager.ShouldUsePooledEffect(prefab);
            foreach (var childName in new[] { "LeftJet", "RightJet" })
            {
                var t = childLocator.FindChild(childName);
                if (!t) continue;
                // Pooled effects must come from the effect pool. Others are instantiated as
                // children of the jet transform.
                if (pooled) EffectManager.GetAndActivatePooledEffect(prefab, t, true);
                else Instantiate(prefab, t);
            }
        }
    }
}
