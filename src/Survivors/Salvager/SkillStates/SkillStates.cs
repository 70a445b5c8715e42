/*
 * Defines two entity states. HarpoonSpikeShot fires one hitscan bullet, using Commando's pistol
 * animation, sound and muzzle flash, then waits a duration scaled by attack speed.
 * OverdriveActivate applies a timed buff and a damaging blast on the server, plays a sound, and
 * flares both jet mount points. Both states return the machine to its main state after a fixed
 * time, and only on the authority.
 */
using System;
using System.Linq;
using EntityStates;
using R2API;
using UnityEngine;
using UnityEngine.Networking;
using SalvagerMod.Combat;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager.Components;
using SalvagerMod.Survivors.Salvager.SkillStates.Harpoon;
using RoR2;
using RoR2.Projectile;
using RoR2.Skills;

namespace SalvagerMod.Survivors.Salvager.SkillStates
{
    /// <summary>
    /// Single hitscan shot from the left muzzle.
    /// </summary>
    public class HarpoonSpikeShot : BaseSkillState
    {
        public const string muzzleName = "MuzzleLeft";

        public static float damageCoefficient = SalvagerStaticValues.harpoonDamageCoefficient;
        public static float procCoefficient = SalvagerStaticValues.harpoonProcCoefficient;
        public static float range = SalvagerStaticValues.harpoonRange;
        public static float baseDuration = SalvagerStaticValues.harpoonBaseDuration;
        public static float force = 1200f;
        public static float recoilAmplitude = 2.5f;

        private float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            // For example, a base duration of 0.5 s with attack speed 2 gives 0.25 s. The 0.01
            // floor keeps a zero or negative stat from dividing by zero.
            duration = baseDuration / Mathf.Max(attackSpeedStat, 0.01f);

            Ray aimRay = GetAimRay();
            StartAimMode(aimRay, 2f, false);
            PlayAnimation("Gesture Additive, Left", "FirePistol, Left");
            Util.PlaySound(EntityStates.Commando.CommandoWeapon.FirePistol2.firePistolSoundString, gameObject);

            if (EntityStates.Commando.CommandoWeapon.FirePistol2.muzzleEffectPrefab)
                EffectManager.SimpleMuzzleFlash(EntityStates.Commando.CommandoWeapon.FirePistol2.muzzleEffectPrefab,
                    gameObject, muzzleName, false);

            AddRecoil(-1f * recoilAmplitude, -1.5f * recoilAmplitude, -0.5f * recoilAmplitude, 0.5f * recoilAmplitude);

            // Sound, animation, muzzle flash and recoil run on every client, but only the
            // authority fires the bullet.
            if (!isAuthority) return;

            // Zero spread and no falloff, so damage is the same across the full range; world
            // geometry stops the bullet.
            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1,
                damage = damageCoefficient * damageStat,
                procCoefficient = procCoefficient,
                damageType = DamageTypeCombo.GenericSecondary,
                damageColorIndex = DamageColorIndex.Default,
                isCrit = RollCrit(),
                force = force,
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = range,
                radius = 0.6f,
                smartCollision = true,
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = LayerIndex.world.mask,
                muzzleName = muzzleName,
                tracerEffectPrefab = SalvagerAssets.harpoonTracer,
                hitEffectPrefab = SalvagerAssets.harpoonImpact,
            }.Fire();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // Only the authority ends the state, once the scaled duration has passed.
            if (fixedAge >= duration && isAuthority)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // One-shot activation on the body's "Overdrive" EntityStateMachine.
    public class OverdriveActivate : BaseState
    {
        /// <summary>
        /// Time the state stays active before returning to main; the buff length is set separately
        /// by overdriveDuration.
        /// </summary>
        public static float activationDuration = SalvagerStaticValues.overdriveActivationSeconds;

        public override void OnEnter()
        {
            base.OnEnter();

            // the buff is applied on the server and reaches clients through buff sync
            if (NetworkServer.active && characterBody)
            {
                characterBody.AddTimedBuff(SalvagerBuffs.overdriveBuff, SalvagerStaticValues.overdriveDuration);
                Log.Info($"[Salvager] Overdrive ON for {SalvagerStaticValues.overdriveDuration} s ({characterBody.name})");

                // Called only inside the server check, so the blast damage is dealt once.
                Ignition();
            }

            Util.PlaySound(EntityStates.Commando.DodgeState.dodgeSoundString, gameObject);

            // exhaust flare from both jets; runs on every client
            FlareVents();
        }

        // one damaging, knocking blast around the body when Overdrive comes online
        private void Ignition()
        {
            AbilitySettings abilities = SalvagerConfig.Abilities;
            // An ignitionDamage of zero or below turns off the blast and its effect.
            if (abilities.ignitionDamage <= 0f) return;

            Vector3 origin = characterBody.corePosition;

            // Hits everything in ignitionRadius for body damage times ignitionDamage, with a
            // rolled crit and ignite-on-hit. The returned count is used only for the debug log.
            int hits = SalvagerAbilities.AreaDamage(characterBody, origin, abilities.ignitionRadius,
                characterBody.damage * abilities.ignitionDamage, abilities.ignitionProc,
                characterBody.RollCrit(), SalvagerAbilities.Typed(DamageSource.Special, DamageType.IgniteOnHit), default(ProcChainMask),
                abilities.ignitionForce);

            // The effect is scaled to the radius so its size matches the damage area.
            if (SalvagerWeapons.IgnitionBlast)
                EffectManager.SpawnEffect(SalvagerWeapons.IgnitionBlast, new EffectData
                {
                    origin = origin,
                    scale = abilities.ignitionRadius
                }, true);

            Log.Debug($"[Salvager] Overdrive ignition blast: {hits} enemies hit");
        }

        private void FlareVents()
        {
            GameObject vent = EntityStates.Commando.DodgeState.jetEffect;
            ChildLocator locator = GetModelChildLocator();
            if (!vent || !locator) return;

            // Pooling is decided once for the prefab, and each found mount point then gets a
            // pooled or freshly instantiated copy; a missing mount point is skipped.
            bool usePooled = EffectManager.ShouldUsePooledEffect(vent);

            foreach (string mountPoint in new[] { "LeftJet", "RightJet" })
            {
                Transform child = locator.FindChild(mountPoint);
                if (!child) continue;

                if (usePooled) EffectManager.GetAndActivatePooledEffect(vent, child, true);
                else UnityEngine.Object.Instantiate(vent, child);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // As with the harpoon shot, only the authority ends the state.
            if (isAuthority && fixedAge >= activationDuration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
