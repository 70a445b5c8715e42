// Stand-in for the game's entity-state machines (the game can't be had here): EntityStateMachine and NetworkStateMachine.
using System;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // Runs one EntityState at a time on its object: "Body", "Weapon", ... by customName.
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

        // Stand-in: only queues the state; the machine's step that enters it comes later.
        public void SetNextState(EntityState newNextState)
        {
            if (newNextState != null) newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(NewState(mainStateType));

        // Queues the state if the current one allows that priority.
        public void SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (state == null || state.GetMinimumInterruptPriority() <= interruptPriority) SetNextState(newNextState);
        }

        // Leaves the current state and enters the new one at once.
        public void SetState(EntityState newState)
        {
            nextState = null;
            if (newState != null) newState.outer = this;
            state?.OnExit();
            state = newState;
            state?.OnEnter();
        }

        internal static EntityState NewState(SerializableEntityStateType type)
        {
            var t = type.stateType;
            return t != null && typeof(EntityState).IsAssignableFrom(t) && !t.IsAbstract ? (EntityState)Activator.CreateInstance(t) : new Idle();
        }
    }

    // Carries the body's state machines over the network.
    public class NetworkStateMachine : NetworkBehaviour
    {
        public EntityStateMachine[] stateMachines = Array.Empty<EntityStateMachine>();
    }
}
