/*
 * Each Add method appends its argument to the matching static list on ContentPacks and does
 * nothing more. There is no check for null or for an entry already there, so adding one asset
 * twice lists it twice. The two Create methods first build a BuffDef or an EffectDef, add it the
 * same way and return it, so the caller holds the very instance that is registered.
 */
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace SalvagerMod.Modules
{
    /// <summary>
    /// Adds content to the lists that ContentPacks hands to the game when it loads.
    /// </summary>
    internal static class Content
    {
        internal static void AddCharacterBodyPrefab(GameObject bodyPrefab)
        {
            ContentPacks.bodyPrefabs.Add(bodyPrefab);
        }

        internal static void AddMasterPrefab(GameObject masterPrefab)
        {
            ContentPacks.masterPrefabs.Add(masterPrefab);
        }

        internal static void AddProjectilePrefab(GameObject projectilePrefab)
        {
            ContentPacks.projectilePrefabs.Add(projectilePrefab);
        }

        internal static void AddSurvivorDef(SurvivorDef survivorDef)
        {
            ContentPacks.survivorDefs.Add(survivorDef);
        }

        internal static void AddSkillDef(SkillDef skillDef)
        {
            ContentPacks.skillDefs.Add(skillDef);
        }

        internal static void AddSkillFamily(SkillFamily skillFamily)
        {
            ContentPacks.skillFamilies.Add(skillFamily);
        }

        internal static void AddEntityState(Type entityState)
        {
            ContentPacks.entityStates.Add(entityState);
        }

        internal static BuffDef CreateAndAddBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff)
        {
            // A BuffDef is a ScriptableObject, so it is made with CreateInstance rather than new.
            BuffDef buffDef = ScriptableObject.CreateInstance<BuffDef>();
            buffDef.name = buffName;
            buffDef.buffColor = buffColor;
            buffDef.canStack = canStack;
            buffDef.isDebuff = isDebuff;
            buffDef.iconSprite = buffIcon;

            ContentPacks.buffDefs.Add(buffDef);
            return buffDef;
        }

        internal static EffectDef CreateAndAddEffectDef(GameObject effectPrefab)
        {
            // The EffectDef only wraps the prefab; the prefab itself goes into no other list here.
            EffectDef effectDef = new EffectDef(effectPrefab);

            ContentPacks.effectDefs.Add(effectDef);
            return effectDef;
        }
    }
}
