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

        // The team its bodies join (the stand-in's run sets it: Player for players, Monster for enemies).
        [NonSerialized] internal TeamIndex teamIndex = TeamIndex.Monster;

        // Links a spawned body to this master.
        internal void SetBody(GameObject body)
        {
            bodyInstanceObject = body;
            var characterBody = body ? body.GetComponent<CharacterBody>() : null;
            if (characterBody) characterBody.master = this;
        }

        // Told by the body's HealthComponent when its body dies: an AI master goes with its body; a player's stays.
        internal void OnBodyDeath(CharacterBody body)
        {
            if (!playerCharacterMasterController) Destroy(gameObject, HealthComponent.deathDestroySeconds);
        }

        /// <summary>
        /// Spawns the body prefab at the spot: links it to this master, puts it on the master's team, gives each skill slot
        /// the loadout's variant with full stock, wears the loadout's skin and starts at full health. A player's body is
        /// the local client's to move.
        /// </summary>
        internal CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var go = Instantiate(bodyPrefab, position, rotation);
            var body = go.GetComponent<CharacterBody>();
            SetBody(go);
            if (playerCharacterMasterController) StandIn.Net.SetClientAuthority(go, true);
            var team = go.GetComponent<TeamComponent>();
            if (team) team.teamIndex = teamIndex;
            if (!body) return null;

            var slots = go.GetComponents<GenericSkill>();
            for (int i = 0; i < slots.Length; i++)
            {
                var family = slots[i].skillFamily;
                uint variant = loadout.bodyLoadoutManager.GetSkillVariant(body.bodyIndex, i);
                if (family && variant < family.variants.Length) slots[i].baseSkill = family.variants[variant].skillDef;
                slots[i].stock = slots[i].maxStock;
            }

            uint skin = loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex);
            body.skinIndex = skin;
            var modelLocator = body.modelLocator;
            var skins = modelLocator && modelLocator.modelTransform ? modelLocator.modelTransform.GetComponent<ModelSkinController>() : null;
            if (skins) skins.ApplySkin((int)skin);

            body.RecalculateStats();
            var health = body.healthComponent;
            if (health) health.health = health.fullHealth;
            return body;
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

    // The AI that drives a non-player master: its body stands its ground and strikes the nearest enemy within
    // melee reach, so a player who comes close takes hits.
    public class BaseAI : MonoBehaviour
    {
        public float meleeReach = 3f;
        public float attackInterval = 1.5f;

        [NonSerialized] private float attackTimer;

        private void FixedUpdate()
        {
            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) return;
            attackTimer -= Time.fixedDeltaTime;
            if (attackTimer > 0f) return;

            HealthComponent target = null;
            float nearest = meleeReach;
            foreach (var other in CharacterBody.readOnlyInstancesList)
            {
                if (!other || other == body || !other.healthComponent || !other.healthComponent.alive) continue;
                if (!FriendlyFireManager.ShouldDirectHitProceed(other.healthComponent, body.teamComponent.teamIndex)) continue;
                float gap = Vector3.Distance(other.corePosition, body.corePosition) - other.radius - body.radius;
                if (gap < nearest) { nearest = gap; target = other.healthComponent; }
            }
            if (!target) return;

            attackTimer = attackInterval;
            target.TakeDamage(new DamageInfo
            {
                attacker = body.gameObject,
                inflictor = body.gameObject,
                damage = body.damage,
                position = target.body.corePosition,
            });
        }
    }

    public class AISkillDriver : MonoBehaviour
    {
        public string customName = "";
        public SkillSlot skillSlot = SkillSlot.None;
    }
}
