/*
 * Drives the shoulder-weapon pivots of a concept model every frame. The constructor looks up each
 * weapon kind's pivots by id for both sides and keeps them in Head objects. Tick then takes the
 * one shoulder selected by the choices and aims both sides at the networker's target, or runs an
 * idle motion. It limits pitch through ShoulderRules and steps the angles at the configured turret
 * speeds. Rotary and missile mounts then get spin, recoil, doors and muzzle effects; tesla mounts
 * only aim. Head state persists between frames, so angles, spin speed and door timers carry over.
 */
using EntityStates.Commando.CommandoWeapon;
using SalvagerMod.Combat;
using SalvagerMod.Network;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;

namespace SalvagerMod.Art
{
    /// <summary>Runs the two shoulder mounts. Each mount turns by yaw about its up axis and by pitch
    /// about its lateral axis, and adds its kind's barrel spin, missile doors, recoil and muzzle effects.</summary>
    internal sealed class ShoulderAnimator
    {
        private readonly ConceptModel concept;

        /// <summary>
        /// Counts mounts whose yaw and pitch pivots were both found, so it ranges from 0 to 6.
        /// </summary>
        public int PivotsFound { get; private set; }

        /// <summary>
        /// Indexed [shoulder, side]: shoulder 0 rotary, 1 missile, 2 tesla; side 0 left, 1 right. A slot
        /// stays null when its mount has no yaw or pitch pivot.
        /// </summary>
        private readonly Head[,] heads = new Head[3, 2];

        public ShoulderAnimator(ConceptModel concept)
        {
            this.concept = concept;
            for (int shoulder = 0; shoulder < 3; shoulder++)
            {
                for (int side = 0; side < 2; side++)
                {
                    // Looked up with the last argument false; Tick asks for the same slot with
                    // true only to add a second pitch limit for a rotary mount while both branches
                    // are out.
                    var mountData = ShoulderMountData.For(shoulder, side, false);
                    if (mountData == null)
                    {
                        continue;
                    }
                    var h = new Head
                    {
                        mount = mountData,
                        yaw = Find(mountData.YawPivot),
                        pitch = Find(mountData.PitchPivot),
                        muzzle = Find(mountData.MuzzlePivot),
                    };
                    // Both pivots are required because Tick writes rotations to them without
                    // further checks. A missing muzzle, spin or door pivot is tolerated and only
                    // skips its effect.
                    if (h.yaw == null || h.pitch == null)
                    {
                        continue;
                    }
                    string s = side == 0 ? "L" : "R";
                    // Extra pivots are found by fixed names plus a side suffix, for example
                    // "RotarySpinR" on the right.
                    if (shoulder == AbilityRules.ShoulderRotary)
                    {
                        h.spin = Find("RotarySpin" + s);
                        h.wfSpin = Find("WFRotarySpin" + s);
                        h.wfMuzzle = Find("WFRotaryMuzzle" + s);
                    }
                    if (shoulder == AbilityRules.ShoulderMissiles)
                    {
                        h.doors = new[] { Find("MissileDoorTop" + s), Find("MissileDoorBot" + s) };
                    }
                    // Recoil is always applied as an offset from this rest position, so it never
                    // accumulates from frame to frame.
                    h.pitchBase = h.pitch.t ? h.pitch.t.localPosition : Vector3.zero;
                    heads[shoulder, side] = h;
                    PivotsFound++;
                }
            }
        }

        /// <summary>
        /// Returns the first pivot with a matching id whose transform still exists, or null if
        /// there is none.
        /// </summary>
        private ConceptModel.PivotState Find(string id)
        {
            foreach (var s in concept.pivots)
            {
                if (s.data.Id == id && s.t)
                {
                    return s;
                }
            }
            return null;
        }

        private static Vector3 U(V3 v) => new Vector3(v.x, v.y, v.z);

        /// <param name="visible">false on a shooter past the visual range: the aim stays, the effects go.</param>
        public void Tick(SalvagerEvolutionNetworker net, RoR2.CharacterBody body, int tier, int[] choices,
                         bool overdrive, bool visible)
        {
            // The shoulder weapon comes from choice slot 3 and only exists from tier 3. Before that, or for
            // an out-of-range choice, nothing is animated.
            int shoulder = tier >= 3 ? choices[3] : -1;
            // The value indexes the first dimension of heads, so anything outside 0..2 must be
            // rejected before that lookup.
            if (shoulder < 0 || shoulder > 2)
            {
                return;
            }
            var s = SalvagerConfig.Abilities;
            // The Weapons Free branch counts only from tier 4; doubleBranch additionally needs
            // overdrive.
            bool weaponsFree = tier >= 4 && choices[4] == AbilityRules.ApexWeaponsFree;
            bool doubleBranch = weaponsFree && overdrive;
            float dt = Time.deltaTime;
            float now = Time.time;

            for (int side = 0; side < 2; side++)
            {
                var h = heads[shoulder, side];
                if (h == null || !h.yaw.t)
                {
                    continue;
                }
                var shooter = net ? net.GetShoulderTarget(side) : null;
                // With no networker the mount reads as idle with no target.
                byte state = net ? net.GetShoulderState(side) : SalvagerEvolutionNetworker.ShoulderIdle;
                // With no live target the state is forced to idle, so a stale firing state cannot
                // spin the barrels or flash.
                if (!shooter)
                {
                    state = SalvagerEvolutionNetworker.ShoulderIdle;
                }
                var mount = h.mount;

                Vector3 target = Vector3.zero;
                bool haveTarget = false;
                if (shooter)
                {
                    var shooterBody = shooter.GetComponent<RoR2.CharacterBody>();
                    // The body's core position is preferred; a target without a body is aimed at
                    // its transform position.
                    target = shooterBody ? shooterBody.corePosition : shooter.transform.position;
                    haveTarget = true;
                }
                // The mount's unturned orientation in world space: the parent's rotation times the
                // yaw pivot's rest rotation. The target offset is brought into this frame so the
                // aim angles are relative to the mount.
                var frame = (h.yaw.t.parent ? h.yaw.t.parent.rotation : Quaternion.identity) * h.yaw.rest;

                float wantYaw, wantPitch;
                if (haveTarget)
                {
                    var local = Quaternion.Inverse(frame) * (target - h.pitch.t.position);
                    ShoulderRules.AimAnglesDir(mount, new V3(local.x, local.y, local.z), out wantYaw, out wantPitch);
                }
                else if (mount.Kind == MountKind.Rotary)
                {
                    // Idle rotary sweep: yaw swings ±28 degrees and pitch between 1 and 11
                    // degrees, and the side offset keeps the two guns out of step.
                    wantYaw = 28f * Mathf.Sin(now * 0.55f + side * 1.7f);
                    wantPitch = 6f + 5f * Mathf.Sin(now * 0.9f + side);
                }
                else if (mount.Kind == MountKind.Tesla)
                {
                    // Idle tesla coils keep turning at 25 degrees per second, in opposite
                    // directions on each side, while asking for 90 degrees of pitch.
                    wantYaw = ShoulderRules.WrapDegrees(h.curYaw + 25f * dt * (side == 0 ? 1f : -1f));
                    wantPitch = 90f;
                }
                else
                {
                    wantYaw = 0f;
                    wantPitch = 0f;
                }

                if (mount.Kind == MountKind.Missile)
                {
                    // Missile pods never yaw past 70 degrees either way, whether aiming or idle.
                    wantYaw = Mathf.Clamp(wantYaw, -70f, 70f);
                }

                // Each frame moves at most speed times dt; at 360 degrees per second and 1/60 s,
                // that is 6 degrees.
                h.curYaw = ShoulderRules.StepAngle(h.curYaw, wantYaw, s.turretYawSpeed * dt, true);
                float pitchNow;
                if (mount.Kind == MountKind.Tesla)
                {
                    // The lean limit is taken at the current yaw, not the wanted one, so it
                    // matches where the coil actually points.
                    float reach = ShoulderRules.MaxLean(mount, h.curYaw);
                    pitchNow = ShoulderRules.TeslaLean(wantPitch, reach);
                }
                else
                {
                    // Clamped for the current yaw. With both branches out, the rotary result is
                    // clamped again against the alternative mount data, so it satisfies both
                    // limits.
                    pitchNow = ShoulderRules.SafePitch(mount, h.curYaw, wantPitch);
                    if (doubleBranch && mount.Kind == MountKind.Rotary)
                    {
                        var worst = ShoulderMountData.For(shoulder, side, true);
                        if (worst != null)
                        {
                            pitchNow = ShoulderRules.SafePitch(worst, h.curYaw, pitchNow);
                        }
                    }
                }
                h.curPitch = ShoulderRules.StepAngle(h.curPitch, pitchNow, s.turretPitchSpeed * dt, false);

                // Yaw is applied on top of the rest rotation, but pitch replaces the pitch pivot's
                // local rotation outright. Its sign is flipped for every kind except tesla.
                h.yaw.t.localRotation = h.yaw.rest * Quaternion.AngleAxis(h.curYaw, U(mount.Up));
                h.pitch.t.localRotation = Quaternion.AngleAxis(
                    mount.Kind == MountKind.Tesla ? h.curPitch : -h.curPitch, U(mount.Lateral));

                // Tesla mounts fall through the switch with no animation beyond aiming.
                bool firing = state == SalvagerEvolutionNetworker.ShoulderFiring;
                switch (mount.Kind)
                {
                    case MountKind.Rotary:
                        AnimateRotary(h, s, body, firing, state, doubleBranch, overdrive, visible, dt, now);
                        break;
                    case MountKind.Missile:
                        AnimateMissile(h, net, side, firing, visible, dt);
                        break;
                }
            }
        }

        private void AnimateRotary(Head h, AbilitySettings s, RoR2.CharacterBody body, bool firing, byte state,
                                   bool wfOut, bool overdrive, bool visible, float dt, float now)
        {
            // Spin targets are 1500 degrees per second when firing, 360 when tracking and 0
            // otherwise. At 4000 up and 900 down per second, spin-up from rest takes 0.375 s and
            // stopping from full speed takes about 1.67 s.
            float target = firing ? 1500f : state == SalvagerEvolutionNetworker.ShoulderTracking ? 360f : 0f;
            h.spinSpeed = Mathf.MoveTowards(h.spinSpeed, target, (target > h.spinSpeed ? 4000f : 900f) * dt);
            // Wrapped into 0..360 so the angle stays small however long the barrels spin.
            h.spinAngle = Mathf.Repeat(h.spinAngle + h.spinSpeed * dt, 360f);
            var spinRot = Quaternion.AngleAxis(h.spinAngle, U(h.mount.Forward));
            if (h.spin != null && h.spin.t)
            {
                h.spin.t.localRotation = spinRot;
            }
            if (h.wfSpin != null && h.wfSpin.t)
            {
                h.wfSpin.t.localRotation = spinRot;
            }
            // Recoil of up to 0.006 units while firing, pushed back along the barrel's forward
            // axis turned by the current pitch. It is rewritten from pitchBase every frame.
            float kick = firing ? 0.006f * Mathf.Abs(Mathf.Sin(now * 55f)) : 0f;
            h.pitch.t.localPosition = h.pitchBase -
                Quaternion.AngleAxis(-h.curPitch, U(h.mount.Lateral)) * U(h.mount.Forward) * kick;

            // Off-screen or not firing, the barrels still spin and recoil, but no flashes spawn.
            if (!firing || !visible)
            {
                return;
            }
            // The flash interval follows what the body actually has installed in slot 4, not the
            // choices array.
            bool weaponsFreeInstalled = body && SalvagerAbilities.Installed(body, 4) == AbilityRules.ApexWeaponsFree;
            float interval = AbilityRules.AuxInterval(s.rotaryInterval, overdrive, weaponsFreeInstalled, s);
            // nextFlash throttles flashes to one per interval; each flash pushes it forward by
            // that interval.
            if (now < h.nextFlash)
            {
                return;
            }
            h.nextFlash = now + interval;
            Flash(h.muzzle);
            // The second muzzle on the Weapons Free barrel flashes only while both branches are
            // out.
            if (wfOut)
            {
                Flash(h.wfMuzzle);
            }
        }

        private static void Flash(ConceptModel.PivotState at)
        {
            var prefab = FirePistol2.muzzleEffectPrefab;
            if (at == null || at.t == null || !prefab)
            {
                return;
            }
            var par = at.t.parent;
            // Points the flash from the parent pivot out through the muzzle, falling back to the
            // muzzle's own forward axis when there is no parent.
            var fwd = par ? (at.t.position - par.position).normalized : at.t.forward;
            // Passing false keeps the effect on this client instead of transmitting it.
            RoR2.EffectManager.SpawnEffect(prefab, new RoR2.EffectData
            {
                origin = at.t.position,
                rotation = RoR2.Util.QuaternionSafeLookRotation(fwd),
                scale = 0.6f,
            }, false);
        }

        private void AnimateMissile(Head h, SalvagerEvolutionNetworker net, int side, bool firing, bool visible, float dt)
        {
            // Firing refills a 0.4 s hold every frame, so the doors stay open for 0.4 s after
            // firing stops.
            h.doorHold = firing ? 0.4f : Mathf.Max(0f, h.doorHold - dt);
            // Openness moves at 1/0.15 per second, so a full open or close takes 0.15 s.
            h.doorOpen = Mathf.MoveTowards(h.doorOpen, h.doorHold > 0f ? 1f : 0f, dt / 0.15f);
            if (h.doors != null)
            {
                foreach (var d in h.doors)
                {
                    if (d != null && d.t)
                    {
                        // Each door turns from its rest rotation toward its stow rotation by the
                        // smoothstepped openness.
                        d.t.localRotation = d.rest * Quaternion.Slerp(Quaternion.identity, d.stow, Mathf.SmoothStep(0f, 1f, h.doorOpen));
                    }
                }
            }

            byte pulse = net ? net.GetShoulderPulse(side) : (byte)0;
            // The first pulse value seen is adopted silently, so an existing counter does not
            // trigger a launch on the first frame.
            if (!h.pulseKnown)
            {
                h.pulseKnown = true;
                h.lastPulse = pulse;
            }
            // Any change in the byte counts as one launch, so several launches between two frames
            // look like one.
            if (pulse != h.lastPulse)
            {
                h.lastPulse = pulse;
                h.kick = 1f;
                h.doorHold = 0.5f;
                if (visible && SalvagerWeapons.SmokeRing && h.muzzle != null && h.muzzle.t)
                {
                    RoR2.EffectManager.SpawnEffect(SalvagerWeapons.SmokeRing, new RoR2.EffectData
                    {
                        origin = h.muzzle.t.position,
                        rotation = h.muzzle.t.rotation,
                        scale = 0.35f,
                    }, false);
                }
            }
            // Recoil decays from 1 to 0 in 0.25 s and peaks at 0.03 units along the barrel.
            h.kick = Mathf.MoveTowards(h.kick, 0f, dt / 0.25f);
            h.pitch.t.localPosition = h.pitchBase -
                Quaternion.AngleAxis(-h.curPitch, U(h.mount.Lateral)) *
                U(h.mount.Forward) * (0.03f * h.kick);
        }

        /// <summary>
        /// Per-mount state that persists across frames. Angles are in degrees, and timers and
        /// recoil are in seconds or fractions.
        /// </summary>
        private sealed class Head
        {
            public ShoulderMount mount;
            public ConceptModel.PivotState yaw, pitch, spin, muzzle, wfSpin, wfMuzzle;
            public ConceptModel.PivotState[] doors;
            public Vector3 pitchBase;
            public float curYaw, curPitch;
            public float spinAngle, spinSpeed;
            public float doorOpen, kick, nextFlash, doorHold;
            public byte lastPulse;
            public bool pulseKnown;
        }
    }
}
