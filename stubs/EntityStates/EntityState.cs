// Stand-in for the game's EntityStates base states (the game can't be had here): the state API that skills and machines run.
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace EntityStates
{
    public enum InterruptPriority
    {
        Any = 0,
        Skill = 1,
        PrioritySkill = 2,
        Death = 3,
    }

    // A state type kept on machines, skill defs and death behaviours; it survives Instantiate (the Cloner copies Type values).
    public struct SerializableEntityStateType
    {
        private Type type;

        public SerializableEntityStateType(Type stateType) { type = stateType; }

        public Type stateType
        {
            get => type;
            set => type = value;
        }
    }

    // A state runs on one EntityStateMachine (outer) and reads the components of that machine's object.
    public class EntityState
    {
        public EntityStateMachine outer;

        protected float fixedAge;
        protected float age;

        protected GameObject gameObject => outer ? outer.gameObject : null;
        protected Transform transform => outer ? outer.transform : null;
        protected CharacterBody characterBody => Find<CharacterBody>();
        protected CharacterMotor characterMotor => Find<CharacterMotor>();
        protected InputBankTest inputBank => Find<InputBankTest>();
        protected SkillLocator skillLocator => Find<SkillLocator>();
        protected TeamComponent teamComponent => Find<TeamComponent>();
        protected HealthComponent healthComponent => Find<HealthComponent>();
        protected ModelLocator modelLocator => Find<ModelLocator>();

        // A state has authority where its body (else its object) does.
        protected bool isAuthority
        {
            get
            {
                var body = characterBody;
                if (body) return body.hasEffectiveAuthority;
                var identity = Find<NetworkIdentity>();
                return identity ? identity.hasAuthority : NetworkServer.active;
            }
        }

        private T Find<T>() where T : Component => outer ? outer.GetComponent<T>() : null;

        public virtual void OnEnter() { }

        public virtual void OnExit() { }

        public virtual void FixedUpdate() { fixedAge += GetDeltaTime(); }

        public virtual void Update() { age += Time.deltaTime; }

        public virtual void OnSerialize(NetworkWriter writer) { }

        public virtual void OnDeserialize(NetworkReader reader) { }

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;

        protected float GetDeltaTime() => Time.deltaTime;

        protected T GetComponent<T>() where T : Component => Find<T>();

        private Transform GetModelTransform()
        {
            var locator = modelLocator;
            return locator ? locator.modelTransform : null;
        }

        protected ChildLocator GetModelChildLocator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<ChildLocator>() : null;
        }

        protected Transform FindModelChild(string childName)
        {
            var locator = GetModelChildLocator();
            return locator ? locator.FindChild(childName) : null;
        }

        // Animation is a pure effect: nothing plays.
        protected void PlayAnimation(string layerName, string animationStateName) { }

        protected static void Destroy(Object obj) => Object.Destroy(obj);
    }

    public class BaseState : EntityState
    {
        protected float attackSpeedStat = 1f;
        protected float damageStat;
        protected float critStat;
        protected float moveSpeedStat;

        // The stats are read once, on entry, as the skills expect.
        public override void OnEnter()
        {
            base.OnEnter();
            var body = characterBody;
            if (!body) return;
            attackSpeedStat = body.attackSpeed;
            damageStat = body.damage;
            critStat = body.crit;
            moveSpeedStat = body.moveSpeed;
        }

        protected Ray GetAimRay()
        {
            var bank = inputBank;
            if (bank) return new Ray(bank.aimOrigin, bank.aimDirection);
            return new Ray(transform.position, transform.forward);
        }

        // A crit with the chance read on entry (critStat, in percent).
        protected bool RollCrit() => UnityEngine.Random.value * 100f < critStat;

        // Aim mode turns the model toward the aim: a pure effect here.
        protected void StartAimMode(float duration = 2f, bool snap = false) { }

        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false) { }

        // Recoil moves the camera: a pure effect here.
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }
    }

    public class BaseSkillState : BaseState
    {
        // The skill slot that started this state (set by GenericSkill when it activates it).
        public GenericSkill activatorSkillSlot;

        // True while the button of the skill slot that started this state is held.
        protected bool IsKeyDownAuthority()
        {
            var locator = skillLocator;
            var bank = inputBank;
            if (!activatorSkillSlot || !locator || !bank) return false;
            switch (locator.FindSkillSlot(activatorSkillSlot))
            {
                case SkillSlot.Primary: return bank.skill1.down;
                case SkillSlot.Secondary: return bank.skill2.down;
                case SkillSlot.Utility: return bank.skill3.down;
                case SkillSlot.Special: return bank.skill4.down;
                default: return false;
            }
        }
    }

    public class BaseCharacterMain : BaseState
    {
    }

    // The "Body" machine's main state: each fixed step on the authority it reads the input bank to move, sprint, turn,
    // jump and run the skills.
    public class GenericCharacterMain : BaseCharacterMain
    {
        // The stand-in's jump: the upward speed that a jump gives, about 5 m high (the stand-in body has no jump-power stat).
        private const float jumpSpeed = 10f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            var bank = inputBank;
            if (!isAuthority || !bank) return;

            Vector3 move = new Vector3(bank.moveVector.x, 0f, bank.moveVector.z);
            bool moving = move.sqrMagnitude > 1e-4f;
            var motor = characterMotor;
            if (motor) motor.moveDirection = move;

            // The body faces where it moves, else where it aims.
            var direction = GetComponent<CharacterDirection>();
            if (direction) direction.moveVector = moving ? move : new Vector3(bank.aimDirection.x, 0f, bank.aimDirection.z);

            // A press of sprint sprints until the body stops (or a skill cancels it).
            var body = characterBody;
            if (body)
            {
                if (bank.sprint.justPressed) body.isSprinting = true;
                if (!moving) body.isSprinting = false;
            }

            ProcessJump();

            var locator = skillLocator;
            if (!locator) return;
            RunSkill(locator.primary, bank.skill1);
            RunSkill(locator.secondary, bank.skill2);
            RunSkill(locator.utility, bank.skill3);
            RunSkill(locator.special, bank.skill4);
        }

        // A skill runs while its button is down, or on the press if its def wants a key press.
        private static void RunSkill(GenericSkill skill, InputBankTest.ButtonState button)
        {
            var def = skill ? skill.skillDef : null;
            if (!def) return;
            if (def.mustKeyPress ? button.justPressed : button.down) skill.ExecuteIfReady();
        }

        // A press of jump while the body has jumps left (baseJumpCount, reset on the ground) sets the upward speed.
        public virtual void ProcessJump()
        {
            var motor = characterMotor;
            var bank = inputBank;
            if (!motor || !bank || !bank.jump.justPressed) return;
            var body = characterBody;
            if (motor.jumpCount >= (body ? body.baseJumpCount : 1)) return;
            motor.jumpCount++;
            if (motor.Motor) motor.Motor.ForceUnground();
            motor.velocity = new Vector3(motor.velocity.x, jumpSpeed, motor.velocity.z);
        }
    }

    public class GenericCharacterDeath : BaseState
    {
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }

    // The body appearing at the teleporter: the stand-in shows nothing of it, so the body is played from its first fixed
    // step (the machine's main state then runs from the next one).
    public class SpawnTeleporterState : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority) outer.SetNextStateToMain();
        }
    }

    // Does nothing: the state of a machine with nothing to run.
    public class Idle : EntityState
    {
    }
}
