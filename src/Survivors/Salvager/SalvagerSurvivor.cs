/*
 * Builds and registers a playable survivor cloned from Commando, keeping Commando's model. It
 * creates the body prefab and a character-select display copied from CommandoDisplay. It then adds
 * its own entity state machines, skill families, palette skins, extra body components and a
 * doppelganger master cloned from Commando's. InitializeCharacter sets the order of these steps.
 * The bodyPrefab, characterModelObject, prefabCharacterModel and displayPrefab properties set in
 * the early steps are read by the later ones, so a step that finds a missing object logs an error
 * and leaves its own work undone.
 */
using System;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Skills;
using SalvagerMod.Art;
using SalvagerMod.Combat;
using SalvagerMod.Modules.Characters;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager.Components;
using SalvagerMod.Survivors.Salvager.SkillStates;
using UnityEngine;
using UnityEngine.AddressableAssets;
using SalvagerMod.Modules;
using SalvagerMod.Survivors.Salvager.SkillStates.Harpoon;
using SalvagerMod.Survivors.Salvager.SkillStates.RailSpike;

namespace SalvagerMod.Survivors.Salvager
{
    /// <summary>
    /// Survivor definition whose overrides are read through the SurvivorBase generic base.
    /// </summary>
    public class SalvagerSurvivor : SurvivorBase<SalvagerSurvivor>
    {
        /// <summary>
        /// Every language token in this class starts with this prefix, for example the name token
        /// becomes ZENLAVEX_SALVAGER_NAME.
        /// </summary>
        public const string SALVAGER_PREFIX = "ZENLAVEX_SALVAGER_";

        /// <summary>
        /// Name of the extra entity state machine added in InitializeEntityStateMachines, kept
        /// public so other code can look up the same machine by name.
        /// </summary>
        public const string EvolutionMachineName = "Evolution";

        //used when registering your survivor's language tokens
        public override string survivorTokenPrefix => SALVAGER_PREFIX;

        /// <summary>
        /// Used as bodyInfo.bodyColor, with RGB components in the 0–1 range.
        /// </summary>
        public static readonly UnityEngine.Color bodyColor = new UnityEngine.Color(0.780f, 0.427f, 0.145f);

        public override string bodyName => "SalvagerR27Body";

        public override string masterName => "SalvagerR27MonsterMaster";

        // Empty bundle/prefab names: the body is cloned from Commando in InitializeCharacterBodyPrefab.
        public override string assetBundleName => "";

        public override string modelPrefabName => "";

        public override string displayPrefabName => "";

        //this should be null if you are not making an unlockable
        public override UnlockableDef characterUnlockableDef => null;

        public override ItemDisplaysBase itemDisplays => null;

        /// <summary>
        /// Builds a new BodyInfo on every read, taking its stats from SalvagerStaticValues and its
        /// portrait from SalvagerAssets, so SalvagerAssets must be loaded before this is read.
        /// </summary>
        public override BodyInfo bodyInfo => new BodyInfo
        {
            bodyName = bodyName,
            bodyNameToken = SALVAGER_PREFIX + "NAME",
            subtitleNameToken = SALVAGER_PREFIX + "SUBTITLE",

            bodyNameToClone = "Commando",

            characterPortrait = SalvagerAssets.portrait,
            bodyColor = bodyColor,

            sortPosition = 100,

            crosshair = Modules.Asset.LoadCrosshair("Standard"),
            podPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/SurvivorPod"),

            maxHealth = SalvagerStaticValues.baseHealth,
            healthRegen = SalvagerStaticValues.baseRegen,
            armor = SalvagerStaticValues.baseArmor,

            damage = SalvagerStaticValues.baseDamage,

            moveSpeed = SalvagerStaticValues.baseMoveSpeed,

            jumpCount = 1,
        };

        public override AssetBundle assetBundle { get; protected set; }

        public override GameObject bodyPrefab { get; protected set; }

        public override CharacterBody prefabCharacterBody { get; protected set; }

        public override GameObject characterModelObject { get; protected set; }

        public override CharacterModel prefabCharacterModel { get; protected set; }

        public override GameObject displayPrefab { get; protected set; }

        /// <summary>
        /// Runs the whole registration in sequence, and the order matters. Assets load first
        /// because bodyInfo and the skill defs read icons from SalvagerAssets. Entity states load
        /// before skills that reference them, and tokens load before skill defs use them.
        /// </summary>
        public override void InitializeCharacter()
        {
            SalvagerAssets.Init();

            base.InitializeCharacter();

            //add states, networkstates, and assets to the game's lookup tables
            SalvagerStates.Init();

            //need to register language tokens this early in case you have tokens in your main skilldefs
            SalvagerTokens.Init();

            SalvagerBuffs.Init();

            //these all need to happen in this specific order
            InitializeEntityStateMachines();
            // Skills come after the state machines because each skill def names the machine it
            // runs on ("Weapon", "Weapon2", "Overdrive", "Body").
            InitializeSkills();
            // Skins need prefabCharacterModel, and displayPrefab if it exists, both set by the
            // body and display setup.
            InitializeSkins();

            InitializeCharacterMaster();

            //used when you want to add things to your character after they are instantiated
            AdditionalBodySetup();

            // Diagnostics start last, once the body, skills and skins are in place.
            SalvagerDiagnostics.Init();
        }

        /// <summary>
        /// Clones Commando's body while keeping its vanilla model, then caches the body, model
        /// object and CharacterModel for later steps.
        /// </summary>
        protected override void InitializeCharacterBodyPrefab()
        {
            bodyPrefab = Prefabs.CreateBodyPrefabKeepVanillaModel(bodyInfo);

            // If cloning fails, every cached field stays null and the rest of this method is
            // skipped.
            if (!bodyPrefab)
            {
                Log.Fatal("Salvager body prefab could not be created; survivor will not be registered correctly.");
                return;
            }

            prefabCharacterBody = bodyPrefab.GetComponent<CharacterBody>();
            ModelLocator locator = bodyPrefab.GetComponent<ModelLocator>();
            // The model object comes from the ModelLocator's modelTransform; if there is no
            // locator or transform, it and prefabCharacterModel are both null.
            characterModelObject = locator && locator.modelTransform ? locator.modelTransform.gameObject : null;
            prefabCharacterModel = characterModelObject ? characterModelObject.GetComponent<CharacterModel>() : null;

            // Only logs here: InitializeSkins checks prefabCharacterModel again and skips skin
            // setup when it is null.
            if (!prefabCharacterModel)
                Log.Error("Cloned body has no CharacterModel on its model transform.");
        }

        /// <summary>
        /// Left empty because itemDisplays is null, so no item display rules are built.
        /// </summary>
        public override void InitializeItemDisplays()
        {
        }

        protected override void InitializeDisplayPrefab()
        {
            // Copy of Commando's display for the character-select placeholder.
            // Must exist before InitializeSkins, which assigns its skins.
            GameObject commandoDisplay = Addressables.LoadAssetAsync<GameObject>(
                "RoR2/Base/Commando/CommandoDisplay.prefab").WaitForCompletion();

            // If Commando's display fails to load, displayPrefab stays null; InitializeSkins
            // checks for this before assigning display skins.
            if (!commandoDisplay)
            {
                Log.Error("Could not load CommandoDisplay for the character-select placeholder.");
                return;
            }

            // The false argument keeps the copy from being registered as a networked object, since
            // the display only exists on the character-select screen.
            displayPrefab = PrefabAPI.InstantiateClone(commandoDisplay, "SalvagerR27Display", false);

            // point the displayed copy at our body clone rather than Commando's
            CharacterSelectSurvivorPreviewDisplayController preview =
                displayPrefab.GetComponentInChildren<CharacterSelectSurvivorPreviewDisplayController>(true);

            if (preview)
            {
                preview.bodyPrefab = bodyPrefab;
                // Empties Commando's skill and skin change responses so loadout changes on the
                // preview trigger none of Commando's reactions.
                preview.skillChangeResponses = Array.Empty<CharacterSelectSurvivorPreviewDisplayController.SkillChangeResponse>();
                preview.skinChangeResponses = Array.Empty<CharacterSelectSurvivorPreviewDisplayController.SkinChangeResponse>();
            }

            // Puts the same robot visuals on the preview as on the in-game body.
            displayPrefab.AddComponent<SalvagerRobotVisuals>();
        }

        /// <summary>
        /// Adds components to the body prefab so every spawned instance carries them; it runs after
        /// skills and the master are set up.
        /// </summary>
        private void AdditionalBodySetup()
        {
            // Checks first so the diagnostics component is never added twice to the shared model
            // object.
            if (characterModelObject && !characterModelObject.GetComponent<SalvagerPlaceholderDiagnostics>())
                characterModelObject.AddComponent<SalvagerPlaceholderDiagnostics>();

            bodyPrefab.AddComponent<SalvagerMod.Network.SalvagerEvolutionNetworker>();

            bodyPrefab.AddComponent<SalvagerWeaponFx>();

            bodyPrefab.AddComponent<PrimaryWeaponInstaller>();

            bodyPrefab.AddComponent<SalvagerMod.UI.SalvagerHud>();

            bodyPrefab.AddComponent<SalvagerMod.Art.SalvagerRobotVisuals>();

            bodyPrefab.AddComponent<SalvagerHover>();

            bodyPrefab.AddComponent<SalvagerMod.Combat.SalvagerAuxWeapons>();

            //this is where you set the body prefab's stats
            CharacterBody component = bodyPrefab.GetComponent<CharacterBody>();

            // Cloned bodies take fall damage unless this flag is set; the null check skips it if
            // the body has no CharacterBody.
            if (component)
                component.bodyFlags |= CharacterBody.BodyFlags.IgnoreFallDamage;
        }

        /// <summary>
        /// Replaces Commando's machines with this survivor's set, so every skill's
        /// activationStateMachineName must match one of the names added here.
        /// </summary>
        public override void InitializeEntityStateMachines()
        {
            //clear existing state machines from your cloned body (probably commando)
            Prefabs.ClearEntityStateMachines(bodyPrefab);

            //the main "Body" state machine has some special properties
            Prefabs.AddMainEntityStateMachine(bodyPrefab, "Body", typeof(GenericCharacterMain), typeof(SpawnTeleporterState));

            //the rest of the state machines must be set up like this
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon", null, null, true, true);
            // "Weapon2" runs the secondary skills, so they can run alongside the primary on
            // "Weapon".
            Prefabs.AddEntityStateMachine(bodyPrefab, "Weapon2", null, null, true, true);
            // "Overdrive" runs only the special, so activating it does not interrupt the weapon
            // machines.
            Prefabs.AddEntityStateMachine(bodyPrefab, "Overdrive", null, null, true, true);

            Prefabs.AddEntityStateMachine(bodyPrefab, EvolutionMachineName, null, null, true, true);
        }

        /// <summary>
        /// Clears the cloned generic skills, then builds the passive and one family per slot in the
        /// order primary, secondary, utility, special.
        /// </summary>
        public override void InitializeSkills()
        {
            //remove the genericskills from the clone
            Skills.ClearGenericSkills(bodyPrefab);
            //add our own
            AddPassiveSkill();
            AddPrimarySkills();
            AddSecondarySkills();
            AddUtilitySkills();
            AddSpecialSkills();

            // Runs after the skill families exist; SalvagerEvolutionLoadout.CreateSlots then adds
            // its slots to the body that now has them.
            SalvagerWeapons.Init();

            SalvagerEvolutionLoadout.CreateSlots(bodyPrefab);
        }

        private void AddPassiveSkill()
        {
            // Assumes the cloned body has a SkillLocator; the passive is display-only data with no
            // activation state.
            bodyPrefab.GetComponent<SkillLocator>().passiveSkill = new SkillLocator.PassiveSkill
            {
                enabled = true,
                skillNameToken = SALVAGER_PREFIX + "PASSIVE_NAME",
                skillDescriptionToken = SALVAGER_PREFIX + "PASSIVE_DESCRIPTION",
                icon = SalvagerAssets.passiveIcon,
            };
        }

        private void AddPrimarySkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Primary, false);

            // Uses the positional SkillDefInfo constructor, binding Scrapcaster to the "Weapon"
            // machine.
            SkillDef salvagerScrapcaster = Skills.CreateSkillDef(new SkillDefInfo
            (
                "SalvagerScrapcaster",
                SALVAGER_PREFIX + "PRIMARY_SCRAPCASTER_NAME",
                SALVAGER_PREFIX + "PRIMARY_SCRAPCASTER_DESCRIPTION",
                SalvagerAssets.scrapcasterIcon,
                new SerializableEntityStateType(typeof(Scrapcaster)),
                "Weapon",
                false
            ));

            Skills.AddPrimarySkills(bodyPrefab, salvagerScrapcaster);
        }

        private void AddSecondarySkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Secondary, false);

            // With stockToConsume 0, activation requires one charge but does not spend it, so the
            // recharge does not begin from activation alone. The cooldown comes from
            // SalvagerConfig.Harpoon.cooldownSeconds.
            SkillDef reclamationHarpoon = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "SalvagerReclamationHarpoon",
                skillNameToken = SALVAGER_PREFIX + "SECONDARY_HARPOON_NAME",
                skillDescriptionToken = SALVAGER_PREFIX + "SECONDARY_HARPOON_DESCRIPTION",
                keywordTokens = new string[] { "ZENLAVEX_SALVAGER_KEYWORD_RECLAMATION_MARK", "ZENLAVEX_SALVAGER_KEYWORD_GRAPPLE" },
                skillIcon = SalvagerAssets.harpoonIcon,

                activationState = new SerializableEntityStateType(typeof(ReclamationHarpoonFire)),
                activationStateMachineName = "Weapon2",
                interruptPriority = InterruptPriority.Skill,

                baseRechargeInterval = SalvagerConfig.Harpoon.cooldownSeconds,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 0,

                isCombatSkill = true,
                cancelSprintingOnActivation = true,
                mustKeyPress = true,
            });

            // Unlike the harpoon, this skill spends its single charge on activation, and its
            // cooldown is read from SalvagerConfig.Abilities.
            SkillDef railSpike = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "SalvagerRailSpike",
                skillNameToken = SALVAGER_PREFIX + "SECONDARY_RAILSPIKE_NAME",
                skillDescriptionToken = SALVAGER_PREFIX + "SECONDARY_RAILSPIKE_DESCRIPTION",
                keywordTokens = new string[] { "ZENLAVEX_SALVAGER_KEYWORD_IMPALED" },
                skillIcon = SalvagerAssets.railSpikeIcon,

                activationState = new SerializableEntityStateType(typeof(RailSpikeCharge)),
                activationStateMachineName = "Weapon2",
                interruptPriority = InterruptPriority.Skill,

                baseRechargeInterval = SalvagerConfig.Abilities.railSpikeCooldown,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                isCombatSkill = true,
                cancelSprintingOnActivation = true,
                mustKeyPress = true,
            });

            // Keeps a static reference so RailSpikeImpale can recognise or refer to this exact
            // SkillDef.
            SalvagerMod.Combat.RailSpikeImpale.railSpikeDef = railSpike;

            // Both defs go into one secondary family, so a loadout picks one of them.
            Skills.AddSecondarySkills(bodyPrefab, new SkillDef[] { reclamationHarpoon, railSpike });
        }

        private void AddUtilitySkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Utility, false);

            // Runs on the main "Body" machine at PrioritySkill priority, and its charge count
            // comes from config. Because the cooldown waits for the state to end, a long thrust
            // delays recharge.
            SkillDef thrusters = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "SalvagerScrapThrusters",
                skillNameToken = SALVAGER_PREFIX + "UTILITY_THRUSTERS_NAME",
                skillDescriptionToken = SALVAGER_PREFIX + "UTILITY_THRUSTERS_DESCRIPTION",
                skillIcon = SalvagerAssets.thrustersIcon,

                activationState = new SerializableEntityStateType(typeof(ScrapThrusters)),
                activationStateMachineName = "Body",
                interruptPriority = InterruptPriority.PrioritySkill,

                baseRechargeInterval = SalvagerConfig.Abilities.thrusterCooldown,
                baseMaxStock = SalvagerConfig.Abilities.thrusterCharges,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                isCombatSkill = false,
                cancelSprintingOnActivation = false,
                mustKeyPress = true,
                beginSkillCooldownOnSkillEnd = true,//Cooldown doesn't start until state exits.
            });

            // Shares the "Body" machine and priority with the thrusters, but its cooldown starts
            // at activation.
            SkillDef pistonLeap = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "SalvagerPistonLeap",
                skillNameToken = SALVAGER_PREFIX + "UTILITY_PISTONLEAP_NAME",
                skillDescriptionToken = SALVAGER_PREFIX + "UTILITY_PISTONLEAP_DESCRIPTION",
                skillIcon = SalvagerAssets.pistonLeapIcon,

                activationState = new SerializableEntityStateType(typeof(PistonLeap)),
                activationStateMachineName = "Body",
                interruptPriority = InterruptPriority.PrioritySkill,

                baseRechargeInterval = SalvagerConfig.Abilities.pistonCooldown,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                isCombatSkill = false,
                cancelSprintingOnActivation = false,
                mustKeyPress = true
            });

            Skills.AddUtilitySkills(bodyPrefab, new SkillDef[] { thrusters, pistonLeap });
        }

        private void AddSpecialSkills()
        {
            Skills.CreateGenericSkillWithSkillFamily(bodyPrefab, SkillSlot.Special, false);

            // Runs on its own "Overdrive" machine, and its cooldown starts at activation rather
            // than after the state exits.
            SkillDef overdrive = Skills.CreateSkillDef(new SkillDefInfo
            {
                skillName = "SalvagerOverdrive",
                skillNameToken = SALVAGER_PREFIX + "SPECIAL_OVERDRIVE_NAME",
                skillDescriptionToken = SALVAGER_PREFIX + "SPECIAL_OVERDRIVE_DESCRIPTION",
                skillIcon = SalvagerAssets.overdriveIcon,

                activationState = new SerializableEntityStateType(typeof(OverdriveActivate)),
                activationStateMachineName = "Overdrive",
                interruptPriority = InterruptPriority.Skill,

                baseRechargeInterval = SalvagerStaticValues.overdriveCooldown,
                baseMaxStock = 1,
                rechargeStock = 1,
                requiredStock = 1,
                stockToConsume = 1,

                beginSkillCooldownOnSkillEnd = false,
                isCombatSkill = true,
                cancelSprintingOnActivation = false,
                mustKeyPress = true,
            });

            Skills.AddSpecialSkills(bodyPrefab, new SkillDef[] { overdrive });
        }

        /// <summary>
        /// Builds one SkinDef per palette in SalvagerSkins.Set. All of them reuse the cloned
        /// default skin's root object and parameters, so in this method the skins differ only in
        /// name, token and icon.
        /// </summary>
        public override void InitializeSkins()
        {
            ModelSkinController skinController = prefabCharacterModel
                ? prefabCharacterModel.GetComponent<ModelSkinController>() : null;

            // Without a controller and a non-null first skin there is nothing to copy, so the
            // skins stay as cloned.
            if (!skinController || skinController.skins == null || skinController.skins.Length == 0 || !skinController.skins[0])
            {
                Log.Error("Cloned model has no usable ModelSkinController/default skin; placeholder model may be invisible.");
                return;
            }

            // Every palette reuses the cloned skin's root object and skin parameters.
            SkinDef clonedSkin = skinController.skins[0];
            SkinPalette[] palettes = SalvagerSkins.Set.skins;
            SkinDef[] skins = new SkinDef[palettes.Length];

            for (int i = 0; i < palettes.Length; i++)
            {
                SkinPalette palette = palettes[i];
                // Token example: a palette id "rust" gives "ZENLAVEX_SALVAGER_SKIN_RUST_NAME".
                string nameToken = SALVAGER_PREFIX + "SKIN_" + palette.id.ToUpperInvariant() + "_NAME";
                Modules.Language.Add(nameToken, palette.name);

                SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
                // Index 0 is always named skinSalvagerDefault, while others capitalise the id's
                // first letter: "rust" gives skinSalvagerRust. This reads palette.id[0], so ids
                // must be non-empty.
                skin.name = i == 0 ? "skinSalvagerDefault" : "skinSalvager" + char.ToUpperInvariant(palette.id[0]) + palette.id.Substring(1);
                skin.nameToken = nameToken;
                skin.icon = SalvagerAssets.SkinIcon(palette.id);
                skin.baseSkins = Array.Empty<SkinDef>();
                skin.unlockableDef = null;
                skin.unlockableName = "";
                // These three share references with the cloned skin rather than copying it, so
                // every palette renders with the same parameters.
                skin.rootObject = clonedSkin.rootObject;
                skin.skinDefParams = clonedSkin.skinDefParams;
                skin.skinDefParamsAddress = clonedSkin.skinDefParamsAddress;
                skins[i] = skin;
            }

            // Replaces Commando's skin list entirely, so palette order decides the skin indices
            // used by loadouts.
            skinController.skins = skins;

            // character select shows the display, not the body: give it the same set so
            // the skin selector and preview stage show every palette
            ModelSkinController displaySkinController = displayPrefab
                ? displayPrefab.GetComponentInChildren<ModelSkinController>(true) : null;

            if (displaySkinController) displaySkinController.skins = skins;
            else Log.Warning("[Salvager] display prefab has no ModelSkinController; character select will show the default skin only");

            // Logs only when verbose logging is enabled, and writes "null" for a missing params
            // address or root object.
            if (SalvagerPlugin.VerboseLogging.Value)
            {
                string paramsAddress = clonedSkin.skinDefParamsAddress != null
                    ? clonedSkin.skinDefParamsAddress.AssetGUID : "null";

                Log.Info(string.Format(
                    "[Salvager] {0} skins built from '{1}' (params address GUID: {2}, direct params: {3}, root: {4})",
                    skins.Length, clonedSkin.name, paramsAddress,
                    clonedSkin.skinDefParams ? "yes" : "no",
                    clonedSkin.rootObject ? clonedSkin.rootObject.name : "null"));
            }
        }

        /// <summary>
        /// Clones Commando's doppelganger master under masterName and points it at this body
        /// prefab.
        /// </summary>
        public override void InitializeCharacterMaster()
        {
            Prefabs.CloneDopplegangerMaster(bodyPrefab, masterName, "Commando");
        }
    }
}
