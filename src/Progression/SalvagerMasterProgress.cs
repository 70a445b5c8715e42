using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using SalvagerMod.DevTools;
using SalvagerMod.Survivors.Salvager;

namespace SalvagerMod.Progression
{
    /// <summary>
    /// Server-owned evolution progression for one Salvager master: the salvage total, the per-tier
    /// choices and the saved loadout plan.
    /// </summary>
    public class SalvagerMasterProgress : MonoBehaviour
    {
        public CharacterMaster master { get; private set; }
        public readonly EvolutionState state = new EvolutionState();

        /// <summary>Raised when the state changes (loadout lock, award, choice, reset).</summary>
        public event Action onChanged;

        /// <summary>
        /// Server: fired when one or more tiers were reached, with the reached tiers.
        /// </summary>
        public event Action<List<int>> onTiersReached;

        public bool AutoInstall => !SalvagerConfig.ManualEvolutionPicker.Value;

        /// <summary>
        /// Formats a master for log lines: "'?'" when the master is missing, its object name when
        /// no network user is attached, otherwise the player name followed by the object name.
        /// </summary>
        public static string Who(CharacterMaster master)
        {
            if (!master) return "'?'";
            var user = master.playerCharacterMasterController
                ? master.playerCharacterMasterController.networkUser : null;
            if (!user) return $"'{master.name}'";
            return $"'{SalvagerReport.PlayerName(user)}' ({master.name})";
        }

        /// <summary>Server-only: get the progression component on a master, creating it if needed.</summary>
        public static SalvagerMasterProgress GetOrCreate(CharacterMaster master)
        {
            // Returns null on clients and for a missing master, so every caller must handle null.
            // Only the server ever adds the component.
            if (!NetworkServer.active || !master) return null;
            var existing = master.GetComponent<SalvagerMasterProgress>();
            // Reuses an existing component, so repeated calls never stack a second record on the
            // same master.
            if (existing) return existing;
            var created = master.gameObject.AddComponent<SalvagerMasterProgress>();
            // The master is set only here; a component added by any other route keeps a null
            // master.
            created.master = master;
            Log.Info($"[Salvager] progression record created for {Who(master)} (netId {master.netId})");
            return created;
        }

        /// <summary>
        /// Server: store the player's loadout plan and install any tiers already reached.
        /// </summary>
        public bool LockLoadout(int[] planByTier, string source)
        {
            if (!NetworkServer.active) return false;
            // Leaves state untouched when the plan is refused. Out-of-range slot values are
            // counted in replaced and swapped for the slot default rather than rejected.
            if (!state.LockPlan(planByTier, out int replaced)) return false;
            Log.Info($"[Salvager] evolution loadout locked for {Who(master)} ({source}): {SalvagerEvolutionLoadout.Describe(state)}"
                + (AutoInstall ? "" : "  [Debug.ManualEvolutionPicker = true: plan ignored, picker active]"));
            if (replaced > 0) Log.Warning($"[Salvager] {replaced} invalid loadout value(s) for {Who(master)} replaced by the slot default");
            // Tiers reached before the plan was locked are installed now, so an early milestone is
            // not lost.
            InstallPlanned("loadout lock");
            onChanged?.Invoke();
            return true;
        }

        /// <summary>
        /// Server: add salvage for a reason. Reached tiers are installed from the planned loadout
        /// before the tier listeners are told about them.
        /// </summary>
        public void Award(int points, string reason)
        {
            // Zero or negative awards are ignored outright, so salvage can only grow through this
            // path.
            if (!NetworkServer.active || points <= 0) return;
            var reached = state.AddSalvage(points, SalvagerConfig.Evolution.tierThresholds);
            Log.Info($"[Salvager] +{points} scrap for {Who(master)} ({reason}) -> {state.SalvageTotal}, tier {state.ReachedTier}");
            if (reached.Count > 0)
            {
                Log.Info($"[Salvager] {Who(master)} reached tier(s) {string.Join(",", reached)} at {state.SalvageTotal} salvage");
                // Installs before the listeners run, so any tier handler already sees the planned
                // choice in place.
                InstallPlanned("milestone");
                onTiersReached?.Invoke(reached);
            }
            // Fires on every positive award, even when no tier was crossed.
            onChanged?.Invoke();
        }

        private void InstallPlanned(string source)
        {
            // With the manual picker enabled, reached tiers stay pending until a choice arrives
            // through TryChoose.
            if (!AutoInstall) return;
            // Without a locked plan nothing is installed; the pending tiers wait for LockLoadout.
            if (!state.PlanLocked)
            {
                if (state.PendingCount > 0) Log.Warning($"[Salvager] {Who(master)}: tier reached before the loadout was locked; will install on lock");
                return;
            }
            foreach (var tier in state.InstallPlanned())
            {
                var choice = state.GetChoice(tier);
                Log.Info($"[Salvager] auto-installed tier {tier} -> {EvolutionRules.OptionIds[tier][choice]} for {Who(master)} ({source}, {state.SalvageTotal} salvage)");
            }
        }

        /// <summary>Server: apply a picker choice from the client.</summary>
        public ChoiceResult TryChoose(int tier, int option, string source)
        {
            // Clients get InvalidTier, which only reports that no change was made.
            if (!NetworkServer.active) return ChoiceResult.InvalidTier;
            var result = state.TryChoose(tier, option);
            // The option id is looked up only for a valid pair, so a bad request cannot index
            // outside OptionIds while logging.
            string id = EvolutionRules.IsValidOption(tier, option) ? EvolutionRules.OptionIds[tier][option] : "?";
            Log.Info($"[Salvager] choice request from {source}: tier {tier} option {option} ({id}) -> {result}");
            // Listeners fire only on success; a refused choice changes nothing they need to hear
            // about.
            if (result == ChoiceResult.Accepted) onChanged?.Invoke();
            return result;
        }

        /// <summary>Server, DEV ONLY: replace an already-chosen tier without resetting salvage.</summary>
        public bool DevReplaceChoice(int tier, int option, string source)
        {
            if (!NetworkServer.active || !state.DevReplaceChoice(tier, option)) return false;
            Log.Info($"[Salvager] DEV: tier {tier} replaced with option {option} for {Who(master)} ({source})");
            onChanged?.Invoke();
            return true;
        }

        /// <summary>Server: reset salvage and choices. The saved loadout plan is kept.</summary>
        public void ResetProgress(string source)
        {
            if (!NetworkServer.active) return;
            // Clears salvage and choices; the locked plan survives, so auto-install applies again
            // as tiers are re-earned.
            state.Reset();
            Log.Info($"[Salvager] progression reset for {Who(master)} ({source}); loadout plan kept: {SalvagerEvolutionLoadout.Describe(state)}");
            onChanged?.Invoke();
        }
    }
}
