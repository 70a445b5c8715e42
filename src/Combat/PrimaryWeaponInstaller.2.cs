using SalvagerMod.Network;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// Keeps the instance's Primary skill in sync with the locally known evolution snapshot.
    /// Works on clients through the ordinary skill-override mechanism.
    /// </summary>
    [RequireComponent(typeof(SalvagerEvolutionNetworker))]
    public class PrimaryWeaponInstaller : MonoBehaviour
    {
        /// <summary>
        /// Snapshot source; Start disables this component when either it or the skill locator is
        /// missing, so Apply never runs without both.
        /// </summary>
        private SalvagerEvolutionNetworker net;
        private SkillLocator skillLocator;
        /// <summary>
        /// The override this component set last; null means the default primary is in use and
        /// nothing of ours needs unsetting.
        /// </summary>
        private SkillDef applied;
        public PrimaryCore InstalledCore => SalvagerWeapons.CoreOf(applied);

        private void Start()
        {
            net = GetComponent<SalvagerEvolutionNetworker>();
            skillLocator = GetComponent<SkillLocator>();
            if (!net || !skillLocator)
            {
                enabled = false;
                return;
            }
            net.onSnapshotChanged += OnSnapshotChanged;
            if (net.hasSnapshot) Apply();
        }

        private void OnDestroy()
        {
            if ((bool)net) net.onSnapshotChanged -= OnSnapshotChanged;
        }

        /// <summary>
        /// The changed value is ignored because Apply re-reads tier 1 and compares against the
        /// skill already applied.
        /// </summary>
        private void OnSnapshotChanged(int _)
        {
            Apply();
        }

        private void Apply()
        {
            if (!skillLocator) return;
            GenericSkill primary = skillLocator.primary;
            if (!primary) return;
            // Tier 1 holds the primary-weapon choice; a null skill from SkillFor leaves the
            // default primary active.
            PrimaryCore core = WeaponRules.CoreForChoice(net.GetChoice(1));
            SkillDef skill = SalvagerWeapons.SkillFor(core);
            // Skipping an unchanged skill avoids stacking the same override twice, which would
            // then need two unsets.
            if (skill == applied) return;
            // Unset only the exact override we own so other mods' overrides remain untouched.
            if (applied) primary.UnsetSkillOverride(this, applied, GenericSkill.SkillOverridePriority.Upgrade);
            if (skill) primary.SetSkillOverride(this, skill, GenericSkill.SkillOverridePriority.Upgrade);
            // Recorded even when null so a later choice does not try to unset an override that was
            // never set.
            applied = skill;
            Log.Info($"[Salvager] primary weapon on '{name}' is now {(skill ? core.ToString() : "Scrapcaster")} " +
                     $"(server {NetworkServer.active}, owner {GetComponent<CharacterBody>()?.hasEffectiveAuthority ?? false})");
        }
    }
}
