using RoR2;
using UnityEngine;

namespace SalvagerMod.Modules.Characters
{
    /// <summary>
    /// A character that the plugin adds: its body prefab and the steps that build it. Initialize
    /// keeps the one instance in the static, so other code can reach the character's names.
    /// </summary>
    public abstract class CharacterBase<T> where T : CharacterBase<T>, new()
    {
        public static T instance { get; private set; }

        public abstract string bodyName { get; }

        public abstract BodyInfo bodyInfo { get; }

        public abstract string assetBundleName { get; }

        public abstract string modelPrefabName { get; }

        public abstract AssetBundle assetBundle { get; protected set; }

        public abstract ItemDisplaysBase itemDisplays { get; }

        public abstract GameObject bodyPrefab { get; protected set; }

        public abstract CharacterBody prefabCharacterBody { get; protected set; }

        public abstract GameObject characterModelObject { get; protected set; }

        public abstract CharacterModel prefabCharacterModel { get; protected set; }

        public void Initialize()
        {
            instance = this as T;
            InitializeCharacter();
        }

        /// <summary>
        /// Builds the body prefab and its item displays; the character's own override runs the
        /// rest of its steps after this.
        /// </summary>
        public virtual void InitializeCharacter()
        {
            InitializeCharacterBodyPrefab();
            InitializeItemDisplays();
        }

        protected abstract void InitializeCharacterBodyPrefab();

        public abstract void InitializeItemDisplays();

        public abstract void InitializeEntityStateMachines();

        public abstract void InitializeSkills();

        public abstract void InitializeSkins();

        public abstract void InitializeCharacterMaster();
    }

    /// <summary>
    /// What CreateBodyPrefabKeepVanillaModel writes onto the cloned body.
    /// </summary>
    public class BodyInfo
    {
        public string bodyName = "";
        public string bodyNameToken = "";
        public string subtitleNameToken = "";

        /// <summary>
        /// Name of the game's body to clone, without the "Body" suffix (e.g. "Commando").
        /// </summary>
        public string bodyNameToClone = "Commando";

        public Texture characterPortrait;
        public Color bodyColor = Color.white;
        public int sortPosition;

        public GameObject crosshair;
        public GameObject podPrefab;

        public float maxHealth = 100f;
        public float healthRegen = 1f;
        public float armor;
        public float damage = 12f;
        public float moveSpeed = 7f;
        public int jumpCount = 1;
    }

    /// <summary>
    /// Item display rules of a character; the Salvager has none yet.
    /// </summary>
    public abstract class ItemDisplaysBase
    {
    }
}
