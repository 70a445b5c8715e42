// Stand-in for the game's own assets (the game can't be had here): the bodies, masters, projectiles, effects, shader, ramps and defs the plugin loads by key or borrows from vanilla states, as plain prefabs.
using System;
using System.Collections.Generic;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace StandIn
{
    /// <summary>
    /// Registers the game's assets with StandIn.Assets (Addressables keys and LegacyResourcesAPI paths), fills the vanilla
    /// states' asset fields and RoR2Content, and hands the game's own content to the catalogs. Each asset is built at its
    /// first load as a prefab with only the components the plugin reads.
    /// </summary>
    public static class AssetWorld
    {
        private const string HGStandardKey = "RoR2/Base/Shaders/HGStandard.shader";

        private static readonly List<string> bodyKeys = new List<string>();
        private static readonly List<string> masterKeys = new List<string>();
        private static readonly List<string> projectileKeys = new List<string>();
        private static readonly List<string> effectKeys = new List<string>();
        private static readonly List<GameObject> stateEffects = new List<GameObject>();
        private static readonly List<BuffDef> buffs = new List<BuffDef>();
        private static readonly List<NetworkSoundEventDef> sounds = new List<NetworkSoundEventDef>();
        private static bool registered;

        /// <summary>The enemies the console's spawn command knows (light, heavy, champion, flying), by body name.</summary>
        public static readonly string[] EnemyBodies = { "LemurianBody", "GolemBody", "TitanBody", "WispBody" };

        /// <summary>Registers every key once; later calls do nothing.</summary>
        public static void Register()
        {
            if (registered) return;
            registered = true;

            Add(null, HGStandardKey, () => Shader.Find("HGStandard"));
            // The game's colour ramps are authored textures; here each is generated as a 64 by 4
            // gradient from two colours.
            Add(null, "RoR2/Base/Common/ColorRamps/texRampBeamLightning.png", () => Ramp("texRampBeamLightning", new Color(0.1f, 0.3f, 1f), new Color(0.85f, 0.95f, 1f)));
            Add(null, "RoR2/Base/Common/ColorRamps/texRampGenericFire.png", () => Ramp("texRampGenericFire", new Color(0.9f, 0.2f, 0f), new Color(1f, 0.9f, 0.4f)));

            // Characters: the Commando the survivor is cloned from, its display and AI master; the player's master.
            Add(bodyKeys, "Prefabs/CharacterBodies/CommandoBody", CommandoBody);
            Add(null, "RoR2/Base/Commando/CommandoDisplay.prefab", CommandoDisplay);
            Add(masterKeys, "Prefabs/CharacterMasters/CommandoMonsterMaster", () => Master("CommandoMonsterMaster", "Prefabs/CharacterBodies/CommandoBody"));
            Add(masterKeys, "Prefabs/CharacterMasters/PlayerMaster", PlayerMaster);
            Add(null, "Prefabs/Crosshair/StandardCrosshair", () => Prefab("StandardCrosshair"));
            Add(null, "Prefabs/NetworkedObjects/SurvivorPod", SurvivorPod);

            // Enemies for the console's spawn: light (Lemurian), heavy by hull and mass (Golem), champion (Titan), flying (Wisp).
            Add(bodyKeys, "Prefabs/CharacterBodies/LemurianBody", () => Character("LemurianBody", "LEMURIAN_BODY_NAME", 80f, 12f, 6f, HullClassification.Human, 1f, 100f, false));
            Add(bodyKeys, "Prefabs/CharacterBodies/GolemBody", () => Character("GolemBody", "GOLEM_BODY_NAME", 480f, 20f, 5f, HullClassification.Golem, 2.5f, 1000f, false));
            Add(bodyKeys, "Prefabs/CharacterBodies/TitanBody", () => Character("TitanBody", "TITAN_BODY_NAME", 2100f, 40f, 5f, HullClassification.BeetleQueen, 6f, 3000f, false, champion: true));
            Add(bodyKeys, "Prefabs/CharacterBodies/WispBody", () => Character("WispBody", "WISP_BODY_NAME", 35f, 3.5f, 7f, HullClassification.Human, 0.6f, 50f, true));
            foreach (string enemy in new[] { "Lemurian", "Golem", "Titan", "Wisp" })
            {
                string name = enemy;
                Add(masterKeys, "Prefabs/CharacterMasters/" + name + "Master", () => Master(name + "Master", "Prefabs/CharacterBodies/" + name + "Body"));
            }

            // Drones (scrap drones are clones of them).
            const string drones = "RoR2/Base/Drones/";
            Add(bodyKeys, drones + "Drone1Body.prefab", () => Drone("Drone1Body", "DRONE_GUNNER_BODY_NAME", 150f, 10f));
            Add(bodyKeys, drones + "Drone2Body.prefab", () => Drone("Drone2Body", "DRONE_HEALING_BODY_NAME", 150f, 10f));
            Add(bodyKeys, drones + "MissileDroneBody.prefab", () => Drone("MissileDroneBody", "DRONE_MISSILE_BODY_NAME", 200f, 12f));
            Add(bodyKeys, drones + "FlameDroneBody.prefab", () => Drone("FlameDroneBody", "FLAMEDRONE_BODY_NAME", 200f, 12f));
            // Their AI follows the owner and shoots (the gunner often, the missile drone far, the flame drone close), or heals.
            Add(masterKeys, drones + "Drone1Master.prefab", () => DroneMaster("Drone1Master", drones + "Drone1Body.prefab", 40f, 0.5f, false));
            Add(masterKeys, drones + "Drone2Master.prefab", () => DroneMaster("Drone2Master", drones + "Drone2Body.prefab", 20f, 1f, true));
            Add(masterKeys, drones + "DroneMissileMaster.prefab", () => DroneMaster("DroneMissileMaster", drones + "MissileDroneBody.prefab", 60f, 2f, false));
            Add(masterKeys, drones + "FlameDroneMaster.prefab", () => DroneMaster("FlameDroneMaster", drones + "FlameDroneBody.prefab", 12f, 0.25f, false));

            // Projectiles.
            Add(projectileKeys, drones + "MicroMissileProjectile.prefab", () => Projectile("MicroMissileProjectile", 25f, 10f, 2f, true));
            Add(projectileKeys, "RoR2/Base/Toolbot/ToolbotGrenadeLauncherProjectile.prefab", () => Projectile("ToolbotGrenadeLauncherProjectile", 80f, 5f, 3f, false));

            // Effects: tracers, impacts, muzzle flashes, explosions, lightning orbs; some shake the camera or distort the screen.
            Effect("RoR2/Base/Commando/TracerCommandoDefault.prefab", Kind.Tracer);
            Effect("RoR2/Base/Commando/HitsparkCommando.prefab", Kind.Impact);
            Effect("RoR2/Base/Commando/MuzzleflashFMJ.prefab", Kind.Muzzle);
            Effect("RoR2/Base/Toolbot/TracerToolbotNails.prefab", Kind.Tracer);
            Effect("RoR2/Base/Toolbot/ImpactNailgun.prefab", Kind.Impact);
            Effect("RoR2/Base/Toolbot/TracerToolbotRebar.prefab", Kind.Tracer);
            Effect("RoR2/Base/Toolbot/ImpactSpear.prefab", Kind.Impact);
            Effect("RoR2/Base/Common/VFX/OmniExplosionVFX.prefab", Kind.Explosion);
            Effect("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab", Kind.Explosion);
            Effect("RoR2/Base/Common/VFX/OmniImpactVFX.prefab", Kind.Explosion);
            Effect("RoR2/Base/Common/VFX/MuzzleflashSmokeRing.prefab", Kind.Muzzle);
            Effect("RoR2/Base/LaserTurbine/TracerLaserTurbine.prefab", Kind.Tracer, shake: true);
            Effect("RoR2/Base/Loader/OmniImpactVFXLoaderLightning.prefab", Kind.Explosion);
            Effect("RoR2/Base/Loader/LoaderLightningOrbEffect.prefab", Kind.Orb, shake: true);
            Effect("RoR2/Base/Mage/MageLightningOrbEffect.prefab", Kind.Orb);
            Effect("RoR2/Base/Mage/MuzzleflashMageLightning.prefab", Kind.Muzzle);
            Effect("RoR2/Base/Mage/MuzzleflashMageLightningLarge.prefab", Kind.Muzzle);
            const string rail = "RoR2/DLC1/Railgunner/";
            Effect(rail + "TracerRailgunLight.prefab", Kind.Tracer, ramp: true);
            Effect(rail + "TracerRailgun.prefab", Kind.Tracer, ramp: true);
            Effect(rail + "TracerRailgunSuper.prefab", Kind.Tracer, ramp: true, shake: true);
            Effect(rail + "ImpactRailgun.prefab", Kind.Impact, ramp: true);
            Effect(rail + "MuzzleflashRailgun.prefab", Kind.Muzzle, ramp: true);
            // A windup hangs on the muzzle while charging: not an effect of the catalog.
            Add(null, rail + "WindupRailgunnerSuper.prefab", () => Fx("WindupRailgunnerSuper", Kind.Muzzle, false, true, false));

            FillVanillaStates();
            FillRoR2Content();
            Stage.onStageStartGlobal += CameraRigController.PlaceInStage;
        }

        /// <summary>The game's own content: its bodies, masters, projectiles, effects, buffs and sounds, for the catalogs.</summary>
        internal static ContentPack GamePack()
        {
            var pack = new ContentPack { identifier = "RoR2.BaseContent" };
            pack.bodyPrefabs.Add(LoadAll(bodyKeys));
            pack.masterPrefabs.Add(LoadAll(masterKeys));
            pack.projectilePrefabs.Add(LoadAll(projectileKeys));
            var effects = new List<EffectDef>();
            foreach (var go in LoadAll(effectKeys)) effects.Add(new EffectDef(go));
            foreach (var go in stateEffects) effects.Add(new EffectDef(go));
            pack.effectDefs.Add(effects.ToArray());
            pack.buffDefs.Add(buffs.ToArray());
            pack.networkSoundEventDefs.Add(sounds.ToArray());
            return pack;
        }

        internal static GameObject Get(string key) => (GameObject)Assets.Load(key, typeof(GameObject));

        private static GameObject[] LoadAll(List<string> keys)
        {
            var list = new List<GameObject>();
            foreach (string key in keys)
            {
                var go = Get(key);
                if (go) list.Add(go);
            }
            return list.ToArray();
        }

        private static void Add(List<string> kind, string key, Func<object> factory)
        {
            Assets.Register(key, factory);
            kind?.Add(key);
        }

        // ---------------------------------------------------------------- building blocks

        // A prefab root: out of the scene from the start, so no component added to it runs a message.
        private static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            Cloner.MakePrefab(go);
            return go;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        private static Material Mat(string name, Color color)
        {
            var m = new Material((Shader)Assets.Load(HGStandardKey, typeof(Shader))) { name = name };
            m.SetColor("_Color", color);
            return m;
        }

        // A colour ramp, 64 x 4 pixels: black to the dark colour, then on to the bright one.
        private static Texture2D Ramp(string name, Color dark, Color bright)
        {
            var t = new Texture2D(64, 4, TextureFormat.RGBA32, false) { name = name, wrapMode = TextureWrapMode.Clamp };
            for (int x = 0; x < 64; x++)
            {
                Color c = x < 32 ? Color.Lerp(Color.black, dark, x / 31f) : Color.Lerp(dark, bright, (x - 32) / 31f);
                for (int y = 0; y < 4; y++) t.SetPixel(x, y, c);
            }
            t.Apply();
            return t;
        }

        // ---------------------------------------------------------------- characters

        // A body with the parts the plugin and the stand-in's loop read: stats, health, team, motor, direction, input,
        // skills, the Body and Weapon machines, death and stun behaviours, and (unless the caller builds its own) a plain
        // model with a hurt box.
        private static GameObject Character(string name, string token, float hp, float damage, float speed, HullClassification hull,
            float radius, float mass, bool flying, bool champion = false, bool plainModel = true)
        {
            var go = Prefab(name);
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = token;
            body.baseMaxHealth = hp;
            body.baseRegen = 1f;
            body.baseDamage = damage;
            body.baseMoveSpeed = speed;
            body.baseJumpCount = 1;
            body.hullClassification = hull;
            body.isChampion = champion;
            body.radius = radius;
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();
            if (flying)
            {
                var rb = go.AddComponent<Rigidbody>();
                rb.useGravity = false;
                rb.mass = mass;
                go.AddComponent<RigidbodyMotor>().rigid = rb;
            }
            else go.AddComponent<CharacterMotor>().mass = mass;
            go.AddComponent<CharacterDirection>();
            go.AddComponent<InputBankTest>();
            go.AddComponent<SkillLocator>();

            var main = Machine(go, "Body", typeof(GenericCharacterMain), flying ? typeof(GenericCharacterMain) : typeof(SpawnTeleporterState));
            var weapon = Machine(go, "Weapon", typeof(Idle), typeof(Idle));
            go.AddComponent<NetworkStateMachine>().stateMachines = new[] { main, weapon };
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = main;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = new[] { weapon };
            var stun = go.AddComponent<SetStateOnHurt>();
            stun.targetStateMachine = main;
            stun.idleStateMachine = new[] { weapon };

            var modelBase = Child(go, "ModelBase", Vector3.zero);
            var locator = go.AddComponent<ModelLocator>();
            locator.modelBaseTransform = modelBase.transform;
            if (!plainModel) return go;
            var model = Child(modelBase, "mdl" + name.Replace("Body", ""), Vector3.zero);
            locator.modelTransform = model.transform;
            var cm = model.AddComponent<CharacterModel>();
            cm.body = body;
            var mesh = Child(model, name.Replace("Body", "") + "Mesh", new Vector3(0f, flying ? 0f : radius, 0f));
            // Every plain body here is one capsule mesh with one material, not the game's model
            // for that creature.
            mesh.AddComponent<MeshFilter>().sharedMesh = PrimitiveMeshes.Build(PrimitiveType.Capsule);
            var mr = mesh.AddComponent<MeshRenderer>();
            mr.sharedMaterial = Mat("mat" + name.Replace("Body", ""), new Color(0.5f, 0.45f, 0.4f));
            cm.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = mr, defaultMaterial = mr.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On } };
            model.AddComponent<ChildLocator>();
            HurtBox(model, body, new Vector3(0f, flying ? 0f : radius, 0f), radius);
            return go;
        }

        private static EntityStateMachine Machine(GameObject go, string name, Type main, Type initial)
        {
            var m = go.AddComponent<EntityStateMachine>();
            m.customName = name;
            m.mainStateType = new SerializableEntityStateType(main);
            m.initialStateType = new SerializableEntityStateType(initial);
            return m;
        }

        // The body's one collider for attacks: a sphere on the entityPrecise layer, linked to the body's health.
        private static void HurtBox(GameObject model, CharacterBody body, Vector3 center, float radius)
        {
            var go = Child(model, "HurtBox", center);
            go.layer = LayerIndex.entityPrecise.intVal;
            go.AddComponent<HurtBox>().healthComponent = body.GetComponent<HealthComponent>();
            go.AddComponent<SphereCollider>().radius = radius;
        }

        // The Commando: a 1.8 m human with a skinned mesh on a small rig (the bones the plugin's robot hangs on),
        // muzzles in its hands, jets on its back, one default skin.
        private static GameObject CommandoBody()
        {
            var go = Character("CommandoBody", "COMMANDO_BODY_NAME", 110f, 12f, 7f, HullClassification.Human, 0.9f, 100f, false, plainModel: false);
            var body = go.GetComponent<CharacterBody>();
            body.subtitleNameToken = "COMMANDO_BODY_SUBTITLE";
            body._defaultCrosshairPrefab = Get("Prefabs/Crosshair/StandardCrosshair");
            body.preferredPodPrefab = Get("Prefabs/NetworkedObjects/SurvivorPod");

            var skills = go.GetComponent<SkillLocator>();
            // These families get no skill variants, unlike the game's, whose families hold the
            // Commando's skill defs.
            skills.primary = Slot(go, "FirePistol", "CommandoBodyPrimaryFamily");
            skills.secondary = Slot(go, "FireFMJ", "CommandoBodySecondaryFamily");
            skills.utility = Slot(go, "Roll", "CommandoBodyUtilityFamily");
            skills.special = Slot(go, "Barrage", "CommandoBodySpecialFamily");

            var locator = go.GetComponent<ModelLocator>();
            var model = CommandoModel(locator.modelBaseTransform.gameObject, body);
            locator.modelTransform = model.transform;
            HurtBox(model, body, new Vector3(0f, 0.9f, 0f), 0.9f);
            return go;
        }

        private static GenericSkill Slot(GameObject go, string skillName, string familyName)
        {
            var skill = go.AddComponent<GenericSkill>();
            skill.skillName = skillName;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = familyName;
            skill._skillFamily = family;
            return skill;
        }

        /// <summary>
        /// The game's Commando has its own mesh, a full skeleton and working animations. Here the
        /// model is a capsule skinned to sixteen bones, with an animator controller that holds
        /// nothing.
        /// </summary>
        private static GameObject CommandoModel(GameObject parent, CharacterBody body)
        {
            var model = Child(parent, "mdlCommandoDualies", Vector3.zero);
            var cm = model.AddComponent<CharacterModel>();
            cm.body = body;

            // The rig: pelvis at hip height, the spine up to the head, arms and legs.
            var root = Child(model, "ROOT", Vector3.zero);
            var pelvis = Child(root, "pelvis", new Vector3(0f, 0.95f, 0f));
            var stomach = Child(pelvis, "stomach", new Vector3(0f, 0.2f, 0f));
            var chest = Child(stomach, "chest", new Vector3(0f, 0.25f, 0f));
            var head = Child(chest, "head", new Vector3(0f, 0.35f, 0f));
            var armL = Child(chest, "upper_arm.l", new Vector3(-0.22f, 0.2f, 0f));
            var forearmL = Child(armL, "lower_arm.l", new Vector3(-0.02f, -0.27f, 0.02f));
            var handL = Child(forearmL, "hand.l", new Vector3(-0.03f, -0.23f, 0.13f));
            var armR = Child(chest, "upper_arm.r", new Vector3(0.22f, 0.2f, 0f));
            var forearmR = Child(armR, "lower_arm.r", new Vector3(0.02f, -0.27f, 0.02f));
            var handR = Child(forearmR, "hand.r", new Vector3(0.03f, -0.23f, 0.13f));
            var thighL = Child(pelvis, "thigh.l", new Vector3(-0.12f, -0.05f, 0f));
            var calfL = Child(thighL, "calf.l", new Vector3(0f, -0.45f, 0f));
            var footL = Child(calfL, "foot.l", new Vector3(0f, -0.42f, 0.05f));
            var thighR = Child(pelvis, "thigh.r", new Vector3(0.12f, -0.05f, 0f));
            var calfR = Child(thighR, "calf.r", new Vector3(0f, -0.45f, 0f));
            var footR = Child(calfR, "foot.r", new Vector3(0f, -0.42f, 0.05f));
            var bones = new[] { pelvis, stomach, chest, head, armL, forearmL, handL, armR, forearmR, handR, thighL, calfL, footL, thighR, calfR, footR };

            var meshGo = Child(model, "CommandoMesh", Vector3.zero);
            var mesh = PrimitiveMeshes.Build(PrimitiveType.Capsule);
            mesh.name = "CommandoMesh";
            var bindposes = new Matrix4x4[bones.Length];
            var boneTransforms = new Transform[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                boneTransforms[i] = bones[i].transform;
                bindposes[i] = bones[i].transform.worldToLocalMatrix * meshGo.transform.localToWorldMatrix;
            }
            mesh.bindposes = bindposes;
            var smr = meshGo.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = boneTransforms;
            smr.rootBone = pelvis.transform;
            smr.localBounds = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(0.8f, 1.8f, 0.5f));
            smr.sharedMaterial = Mat("matCommandoDualies", new Color(0.55f, 0.5f, 0.35f));
            cm.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = smr, defaultMaterial = smr.sharedMaterial, defaultShadowCastingMode = ShadowCastingMode.On } };

            var childLocator = model.AddComponent<ChildLocator>();
            childLocator.transformPairs = new[]
            {
                Pair("MuzzleLeft", Child(handL, "MuzzleLeft", new Vector3(0f, 0f, 0.3f))),
                Pair("MuzzleRight", Child(handR, "MuzzleRight", new Vector3(0f, 0f, 0.3f))),
                Pair("LeftJet", Child(chest, "LeftJet", new Vector3(-0.15f, 0.1f, -0.2f))),
                Pair("RightJet", Child(chest, "RightJet", new Vector3(0.15f, 0.1f, -0.2f))),
            };

            var animator = model.AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "animCommando" };

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinCommandoDefault";
            skin.nameToken = "DEFAULT_SKIN";
            skin.rootObject = model;
            skin.skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skin.skinDefParams.name = "skinCommandoDefault_params";
            skin.skinDefParamsAddress = new AssetReferenceT<SkinDefParams>("standin-skinCommandoDefault-params");
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            return model;
        }

        private static ChildLocator.NameTransformPair Pair(string name, GameObject go)
            => new ChildLocator.NameTransformPair { name = name, transform = go.transform };

        // The Commando at character select: the preview controller and the model with its skin.
        private static GameObject CommandoDisplay()
        {
            var go = Prefab("CommandoDisplay");
            var preview = go.AddComponent<CharacterSelectSurvivorPreviewDisplayController>();
            preview.bodyPrefab = Get("Prefabs/CharacterBodies/CommandoBody");
            preview.skillChangeResponses = new CharacterSelectSurvivorPreviewDisplayController.SkillChangeResponse[4];
            preview.skinChangeResponses = new CharacterSelectSurvivorPreviewDisplayController.SkinChangeResponse[1];
            CommandoModel(go, null);
            return go;
        }

        private static GameObject Drone(string name, string token, float hp, float damage)
        {
            var go = Character(name, token, hp, damage, 14f, HullClassification.Human, 0.6f, 100f, true);
            var death = go.GetComponent<CharacterDeathBehavior>();
            death.deathState = new SerializableEntityStateType(typeof(EntityStates.Drone.DeathState));
            go.GetComponent<SkillLocator>().primary = Slot(go, name.Replace("Body", "") + "Weapon", name + "PrimaryFamily");
            var model = go.GetComponent<ModelLocator>().modelTransform.gameObject;
            var thruster = Child(model, "Thruster", new Vector3(0f, -0.3f, 0f));
            thruster.AddComponent<ParticleSystem>();
            thruster.AddComponent<ParticleSystemRenderer>().sharedMaterial = Mat("matDroneThruster", new Color(1f, 0.6f, 0.2f));
            var light = Child(model, "DroneLight", Vector3.zero).AddComponent<Light>();
            light.color = new Color(1f, 0.7f, 0.4f);
            light.range = 3f;
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + name.Replace("Body", "") + "Default";
            skin.rootObject = model;
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            return go;
        }

        // An AI master for the body at that key.
        private static GameObject Master(string name, string bodyKey)
        {
            var go = Prefab(name);
            go.AddComponent<CharacterMaster>().bodyPrefab = Get(bodyKey);
            go.AddComponent<Inventory>();
            go.AddComponent<MinionOwnership>();
            // The game's masters carry several AISkillDriver components for moving and attacking;
            // here there is only this one.
            go.AddComponent<BaseAI>();
            var shoot = go.AddComponent<AISkillDriver>();
            shoot.customName = "ShootPrimary";
            shoot.skillSlot = SkillSlot.Primary;
            return go;
        }

        // A drone's master: its AI hovers by the owner and shoots within range every interval, or heals the owner.
        private static GameObject DroneMaster(string name, string bodyKey, float range, float interval, bool heals)
        {
            var go = Master(name, bodyKey);
            var ai = go.GetComponent<BaseAI>();
            // These BaseAI fields exist only in this stub; in the game a drone's behaviour comes
            // from its skill drivers.
            ai.droneRange = range;
            ai.attackInterval = interval;
            ai.healsOwner = heals;
            return go;
        }

        // The master of a player: its body is the survivor chosen at the start.
        private static GameObject PlayerMaster()
        {
            var go = Prefab("PlayerMaster");
            go.AddComponent<CharacterMaster>();
            go.AddComponent<Inventory>();
            go.AddComponent<MinionOwnership>();
            go.AddComponent<PlayerCharacterMasterController>();
            return go;
        }

        private static GameObject SurvivorPod()
        {
            var go = Prefab("SurvivorPod");
            // The game's survivor pod also has the seat and controllers that carry the player
            // down; here it is an empty object with a NetworkIdentity.
            go.AddComponent<UnityEngine.Networking.NetworkIdentity>();
            return go;
        }

        // ---------------------------------------------------------------- projectiles

        // A projectile that flies ahead and explodes at its first contact; a homing one steers toward its target.
        private static GameObject Projectile(string name, float speed, float lifetime, float blastRadius, bool homing)
        {
            var go = Prefab(name);
            go.AddComponent<ProjectileController>();
            go.AddComponent<ProjectileDamage>();
            var simple = go.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = speed;
            simple.lifetime = lifetime;
            if (homing)
            {
                go.AddComponent<ProjectileTargetComponent>();
                go.AddComponent<ProjectileSteerTowardTarget>().rotationSpeed = 180f;
            }
            var explosion = go.AddComponent<ProjectileImpactExplosion>();
            explosion.blastRadius = blastRadius;
            explosion.explosionEffect = Get("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab");
            return go;
        }

        // ---------------------------------------------------------------- effects

        private enum Kind { Tracer, Impact, Muzzle, Explosion, Orb }

        private static void Effect(string key, Kind kind, bool ramp = false, bool shake = false)
        {
            string name = key.Substring(key.LastIndexOf('/') + 1).Replace(".prefab", "");
            Add(effectKeys, key, () => Fx(name, kind, true, ramp, shake || kind == Kind.Explosion));
        }

        // An effect: EffectComponent and VFXAttributes on the root; a particle child (a line for tracers and orbs);
        // explosions also shake the camera and distort the screen.
        private static GameObject Fx(string name, Kind kind, bool effect, bool ramp, bool shake)
        {
            var go = Prefab(name);
            if (effect)
            {
                go.AddComponent<EffectComponent>().applyScale = kind == Kind.Explosion;
                go.AddComponent<VFXAttributes>().vfxPriority = kind == Kind.Explosion ? VFXAttributes.VFXPriority.Always : VFXAttributes.VFXPriority.Low;
            }
            var mat = Mat("mat" + name, new Color(1f, 0.8f, 0.5f));
            mat.SetColor("_TintColor", new Color(1f, 0.85f, 0.6f));
            if (ramp) mat.SetTexture("_RemapTex", (Texture2D)Assets.Load("RoR2/Base/Common/ColorRamps/texRampBeamLightning.png", typeof(Texture2D)));

            if (kind == Kind.Tracer || kind == Kind.Orb)
            {
                var line = Child(go, kind == Kind.Orb ? "Bezier" : "Beam", Vector3.zero);
                var lr = line.AddComponent<LineRenderer>();
                lr.sharedMaterial = mat;
                if (kind == Kind.Orb)
                {
                    var bezier = line.AddComponent<BezierCurveLine>();
                    var orb = go.AddComponent<OrbEffect>();
                    orb.bezierCurveLine = bezier;
                    orb.startVelocity1 = new Vector3(-5f, 5f, -5f);
                    orb.startVelocity2 = new Vector3(5f, 10f, 5f);
                    orb.endVelocity1 = new Vector3(-5f, 0f, -5f);
                    orb.endVelocity2 = new Vector3(5f, 5f, 5f);
                    orb.movementCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 1f));
                }
            }
            var particles = Child(go, "Particles", Vector3.zero);
            var ps = particles.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.75f, 0.4f));
            particles.AddComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            if (kind == Kind.Muzzle || kind == Kind.Explosion)
            {
                var light = Child(go, "Light", Vector3.zero).AddComponent<Light>();
                light.color = new Color(1f, 0.7f, 0.35f);
                light.range = kind == Kind.Explosion ? 8f : 3f;
            }
            if (shake)
            {
                go.AddComponent<ShakeEmitter>();
                var distortion = Child(go, "Distortion", Vector3.zero);
                distortion.AddComponent<ParticleSystem>();
                distortion.AddComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("HGDistortion")) { name = "matDistortion" };
            }
            return go;
        }

        // The vanilla states whose effects, sounds and sound events the plugin borrows.
        private static void FillVanillaStates()
        {
            EntityStates.Commando.CommandoWeapon.FirePistol2.muzzleEffectPrefab = StateEffect("MuzzleflashCommandoPistol", Kind.Muzzle, true);
            EntityStates.Commando.CommandoWeapon.FirePistol2.firePistolSoundString = "StandIn_Commando_FirePistol";
            EntityStates.Commando.DodgeState.jetEffect = StateEffect("CommandoDodgeJet", Kind.Muzzle, false);
            EntityStates.Commando.DodgeState.dodgeSoundString = "StandIn_Commando_Dodge";
            EntityStates.Toolbot.ChargeSpear.chargeupVfxPrefab = StateEffect("ToolbotSpearChargeup", Kind.Muzzle, false);
            EntityStates.GolemMonster.FireLaser.attackSoundString = "StandIn_Golem_FireLaser";
            EntityStates.Loader.PreGroundSlam.enterSoundString = "StandIn_Loader_PreGroundSlam";
            EntityStates.Loader.GroundSlam.enterSoundString = "StandIn_Loader_GroundSlam";
            EntityStates.Loader.GroundSlam.blastEffectPrefab = StateEffect("LoaderGroundSlamBlast", Kind.Explosion, true);
            EntityStates.Loader.GroundSlam.blastImpactEffectPrefab = StateEffect("LoaderGroundSlamImpact", Kind.Impact, true);
            EntityStates.Captain.Weapon.FireTazer.muzzleflashEffectPrefab = StateEffect("MuzzleflashCaptainTazer", Kind.Muzzle, true);
            EntityStates.Drone.DroneWeapon.FireGatling.effectPrefab = StateEffect("MuzzleflashDroneGatling", Kind.Muzzle, true);
            EntityStates.Drone.DroneWeapon.FireGatling.hitEffectPrefab = StateEffect("HitsparkDroneGatling", Kind.Impact, true);
            EntityStates.Drone.DroneWeapon.FireGatling.tracerEffectPrefab = StateEffect("TracerDroneGatling", Kind.Tracer, true);
            EntityStates.Drone.DroneWeapon.FireGatling.fireGatlingSoundString = "StandIn_Drone_FireGatling";
            EntityStates.Drone.DroneWeapon.FireMegaTurret.effectPrefab = StateEffect("MuzzleflashMegaTurret", Kind.Muzzle, true);

            var landing = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            landing.name = "nseLeapLanding";
            sounds.Add(landing);
            EntityStates.Croco.BaseLeap.landingSound = landing;
        }

        private static GameObject StateEffect(string name, Kind kind, bool effect)
        {
            var go = Fx(name, kind, effect, false, kind == Kind.Explosion);
            if (effect) stateEffects.Add(go);
            return go;
        }

        private static void FillRoR2Content()
        {
            // These buffs carry only a name and the debuff flag, without the icon and colour the
            // game's buffs have.
            RoR2Content.Buffs.Slow50 = Buff("bdSlow50");
            RoR2Content.Buffs.Entangle = Buff("bdEntangle");
            var decay = ScriptableObject.CreateInstance<ItemDef>();
            decay.name = "HealthDecay";
            RoR2Content.Items.HealthDecay = decay;
        }

        private static BuffDef Buff(string name)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.isDebuff = true;
            buffs.Add(buff);
            return buff;
        }
    }
}
