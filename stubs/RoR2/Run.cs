// Stand-in for the game's run and players (the game can't be had here): Run, Stage, users, player masters, loadouts.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }

        public static event Action<Run> onRunDestroyGlobal;

        public int stageClearCount;

        private void OnEnable() => instance = this;

        // The run is still Run.instance while onRunDestroyGlobal runs.
        private void OnDestroy()
        {
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }
    }

    public class SceneDef : ScriptableObject
    {
        public string cachedName
        {
            get => name;
            set => name = value;
        }
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }

        public static event Action<Stage> onStageStartGlobal;
        public static event Action<Stage> onServerStageBegin;

        public SceneDef sceneDef;

        private void OnEnable() => instance = this;

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }

        private void Start()
        {
            onStageStartGlobal?.Invoke(this);
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
        }
    }

    public class UserProfile
    {
        /// <summary>
        /// A profile here holds only a name; the game's UserProfile also keeps the player's
        /// loadout, stats and settings.
        /// </summary>
        public string name = "";
    }

    public class LocalUser
    {
        public UserProfile userProfile;
    }

    // One player in the game: the local one, in the stand-in.
    public class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();

        [field: NonSerialized] public LocalUser localUser { get; internal set; }
        [field: NonSerialized] public CharacterMaster master { get; internal set; }
        [field: NonSerialized] public string userName { get; internal set; } = "";

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        [field: NonSerialized] public NetworkUser networkUser { get; internal set; }
    }

    // The skill variants and skins a player chose, per body.
    public class Loadout
    {
        public class BodyLoadoutManager
        {
            private readonly Dictionary<(BodyIndex, int), uint> skillVariants = new Dictionary<(BodyIndex, int), uint>();
            private readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();

            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlotIndex)
                => skillVariants.TryGetValue((bodyIndex, skillSlotIndex), out uint variant) ? variant : 0u;

            internal void SetSkillVariant(BodyIndex bodyIndex, int skillSlotIndex, uint variant)
                => skillVariants[(bodyIndex, skillSlotIndex)] = variant;

            internal uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out uint skin) ? skin : 0u;

            internal void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex) => skins[bodyIndex] = skinIndex;
        }

        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
    }
}
