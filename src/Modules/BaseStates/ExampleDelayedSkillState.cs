/*
 * Derives a timed skill state that sets duration 1.5 and cast start 0.2, leaving its cast-enter
 * hook empty.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SalvagerMod.Modules.BaseStates
{
    public class ExampleDelayedSkillState : BaseTimedSkillState
    {
        public override float TimedBaseDuration => 1.5f;
        public override float TimedBaseCastStartPercentTime => 0.2f;

        protected override void OnCastEnter()
        {
        }
    }
}
