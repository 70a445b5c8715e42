/*
 * Charge length is fixed on entry from attack speed and the overdrive check, and the charge
 * fraction is then rebuilt each tick from fixedAge. Light, arcs and the full-charge cue run on
 * every client. Only the authority reads the button, picks the aim and moves to RailSpikeFire,
 * handing over charge, overdrive and the ray. OnExit frees the charge effect and light on any
 * exit, whether the shot fired or the state was interrupted.
 */
using System;
using EntityStates;
using EntityStates.Toolbot;
using Grumpy;
using RoR2;
using SalvagerMod.Combat;
using SalvagerMod.Progression;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Survivors.Salvager.SkillStates.RailSpike
{
    // Hold to charge. Releasing once past the minimum charge fires the shot, and holding past
    // full charge plus the hold window fires it on its own. A wind-up sound plays on entry, and
    // on reaching full charge the ready cue plays with a flare on the barrel.
    public class RailSpikeCharge : BaseSkillState
    {
        /// <summary>
        /// While Time.time is below this value the charge counts as held even with the button up;
        /// it is static, so it covers every instance of this state.
        /// </summary>
        internal static float devHoldUntil;
        /// <summary>
        /// Static; if it is alive when the shot goes, the aim points at its core position instead
        /// of the player's aim. It is cleared on every shot.
        /// </summary>
        internal static CharacterBody devAimTarget;

        /// <summary>
        /// Computed once on entry, so attack speed changes during the charge do not move these
        /// thresholds.
        /// </summary>
        float fullTime;
        float minTime;
        /// <summary>
        /// Sampled on entry; it sets the light colour and scales the flicker and arc timing for the
        /// whole charge.
        /// </summary>
        bool overdrive;
        /// <summary>
        /// Makes the ready sound and flare play once per charge.
        /// </summary>
        bool announcedFull;
        /// <summary>
        /// fixedAge at which the next arc may spawn; it starts at 0, so the first arc comes as soon
        /// as charge reaches 0.33.
        /// </summary>
        float nextCrackle;
        Transform muzzle;
        GameObject chargeEffect;
        /// <summary>
        /// Set only on the pooled path; OnExit uses it to return the effect to its pool rather than
        /// destroying it.
        /// </summary>
        EffectManagerHelper chargeEffectPooled;
        Light chargeLight;

        static readonly Color ChargeBlue = new Color(0.35f, 0.8f, 1f);
        static readonly Color ChargeOrange = new Color(1f, 0.5f, 0.15f);

        public override void OnEnter()
        {
            base.OnEnter();
            AbilitySettings a = SalvagerConfig.Abilities;
            // Charge time reads attack speed.
            overdrive = SalvagerAbilities.Overdrive(characterBody);
            fullTime = AbilityRules.RailSpikeChargeSeconds(attackSpeedStat, a, overdrive);
            minTime = AbilityRules.RailSpikeMinChargeSeconds(attackSpeedStat, a, overdrive);
            // Lasts full charge plus the hold window plus a second, longer than any charge can run
            // before the shot fires on its own.
            StartAimMode(fullTime + a.railSpikeHoldSeconds + 1f, false);

            Util.PlaySound("Play_item_goldgat_windup", gameObject);

            // The barrel glows blue as it charges, orange under overdrive.
            muzzle = FindModelChild("MuzzleLeft");
            GameObject charge = ChargeSpear.chargeupVfxPrefab;
            if (muzzle && charge)
            {
                if (EffectManager.ShouldUsePooledEffect(charge))
                {
                    chargeEffectPooled = EffectManager.GetAndActivatePooledEffect(charge, muzzle, true);
                    chargeEffect = chargeEffectPooled ? chargeEffectPooled.gameObject : null;
                }
                else chargeEffect = UnityEngine.Object.Instantiate(charge, muzzle);
                // Stretches the charge-up particles to fullTime so they finish as the charge
                // fills.
                ScaleParticleSystemDuration scaled = chargeEffect ? chargeEffect.GetComponent<ScaleParticleSystemDuration>() : null;
                if (scaled) scaled.newDuration = fullTime;
            }
            if (muzzle)
            {
                // Starts at zero intensity and is driven by FixedUpdate; it is parented to the
                // muzzle and destroyed in OnExit.
                GameObject lightGo = new GameObject("SalvagerRailChargeLight");
                lightGo.transform.SetParent(muzzle, false);
                chargeLight = lightGo.AddComponent<Light>();
                chargeLight.type = LightType.Point;
                chargeLight.color = overdrive ? ChargeOrange : ChargeBlue;
                chargeLight.intensity = 0f;
                chargeLight.range = 2f;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Fraction from 0 to 1; with fullTime 1.5 s and fixedAge 0.75 s it is 0.5. The 0.01
            // floor avoids dividing by zero.
            float charge = Mathf.Clamp01(fixedAge / Mathf.Max(0.01f, fullTime));

            if (chargeLight)
            {
                // Full charge adds a noise flicker around 0.85 to 1.15. Intensity grows with
                // charge squared: 3.25 at half charge, 10 at full, 13 under overdrive; range grows
                // from 2 to 7.
                float pulse = charge >= 1f ? 0.85f + 0.3f * Mathf.PerlinNoise(Time.time * 18f, 0.3f) : 1f;
                chargeLight.intensity = (1f + 9f * charge * charge) * pulse * (overdrive ? 1.3f : 1f);
                chargeLight.range = 2f + 5f * charge;
            }

            // Arcs dance off the barrel: rarely at first, a stream once the charge is nearly
            // full.
            if (muzzle && charge >= 0.33f && fixedAge >= nextCrackle)
            {
                // Interval eases from 0.2 s at charge 0.33 to 0.07 s at full; at charge 0.665 it
                // is 0.135 s, or about 0.095 s under overdrive.
                nextCrackle = fixedAge + Mathf.Lerp(0.2f, 0.07f, (charge - 0.33f) / 0.67f) * (overdrive ? 0.7f : 1f);
                GameObject arc = SalvagerWeapons.ArcHit;
                if (arc) EffectManager.SpawnEffect(arc, new EffectData
                {
                    origin = muzzle.position + UnityEngine.Random.insideUnitSphere * (0.25f + 0.35f * charge),
                    scale = 0.35f + 0.65f * charge
                }, false);
            }

            // Not gated on authority, so every client hears and sees the ready cue.
            if (!announcedFull && charge >= 1f)
            {
                announcedFull = true;
                Util.PlaySound("Play_railgunner_R_gun_ready", gameObject);
                GameObject flare = SalvagerWeapons.RailReady(overdrive);
                if (flare && muzzle)
                {
                    // Spawn the flare on the barrel and clean it up after a moment.
                    GameObject inst = UnityEngine.Object.Instantiate(flare, muzzle);
                    inst.transform.localPosition = Vector3.zero;
                    UnityEngine.Object.Destroy(inst, 1.5f);
                }
                if (SalvagerWeapons.ArcHit && muzzle)
                    EffectManager.SpawnEffect(SalvagerWeapons.ArcHit, new EffectData { origin = muzzle.position, scale = 1.6f }, false);
            }

            // Release and firing are decided only by the authority; other clients follow through
            // the state machine.
            if (!isAuthority) return;

            // Released past the minimum charge, or held past the hold window, the shot goes.
            if ((!((inputBank && inputBank.skill2.down) || Time.time < devHoldUntil) && fixedAge >= minTime)
                || fixedAge >= fullTime + SalvagerConfig.Abilities.railSpikeHoldSeconds)
            {
                // The ray is captured here and carried into RailSpikeFire, so the shot travels
                // along the aim at release.
                Ray aim = GetAimRay();
                // A live dev aim target overrides the aim direction.
                if (devAimTarget && devAimTarget.healthComponent && devAimTarget.healthComponent.alive)
                    aim.direction = (devAimTarget.corePosition - aim.origin).normalized;
                // Cleared whether or not the target was used.
                devAimTarget = null;
                // A charge released early carries a fraction below 1, at least minTime over
                // fullTime. Overdrive also counts if it started during the charge, although the
                // charge visuals keep the value from entry.
                outer.SetNextState(new RailSpikeFire
                {
                    charge = charge,
                    overdrive = overdrive || SalvagerAbilities.Overdrive(characterBody),
                    aimOrigin = aim.origin,
                    aimDirection = aim.direction
                });
            }
        }

        public override void OnExit()
        {
            if (chargeEffect)
            {
                // The effect goes back to its pool only when pooling is on and it has an owning
                // pool; otherwise it is destroyed.
                if (EffectManager.UsePools && chargeEffectPooled && chargeEffectPooled.OwningPool != null)
                    chargeEffectPooled.OwningPool.ReturnObject(chargeEffectPooled);
                else Destroy(chargeEffect);
            }
            chargeEffect = null;
            chargeEffectPooled = null;
            // The light is destroyed with its GameObject so nothing stays under the muzzle.
            if (chargeLight) Destroy(chargeLight.gameObject);
            chargeLight = null;
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Skill priority keeps lower-priority interrupts from cutting the charge short.
            return InterruptPriority.Skill;
        }
    }
}
