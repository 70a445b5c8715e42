using System;
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using SalvagerMod.Modules.Characters;
using UnityEngine;

namespace SalvagerMod.Modules
{
    /// <summary>
    /// Builds the character prefabs from the game's own and hands each one to Content.
    /// </summary>
    internal static class Prefabs
    {
        /// <summary>
        /// A networked clone of the game's body that bodyNameToClone names, model included, with
        /// the BodyInfo written onto its CharacterBody.
        /// </summary>
        internal static GameObject CreateBodyPrefabKeepVanillaModel(BodyInfo bodyInfo)
        {
            GameObject cloneSource = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/" + bodyInfo.bodyNameToClone + "Body");
            if (!cloneSource)
            {
                Log.Error("Body to clone '" + bodyInfo.bodyNameToClone + "Body' was not found.");
                return null;
            }

            GameObject newBodyPrefab = PrefabAPI.InstantiateClone(cloneSource, bodyInfo.bodyName, true);

            CharacterBody body = newBodyPrefab.GetComponent<CharacterBody>();
            if (body)
            {
                body.baseNameToken = bodyInfo.bodyNameToken;
                body.subtitleNameToken = bodyInfo.subtitleNameToken;
                body.portraitIcon = bodyInfo.characterPortrait;
                body.bodyColor = bodyInfo.bodyColor;
                body._defaultCrosshairPrefab = bodyInfo.crosshair;
                body.preferredPodPrefab = bodyInfo.podPrefab;

                body.baseMaxHealth = bodyInfo.maxHealth;
                body.baseRegen = bodyInfo.healthRegen;
                body.baseArmor = bodyInfo.armor;
                body.baseDamage = bodyInfo.damage;
                body.baseMoveSpeed = bodyInfo.moveSpeed;
                body.baseJumpCount = bodyInfo.jumpCount;
            }

            Content.AddCharacterBodyPrefab(newBodyPrefab);
            return newBodyPrefab;
        }

        /// <summary>
        /// Removes the cloned body's machines, so that only the ones added afterwards remain.
        /// </summary>
        internal static void ClearEntityStateMachines(GameObject bodyPrefab)
        {
            foreach (EntityStateMachine machine in bodyPrefab.GetComponents<EntityStateMachine>())
                UnityEngine.Object.DestroyImmediate(machine);

            NetworkStateMachine networkStateMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (networkStateMachine) networkStateMachine.stateMachines = Array.Empty<EntityStateMachine>();

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior) deathBehavior.idleStateMachine = Array.Empty<EntityStateMachine>();

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt) setStateOnHurt.idleStateMachine = Array.Empty<EntityStateMachine>();
        }

        /// <summary>
        /// The body's main machine: it starts in the initial state, returns to the main state, and
        /// is the machine that death and stuns take over.
        /// </summary>
        internal static void AddMainEntityStateMachine(GameObject bodyPrefab, string machineName, Type mainStateType, Type initialStateType)
        {
            EntityStateMachine machine = AddEntityStateMachine(bodyPrefab, machineName, mainStateType, initialStateType, false, false);

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (deathBehavior) deathBehavior.deathStateMachine = machine;

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (setStateOnHurt) setStateOnHurt.targetStateMachine = machine;
        }

        /// <summary>
        /// Adds a networked machine; a null state type means Idle. The two flags make it go idle
        /// when the body dies and when it is stunned.
        /// </summary>
        internal static EntityStateMachine AddEntityStateMachine(GameObject bodyPrefab, string machineName, Type mainStateType, Type initialStateType, bool idleOnDeath, bool idleOnStun)
        {
            EntityStateMachine machine = bodyPrefab.AddComponent<EntityStateMachine>();
            machine.customName = machineName;
            machine.mainStateType = new SerializableEntityStateType(mainStateType ?? typeof(Idle));
            machine.initialStateType = new SerializableEntityStateType(initialStateType ?? typeof(Idle));

            NetworkStateMachine networkStateMachine = bodyPrefab.GetComponent<NetworkStateMachine>();
            if (!networkStateMachine) networkStateMachine = bodyPrefab.AddComponent<NetworkStateMachine>();
            networkStateMachine.stateMachines = Append(networkStateMachine.stateMachines, machine);

            CharacterDeathBehavior deathBehavior = bodyPrefab.GetComponent<CharacterDeathBehavior>();
            if (idleOnDeath && deathBehavior) deathBehavior.idleStateMachine = Append(deathBehavior.idleStateMachine, machine);

            SetStateOnHurt setStateOnHurt = bodyPrefab.GetComponent<SetStateOnHurt>();
            if (idleOnStun && setStateOnHurt) setStateOnHurt.idleStateMachine = Append(setStateOnHurt.idleStateMachine, machine);

            return machine;
        }

        private static EntityStateMachine[] Append(EntityStateMachine[] machines, EntityStateMachine machine)
        {
            List<EntityStateMachine> list = new List<EntityStateMachine>(machines ?? Array.Empty<EntityStateMachine>());
            list.Add(machine);
            return list.ToArray();
        }

        /// <summary>
        /// A copy of the game's AI master that masterToClone names, driving the given body.
        /// </summary>
        internal static GameObject CloneDopplegangerMaster(GameObject bodyPrefab, string masterName, string masterToClone)
        {
            GameObject cloneSource = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + masterToClone + "MonsterMaster");
            if (!cloneSource)
            {
                Log.Error("Master to clone '" + masterToClone + "MonsterMaster' was not found.");
                return null;
            }

            GameObject newMaster = PrefabAPI.InstantiateClone(cloneSource, masterName, true);
            newMaster.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;

            Content.AddMasterPrefab(newMaster);
            return newMaster;
        }
    }
}
