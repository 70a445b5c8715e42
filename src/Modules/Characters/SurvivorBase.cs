/*
 * Adds to the character base a character-select display and a SurvivorDef. InitializeCharacter
 * runs the base setup, then InitializeDisplayPrefab, then InitializeSurvivor. The order matters
 * because the SurvivorDef copies bodyPrefab, bodyInfo and displayPrefab, so both prefabs must
 * already be set when it is built.
 */
using RoR2;
using UnityEngine;

namespace SalvagerMod.Modules.Characters
{
    /// <summary>
    /// A playable character: besides the body it has a character-select display and a SurvivorDef,
    /// registered once both prefabs exist.
    /// </summary>
    public abstract class SurvivorBase<T> : CharacterBase<T> where T : SurvivorBase<T>, new()
    {
        public abstract string survivorTokenPrefix { get; }

        public abstract string masterName { get; }

        public abstract string displayPrefabName { get; }

        public abstract UnlockableDef characterUnlockableDef { get; }

        public abstract GameObject displayPrefab { get; protected set; }

        public override void InitializeCharacter()
        {
            base.InitializeCharacter();

            InitializeDisplayPrefab();

            InitializeSurvivor();
        }

        protected abstract void InitializeDisplayPrefab();

        protected virtual void InitializeSurvivor()
        {
            SurvivorDef survivorDef = ScriptableObject.CreateInstance<SurvivorDef>();
            survivorDef.name = bodyName;
            survivorDef.bodyPrefab = bodyPrefab;
            survivorDef.displayPrefab = displayPrefab;
            survivorDef.primaryColor = bodyInfo.bodyColor;
            // Each token is the prefix with a suffix appended and no separator added, so the
            // prefix must carry its own: a prefix ending in an underscore gives ..._NAME,
            // ..._DESCRIPTION and so on.
            survivorDef.displayNameToken = survivorTokenPrefix + "NAME";
            survivorDef.descriptionToken = survivorTokenPrefix + "DESCRIPTION";
            survivorDef.outroFlavorToken = survivorTokenPrefix + "OUTRO_FLAVOR";
            survivorDef.mainEndingEscapeFailureFlavorToken = survivorTokenPrefix + "OUTRO_FAILURE";
            survivorDef.desiredSortPosition = bodyInfo.sortPosition;
            survivorDef.unlockableDef = characterUnlockableDef;

            Content.AddSurvivorDef(survivorDef);
        }
    }
}
