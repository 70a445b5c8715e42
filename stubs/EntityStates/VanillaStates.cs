// Stand-in for the game's vanilla entity states whose asset fields the plugin borrows (the game can't be had here).
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

// The static asset fields below are null or empty for now: a later step fills them from the stand-in's asset world.

namespace EntityStates.Commando
{
    public class DodgeState : BaseState
    {
        public static GameObject jetEffect;
        public static string dodgeSoundString = "";
    }
}

namespace EntityStates.Commando.CommandoWeapon
{
    public class FirePistol2 : BaseSkillState
    {
        public static GameObject muzzleEffectPrefab;
        public static string firePistolSoundString = "";
    }
}

namespace EntityStates.Toolbot
{
    public class ChargeSpear : BaseSkillState
    {
        public static GameObject chargeupVfxPrefab;
    }
}

namespace EntityStates.GolemMonster
{
    public class FireLaser : BaseState
    {
        public static string attackSoundString = "";
    }
}

namespace EntityStates.Loader
{
    public class PreGroundSlam : BaseCharacterMain
    {
        public static string enterSoundString = "";
    }

    public class GroundSlam : BaseCharacterMain
    {
        public static GameObject blastEffectPrefab;
        public static GameObject blastImpactEffectPrefab;
        public static string enterSoundString = "";
    }
}

namespace EntityStates.Croco
{
    public class BaseLeap : BaseCharacterMain
    {
        public static NetworkSoundEventDef landingSound;
    }
}

namespace EntityStates.Captain.Weapon
{
    public class FireTazer : BaseState
    {
        public static GameObject muzzleflashEffectPrefab;
    }
}

namespace EntityStates.Drone
{
    // A drone's death: its body falls (its rigidbody's gravity on), and on the server its reaching the ground calls
    // OnImpactServer once.
    public class DeathState : GenericCharacterDeath
    {
        public GameObject initialExplosionEffect;
        public GameObject deathExplosionEffect;
        public string initialSoundString = "";
        public string deathSoundString = "";

        private bool impacted;

        public override void OnEnter()
        {
            base.OnEnter();
            var rigidbody = GetComponent<Rigidbody>();
            if (rigidbody) rigidbody.useGravity = true;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (impacted || !NetworkServer.active || !transform || transform.position.y > 0.05f) return;
            impacted = true;
            OnImpactServer(transform.position);
        }

        // The vanilla drone's explosion on impact is a pure effect here.
        public virtual void OnImpactServer(Vector3 contactPoint) { }
    }
}

namespace EntityStates.Drone.DroneWeapon
{
    public class FireGatling : BaseState
    {
        public static GameObject effectPrefab;
        public static GameObject hitEffectPrefab;
        public static GameObject tracerEffectPrefab;
        public static string fireGatlingSoundString = "";
    }

    public class FireMegaTurret : BaseState
    {
        public static GameObject effectPrefab;
    }
}

namespace EntityStates.TreeBot
{
    // Placeholder: the plugin only imports this namespace and uses none of its members.
    public static class TreeBotNamespace { }
}
