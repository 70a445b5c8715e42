/*
 * Derives a timed skill state with duration 1.5, cast start 0.2 and cast end 0.9; its cast enter,
 * fixed-update and exit hooks are all empty.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Modules.BaseStates
{
    public class ExampleTimedSkillState : BaseTimedSkillState
    {
        public override float TimedBaseDuration => 1.5f;
        public override float TimedBaseCastStartPercentTime => 0.2f;
        public override float TimedBaseCastEndPercentTime => 0.9f;

        protected override void OnCastEnter()
        {

        }
        protected override void OnCastFixedUpdate()
        {

        }
        protected override void OnCastExit()
        {

        }
    }
}
