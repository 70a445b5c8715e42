/*
 * Moves an upgrade choice, a tier byte and an option byte, through the entity state machine. The
 * state serializes both bytes so a copy of the state can exist on the server. There OnEnter hands
 * them to the body's SalvagerEvolutionNetworker. The authority leaves for the main state right
 * away, so the state lasts one entry.
 */
using EntityStates;
using SalvagerMod.Network;
using UnityEngine.Networking;

namespace SalvagerMod.Survivors.Salvager.SkillStates
{
    /// <summary>Asks the server to apply a chosen upgrade; the tier and option travel
    /// with the state.</summary>
    public class RequestUpgradeState : EntityState
    {
        private byte tier;
        private byte option;

        /// <summary>
        /// Used when the state is built without arguments, as on a receiving peer; OnDeserialize
        /// then fills tier and option.
        /// </summary>
        public RequestUpgradeState() { }

        public RequestUpgradeState(byte tier, byte option)
        {
            this.tier = tier;
            this.option = option;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // Only the server applies the request. Without a networker component the request is
            // dropped silently.
            if (NetworkServer.active)
            {
                var net = GetComponent<SalvagerEvolutionNetworker>();
                if (net) net.ServerHandleUpgradeRequest(tier, option);
            }

            if (isAuthority) outer.SetNextStateToMain();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Write order must match OnDeserialize: tier then option, one byte each.
            writer.Write(tier);
            writer.Write(option);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            tier = reader.ReadByte();
            option = reader.ReadByte();
        }

        /// <summary>
        /// Any other state may interrupt this one.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }
}
