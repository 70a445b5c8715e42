// Stand-in for the game's KinematicCharacterController (can't be had here): the kinematic motor under CharacterMotor.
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

    // Grounding and position of one body; the stand-in loop moves it (later issue).
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CharacterGroundingReport GroundingStatus;
        // While above zero the motor must not snap back to the ground.
        [NonSerialized] internal float ungroundTime;

        public void ForceUnground() => ForceUnground(0.1f);

        // Stand-in: only records the request; the grounding that honours it comes later.
        public void ForceUnground(float time)
        {
            ungroundTime = time;
            GroundingStatus.IsStableOnGround = false;
        }

        public void SetPosition(Vector3 position)
        {
            transform.position = position;
        }
    }
}
