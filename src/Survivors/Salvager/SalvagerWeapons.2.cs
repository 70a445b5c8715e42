using EntityStates;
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
using UnityEngine.AddressableAssets;

namespace SalvagerMod.Survivors.Salvager
{
    /// <summary>
    /// The three evolved primaries: Shredder, Siege and Arc. Registers their skill defs and
    /// entity states, builds the effect copies and projectiles they use and exposes the
    /// effects and sounds each weapon plays.
    /// </summary>
    public static class SalvagerWeapons
    {
        public static SkillDef shredderSkill;
        public static SkillDef siegeSkill;
        public static SkillDef arcSkill;

        // Projectile prefabs.
        public static GameObject siegeShellPrefab;
        public static GameObject breachBombletPrefab;

        private static GameObject fbGatlingTracer;
        private static GameObject fbGatlingHit;
        private static GameObject fbSiegeExplosion;
        private static GameObject fbBreachExplosion;
        private static GameObject fbSiegeMuzzle;
        private static GameObject fbSmokeRing;
        private static GameObject fbArcTracer;
        private static GameObject fbArcHit;
        private static GameObject fbArcMuzzle;
        private static GameObject fbArcMuzzleLarge;
        private static GameObject fxArcBolt;
        private static GameObject fxArcBoltLarge;
        private static GameObject fxFragBlast;
        private static GameObject fxSoftImpact;
        private static GameObject missilePrefab;

        public const string SiegeSoundEvent = "Play_MULT_m1_grenade_launcher_shoot";
        public const string ArcSoundEvent = "Play_mage_m1_cast_lightning";
        public const string ShredderSpinUpSound = "Play_item_goldgat_windup";
        public const string ShredderSpinDownSound = "Play_item_goldgat_winddown";

        private static bool loggedSources;

        // ------------------------------------------------------------------ skill lookups

        public static SkillDef SkillFor(PrimaryCore core)
        {
            // Any other core value, None included, has no skill and gives null.
            switch (core)
            {
                case PrimaryCore.Shredder: return shredderSkill;
                case PrimaryCore.Siege: return siegeSkill;
                case PrimaryCore.Arc: return arcSkill;
                default: return null;
            }
        }

        /// <summary>
        /// Null or destroyed defs and any def other than the three cores map to None, so callers
        /// can pass the current primary without checking it first.
        /// </summary>
        public static PrimaryCore CoreOf(SkillDef def)
        {
            if (!def) return PrimaryCore.None;
            if (def == shredderSkill) return PrimaryCore.Shredder;
            if (def == siegeSkill) return PrimaryCore.Siege;
            if (def == arcSkill) return PrimaryCore.Arc;
            return PrimaryCore.None;
        }

        // ------------------------------------------------------------------ build

        public static void Init()
        {
            const string key = "ZENLAVEX_SALVAGER_";

            shredderSkill = Skills.CreateSkillDef(new SkillDefInfo(
                "SalvagerShredderCore",
                key + "PRIMARY_SHREDDER_NAME",
                key + "PRIMARY_SHREDDER_DESCRIPTION",
                SalvagerAssets.LoadSprite("texEvoShredderCore"),
                new SerializableEntityStateType(typeof(ShredderFire)),
                "Weapon",
                false));

            siegeSkill = Skills.CreateSkillDef(new SkillDefInfo(
                "SalvagerSiegeCore",
                key + "PRIMARY_SIEGE_NAME",
                key + "PRIMARY_SIEGE_DESCRIPTION",
                SalvagerAssets.LoadSprite("texEvoSiegeCore"),
                new SerializableEntityStateType(typeof(SiegeFire)),
                "Weapon",
                false));

            arcSkill = Skills.CreateSkillDef(new SkillDefInfo(
                "SalvagerArcCore",
                key + "PRIMARY_ARC_NAME",
                key + "PRIMARY_ARC_DESCRIPTION",
                SalvagerAssets.LoadSprite("texEvoArcCore"),
                new SerializableEntityStateType(typeof(ArcDischarge)),
                "Weapon",
                false));

            // The entity states are registered separately from the skill defs; a state type that
            // is not added here is not known to the game's content.
            Content.AddEntityState(typeof(ShredderFire));
            Content.AddEntityState(typeof(SiegeFire));
            Content.AddEntityState(typeof(ArcDischarge));

            // Vanilla fx sources.
            fbGatlingTracer = Load("RoR2/Base/Commando/TracerCommandoDefault.prefab");
            fbGatlingHit = Load("RoR2/Base/Commando/HitsparkCommando.prefab");
            fbSiegeMuzzle = Load("RoR2/Base/Commando/MuzzleflashFMJ.prefab");
            fbSmokeRing = Load("RoR2/Base/Common/VFX/MuzzleflashSmokeRing.prefab");
            fbSiegeExplosion = Load("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab");
            fbBreachExplosion = Load("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab");
            fbArcTracer = WithoutCameraShake(Load("RoR2/Base/LaserTurbine/TracerLaserTurbine.prefab"), "SalvagerArcTracer");
            fbArcHit = WithoutCameraShake(Load("RoR2/Base/Loader/OmniImpactVFXLoaderLightning.prefab"), "SalvagerArcHit");
            fbArcMuzzle = Load("RoR2/Base/Mage/MuzzleflashMageLightning.prefab");
            fbArcMuzzleLarge = Load("RoR2/Base/Mage/MuzzleflashMageLightningLarge.prefab");
            fxArcBolt = LightningBoltTracer(Load("RoR2/Base/Mage/MageLightningOrbEffect.prefab"), "SalvagerArcBolt");
            fxArcBoltLarge = LightningBoltTracer(Load("RoR2/Base/Loader/LoaderLightningOrbEffect.prefab"), "SalvagerArcBoltLarge");
            fxFragBlast = WithoutCameraShake(Load("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab"), "SalvagerFragBlast");
            fxSoftImpact = WithoutCameraShake(Load("RoR2/Base/Common/VFX/OmniImpactVFX.prefab"), "SalvagerSoftImpact");

            // Shoulder rockets: vanilla missile with its own proc setting.
            missilePrefab = CreateShoulderMissile();

            // Run after the missile is built and before the shells, so ScrapDrones.Init sees a
            // built missilePrefab through MissileProjectile.
            Combat.ScrapDrones.Init();

            // Siege shell and Demolition bomblet.
            siegeShellPrefab = CreateShell("SalvagerSiegeShell", false);
            breachBombletPrefab = CreateShell("SalvagerBreachBomblet", true);

            // A failed vanilla load makes CreateShell return null, which shows up here as MISSING
            // rather than as an exception.
            Log.Info("[Salvager] evolved primaries registered: Shredder, Siege, Arc (shell " + (siegeShellPrefab ? "ok" : "MISSING") + ", bomblet " + (breachBombletPrefab ? "ok" : "MISSING") + ")");
        }

        /// <summary>
        /// A clone of a vanilla orb effect driven by SalvagerLightningBolt instead of its OrbEffect.
        /// </summary>
        private static GameObject LightningBoltTracer(GameObject source, string name)
        {
            // A null source, caused by a failed Load, passes through as null instead of throwing.
            if (!source) return null;
            try
            {
                GameObject clone = PrefabAPI.InstantiateClone(source, name, false);
                // The OrbEffect's motion settings move over to the bolt, then the OrbEffect goes.
                OrbEffect legacyEffect = clone.GetComponent<OrbEffect>();
                // The bolt is added before the OrbEffect's settings are copied, so it exists even
                // when the source has no OrbEffect and its motion fields keep their defaults.
                SalvagerLightningBolt bolt = clone.AddComponent<SalvagerLightningBolt>();
                if (legacyEffect)
                {
                    bolt.startVelocity1 = legacyEffect.startVelocity1;
                    bolt.startVelocity2 = legacyEffect.startVelocity2;
                    bolt.endVelocity1 = legacyEffect.endVelocity1;
                    bolt.endVelocity2 = legacyEffect.endVelocity2;
                    bolt.movementCurve = legacyEffect.movementCurve;
                    bolt.bezier = legacyEffect.bezierCurveLine;
                    // DestroyImmediate is used because this runs on a prefab at load time; a
                    // deferred Destroy would leave the OrbEffect in place when the clone is
                    // registered as an effect.
                    Object.DestroyImmediate(legacyEffect);
                }
                // Falls back to any child BezierCurveLine, including inactive ones, when the
                // source had no OrbEffect or its curve reference was empty; the bolt can still end
                // up without one, as the log reports.
                if (!bolt.bezier) bolt.bezier = clone.GetComponentInChildren<BezierCurveLine>(true);
                foreach (var shake in clone.GetComponentsInChildren<ShakeEmitter>(true))
                {
                    Object.DestroyImmediate(shake);
                }
                foreach (var helper in clone.GetComponentsInChildren<EffectManagerHelper>(true))
                {
                    Object.DestroyImmediate(helper);
                }
                VFXAttributes attributes = clone.GetComponent<VFXAttributes>()
                    ?? clone.AddComponent<VFXAttributes>();
                // The clone is kept out of the effect pool, so every spawn is a fresh instance.
                attributes.DoNotPool = true;
                Modules.Content.CreateAndAddEffectDef(clone);
                Log.Info("[Salvager] effect '" + name + "': lightning bolt tracer from '" + source.name + "' (bezier " + (bolt.bezier ? "ok" : "MISSING") + ")");
                return clone;
            }
            catch (System.Exception e)
            {
                Log.Error("[Salvager] effect '" + name + "' could not be built (" + e.Message + "); the Arc keeps its old tracer");
                // Returning null lets ArcBolt fall through to the next effect in its chain instead
                // of spawning a broken clone.
                return null;
            }
        }

        private static GameObject Load(string key)
        {
            // Blocks until the Addressables load completes, so everything built in Init is ready
            // when Init returns; a missing key gives null and an error log rather than an
            // exception.
            GameObject go = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
            if (!go) Log.Error("[SalvagerWeapons] vanilla asset missing: " + key);
            return go;
        }

        /// <summary>
        /// A clone of a vanilla effect with its camera shakes, screen-distortion particle
        /// renderers and effect pool helpers removed, registered as its own effect.
        /// The original is returned untouched if cloning fails.
        /// </summary>
        private static GameObject WithoutCameraShake(GameObject source, string name)
        {
            // A null source passes through as null, so accessors that use this effect return null.
            if (!source) return null;
            try
            {
                GameObject clone = PrefabAPI.InstantiateClone(source, name, false);
                int removed = 0;
                foreach (var shake in clone.GetComponentsInChildren<ShakeEmitter>(true))
                {
                    Object.DestroyImmediate(shake);
                    removed++;
                }
                int distortionRenderers = 0;
                foreach (var pr in clone.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    Material mat = pr ? pr.sharedMaterial : null;
                    // A renderer counts as distortion if either its GameObject name or its
                    // material's shader name contains "Distortion", compared case-insensitively;
                    // the ParticleSystem goes first so no system is left without a renderer.
                    bool distortion = (pr && pr.gameObject.name.IndexOf("Distortion", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        || (mat && mat.shader && mat.shader.name.IndexOf("Distortion", System.StringComparison.OrdinalIgnoreCase) >= 0);
                    if (!distortion) continue;
                    var ps = pr.GetComponent<ParticleSystem>();
                    if (ps) Object.DestroyImmediate(ps);
                    Object.DestroyImmediate(pr);
                    distortionRenderers++;
                }
                int strippedHelpers = 0;
                foreach (var h in clone.GetComponentsInChildren<EffectManagerHelper>(true))
                {
                    Object.DestroyImmediate(h);
                    strippedHelpers++;
                }
                Modules.Content.CreateAndAddEffectDef(clone);
                Log.Info(string.Format("[Salvager] effect '{0}': copy of '{1}' with {2} camera shake(s), {3} screen distortion(s) and {4} stale pool helper(s) removed", name, source.name, removed, distortionRenderers, strippedHelpers));
                return clone;
            }
            catch (System.Exception e)
            {
                Log.Error("[Salvager] effect '" + name + "' could not be copied (" + e.Message + "); using '" + source.name + "' (it shakes the camera)");
                // On failure the uncloned vanilla prefab is returned rather than null, so callers
                // still get a working effect, but one that shakes the camera and is shared with
                // the base game.
                return source;
            }
        }

        /// <summary>
        /// A shell cloned from the vanilla grenade launcher projectile with its impact and
        /// explosion behaviors removed; SiegeShell handles it instead.
        /// </summary>
        private static GameObject CreateShell(string name, bool breach)
        {
            GameObject source = Load("RoR2/Base/Toolbot/ToolbotGrenadeLauncherProjectile.prefab");
            if (!source) return null;

            // Unlike the effect clones, projectile clones are registered for networking (third
            // argument true) because they are spawned as networked objects.
            GameObject prefab = PrefabAPI.InstantiateClone(source, name, true);
            foreach (var mb in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Stripping every impact behaviour and ProjectileExplosion, including those on
                // inactive children, leaves SiegeShell as the only thing reacting to hits, so the
                // vanilla grenade cannot also detonate.
                if (mb is IProjectileImpactBehavior || mb is ProjectileExplosion)
                {
                    Object.DestroyImmediate(mb);
                }
            }

            var controller = prefab.GetComponent<ProjectileController>();
            if (controller)
            {
                // Prediction is off and collision events are not handled by the authority, so
                // shells follow the server's collisions instead of a client-side prediction.
                controller.allowPrediction = false;
                controller.authorityHandlesCollisionEvents = false;
                controller.procCoefficient = 1f;
            }

            // Shell speed and lifetime are read from the config once, at build time, so later
            // config changes do not reach prefabs that are already built.
            var sc = SalvagerConfig.Siege;
            var simple = prefab.GetComponent<ProjectileSimple>();
            if (simple)
            {
                // Bomblets fly at 90% of the configured shell speed; with a shellSpeed of 100 that
                // is 90 for a bomblet and 100 for a siege shell.
                simple.desiredForwardSpeed = sc.shellSpeed * (breach ? 0.9f : 1f);
                simple.lifetime = sc.shellLifetimeSeconds;
            }

            SiegeShell component = prefab.AddComponent<SiegeShell>();
            component.breach = breach;
            Content.AddProjectilePrefab(prefab);
            return prefab;
        }

        /// <summary>
        /// Shoulder rocket: a clone of the vanilla micro missile with its own proc coefficient.
        /// </summary>
        private static GameObject CreateShoulderMissile()
        {
            GameObject source = Load("RoR2/Base/Drones/MicroMissileProjectile.prefab");
            if (!source) return null;

            // Cloned with networking on for the same reason as the shells; only the proc
            // coefficient differs from the vanilla missile.
            GameObject prefab = PrefabAPI.InstantiateClone(source, "SalvagerShoulderMissile", true);
            var controller = prefab.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.procCoefficient = SalvagerConfig.Abilities.missileProc;
            }
            Content.AddProjectilePrefab(prefab);
            // Logs -1 for the new proc when the clone has no ProjectileController, and "?" for the
            // vanilla proc when the source has none.
            Log.Info(string.Format("[Salvager] shoulder missile: clone of '{0}' (vanilla proc {1}) -> 'SalvagerShoulderMissile' proc {2:0.##}", source.name, SourceProc(source), controller ? controller.procCoefficient : -1f));
            return prefab;
        }

        private static string SourceProc(GameObject source)
        {
            var pc = source ? source.GetComponent<ProjectileController>() : null;
            return pc ? pc.procCoefficient.ToString("0.##") : "?";
        }

        // ------------------------------------------------------------------ fx accessors

        // Shredder.
        public static GameObject ShredderMuzzle
        {
            // The vanilla state's static fields are used when they are set, and the fallbacks only
            // cover them when they are null.
            get => EntityStates.Drone.DroneWeapon.FireGatling.effectPrefab ?? EntityStates.Commando.CommandoWeapon.FirePistol2.muzzleEffectPrefab;
        }
        public static GameObject ShredderTracer
        {
            get => EntityStates.Drone.DroneWeapon.FireGatling.tracerEffectPrefab ?? fbGatlingTracer;
        }
        public static GameObject ShredderHit
        {
            get => EntityStates.Drone.DroneWeapon.FireGatling.hitEffectPrefab ?? fbGatlingHit;
        }
        public static string ShredderSound
        {
            get => EntityStates.Drone.DroneWeapon.FireGatling.fireGatlingSoundString ?? EntityStates.Commando.CommandoWeapon.FirePistol2.firePistolSoundString;
        }

        // Siege.
        public static GameObject SiegeMuzzle => EntityStates.Drone.DroneWeapon.FireMegaTurret.effectPrefab ?? fbSiegeMuzzle;
        public static GameObject SmokeRing => fbSmokeRing;
        /// <summary>
        /// This returns the same event string as SiegeSoundEvent, written out separately, so
        /// changing one does not change the other.
        /// </summary>
        public static string SiegeSound => "Play_MULT_m1_grenade_launcher_shoot";
        public static GameObject SiegeExplosion => fbSiegeExplosion;
        public static GameObject BreachExplosion => fbBreachExplosion;
        public static GameObject RotaryTracer => fbGatlingTracer;
        public static GameObject RotaryHit => fbGatlingHit;
        public static GameObject MissileProjectile => missilePrefab;

        public static void LogEffectSourcesOnce()
        {
            // The flag makes only the first call log; later calls return at once.
            if (loggedSources) return;
            loggedSources = true;
            Log.Info("[Salvager] weapon fx sources: Gatling muzzle " + (EntityStates.Drone.DroneWeapon.FireGatling.effectPrefab ? "vanilla" : "fallback") + ", Gatling sound '" + ShredderSound + "', MegaTurret sound '" + SiegeSound + "', Tazer sound '" + ArcSound + "', Tazer muzzle " + (EntityStates.Captain.Weapon.FireTazer.muzzleflashEffectPrefab ? "vanilla" : "fallback"));
        }

        // Arc.
        public static GameObject ArcMuzzle => EntityStates.Captain.Weapon.FireTazer.muzzleflashEffectPrefab ?? fbArcMuzzle;
        /// <summary>
        /// Falls back to the Tazer or Mage muzzle when the large muzzle asset failed to load.
        /// </summary>
        public static GameObject ArcMuzzleLarge => fbArcMuzzleLarge ?? ArcMuzzle;
        public static GameObject ArcTracer => fbArcTracer;
        /// <summary>
        /// With overdrive the fallback chain is large bolt, then small bolt, then tracer; without
        /// it, small bolt, then tracer. The result is null only if all of them are missing.
        /// </summary>
        public static GameObject ArcBolt(bool overdrive) => overdrive ? fxArcBoltLarge ?? fxArcBolt ?? fbArcTracer : fxArcBolt ?? fbArcTracer;
        public static GameObject ArcHit => fbArcHit;
        public static string ArcSound => ArcSoundEvent;
        public static GameObject FragmentationBlast => fxFragBlast;
        /// <summary>
        /// The overcharge burst reuses the Arc hit effect, so it also has its camera shakes
        /// removed.
        /// </summary>
        public static GameObject OverchargeBurst => fbArcHit;
        public static GameObject AssimilationEffect => fxSoftImpact;
        /// <summary>
        /// The ram impact and the assimilation effect are the same clone, so editing one changes
        /// both.
        /// </summary>
        public static GameObject RamImpact => fxSoftImpact;
        public static GameObject IgnitionBlast => fbSiegeExplosion;
    }
}
