/*
 * Keeps a body's evolution progress and two shoulder slots consistent between the server and
 * clients through custom serialization guarded by two dirty bits. On the server it binds to the
 * master's SalvagerMasterProgress and retries every 0.5 s from FixedUpdate until the loadout plan
 * is locked. After that, every progress change pushes a snapshot. Both the server push and the
 * client read go through ApplySnapshot, which refreshes the mirror, marks the body's stats dirty
 * and raises onSnapshotChanged. A client with authority queues upgrade requests on the evolution
 * state machine, and ServerHandleUpgradeRequest on the server accepts or refuses them.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.Networking;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Network
{
    // Syncs the evolution progress and the shoulder tracking state to everyone.
    public class SalvagerEvolutionNetworker : NetworkBehaviour
    {
        /// <summary>
        /// Lists the instances enabled while the server is active; each leaves the list on disable
        /// or destroy.
        /// </summary>
        public static readonly List<SalvagerEvolutionNetworker> serverInstances = new List<SalvagerEvolutionNetworker>();

        private SalvagerMasterProgress serverProgress;
        private float bindRetryTimer;
        private bool loggedLockFailure;

        public int salvageTotal { get; private set; }
        public int reachedTier { get; private set; }
        /// <summary>
        /// Starts as a copy of the defaults, so replacing it never touches the shared array;
        /// snapshots swap in a new array.
        /// </summary>
        public int[] thresholds { get; private set; } = (int[])EvolutionSettings.DefaultThresholds.Clone();
        public bool hasSnapshot { get; private set; }
        public bool autoInstall { get; private set; } = true;

        // Choice and plan per tier (-1 when none).
        private readonly int[] choices = new int[] { -1, -1, -1, -1, -1 };
        /// <summary>
        /// These arrays are indexed by tier from 1 to EvolutionRules.MaxTier, and slot 0 is unused,
        /// so MaxTier must not exceed 4.
        /// </summary>
        private readonly int[] planned = new int[] { -1, -1, -1, -1, -1 };

        // Local mirror of the synced progress; drives the UI.
        public readonly EvolutionState mirror = new EvolutionState();

        /// <summary>
        /// The argument is the tier before the change, or -1 for the first snapshot.
        /// </summary>
        public event System.Action<int> onSnapshotChanged;
        public CharacterBody body { get; private set; }

        // Shoulder tracking state (server writes, every client reads).
        // target == null means the side tracks nothing.
        private readonly GameObject[] shoulderTarget = new GameObject[2];
        /// <summary>
        /// Holds ShoulderIdle, ShoulderTracking or ShoulderFiring for each side.
        /// </summary>
        private readonly byte[] shoulderState = new byte[2];
        /// <summary>
        /// Counts pulses per side and wraps from 255 to 0, so readers should watch for a change in
        /// the value rather than compare sizes.
        /// </summary>
        private readonly byte[] shoulderPulse = new byte[2];

        /// <summary>
        /// These two dirty bits make up the mask that OnSerialize writes and OnDeserialize reads.
        /// </summary>
        private const uint DirtyBitSnapshot = 1u << 0;
        private const uint DirtyBitShoulders = 1u << 1;

        public const byte ShoulderIdle = 0;
        public const byte ShoulderTracking = 1;
        public const byte ShoulderFiring = 2;

        /// <summary>
        /// Side must be 0 or 1, because these accessors do not check bounds.
        /// </summary>
        public GameObject GetShoulderTarget(int side) { return shoulderTarget[side]; }
        public byte GetShoulderState(int side) { return shoulderState[side]; }
        public byte GetShoulderPulse(int side) { return shoulderPulse[side]; }

        public void ServerSetShoulder(int side, GameObject target, byte state)
        {
            if (!NetworkServer.active || side < 0 || side > 1) return;
            // An unchanged target and state returns early, so no resend is triggered.
            if (shoulderTarget[side] == target && shoulderState[side] == state) return;

            shoulderTarget[side] = target;
            shoulderState[side] = state;
            SetDirtyBit(DirtyBitShoulders);
        }

        public void ServerPulseShoulder(int side)
        {
            if (!NetworkServer.active || side < 0 || side > 1) return;
            // Always dirties the shoulders, even when the target and state are the same, so each
            // pulse reaches clients.
            shoulderPulse[side]++;
            SetDirtyBit(DirtyBitShoulders);
        }

        /// <summary>
        /// The write order for each side (target, state, pulse) must match ReadShoulders exactly.
        /// </summary>
        private void WriteShoulders(NetworkWriter writer)
        {
            for (int i = 0; i < 2; i++)
            {
                writer.Write(shoulderTarget[i]);
                writer.Write(shoulderState[i]);
                writer.Write(shoulderPulse[i]);
            }
        }

        private void ReadShoulders(NetworkReader reader)
        {
            for (int i = 0; i < 2; i++)
            {
                shoulderTarget[i] = reader.ReadGameObject();
                shoulderState[i] = reader.ReadByte();
                shoulderPulse[i] = reader.ReadByte();
            }
        }

        // Chosen option for a tier (-1 if none).
        public int GetChoice(int tier) { return mirror.GetChoice(tier); }
        public int GetPlanned(int tier) { return mirror.GetPlanned(tier); }

        #region Unity
        protected void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        protected void OnEnable()
        {
            // Only server-side instances register; clients never appear in the list.
            if (NetworkServer.active && !serverInstances.Contains(this)) serverInstances.Add(this);
        }

        protected void OnDisable()
        {
            serverInstances.Remove(this);
        }

        protected void Start()
        {
            if (NetworkServer.active) TryBindServer();
        }

        protected void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            // Keep trying to bind + lock until the loadout is successfully read.
            if (serverProgress && serverProgress.state.PlanLocked) return;
            // The timer starts at 0, so the first server FixedUpdate tries immediately and later
            // attempts run at most every 0.5 s.
            bindRetryTimer -= Time.fixedDeltaTime;
            if (bindRetryTimer > 0f) return;
            bindRetryTimer = 0.5f;
            if (!serverProgress) { TryBindServer(); return; }
            TryLockLoadout();
        }

        private void TryBindServer()
        {
            // The early return on an existing binding keeps onChanged from being subscribed twice.
            if (serverProgress || !body || !body.master) return;
            serverProgress = SalvagerMasterProgress.GetOrCreate(body.master);
            if (!serverProgress) return;
            serverProgress.onChanged += PushFromServer;
            TryLockLoadout();
            // Pushes once right away so clients get a snapshot even before any progress change.
            PushFromServer();
        }

        // Read the evolution plan from the loadout and lock it. Retried from FixedUpdate
        // until the read succeeds.
        private void TryLockLoadout()
        {
            if (!serverProgress || serverProgress.state.PlanLocked) return;
            if (SalvagerEvolutionLoadout.TryReadPlan(body.master, body.bodyIndex, out var plan, out var reason))
            {
                // The string passed here names the master the plan came from.
                serverProgress.LockLoadout(plan, "loadout of '" + body.master.name + "'");
            }
            else if (!loggedLockFailure)
            {
                // The warning is logged only the first time a read fails, though retries continue.
                loggedLockFailure = true;
                Log.Warning("[Salvager] could not read the evolution loadout yet (" + reason + "); retrying every 0.5 s");
            }
        }

        protected void OnDestroy()
        {
            // Unsubscribes so the progress object keeps no reference to a destroyed networker.
            if (serverProgress) serverProgress.onChanged -= PushFromServer;
            serverInstances.Remove(this);
        }

        // Server-side accessors for the behavior.
        public SalvagerMasterProgress ServerProgress { get { return serverProgress; } }

        // Server: bank salvage and grant a barrier scaled by the awarded points.
        public void ServerAward(int points, string reason)
        {
            if (!NetworkServer.active) return;
            if (!serverProgress) TryBindServer();
            // Salvage is banked even if the body is dead or missing; only the barrier below needs
            // a living body and positive points.
            if (serverProgress) serverProgress.Award(points, reason);

            var health = body ? body.healthComponent : null;
            if (health && health.alive && points > 0)
            {
                // The barrier size comes from AbilityRules using the points, the body's full
                // combined health and the ability settings.
                float barrier = AbilityRules.BarrierForSalvage(points, health.fullCombinedHealth, SalvagerConfig.Abilities);
                if (barrier > 0f) health.AddBarrier(barrier);
            }
        }

        // Server: an upgrade request coming from this body.
        public ChoiceResult ServerHandleUpgradeRequest(int tier, int option)
        {
            // Callers off the server, or with no bound progress, get InvalidTier.
            if (!NetworkServer.active) return ChoiceResult.InvalidTier;
            if (!serverProgress) TryBindServer();
            if (!serverProgress) return ChoiceResult.InvalidTier;
            // With auto-install on, manual picks are refused so the server stays authoritative.
            if (serverProgress.AutoInstall)
            {
                Log.Warning("[Salvager] in-run upgrade request from body '" + name + "' refused: upgrades come from the pregame loadout");
                return ChoiceResult.ManualPickDisabled;
            }
            // The name passed here labels the request's source as this body.
            return serverProgress.TryChoose(tier, option, "body '" + name + "'");
        }

        // Server: write the progress into the synced fields.
        private void PushFromServer()
        {
            if (!NetworkServer.active || !serverProgress) return;
            var state = serverProgress.state;
            // Thresholds come from the current config rather than from the progress state.
            int[] newThresholds = SalvagerConfig.Evolution.tierThresholds;
            int[] newChoices = new int[5];
            int[] newPlanned = new int[5];
            for (int i = 1; i <= EvolutionRules.MaxTier; i++)
            {
                newChoices[i] = state.GetChoice(i);
                newPlanned[i] = state.GetPlanned(i);
            }
            // Applies on the server too, so the host's mirror, stats and event update the same way
            // as on clients.
            ApplySnapshot(state.SalvageTotal, state.ReachedTier, newThresholds, newChoices, newPlanned, serverProgress.AutoInstall);
            // The snapshot bit is set after ApplySnapshot, so the next serialization sends the new
            // values.
            SetDirtyBit(DirtyBitSnapshot);
        }
        #endregion

        // Client: queue an upgrade request on the owning client's evolution state machine.
        public bool RequestUpgrade(int tier, int option)
        {
            // Only the client with effective authority over the body may queue a request.
            if (!body || !body.hasEffectiveAuthority) return false;

            var machine = EntityStateMachine.FindByCustomName(gameObject, SalvagerSurvivor.EvolutionMachineName);
            if (!machine) return false;

            // Tier and option are cast to byte, so values outside 0–255 wrap.
            machine.SetNextState(new SalvagerMod.Survivors.Salvager.SkillStates.RequestUpgradeState((byte)tier, (byte)option));
            return true;
        }

        private void ApplySnapshot(int total, int tier, int[] newThresholds, int[] newChoices, int[] newPlanned, bool newAutoInstall)
        {
            int oldTier = hasSnapshot ? reachedTier : -1;
            salvageTotal = total;
            // The tier is clamped to 0..MaxTier, so a byte from the wire can never exceed the
            // valid range.
            reachedTier = Mathf.Clamp(tier, 0, EvolutionRules.MaxTier);
            // A thresholds array of the wrong length is ignored and the previous thresholds stay.
            if (newThresholds != null && newThresholds.Length == EvolutionRules.MaxTier) thresholds = newThresholds;
            for (int i = 1; i <= EvolutionRules.MaxTier; i++)
            {
                choices[i] = newChoices[i];
                planned[i] = newPlanned[i];
            }
            autoInstall = newAutoInstall;
            mirror.ApplySnapshot(salvageTotal, reachedTier, choices, planned);
            hasSnapshot = true;
            // Stats are recomputed because evolution choices may change them.
            if (body) body.MarkAllStatsDirty();
            onSnapshotChanged?.Invoke(oldTier);
        }

        private void WriteSnapshot(NetworkWriter writer)
        {
            // Negative totals are sent as 0, since the packed value is unsigned.
            writer.WritePackedUInt32((uint)Mathf.Max(0, salvageTotal));
            writer.Write((byte)reachedTier);
            for (int i = 0; i < EvolutionRules.MaxTier; i++)
                writer.WritePackedUInt32((uint)Mathf.Max(0, thresholds[i]));
            // Choices and plans are sent as sbyte so that -1 survives, which limits them to
            // −128..127.
            for (int i = 1; i <= EvolutionRules.MaxTier; i++) writer.Write((sbyte)choices[i]);
            // The field order (total, tier, thresholds, choices, autoInstall, planned) must match
            // ReadSnapshot.
            writer.Write(autoInstall);
            for (int i = 1; i <= EvolutionRules.MaxTier; i++) writer.Write((sbyte)planned[i]);
        }

        private void ReadSnapshot(NetworkReader reader)
        {
            int total = (int)reader.ReadPackedUInt32();
            int tier = reader.ReadByte();
            var newThresholds = new int[EvolutionRules.MaxTier];
            for (int i = 0; i < EvolutionRules.MaxTier; i++) newThresholds[i] = (int)reader.ReadPackedUInt32();
            // Slot 0 is set to -1 to match the unused tier 0.
            var newChoices = new int[5]; newChoices[0] = -1;
            for (int i = 1; i <= EvolutionRules.MaxTier; i++) newChoices[i] = reader.ReadSByte();
            bool newAutoInstall = reader.ReadBoolean();
            var newPlanned = new int[5]; newPlanned[0] = -1;
            for (int i = 1; i <= EvolutionRules.MaxTier; i++) newPlanned[i] = reader.ReadSByte();
            ApplySnapshot(total, tier, newThresholds, newChoices, newPlanned, newAutoInstall);
        }

        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            // The initial state writes both blocks with no mask, and OnDeserialize reads them the
            // same way.
            if (initialState)
            {
                WriteSnapshot(writer);
                WriteShoulders(writer);
                return true;
            }

            uint dirty = syncVarDirtyBits;
            // The mask is always written; for example dirty = 2 sends the mask followed by the
            // shoulder block only.
            writer.WritePackedUInt32(dirty);
            if ((dirty & DirtyBitSnapshot) != 0u) WriteSnapshot(writer);
            if ((dirty & DirtyBitShoulders) != 0u) WriteShoulders(writer);
            // Returns true only when a snapshot or shoulder block was actually written.
            return (dirty & (DirtyBitSnapshot | DirtyBitShoulders)) != 0u;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            if (initialState)
            {
                ReadSnapshot(reader);
                ReadShoulders(reader);
                return;
            }

            // Blocks are read in the same snapshot-then-shoulders order that OnSerialize writes
            // them.
            uint mask = reader.ReadPackedUInt32();
            if ((mask & DirtyBitSnapshot) != 0u) ReadSnapshot(reader);
            if ((mask & DirtyBitShoulders) != 0u) ReadShoulders(reader);
        }
    }
}
