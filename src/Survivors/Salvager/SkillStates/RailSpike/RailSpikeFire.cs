/*
 * Every side plays sounds, flash, recoil, shake and overdrive arcs from the serialized charge,
 * overdrive and aim. The server runs pinning through RailSpikePin. Only the authority fires the
 * bullet, whose callback counts live enemies to set each hit's proc coefficient. The state returns
 * to main after a short duration scaled by attack speed.
 */
using EntityStates;
using EntityStates.GolemMonster;
using RoR2;
using SalvagerMod.Combat;
using SalvagerMod.Progression;
using UnityEngine;
using UnityEngine.Networking;
using Util = RoR2.Util;

namespace SalvagerMod.Survivors.Salvager.SkillStates.RailSpike
{
    // Fires the charged shot: one piercing bullet whose damage, force and pinning scale with
    // charge, stopping once the pierce budget runs out. Overdrive adds arc bolts along the shot.
    public class RailSpikeFire : BaseSkillState
    {
        /// <summary>
        /// Charge fraction from 0 to 1; 0.999 and above counts as full.
        /// </summary>
        public float charge;
        public bool overdrive;
        // The aim captured when the charge ended, serialized so every side fires along the same
        // ray. If it is unset, the state reads its own aim ray instead.
        public Vector3 aimOrigin;
        public Vector3 aimDirection;

        /// <summary>
        /// Time until the state hands back to main.
        /// </summary>
        float duration;

        public override void OnEnter()
        {
            base.OnEnter();
            AbilitySettings a = SalvagerConfig.Abilities;
            // 0.35 s divided by attack speed: 0.25 s at attack speed 1.4. The floor guards against
            // a zero stat.
            duration = 0.35f / Mathf.Max(0.01f, attackSpeedStat);

            const string muzzle = "MuzzleLeft";
            // A near-zero direction means no aim was handed over, so the state falls back to its
            // own aim ray.
            if (aimDirection.sqrMagnitude < 1e-6f)
            {
                Ray aim = GetAimRay();
                aimOrigin = aim.origin;
                aimDirection = aim.direction;
            }
            Vector3 dir = aimDirection.normalized;
            // The small tolerance keeps float rounding from denying a full shot.
            bool full = charge >= 0.999f;

            PlayAnimation("Gesture Additive, Left", "FirePistol, Left");
            Util.PlaySound(FireLaser.attackSoundString, gameObject);
            // Full or overdriven shots get the heavy fire sound; a shot below half charge without
            // overdrive also layers on the pistol sound.
            Util.PlaySound(full || overdrive ? "Play_railgunner_R_fire" : "Play_railgunner_m2_fire", gameObject);
            if (charge < 0.5f && !overdrive)
                Util.PlaySound(EntityStates.Commando.CommandoWeapon.FirePistol2.firePistolSoundString, gameObject);

            // Falls back to the pistol flash when no rail muzzle effect is available.
            GameObject flash = SalvagerWeapons.RailMuzzle(overdrive) ?? EntityStates.Commando.CommandoWeapon.FirePistol2.muzzleEffectPrefab;
            if (flash) EffectManager.SimpleMuzzleFlash(flash, gameObject, muzzle, false);

            // Recoil grows with charge and with overdrive.
            float push = 1f + 3f * charge + (overdrive ? 2f : 0f);
            // push is 1 at zero charge, 2.5 at half charge and 6 at full charge with overdrive.
            AddRecoil(-1f * push, -1.5f * push, -0.5f * push, 0.5f * push);
            // Only full or overdriven shots shake the camera, and overdrive shakes harder.
            if (full || overdrive)
                ShakeEmitter.CreateSimpleShakeEmitter(aimOrigin, new Wave { amplitude = overdrive ? 3f : 2f, frequency = 18f, cycleOffset = 0f }, 0.25f, 20f, true);

            // Cosmetic, so it runs on every side before the authority check.
            if (overdrive) OverdriveLightning(dir, a.railSpikeRange);

            // The server handles pinning for the shot.
            if (NetworkServer.active) RailSpikePin.ServerShot(characterBody, aimOrigin, dir, charge, overdrive);

            // Only the authority fires the bullet.
            if (!isAuthority) return;

            // Aims along the fired ray so the body faces the shot.
            StartAimMode(new Ray(aimOrigin, dir), 2f, false);

            // Airborne, the shot pushes the shooter back.
            if (characterMotor && !characterMotor.isGrounded)
                characterMotor.ApplyForce(-dir * (600f + 1400f * charge), true, false);

            // Without a team component the shooter counts as the player team.
            TeamIndex myTeam = teamComponent ? teamComponent.teamIndex : TeamIndex.Player;
            // A pinning shot carries zero force; otherwise force runs from 1500 at zero charge to
            // 4000 at full.
            bool pins = AbilityRules.RailSpikePins(charge, overdrive, a);
            // Counts live enemies hit; it picks each hit's proc coefficient, ends the pierce and
            // goes into the log line.
            int enemies = 0;
            // stopperMask holds only the world, so bodies do not stop the bullet; it ends at
            // terrain or when the callback returns false.
            BulletAttack attack = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = aimOrigin,
                aimVector = dir,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1,
                damage = AbilityRules.RailSpikeDamage(charge, overdrive, a) * damageStat,
                procCoefficient = AbilityRules.RailSpikeProc(0, a),
                damageType = DamageTypeCombo.GenericSecondary,
                isCrit = RollCrit(),
                force = pins ? 0f : 1500f + 2500f * charge,
                falloffModel = BulletAttack.FalloffModel.None,
                maxDistance = a.railSpikeRange,
                radius = AbilityRules.RailSpikeRadius(overdrive, a),
                smartCollision = true,
                hitMask = LayerIndex.CommonMasks.bullet,
                stopperMask = LayerIndex.world.mask,
                queryTriggerInteraction = QueryTriggerInteraction.Ignore,
                muzzleName = muzzle,
                tracerEffectPrefab = SalvagerWeapons.RailTracer(charge, overdrive),
                hitEffectPrefab = SalvagerWeapons.RailImpact(overdrive),
                hitCallback = delegate(BulletAttack ba, ref BulletAttack.BulletHit hit)
                {
                    HurtBox hurtBox = hit.hitHurtBox;
                    HealthComponent h = hurtBox ? hurtBox.healthComponent : null;
                    // Anything that is not a live enemy is a plain hit and does not count
                    // against the pierce budget.
                    if (!h || !FriendlyFireManager.ShouldDirectHitProceed(h, myTeam)
                        || !h.body || !h.body.teamComponent || h.body.teamComponent.teamIndex == myTeam || !h.alive)
                        return BulletAttack.defaultHitCallback(ba, ref hit);
                    // The coefficient depends on how many enemies came before; a negative value
                    // means the budget is spent, so the bullet stops without dealing this hit.
                    float proc = AbilityRules.RailSpikeProc(enemies, a);
                    if (proc < 0f) return false;
                    ba.procCoefficient = proc;
                    // The default callback applies the damage.
                    bool goesOn = BulletAttack.defaultHitCallback(ba, ref hit);
                    enemies++;
                    // The bullet goes on only if the default allows it and the next enemy would
                    // still get a coefficient. If counts 0 to 2 give one and 3 gives a negative
                    // value, three enemies are hit and the bullet stops after the third.
                    return goesOn && AbilityRules.RailSpikeProc(enemies, a) >= 0f;
                }
            };
            attack.Fire();

            Log.Debug($"[Salvager] rail spike: charge {charge:0.00}{(overdrive ? " overdrive" : "")}, {enemies} enem{(enemies == 1 ? "y" : "ies")} pierced");
        }

        // Two arc bolts from the barrel to where the shot meets the world, or to its full range.
        void OverdriveLightning(Vector3 dir, float range)
        {
            // Both the effect and the muzzle are needed; without either, no bolts are drawn.
            GameObject arc = SalvagerWeapons.ArcBolt(true);
            Transform muzzle = FindModelChild("MuzzleLeft");
            if (!arc || !muzzle) return;
            // Only world geometry is tested, so the bolts end at terrain, not at bodies.
            float len = Physics.Raycast(aimOrigin, dir, out RaycastHit hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.distance : range;
            Vector3 far = aimOrigin + dir * len;
            // Each bolt ends at a random point within 0.8 m of the far end.
            for (int i = 0; i < 2; i++)
                EffectManager.SpawnEffect(arc, new EffectData { start = muzzle.position, origin = far + Random.insideUnitSphere * 0.8f }, false);
        }

        // Sends the shot's charge, overdrive and aim.
        public override void OnSerialize(NetworkWriter writer)
        {
            // Fields must be written in the same order OnDeserialize reads them.
            base.OnSerialize(writer);
            writer.Write(charge);
            writer.Write(overdrive);
            writer.Write(aimOrigin);
            writer.Write(aimDirection);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            charge = reader.ReadSingle();
            overdrive = reader.ReadBoolean();
            aimOrigin = reader.ReadVector3();
            aimDirection = reader.ReadVector3();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Only the authority ends the state; other clients follow its transition.
            if (isAuthority && fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
