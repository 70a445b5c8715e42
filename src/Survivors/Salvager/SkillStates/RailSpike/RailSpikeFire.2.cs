using EntityStates;
using EntityStates.Commando.CommandoWeapon;
using EntityStates.GolemMonster;
using RoR2;
using RoR2.Skills;
using SalvagerMod.Combat;
using SalvagerMod.Progression;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Survivors.Salvager.SkillStates.RailSpike
{
    /// <summary>One piercing bullet down the aim ray; each enemy it pierces takes a smaller proc until the rules stop the shot.</summary>
    public class RailSpikeFire : BaseSkillState
    {
        float duration;

        public override void OnEnter()
        {
            base.OnEnter();

            AbilitySettings s = SalvagerConfig.Abilities;
            // The 0.01 floor keeps zero or negative attack speed from dividing by zero; at attack
            // speed 2 the state lasts 0.175 s.
            duration = 0.35f / Mathf.Max(0.01f, attackSpeedStat);
            string muzzle = "MuzzleLeft";

            PlayAnimation("Gesture Additive, Left", "FirePistol, Left");
            Util.PlaySound(EntityStates.GolemMonster.FireLaser.attackSoundString, gameObject);
            Util.PlaySound(FirePistol2.firePistolSoundString, gameObject);

            if (FirePistol2.muzzleEffectPrefab)
                EffectManager.SimpleMuzzleFlash(FirePistol2.muzzleEffectPrefab, gameObject, muzzle, false);

            AddRecoil(-3.0f, -4.0f, -1.0f, 1.0f);

            // Everything below, including the hit and the knockback, runs only on the authority;
            // other machines just see the flash and sound.
            if (!isAuthority) return;

            Ray aimRay = GetAimRay();
            StartAimMode(aimRay, 2f, false);

            // In the air the shot pushes the player back along the aim, 600 units against the aim
            // direction; on the ground there is no push.
            if (characterMotor && !characterMotor.isGrounded)
                characterMotor.ApplyForce(-aimRay.direction * 600f, true, false);

            // Anything that is not a live enemy takes the default hit. Each enemy struck gets the proc
            // the rules give for its pierce index, and the shot stops once the rules return a negative
            // proc for the next one.
            TeamIndex myTeam = teamComponent ? teamComponent.teamIndex : TeamIndex.Player;
            // Counts enemies hit so far; the hit callback updates it, and BulletAttack.Fire calls
            // that callback before returning, so the log below sees the final count.
            int enemies = 0;

            new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aimRay.origin,
                aimVector = aimRay.direction,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1,
                damage = s.railSpikeDamage * damageStat,
                procCoefficient = AbilityRules.RailSpikeProc(0, s),
                damageType = DamageTypeCombo.GenericSecondary,
                isCrit = RollCrit(),
                force = 2500f,
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = s.railSpikeRange,
                radius = 0.6f,
                smartCollision = true,
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = LayerIndex.world.mask,
                queryTriggerInteraction = QueryTriggerInteraction.Ignore,
                muzzleName = muzzle,
                tracerEffectPrefab = SalvagerAssets.harpoonTracer,
                hitEffectPrefab = SalvagerAssets.harpoonImpact,
                hitCallback = delegate (BulletAttack ba, ref BulletAttack.BulletHit hit)
                {
                    HurtBox hurtBox = hit.hitHurtBox;
                    HealthComponent health = hurtBox ? hurtBox.healthComponent : null;
                    // Hits with no health component, such as walls, keep the default behaviour and
                    // do not count as pierces.
                    if (!health) return BulletAttack.defaultHitCallback(ba, ref hit);

                    if (!(FriendlyFireManager.ShouldDirectHitProceed(health, myTeam) && health.body &&
                          health.body.teamComponent && health.body.teamComponent.teamIndex != myTeam &&
                          health.alive))
                    {
                        return BulletAttack.defaultHitCallback(ba, ref hit);
                    }

                    // The proc is chosen by pierce index; a negative value means the spike has
                    // already hit as many enemies as the rules allow.
                    float proc = AbilityRules.RailSpikeProc(enemies, s);
                    if (proc < 0f) return false;

                    ba.procCoefficient = proc;
                    bool delivered = BulletAttack.defaultHitCallback(ba, ref hit);
                    enemies++;
                    // Returning false stops the bullet, so it also stops if the hit was not
                    // delivered or the next enemy would get no proc.
                    return delivered && AbilityRules.RailSpikeProc(enemies, s) >= 0f;
                },
            }.Fire();

            Log.Debug($"[Salvager] rail spike: {enemies} enem{(enemies == 1 ? "y" : "ies")} pierced");
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }
}
