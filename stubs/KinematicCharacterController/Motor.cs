// Stand-in for the game's KinematicCharacterController (can't be had here): the kinematic motor under CharacterMotor, which RoR2.CharacterMotor moves each fixed step.
using System;
using UnityEngine;

namespace KinematicCharacterController
{
    public struct CharacterGroundingReport
    {
        public bool IsStableOnGround;
    }

    [RequireComponent(typeof(KinematicCharacterMotor))]
    public class BaseCharacterController : MonoBehaviour
    {
        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
    }

    // Grounding and position of one body; RoR2.CharacterMotor's step moves it and sets GroundingStatus.
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CharacterGroundingReport GroundingStatus;
        // While above zero the body doesn't stand on the ground, even at y = 0.
        [NonSerialized] internal float ungroundTime;

        public void ForceUnground() => ForceUnground(0.1f);

        // Leaves the ground at once and for the given seconds, so an upward launch isn't snapped back.
        public void ForceUnground(float time)
        {
            ungroundTime = Mathf.Max(ungroundTime, time);
            GroundingStatus.IsStableOnGround = false;
        }

        public void SetPosition(Vector3 position)
        {
            transform.position = position;
        }
    }
}
