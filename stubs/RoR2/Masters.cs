// Stand-in for the game's masters (the game can't be had here): CharacterMaster and what it carries, AI parts, summons, items.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    // The persistent side of a character: its body prefab, loadout, inventory and owner; it spawns the body.
    public class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        [NonSerialized] public Loadout loadout = new Loadout();

        [NonSerialized] private GameObject bodyInstanceObject;

        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        public bool hasBody => bodyInstanceObject;

        public GameObject GetBodyObject() => bodyInstanceObject;

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        // Links a spawned body to this master; the spawn itself comes later.
        internal void SetBody(GameObject body)
        {
            bodyInstanceObject = body;
            var characterBody = body ? body.GetComponent<CharacterBody>() : null;
            if (characterBody) characterBody.master = this;
        }
    }

    public class Inventory : NetworkBehaviour
    {
        [NonSerialized] internal readonly Dictionary<ItemDef, int> stacks = new Dictionary<ItemDef, int>();

        // Stand-in: the items are counted; their effects come later.
        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            if (!itemDef || count <= 0) return;
            stacks.TryGetValue(itemDef, out int have);
            stacks[itemDef] = have + count;
        }
    }

    public class MinionOwnership : NetworkBehaviour
    {
        [field: NonSerialized] public CharacterMaster ownerMaster { get; internal set; }
    }

    // Spawns a master (and its body) owned by a summoner.
    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;

        // Stand-in: computes nothing yet (later issue): summons nothing.
        public CharacterMaster Perform() => null;
    }

    // The AI that drives a non-player master.
    public class BaseAI : MonoBehaviour
    {
    }

    public class AISkillDriver : MonoBehaviour
    {
        public string customName = "";
        public SkillSlot skillSlot = SkillSlot.None;
    }
}
