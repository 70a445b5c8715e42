using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using EntityStates.GolemMonster;
using EntityStates.Toolbot;
using Grumpy;
using RoR2;
using SalvagerMod.Combat;
using SalvagerMod.Progression;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Survivors.Salvager.SkillStates.RailSpike
{
    /// <summary>
    /// Spinal Railskewer windup: plays ChargeSpear's charge VFX on the left muzzle, scaled to the
    /// charge time, then fires the spike.
    /// </summary>
    public class RailSpikeCharge : BaseSkillState
    {
        float duration;
        GameObject chargeEffect;              // non-pooled fallback, if any
        EffectManagerHelper chargeEffectPooled;

        public override void OnEnter()
        {
            base.OnEnter();

            // Charge time comes from the rules and attack speed; the aim mode lasts one second
            // past it so the body keeps facing forward into the fire state.
            duration = AbilityRules.RailSpikeChargeSeconds(attackSpeedStat, SalvagerConfig.Abilities);
            StartAimMode(duration + 1f, false);

            Util.PlaySound("Play_item_goldgat_windup", gameObject);

            Transform chargeEffectOrigin = FindModelChild("MuzzleLeft");
            GameObject chargeVfxPrefab = ChargeSpear.chargeupVfxPrefab; // exact ChargeSpear particle
            if (chargeEffectOrigin && chargeVfxPrefab)
            {
                // Pooled prefabs are taken from the effect pool instead of being cloned per cast.
                if (EffectManager.ShouldUsePooledEffect(chargeVfxPrefab))
                {
                    chargeEffectPooled = EffectManager.GetAndActivatePooledEffect(chargeVfxPrefab, chargeEffectOrigin, true);
                    chargeEffect = chargeEffectPooled ? chargeEffectPooled.gameObject : null;
                }
                else
                {
                    chargeEffect = Object.Instantiate(chargeVfxPrefab, chargeEffectOrigin);
                }

                // The scaler stretches the particle playback to the charge time, so the effect
                // finishes as the spike fires.
                ScaleParticleSystemDuration scaler = chargeEffect ? chargeEffect.GetComponent<ScaleParticleSystemDuration>() : null;
                if (scaler) scaler.newDuration = duration;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (isAuthority && fixedAge >= duration)
                outer.SetNextState(new RailSpikeFire());
        }

        public override void OnExit()
        {
            if (chargeEffect)
            {
                // A pooled instance goes back to its pool; destroying it would leave the pool
                // holding a dead object. Anything not from a pool is destroyed.
                if (EffectManager.UsePools && chargeEffectPooled && chargeEffectPooled.OwningPool != null)
                    ((GenericPool<EffectManagerHelper>)chargeEffectPooled.OwningPool).ReturnObject(chargeEffectPooled);
                else
                    Destroy(chargeEffect);
            }

            // Both are cleared so a second OnExit cannot return or destroy the same effect twice.
            chargeEffect = null;
            chargeEffectPooled = null;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
