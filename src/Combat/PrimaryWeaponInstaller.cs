using System;
using RoR2;
using RoR2.Skills;
using SalvagerMod.Network;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;
using Log = SalvagerMod.Log;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// Puts the equipped primary core's skill into slot 1.
    ///
    /// Applied locally on every machine from the synced choice. Safe to reapply whenever
    /// the body is rebuilt: the fresh primary slot carries the default skill, which is overridden
    /// again here, and the override lost with the old component is noted by object identity.
    /// </summary>
    [RequireComponent(typeof(SalvagerEvolutionNetworker))]
    public class PrimaryWeaponInstaller : MonoBehaviour
    {
        private SalvagerEvolutionNetworker net;
        private SkillLocator skillLocator;

        // The skill this component last applied. Object identity against the slot, not a Boolean:
        // when the body (and its SkillLocator) is rebuilt the override went with the old object and
        // the new slot is back on the default, which must be re-applied even though nothing changed.
        private SkillDef applied;

        /// <summary>Which primary core the installed skill belongs to.</summary>
        public PrimaryCore InstalledCore => SalvagerWeapons.CoreOf(applied);

        private void Start()
        {
            net = GetComponent<SalvagerEvolutionNetworker>();
            skillLocator = GetComponent<SkillLocator>();
            // With no networker or skill locator there is no choice to read and no slot to
            // override, so the component stays inert. OnDestroy still runs on a disabled
            // component, which is why it checks net.
            if (!net || !skillLocator) { enabled = false; return; }

            net.onSnapshotChanged += OnSnapshotChanged;
            if (net.hasSnapshot) Apply();   // already synced before we subscribed
        }

        private void OnDestroy()
        {
            if (net) net.onSnapshotChanged -= OnSnapshotChanged;
        }

        // The sync is just the trigger; the choice is read fresh in Apply.
        private void OnSnapshotChanged(int previousTier) => Apply();

        private void Apply()
        {
            GenericSkill primary = skillLocator ? skillLocator.primary : null;
            if (!primary) return;

            // Choice index 1 is the primary slot's pick. It is mapped to a core and then to a
            // skill on every call, so a changed choice always takes effect.
            PrimaryCore want = WeaponRules.CoreForChoice(net.GetChoice(1));
            SkillDef def = SalvagerWeapons.SkillFor(want);
            // The same skill is already applied, so unsetting and setting it again would only
            // churn the slot.
            if (def == applied) return;

            // The previous override is removed with the same source and priority it was set with.
            // Otherwise it would stay on the slot underneath the new one.
            if (applied) primary.UnsetSkillOverride(this, applied, GenericSkill.SkillOverridePriority.Upgrade);
            // When a core has no skill the slot is left on its default. The log then reports it as
            // Scrapcaster.
            if (def) primary.SetSkillOverride(this, def, GenericSkill.SkillOverridePriority.Upgrade);
            applied = def;
            Log.Info($"[Salvager] primary weapon on '{name}' is now " +
                     $"{(def ? want.ToString() : "Scrapcaster")} " +
                     $"(server {NetworkServer.active}, owner {GetComponent<CharacterBody>()?.hasEffectiveAuthority == true})");
        }
    }
}
