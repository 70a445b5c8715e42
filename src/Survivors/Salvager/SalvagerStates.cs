/*
 * Init adds each of the Salvager's eleven entity state types to the mod's Content collection
 * through Content.AddEntityState, one call per type.
 */
using SalvagerMod.Modules;

namespace SalvagerMod.Survivors.Salvager {
    public static class SalvagerStates {
        public static void Init() {
            Content.AddEntityState(typeof(SkillStates.Scrapcaster));
            Content.AddEntityState(typeof(SkillStates.HarpoonSpikeShot));
            Content.AddEntityState(typeof(SkillStates.ScrapThrusters));
            Content.AddEntityState(typeof(SkillStates.OverdriveActivate));
            Content.AddEntityState(typeof(SkillStates.RequestUpgradeState));
            // Each step of the multi-step harpoon and rail-spike skills is a separate state type
            // and is registered individually.
            Content.AddEntityState(typeof(SkillStates.Harpoon.ReclamationHarpoonFire));
            Content.AddEntityState(typeof(SkillStates.Harpoon.ReclamationHarpoonLatch));
            Content.AddEntityState(typeof(SkillStates.Harpoon.ReclamationHarpoonGrapple));
            Content.AddEntityState(typeof(SkillStates.RailSpike.RailSpikeCharge));
            Content.AddEntityState(typeof(SkillStates.RailSpike.RailSpikeFire));
            Content.AddEntityState(typeof(SkillStates.PistonLeap));
        }
    }
}
