// Stand-in for the game's movement and input components (the game can't be had here): InputBankTest, CharacterDirection, CharacterMotor on the plane y = 0, RigidbodyMotor.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // What the body's controller wants this step: aim, movement and buttons. The player's bank is filled by StandIn.PlayerInput.
    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;

            public bool justPressed => down && !wasDown;

            // Called once per fixed step with the button's new state.
            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        // The stand-in's eye height above the feet, where the aim ray starts.
        private const float eyeHeight = 1.5f;

        public Vector3 aimDirection = Vector3.forward;
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;

        public Vector3 aimOrigin => transform.position + Vector3.up * eyeHeight;
    }

    // The way the body faces: turns toward moveVector (set by the main state) at a fixed rate and turns targetTransform with it.
    public class CharacterDirection : NetworkBehaviour
    {
        private const float turnSpeed = 720f;

        public Vector3 forward = Vector3.forward;
        public Transform targetTransform;

        [NonSerialized] internal Vector3 moveVector;

        private void Start()
        {
            Vector3 f = transform.forward;
            f.y = 0f;
            if (f.sqrMagnitude > 1e-6f) forward = f.normalized;
            Apply();
        }

        private void FixedUpdate()
        {
            Vector3 want = new Vector3(moveVector.x, 0f, moveVector.z);
            if (want.sqrMagnitude > 1e-6f)
            {
                Quaternion turned = Quaternion.RotateTowards(Quaternion.LookRotation(forward), Quaternion.LookRotation(want.normalized), turnSpeed * Time.deltaTime);
                forward = (turned * Vector3.forward).normalized;
            }
            Apply();
        }

        private void Apply()
        {
            if (targetTransform) targetTransform.rotation = Quaternion.LookRotation(forward);
        }
    }

    // Moves a walking body: each fixed step its own FixedUpdate adds gravity and walks the velocity toward moveDirection,
    // later behaviours and states may set the velocity, and after every FixedUpdate the velocity moves the body, which lands
    // on the ground plane y = 0 (the feet are transform.position).
    public class CharacterMotor : KinematicCharacterController.BaseCharacterController
    {
        public class WalkSpeedPenaltyModifier
        {
            public float penalty;
        }

        // The stand-in's acceleration toward the walk velocity, m/s² (scaled by airControl in the air).
        private const float acceleration = 80f;

        private static readonly List<CharacterMotor> live = new List<CharacterMotor>();

        static CharacterMotor() => StandIn.Loop.onFixedStep += MoveAll;

        public Vector3 velocity;
        public float airControl = 0.25f;
        public float mass = 100f;

        // Set each step by the main state from the input bank; length up to 1.
        [NonSerialized] internal Vector3 moveDirection;
        // Jumps made since the body last stood on the ground.
        [NonSerialized] internal int jumpCount;
        [NonSerialized] private bool airControlDisabled;
        [NonSerialized] internal readonly List<WalkSpeedPenaltyModifier> walkSpeedPenalties = new List<WalkSpeedPenaltyModifier>();

        public bool isGrounded => Motor && Motor.GroundingStatus.IsStableOnGround;

        // The body's move speed, less each penalty (0.1 = -10%).
        internal float walkSpeed
        {
            get
            {
                var body = GetComponent<CharacterBody>();
                float speed = body ? body.moveSpeed : 0f;
                foreach (var p in walkSpeedPenalties) speed *= Mathf.Max(0f, 1f - p.penalty);
                return speed;
            }
        }

        // The stand-in applies every force at once (alwaysApply changes nothing); an upward force lifts a grounded body.
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            velocity += force / mass;
            if (disableAirControlUntilCollision) airControlDisabled = true;
            if (force.y > 0f && isGrounded) Motor.ForceUnground();
        }

        public WalkSpeedPenaltyModifier AddWalkSpeedPenalty(float penalty)
        {
            var modifier = new WalkSpeedPenaltyModifier { penalty = penalty };
            walkSpeedPenalties.Add(modifier);
            return modifier;
        }

        public void RemoveWalkSpeedPenalty(WalkSpeedPenaltyModifier modifier) => walkSpeedPenalties.Remove(modifier);

        private void OnEnable()
        {
            if (!live.Contains(this)) live.Add(this);
        }

        private void OnDisable() => live.Remove(this);

        // The step's first half: the walk toward moveDirection × walkSpeed (full control on the ground, airControl in the air), gravity in the air.
        private void FixedUpdate()
        {
            float dt = Time.deltaTime;
            bool grounded = isGrounded;
            Vector3 target = new Vector3(moveDirection.x, 0f, moveDirection.z);
            if (target.sqrMagnitude > 1f) target.Normalize();
            target *= walkSpeed;
            float control = grounded ? 1f : airControlDisabled ? 0f : airControl;
            Vector3 horizontal = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), target, acceleration * control * dt);
            velocity = new Vector3(horizontal.x, velocity.y, horizontal.z);
            if (!grounded) velocity += Physics.gravity * dt;
        }

        // The step's second half, after every FixedUpdate: velocity into position, then grounding.
        private static void MoveAll()
        {
            float dt = Time.deltaTime;
            foreach (var motor in live.ToArray())
                if (motor && motor.isActiveAndEnabled) motor.Move(dt);
        }

        // Grounded when the feet reach y <= 0 and the body isn't moving up or forced off the ground; the feet never go below it.
        private void Move(float dt)
        {
            var kinematic = Motor;
            if (!kinematic) return;
            Vector3 position = transform.position + velocity * dt;
            if (kinematic.ungroundTime > 0f) kinematic.ungroundTime -= dt;
            bool grounded = false;
            if (position.y <= 0f && StandIn.PhysicsWorld.ground.enabled)
            {
                position.y = 0f;
                if (velocity.y < 0f) velocity.y = 0f;
                grounded = kinematic.ungroundTime <= 0f && velocity.y <= 0f;
            }
            transform.position = position;
            kinematic.GroundingStatus.IsStableOnGround = grounded;
            if (grounded)
            {
                jumpCount = 0;
                airControlDisabled = false;
            }
        }
    }

    // A flying body's motor: its Rigidbody, which the stand-in physics moves.
    public class RigidbodyMotor : MonoBehaviour
    {
        public Rigidbody rigid;

        private void Awake()
        {
            if (!rigid) rigid = GetComponent<Rigidbody>();
        }
    }
}
