using R2API;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using SalvagerMod.Art;
using SalvagerMod.Combat;
using SalvagerMod.Modules;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager.SkillStates.Weapons;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.AddressableAssets;

namespace SalvagerMod.Survivors.Salvager
{
    /// <summary>
    /// The three evolved primaries and the game effects they borrow.
    ///
    /// The effects are the game's own, loaded once and shared. Some are copied
    /// with their camera shake removed, and some are recoloured. The Siege shell
    /// is the Toolbot's grenade-launcher round as the game ships it. Only its
    /// impact behaviour is replaced (SiegeShell).
    /// </summary>
    public static class SalvagerWeapons
    {
        // -------- the cores

        /// <summary>the Shredder core's primary</summary>
        public static SkillDef shredderSkill;
        /// <summary>the Siege core's primary</summary>
        public static SkillDef siegeSkill;
        /// <summary>the Arc core's primary</summary>
        public static SkillDef arcSkill;

        // -------- the projectiles the Siege throws

        public static GameObject siegeShellPrefab;
        public static GameObject breachBombletPrefab;

        // -------- borrowed effects (resolved once, shared)

        private static GameObject fbGatlingTracer;   // RoR2/Base/Commando/TracerCommandoDefault
        private static GameObject fbGatlingHit;      // Commando hit
        private static GameObject fbSiegeExplosion;  // RoR2/Base/Common/VFX/OmniExplosionVFX
        private static GameObject fbBreachExplosion; // RoR2/Base/Common/VFX/OmniExplosionVFXQuick
        private static GameObject fbSiegeMuzzle;     // RoR2/Base/Commando/MuzzleflashFMJ
        private static GameObject fbSmokeRing;       // RoR2/Base/Common/VFX/MuzzleflashSmokeRing
        private static GameObject fbArcTracer;       // RoR2/Base/LaserTurbine/TracerLaserTurbine
        private static GameObject fbArcHit;          // RoR2/Base/Loader/OmniImpactVFXLoaderLightning
        private static GameObject fbArcMuzzle;       // RoR2/Base/Mage/MuzzleflashMageLightning
        private static GameObject fbArcMuzzleLarge;  // RoR2/Base/Mage/MuzzleflashMageLightningLarge

        // the Arc's discharge tracers, built from the game's lightning orbs
        private static GameObject fxArcBolt;         // Mage lightning orb, shake-free, pooled=false
        private static GameObject fxArcBoltLarge;    // Loader lightning orb, shake-free, pooled=false

        // -------- shake-free copies of the game's blasts

        private static GameObject fxFragBlast;       // RoR2/Base/Common/VFX/OmniExplosionVFXQuick, shake-free
        private static GameObject fxSoftImpact;      // RoR2/Base/Common/VFX/OmniImpactVFX, shake-free

        // the shoulder launcher's missile (a clone of the micro-missile)
        private static GameObject missilePrefab;

        // -------- the Railgunner's tracers, impact, muzzle flash and charge
        // windup, recoloured; the tracer is picked by charge.

        private static GameObject fxRailTracerLight;    // TracerRailgunLight      -- charge <0.5
        private static GameObject fxRailTracer;         // TracerRailgun            -- charge >=0.5
        private static GameObject fxRailTracerSuper;    // TracerRailgunSuper       -- fully charged
        private static GameObject fxRailImpact;         // ImpactRailgun            -- beam impact burst
        private static GameObject fxRailMuzzle;         // MuzzleflashRailgun       -- discharge flash at the muzzle
        private static GameObject fxRailReady;          // WindupRailgunnerSuper    -- "ready to charge"
        // the overdrive palette: orange instead of the blue
        private static GameObject fxRailTracerSuperOD;
        private static GameObject fxRailImpactOD;
        private static GameObject fxRailMuzzleOD;
        private static GameObject fxRailReadyOD;

        /// <summary>
        /// Each tint has one channel at 1. Rehue multiplies the tint by a pixel's brightest
        /// channel, and a full channel is what keeps that pixel's brightness.
        /// </summary>
        private static readonly Color RailBlue = new Color(0.35f, 0.85f, 1f);
        private static readonly Color RailOrange = new Color(1f, 0.5f, 0.12f);
        /// <summary>
        /// This cache is keyed by ramp instance and tint hex, and holds its textures for the life
        /// of the process.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> rehuedRamps = new Dictionary<string, Texture2D>();

        // -------- sounds

        /// <summary>the Siege's shots (the Toolbot's grenade-launcher report)</summary>
        public const string SiegeSoundEvent = "Play_MULT_m1_grenade_launcher_shoot";
        /// <summary>the Arc's discharge (Mage's lightning cast)</summary>
        public const string ArcSoundEvent = "Play_mage_m1_cast_lightning";
        /// <summary>Shredder drum spin-up</summary>
        public const string ShredderSpinUpSound = "Play_item_goldgat_windup";
        /// <summary>Shredder drum spin-down</summary>
        public const string ShredderSpinDownSound = "Play_item_goldgat_winddown";

        /// <summary>
        /// This flag makes the effect-source log fire once only.
        /// </summary>
        private static bool loggedSources;

        /// <summary>The evolved-primary skill for this core, or null.</summary>
        public static SkillDef SkillFor(PrimaryCore core)
        {
            switch (core)
            {
                case PrimaryCore.Shredder: return shredderSkill;
                case PrimaryCore.Siege: return siegeSkill;
                case PrimaryCore.Arc: return arcSkill;
                // None, and any value not listed, has no evolved skill.
                default: return null;    // no evolved skill
            }
        }

        public static PrimaryCore CoreOf(SkillDef def)
        {
            // This covers null and destroyed skill definitions alike.
            if (!def) return PrimaryCore.None;
            if (def == shredderSkill) return PrimaryCore.Shredder;
            if (def == siegeSkill) return PrimaryCore.Siege;
            if (def == arcSkill) return PrimaryCore.Arc;
            // A definition that is none of the three, including any call made before Init, maps to
            // None.
            return PrimaryCore.None;
        }

        public static void Init()
        {
            shredderSkill = Skills.CreateSkillDef(new SkillDefInfo(
                "SalvagerShredderCore",
                SalvagerSurvivor.SALVAGER_PREFIX + "PRIMARY_SHREDDER_NAME",
                SalvagerSurvivor.SALVAGER_PREFIX + "PRIMARY_SHREDDER_DESCRIPTION",
                SalvagerAssets.LoadSprite("texEvoShredderCore"),
                new EntityStates.SerializableEntityStateType(typeof(ShredderFire)),
                "Weapon", false));

            siegeSkill = Skills.CreateSkillDef(new SkillDefInfo(
                "SalvagerSiegeCore",
                SalvagerSurvivor.SALVAGER_PREFIX + "PRIMARY_SIEGE_NAME",
                SalvagerSurvivor.SALVAGER_PREFIX + "PRIMARY_SIEGE_DESCRIPTION",
                SalvagerAssets.LoadSprite("texEvoSiegeCore"),
                new EntityStates.SerializableEntityStateType(typeof(SiegeFire)),
                "Weapon", false));

            arcSkill = Skills.CreateSkillDef(new SkillDefInfo(
                "SalvagerArcCore",
                SalvagerSurvivor.SALVAGER_PREFIX + "PRIMARY_ARC_NAME",
                SalvagerSurvivor.SALVAGER_PREFIX + "PRIMARY_ARC_DESCRIPTION",
                SalvagerAssets.LoadSprite("texEvoArcCore"),
                new EntityStates.SerializableEntityStateType(typeof(ArcDischarge)),
                "Weapon", false));

            Content.AddEntityState(typeof(ShredderFire));
            Content.AddEntityState(typeof(SiegeFire));
            Content.AddEntityState(typeof(ArcDischarge));

            // -------- resolve the borrowed effects once

            fbGatlingTracer = Load("RoR2/Base/Commando/TracerCommandoDefault.prefab");
            fbGatlingHit = Load("RoR2/Base/Commando/HitsparkCommando.prefab");
            fbSiegeMuzzle = Load("RoR2/Base/Commando/MuzzleflashFMJ.prefab");
            fbSmokeRing = Load("RoR2/Base/Common/VFX/MuzzleflashSmokeRing.prefab");
            fbSiegeExplosion = Load("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab");
            fbBreachExplosion = Load("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab");
            // the Arc's tracer and impact, with their camera shake removed
            fbArcTracer = WithoutCameraShake(Load("RoR2/Base/LaserTurbine/TracerLaserTurbine.prefab"), "SalvagerArcTracer");
            fbArcHit = WithoutCameraShake(Load("RoR2/Base/Loader/OmniImpactVFXLoaderLightning.prefab"), "SalvagerArcHit");
            fbArcMuzzle = Load("RoR2/Base/Mage/MuzzleflashMageLightning.prefab");
            fbArcMuzzleLarge = Load("RoR2/Base/Mage/MuzzleflashMageLightningLarge.prefab");
            fxArcBolt = LightningBoltTracer(Load("RoR2/Base/Mage/MageLightningOrbEffect.prefab"), "SalvagerArcBolt");
            fxArcBoltLarge = LightningBoltTracer(Load("RoR2/Base/Loader/LoaderLightningOrbEffect.prefab"), "SalvagerArcBoltLarge");
            // This is the same prefab as fbBreachExplosion. Here it gets its own shake-free clone,
            // while the Breach burst stays the game's original, shake and all.
            fxFragBlast = WithoutCameraShake(Load("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab"), "SalvagerFragBlast");
            fxSoftImpact = WithoutCameraShake(Load("RoR2/Base/Common/VFX/OmniImpactVFX.prefab"), "SalvagerSoftImpact");

            // the rail effects' palette: blue by default, orange under overdrive
            var rampBlue = Addressables.LoadAssetAsync<Texture2D>("RoR2/Base/Common/ColorRamps/texRampBeamLightning.png").WaitForCompletion();
            var rampOrange = Addressables.LoadAssetAsync<Texture2D>("RoR2/Base/Common/ColorRamps/texRampGenericFire.png").WaitForCompletion();

            // Each Railgunner source is loaded once and recoloured up to twice. Every Recolor
            // makes its own clone, so the blue and orange copies never share materials.
            var srcLight = Load("RoR2/DLC1/Railgunner/TracerRailgunLight.prefab");
            var srcStrong = Load("RoR2/DLC1/Railgunner/TracerRailgun.prefab");
            var srcSuper = Load("RoR2/DLC1/Railgunner/TracerRailgunSuper.prefab");
            var srcImpact = Load("RoR2/DLC1/Railgunner/ImpactRailgun.prefab");
            var srcMuzzle = Load("RoR2/DLC1/Railgunner/MuzzleflashRailgun.prefab");
            var srcReady = Load("RoR2/DLC1/Railgunner/WindupRailgunnerSuper.prefab");

            fxRailTracerLight = Recolor(srcLight, "SalvagerRailTracerLight", rampBlue, RailBlue, true);
            fxRailTracer = Recolor(srcStrong, "SalvagerRailTracer", rampBlue, RailBlue, true);
            fxRailTracerSuper = Recolor(srcSuper, "SalvagerRailTracerSuper", rampBlue, RailBlue, true);
            fxRailImpact = Recolor(srcImpact, "SalvagerRailImpact", rampBlue, RailBlue, true);
            fxRailMuzzle = Recolor(srcMuzzle, "SalvagerRailMuzzle", rampBlue, RailBlue, true);
            // The windups are recoloured but not registered as effects.
            fxRailReady = Recolor(srcReady, "SalvagerRailReady", rampBlue, RailBlue, false);

            // Overdrive has no light or strong tracer, because RailTracer always takes the super
            // one when overdriven.
            fxRailTracerSuperOD = Recolor(srcSuper, "SalvagerRailTracerSuperOD", rampOrange, RailOrange, true);
            fxRailImpactOD = Recolor(srcImpact, "SalvagerRailImpactOD", rampOrange, RailOrange, true);
            fxRailMuzzleOD = Recolor(srcMuzzle, "SalvagerRailMuzzleOD", rampOrange, RailOrange, true);
            fxRailReadyOD = Recolor(srcReady, "SalvagerRailReadyOD", rampOrange, RailOrange, false);

            // the pinned spike effect
            RailSpikePin.CreatePinnedSpikeEffect();

            // -------- the shoulder launcher's missile
            missilePrefab = CreateShoulderMissile();

            // -------- the scrap drones
            ScrapDrones.Init();

            // -------- the shells the Siege throws

            siegeShellPrefab = CreateShell("SalvagerSiegeShell", false);
            breachBombletPrefab = CreateShell("SalvagerBreachBomblet", true);

            Log.Info("[Salvager] evolved primaries registered: Shredder, Siege, Arc"
                     + " (shell " + (siegeShellPrefab ? "ok" : "MISSING")
                     + ", bomblet " + (breachBombletPrefab ? "ok" : "MISSING") + ")");
        }

        /// <summary>
        /// The game's lightning orb rebuilt as a bolt tracer. The OrbEffect is
        /// replaced by SalvagerLightningBolt, which takes over its velocities,
        /// movement curve and bezier line. The camera shake and the pool helpers
        /// are removed, and VFXAttributes.DoNotPool is set so the instance is
        /// really destroyed.
        /// </summary>
        private static GameObject LightningBoltTracer(GameObject source, string name)
        {
            // A missing source gives null, and ArcBolt then falls back to the plain tracer.
            if (!source) return null;
            try
            {
                var clone = PrefabAPI.InstantiateClone(source, name, false);
                var orb = clone.GetComponent<OrbEffect>();
                var bolt = clone.AddComponent<SalvagerLightningBolt>();
                if (orb)
                {
                    // The orb's motion settings are copied across before the orb is destroyed.
                    // Destroying it first would lose them.
                    bolt.startVelocity1 = orb.startVelocity1;
                    bolt.startVelocity2 = orb.startVelocity2;
                    bolt.endVelocity1 = orb.endVelocity1;
                    bolt.endVelocity2 = orb.endVelocity2;
                    bolt.movementCurve = orb.movementCurve;
                    bolt.bezier = orb.bezierCurveLine;
                    Object.DestroyImmediate(orb);
                }
                // This runs when there was no OrbEffect or it had no bezier line. Inactive
                // children are searched too.
                if (!bolt.bezier) bolt.bezier = clone.GetComponentInChildren<BezierCurveLine>(true);
                foreach (var shaker in clone.GetComponentsInChildren<ShakeEmitter>(true))
                    Object.DestroyImmediate(shaker);      // the OnEnable screen shake
                foreach (var pool in clone.GetComponentsInChildren<EffectManagerHelper>(true))
                    Object.DestroyImmediate(pool);        // the pool link
                var atts = clone.GetComponent<VFXAttributes>() ?? clone.AddComponent<VFXAttributes>();
                // The instance is never put back in the effect pool, so every spawn is a new
                // object that gets destroyed.
                atts.DoNotPool = true;
                Content.CreateAndAddEffectDef(clone);
                Log.Info($"[Salvager] effect '{name}': lightning bolt tracer from '{source.name}' (bezier {(bolt.bezier ? "ok" : "MISSING")})");
                return clone;
            }
            catch (System.Exception e)
            {
                // Unlike the other builders, this returns null rather than the source. A
                // half-built bolt is never used, and ArcBolt falls back to the larger, smaller or
                // beam tracer.
                Log.Error($"[Salvager] effect '{name}' could not be built ({e.Message}); the Arc keeps its old tracer");
                return null;
            }
        }

        private static GameObject Load(string key)
        {
            // Loading blocks until the asset is ready. A missing key is logged and gives null,
            // which every builder here checks before using it.
            var go = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
            if (!go) Log.Error($"[SalvagerWeapons] vanilla asset missing: {key}");
            return go;
        }

        /// <summary>
        /// A copy of a vanilla effect, registered as an effect. Three things are
        /// removed from it: its ShakeEmitters, the particle systems that draw a
        /// screen distortion (by object or shader name), and its
        /// EffectManagerHelper pool links. On any failure the unchanged original
        /// is returned -- a shaky effect beats a missing one.
        /// </summary>
        private static GameObject WithoutCameraShake(GameObject source, string name)
        {
            if (!source) return null;
            try
            {
                var clone = PrefabAPI.InstantiateClone(source, name, false);
                int strippedShakers = 0;
                foreach (var shaker in clone.GetComponentsInChildren<ShakeEmitter>(true))
                {
                    Object.DestroyImmediate(shaker);
                    strippedShakers++;
                }
                int strippedDistortions = 0;
                foreach (var pr in clone.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    var m = pr ? pr.sharedMaterial : null;
                    // A renderer counts as distortion when its object name or its material's
                    // shader name contains "Distortion", ignoring case.
                    bool distorts = (pr && pr.gameObject.name.IndexOf("Distortion", System.StringComparison.OrdinalIgnoreCase) >= 0)
                                    || (m && m.shader && m.shader.name.IndexOf("Distortion", System.StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!distorts) continue;
                    var ps = pr.GetComponent<ParticleSystem>();
                    // The ParticleSystem is removed before its renderer because Unity refuses to
                    // remove a ParticleSystemRenderer while its ParticleSystem depends on it.
                    if (ps) Object.DestroyImmediate(ps);
                    if (pr) Object.DestroyImmediate(pr);
                    strippedDistortions++;
                }
                int strippedPool = 0;
                foreach (var h in clone.GetComponentsInChildren<EffectManagerHelper>(true))
                {
                    Object.DestroyImmediate(h);
                    strippedPool++;
                }
                Content.CreateAndAddEffectDef(clone);
                Log.Info($"[Salvager] effect '{name}': copy of '{source.name}' with {strippedShakers} camera shake(s), {strippedDistortions} screen distortion(s) and {strippedPool} stale pool helper(s) removed");
                return clone;
            }
            catch (System.Exception e)
            {
                Log.Error($"[Salvager] effect '{name}' could not be copied ({e.Message}); using '{source.name}' (it shakes the camera)");
                // The source is returned unregistered under the new name. The caller still gets an
                // effect, but it keeps its shake and distortion.
                return source;
            }
        }

        // ------------------------------------------------------------ shells

        // The shell is the Toolbot's grenade-launcher round. Its impact
        // behaviours and its explosion are removed, and SiegeShell is added in
        // their place.

        private static GameObject CreateShell(string name, bool breach)
        {
            // Both shells are cloned from this one prefab. A missing prefab returns null, and Init
            // reports it as MISSING.
            var source = Load("RoR2/Base/Toolbot/ToolbotGrenadeLauncherProjectile.prefab");
            if (!source) return null;

            // Unlike the effect clones, projectile clones are created with network registration
            // on, since projectiles are networked.
            var clone = PrefabAPI.InstantiateClone(source, name, true);

            // Every impact behaviour and explosion is stripped, child objects included, so
            // SiegeShell is the only thing that reacts to a hit.
            foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour is IProjectileImpactBehavior || behaviour is ProjectileExplosion)
                    Object.DestroyImmediate(behaviour);

            var pc = clone.GetComponent<ProjectileController>();
            if (pc)
            {
                // Clients get no predicted copy, and collision events are not left to the owner's
                // authority.
                pc.allowPrediction = false;
                pc.authorityHandlesCollisionEvents = false;
                pc.procCoefficient = 1f;
            }

            var siege = SalvagerConfig.Siege;
            var fwd = clone.GetComponent<ProjectileSimple>();
            if (fwd)
            {
                // Bomblets fly at 90% of the configured shell speed, so a shellSpeed of 100 gives
                // 90. Both kinds share the configured lifetime.
                fwd.desiredForwardSpeed = siege.shellSpeed * (breach ? 0.9f : 1f);
                fwd.lifetime = siege.shellLifetimeSeconds;
            }

            var shell = clone.AddComponent<SiegeShell>();
            shell.breach = breach;

            Content.AddProjectilePrefab(clone);
            return clone;
        }

        /// <summary>
        /// The shoulder launcher's missile. It is the micro-missile's own
        /// prefab, cloned so its proc coefficient is a SalvagerMod setting. The
        /// flight effect stays the game's.
        /// </summary>
        private static GameObject CreateShoulderMissile()
        {
            var source = Load("RoR2/Base/Drones/MicroMissileProjectile.prefab");
            if (!source) return null;

            var clone = PrefabAPI.InstantiateClone(source, "SalvagerShoulderMissile", true);

            var pc = clone.GetComponent<ProjectileController>();
            // Without a ProjectileController the missile keeps the game's settings, and the log
            // reports -1.
            if (pc) pc.procCoefficient = SalvagerConfig.Abilities.missileProc;

            Content.AddProjectilePrefab(clone);
            Log.Info($"[Salvager] shoulder missile: clone of '{source.name}' (vanilla proc {SourceProc(source)}) -> 'SalvagerShoulderMissile' proc {(pc ? pc.procCoefficient : -1f):0.##}");
            return clone;
        }

        private static string SourceProc(GameObject source)
        {
            var pc = source ? source.GetComponent<ProjectileController>() : null;
            // A missing controller is reported as "?".
            return pc ? pc.procCoefficient.ToString("0.##") : "?";
        }

        // -------- accessors the states borrow from

        /// <summary>Gunner drone muzzle flash, or the Commando's.</summary>
        public static GameObject ShredderMuzzle => EntityStates.Drone.DroneWeapon.FireGatling.effectPrefab
                                                   ?? EntityStates.Commando.CommandoWeapon.FirePistol2.muzzleEffectPrefab;
        /// <summary>Gunner drone tracer.</summary>
        public static GameObject ShredderTracer => EntityStates.Drone.DroneWeapon.FireGatling.tracerEffectPrefab ?? fbGatlingTracer;
        /// <summary>Gunner drone hit spark.</summary>
        public static GameObject ShredderHit => EntityStates.Drone.DroneWeapon.FireGatling.hitEffectPrefab ?? fbGatlingHit;
        /// <summary>Gatling report.</summary>
        public static string ShredderSound => EntityStates.Drone.DroneWeapon.FireGatling.fireGatlingSoundString
                                              ?? EntityStates.Commando.CommandoWeapon.FirePistol2.firePistolSoundString;

        /// <summary>Mega turret muzzle flash, or the FMJ's.</summary>
        public static GameObject SiegeMuzzle => EntityStates.Drone.DroneWeapon.FireMegaTurret.effectPrefab ?? fbSiegeMuzzle;
        /// <summary>Muzzle smoke ring.</summary>
        public static GameObject SmokeRing => fbSmokeRing;
        /// <summary>Toolbot grenade-launcher report.</summary>
        public static string SiegeSound => SiegeSoundEvent;
        /// <summary>Shell burst.</summary>
        public static GameObject SiegeExplosion => fbSiegeExplosion;
        /// <summary>Breach Round burst (the small one).</summary>
        public static GameObject BreachExplosion => fbBreachExplosion;

        /// <summary>Captain's tazer muzzle flash, or the Mage's.</summary>
        public static GameObject ArcMuzzle => EntityStates.Captain.Weapon.FireTazer.muzzleflashEffectPrefab ?? fbArcMuzzle;
        /// <summary>Mage muzzle flash, large</summary>
        public static GameObject ArcMuzzleLarge => fbArcMuzzleLarge ?? ArcMuzzle;
        /// <summary>The shake-free laser turbine tracer</summary>
        public static GameObject ArcTracer => fbArcTracer;
        /// <summary>The Arc's discharge tracer: the Mage's lightning orb as a
        /// bolt, or the Loader's bigger one under overdrive. It falls back to
        /// the beam tracer if no bolt could be built.</summary>
        public static GameObject ArcBolt(bool overdrive) =>
            (overdrive ? fxArcBoltLarge : null) ?? fxArcBolt ?? fbArcTracer;
        /// <summary>Loader lightning impact, shake-free.</summary>
        public static GameObject ArcHit => fbArcHit;
        /// <summary>Mage lightning cast report.</summary>
        public static string ArcSound => ArcSoundEvent;

        // -------- shared blasts

        /// <summary>The OmniExplosionVFXQuick, shake-free.</summary>
        public static GameObject FragmentationBlast => fxFragBlast;
        /// <summary>The Arc's lightning impact.</summary>
        public static GameObject OverchargeBurst => fbArcHit;
        /// <summary>Assimilation arrival: the omni impact, shake-free.</summary>
        public static GameObject AssimilationEffect => fxSoftImpact;
        /// <summary>The Overdrive ignition blast: the Siege's own shell burst.</summary>
        public static GameObject IgnitionBlast => fbSiegeExplosion;

        /// <summary>The Commando tracer.</summary>
        public static GameObject RotaryTracer => fbGatlingTracer;       // RoR2/Base/Commando/TracerCommandoDefault
        /// <summary>The Commando hit spark.</summary>
        public static GameObject RotaryHit => fbGatlingHit;             // RoR2/Base/Commando/HitsparkCommando
        /// <summary>Shoulder launcher missile.</summary>
        public static GameObject MissileProjectile => missilePrefab;

        // ------------------------------------------------------ rail accessors

        /// <summary>The rail tracer, picked by charge. It is blue by default
        /// and uses the orange super tracer under overdrive.</summary>
        public static GameObject RailTracer(float charge, bool overdrive)
        {
            // Overdrive always takes the orange super tracer, whatever the charge. Otherwise the
            // charge picks the tier: 0.7 gives the strong tracer, 0.3 the light one, and anything
            // from 0.999 up counts as full, so a charge a hair under 1 still gets the super
            // tracer.
            var p = overdrive ? fxRailTracerSuperOD : charge >= 0.999f ? fxRailTracerSuper : charge >= 0.5f ? fxRailTracer : fxRailTracerLight;
            // a missing slot falls back to the harpoon tracer so the shot is
            // never tracer-less
            return p ?? fxRailTracer ?? SalvagerAssets.harpoonTracer;
        }

        /// <summary>The rail impact burst; falls back to the harpoon impact
        /// if the recolour could not be built.</summary>
        public static GameObject RailImpact(bool overdrive)
        {
            var p = overdrive ? fxRailImpactOD : fxRailImpact;
            // Recolor hands back the game's original when recolouring throws, so this slot is null
            // only when the Railgunner source failed to load. Only then does the harpoon impact
            // show.
            return p ?? fxRailImpact ?? SalvagerAssets.harpoonImpact;
        }

        /// <summary>The discharge flash at the muzzle.</summary>
        public static GameObject RailMuzzle(bool overdrive)
        {
            var p = overdrive ? fxRailMuzzleOD : fxRailMuzzle;
            // There is no third fallback here, so this returns null when the blue muzzle is
            // missing too.
            return p ?? fxRailMuzzle;
        }

        /// <summary>The "charged" pulse.</summary>
        public static GameObject RailReady(bool overdrive)
        {
            var p = overdrive ? fxRailReadyOD : fxRailReady;
            // This can also return null when both windups are missing.
            return p ?? fxRailReady;
        }

        // -------- the VFX re-hue: a prefab cloned once at boot, every
        // material, particle system and light moved onto the tint's hue.

        /// <summary>The omni impact, shake-free.</summary>
        public static GameObject RamImpact => fxSoftImpact;

        /// <summary>A copy of a ramp texture re-hued to the tint, with its
        /// value kept: dark keys stay dark and bright keys stay bright. It is
        /// cached per source texture and tint.</summary>
        private static Texture2D RehueRamp(Texture src, Color tint)
        {
            // Cached per source instance + tint.
            string key = src.GetInstanceID() + "/" + ColorUtility.ToHtmlStringRGB(tint);
            // A cached texture that has since been destroyed tests false and is rebuilt. Tints are
            // keyed by RGB hex only, so two tints that differ only in alpha share an entry.
            if (rehuedRamps.TryGetValue(key, out Texture2D cached) && cached)
                return cached;

            // read the ramp back: blit into a render texture, read the pixels
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            var fresh = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false) { name = src.name + "_salvager" };
            fresh.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            var px = fresh.GetPixels();
            for (int i = 0; i < px.Length; i++) px[i] = Rehue(px[i], tint);
            fresh.SetPixels(px);
            fresh.wrapMode = src.wrapMode;
            fresh.filterMode = src.filterMode;
            // This uploads the re-hued pixels without mipmaps and leaves the texture readable.
            fresh.Apply(false, false);
            rehuedRamps[key] = fresh;
            return fresh;
        }

        /// <summary>A colour of the tint's hue at the original's value.
        /// Greys stay source-faithful (no hue to lend them); only the effect's
        /// own (saturated) pixels take the palette, so smoke and shading are
        /// untouched and the effect keeps its contrast.</summary>
        private static Color Rehue(Color c, Color tint)
        {
            float max = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            float min = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
            // Saturation is (max - min) / max. Near-black pixels with max at or below 0.0001 count
            // as grey, which keeps the division off zero.
            float saturation = max > 0.0001f ? (max - min) / max : 0f;
            // The new colour is the tint scaled by the pixel's brightest channel, and alpha is
            // kept. Value is preserved only because each tint has one channel at 1. A pixel with
            // max 0.8 under RailOrange becomes (0.8, 0.4, 0.096).
            var hued = new Color(tint.r * max, tint.g * max, tint.b * max, c.a);
            // The blend weight is saturation times 1.5, clamped. (1, 0.5, 0) has saturation 1 and
            // takes the full hue. (0.6, 0.5, 0.5) has saturation 0.167 and moves 25% toward it.
            // Pure greys stay unchanged, and anything at or above 2/3 saturation is fully re-hued.
            return Color.Lerp(new Color(c.r, c.g, c.b, c.a), hued, Mathf.Clamp01(saturation * 1.5f));
        }

        private static ParticleSystem.MinMaxGradient Rehue(ParticleSystem.MinMaxGradient g, Color tint)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Rehue(g.color, tint));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Rehue(g.colorMin, tint), Rehue(g.colorMax, tint));
                case ParticleSystemGradientMode.Gradient:
                case ParticleSystemGradientMode.RandomColor:
                    // A MinMaxGradient built from one gradient starts in Gradient mode, so the
                    // source mode is set back to keep RandomColor.
                    return new ParticleSystem.MinMaxGradient(Rehue(g.gradient, tint)) { mode = g.mode };
                case ParticleSystemGradientMode.TwoGradients:
                    // The new MinMaxGradient has no mode set, so it relies on the two-gradient
                    // constructor to pick TwoGradients.
                    return new ParticleSystem.MinMaxGradient(Rehue(g.gradientMin, tint), Rehue(g.gradientMax, tint));
                default:
                    // Every other mode is passed through unchanged.
                    return g;
            }
        }

        private static Gradient Rehue(Gradient g, Color tint)
        {
            if (g == null) return null;
            // colorKeys hands back a copy. Editing it and building a new Gradient leaves the
            // source gradient, which belongs to the game's prefab, untouched. Alpha keys carry
            // over as they are.
            var keys = g.colorKeys;
            for (int i = 0; i < keys.Length; i++) keys[i].color = Rehue(keys[i].color, tint);
            var rehued = new Gradient();
            rehued.SetKeys(keys, g.alphaKeys);
            rehued.mode = g.mode;
            return rehued;
        }

        /// <summary>A clone of a vanilla effect re-hued to the tint. This
        /// covers the material remap ramps and colours, the line and trail
        /// colours, the particle colours and the lights. The clone is
        /// registered as an effect when asked. On any failure the original is
        /// returned.</summary>
        private static GameObject Recolor(GameObject source, string name, Texture2D ramp, Color tint, bool register)
        {
            if (!source) return null;
            try
            {
                var clone = PrefabAPI.InstantiateClone(source, name, false);
                int materials = 0;
                int systems = 0;
                foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
                {
                    var mats = renderer.sharedMaterials;
                    for (int m = 0; m < mats.Length; m++)
                    {
                        // Empty material slots are skipped and stay empty.
                        if (!mats[m]) continue;
                        var copy = new Material(mats[m]) { name = mats[m].name + "_" + name };
                        // The ramp is swapped only when the material actually has one. Otherwise
                        // only the flat colour properties below are re-hued.
                        if (copy.HasProperty("_RemapTex") && copy.GetTexture("_RemapTex"))
                            copy.SetTexture("_RemapTex", RehueRamp(copy.GetTexture("_RemapTex"), tint));
                        foreach (var prop in new[] { "_TintColor", "_Color", "_EmColor" })
                            if (copy.HasProperty(prop)) copy.SetColor(prop, Rehue(copy.GetColor(prop), tint));
                        mats[m] = copy;
                        materials++;
                    }
                    renderer.sharedMaterials = mats;
                    // Line and trail vertex colours live on the renderer, not the material, so
                    // they need their own pass.
                    if (renderer is LineRenderer line)
                    {
                        line.startColor = Rehue(line.startColor, tint);
                        line.endColor = Rehue(line.endColor, tint);
                    }
                    if (renderer is TrailRenderer trail)
                    {
                        trail.startColor = Rehue(trail.startColor, tint);
                        trail.endColor = Rehue(trail.endColor, tint);
                    }
                }
                foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Particle modules are struct handles, and writing through them changes the
                    // system itself. Colour over lifetime is left alone while it is disabled.
                    var main = ps.main;
                    main.startColor = Rehue(main.startColor, tint);
                    var cl = ps.colorOverLifetime;
                    if (cl.enabled) cl.color = Rehue(cl.color, tint);
                    systems++;
                }
                foreach (var light in clone.GetComponentsInChildren<Light>(true))
                    light.color = Rehue(light.color, tint);

                // The "ready" windups pass false and get no effect definition. The others get one,
                // with VFXAttributes and EffectComponent added first when they are missing.
                if (register)
                {
                    if (!clone.GetComponent<VFXAttributes>()) clone.AddComponent<VFXAttributes>();
                    if (!clone.GetComponent<EffectComponent>()) clone.AddComponent<EffectComponent>();
                    Content.CreateAndAddEffectDef(clone);
                }
                Log.Info($"[Salvager] effect '{name}': '{source.name}' recoloured ({materials} materials, {systems} particle systems)");
                return clone;
            }
            catch (System.Exception e)
            {
                // The fallback is the unrecoloured original, already registered by the game, not
                // null. Callers then show vanilla colours.
                Log.Error($"[Salvager] effect '{name}' could not be recoloured ({e.Message}); using the original");
                return source;
            }
        }

        public static void LogEffectSourcesOnce()
        {
            if (loggedSources) return;
            // The flag is set before logging, so a failed log is never retried.
            loggedSources = true;

            Log.Info("[Salvager] weapon fx sources: Gatling muzzle " + (EntityStates.Drone.DroneWeapon.FireGatling.effectPrefab ? "vanilla" : "fallback")
                     + ", Gatling sound '" + ShredderSound + "', MegaTurret sound '" + SiegeSound
                     + "', Tazer sound '" + ArcSound + "', Tazer muzzle " + (EntityStates.Captain.Weapon.FireTazer.muzzleflashEffectPrefab ? "vanilla" : "fallback"));
        }
    }
}
