// Stand-in for the game's entity-state machines (the game can't be had here): EntityStateMachine, run by the stand-in loop, and NetworkStateMachine.
using System;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // Runs one EntityState at a time on its object: "Body", "Weapon", ... by customName. At Start it enters the initial
    // state (else the main one); each FixedUpdate it enters the queued next state, then runs the state's FixedUpdate; each
    // Update runs the state's Update.
    // In this one-process host a state set on the authority is the same instance that the server runs: nothing goes
    // through OnSerialize/OnDeserialize, and the fields it was built with are the ones it carries.
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        [field: NonSerialized] public EntityState state { get; private set; }
        [NonSerialized] public EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        // Queues the state for the machine's next FixedUpdate; a later call before then replaces it.
        public void SetNextState(EntityState newNextState)
        {
            if (newNextState != null) newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(NewState(mainStateType));

        // A state can be interrupted at or above its minimum priority; the state that counts is the one that will run
        // next: the queued one, else the current one.
        internal bool CanInterruptState(InterruptPriority interruptPriority)
        {
            var pending = nextState ?? state;
            return pending == null || pending.GetMinimumInterruptPriority() <= interruptPriority;
        }

        // Queues the state if the state that will run next allows that priority.
        public void SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (CanInterruptState(interruptPriority)) SetNextState(newNextState);
        }

        // Leaves the current state and enters the new one at once.
        public void SetState(EntityState newState)
        {
            nextState = null;
            if (newState != null) newState.outer = this;
            if (state != null) Guard(state.OnExit);
            state = newState;
            if (state != null) Guard(state.OnEnter);
        }

        private void Start()
        {
            if (state != null) return;
            SetState(NewState(initialStateType.stateType != null ? initialStateType : mainStateType));
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update() => state?.Update();

        // The state leaves with its machine, so what it added to the body (penalties, effects) goes too.
        private void OnDestroy()
        {
            var old = state;
            state = null;
            nextState = null;
            if (old != null) Guard(old.OnExit);
        }

        // A state's OnEnter/OnExit that throws is logged, and the machine goes on.
        private static void Guard(Action step)
        {
            try { step(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        internal static EntityState NewState(SerializableEntityStateType type)
        {
            var t = type.stateType;
            return t != null && typeof(EntityState).IsAssignableFrom(t) && !t.IsAbstract ? (EntityState)Activator.CreateInstance(t) : new Idle();
        }
    }

    // Carries the body's state machines over the network; with one process there is no wire, so it only lists them.
    public class NetworkStateMachine : NetworkBehaviour
    {
        public EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }
}
