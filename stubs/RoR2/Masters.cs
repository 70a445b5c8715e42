// Stand-in for the game's masters (the game can't be had here): CharacterMaster and what it carries, AI parts, summons, items.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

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

    // The master's items, counted. HealthDecay is the one whose effect the stand-in runs: a body whose master carries
    // N of it loses its full health over N seconds (the decay outpaces its regen), and dies at zero unless healed.
    public class Inventory : NetworkBehaviour
    {
        [NonSerialized] internal readonly Dictionary<ItemDef, int> stacks = new Dictionary<ItemDef, int>();

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            if (!itemDef || count <= 0) return;
            stacks.TryGetValue(itemDef, out int have);
            stacks[itemDef] = have + count;
        }

        internal int GetItemCount(ItemDef itemDef) => itemDef && stacks.TryGetValue(itemDef, out int have) ? have : 0;

        private void FixedUpdate()
        {
            int decay = GetItemCount(RoR2Content.Items.HealthDecay);
            if (!NetworkServer.active || decay <= 0) return;
            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            var health = body ? body.healthComponent : null;
            if (!health || !health.alive) return;
            health.Decay((health.fullHealth / decay + body.regen) * Time.fixedDeltaTime);
        }
    }

    public class MinionOwnership : NetworkBehaviour
    {
        [field: NonSerialized] public CharacterMaster ownerMaster { get; internal set; }
    }

    /// <summary>
    /// Spawns a master and its body for a summoner: the master prefab instantiated, on the summoner's team, owned by the
    /// summoner's master (MinionOwnership.ownerMaster), its body spawned at the position and rotation. The team limit and
    /// the ambient level are not kept by the stand-in, so ignoreTeamMemberLimit and useAmbientLevel change nothing.
    /// </summary>
    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public bool ignoreTeamMemberLimit;
        public bool useAmbientLevel;

        public CharacterMaster Perform()
        {
            if (!NetworkServer.active || !masterPrefab || !masterPrefab.GetComponent<CharacterMaster>()) return null;
            var summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            var master = Object.Instantiate(masterPrefab).GetComponent<CharacterMaster>();
            TeamIndex team = Attacks.TeamOf(summonerBodyObject);
            master.teamIndex = team != TeamIndex.None ? team : TeamIndex.Neutral;
            var ownership = master.minionOwnership;
            if (ownership) ownership.ownerMaster = summoner ? summoner.master : null;
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    /// <summary>
    /// The AI that drives a non-player master. A plain one's body stands its ground and strikes the nearest enemy within
    /// melee reach, so a player who comes close takes hits. A drone's (droneRange &gt; 0) flies its body to hover beside
    /// its owner's body and every attackInterval shoots the nearest enemy in sight within droneRange (a bullet of the
    /// body's damage), or, as a healing drone, gives its hurt owner the body's damage in health.
    /// </summary>
    public class BaseAI : MonoBehaviour
    {
        private const float hoverHeight = 2.5f, hoverRadius = 2f;

        public float meleeReach = 3f;
        public float attackInterval = 1.5f;
        internal float droneRange;
        internal bool healsOwner;

        [NonSerialized] private float attackTimer;

        private void FixedUpdate()
        {
            var master = GetComponent<CharacterMaster>();
            var body = master ? master.GetBody() : null;
            if (!NetworkServer.active || !body || !body.healthComponent || !body.healthComponent.alive) return;
            var ownerMaster = master.minionOwnership ? master.minionOwnership.ownerMaster : null;
            var owner = ownerMaster ? ownerMaster.GetBody() : null;
            if (droneRange > 0f) Hover(master, body, owner);
            attackTimer -= Time.fixedDeltaTime;
            if (attackTimer > 0f) return;
            if (droneRange <= 0f) Strike(body);
            else if (healsOwner) Mend(body, owner);
            else Shoot(body);
        }

        private void Strike(CharacterBody body)
        {
            HealthComponent target = null;
            float nearest = meleeReach;
            foreach (var other in CharacterBody.readOnlyInstancesList)
            {
                if (!IsEnemy(body, other)) continue;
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

        private static bool IsEnemy(CharacterBody body, CharacterBody other)
            => other && other != body && other.healthComponent && other.healthComponent.alive
               && FriendlyFireManager.ShouldDirectHitProceed(other.healthComponent, body.teamComponent.teamIndex);

        // Toward a spot beside and above the owner (each drone at its own angle round it), at most at the body's speed;
        // without an owner it stays.
        private static void Hover(CharacterMaster master, CharacterBody body, CharacterBody owner)
        {
            var motor = body.GetComponent<RigidbodyMotor>();
            if (!motor || !motor.rigid || !owner) return;
            Vector3 side = Quaternion.AngleAxis(master.netId.Value * 137.5f, Vector3.up) * Vector3.right;
            Vector3 to = owner.transform.position + side * hoverRadius + Vector3.up * hoverHeight - body.transform.position;
            motor.rigid.velocity = Vector3.ClampMagnitude(to * 3f, body.moveSpeed);
        }

        private void Shoot(CharacterBody body)
        {
            Vector3 origin = body.corePosition;
            HurtBox target = null;
            float nearest = droneRange;
            foreach (var other in CharacterBody.readOnlyInstancesList)
            {
                if (!IsEnemy(body, other)) continue;
                var hurtBox = other.GetComponentInChildren<HurtBox>();
                if (!hurtBox) continue;
                Vector3 to = hurtBox.transform.position - origin;
                float distance = to.magnitude;
                if (distance >= nearest || distance < 1e-4f) continue;
                if (Physics.Raycast(origin, to / distance, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                nearest = distance;
                target = hurtBox;
            }
            if (!target) return;

            attackTimer = attackInterval;
            Vector3 aim = target.transform.position - origin;
            if (body.inputBank) body.inputBank.aimDirection = aim.normalized;
            new BulletAttack
            {
                owner = body.gameObject,
                weapon = body.gameObject,
                origin = origin,
                aimVector = aim,
                damage = body.damage,
                isCrit = body.RollCrit(),
                maxDistance = droneRange,
                radius = 0.2f,
            }.Fire();
        }

        private void Mend(CharacterBody body, CharacterBody owner)
        {
            var health = owner ? owner.healthComponent : null;
            if (!health || !health.alive || health.health >= health.fullHealth) return;
            if (Vector3.Distance(owner.corePosition, body.corePosition) > droneRange) return;
            attackTimer = attackInterval;
            health.health = Mathf.Min(health.fullHealth, health.health + body.damage);
        }
    }

    public class AISkillDriver : MonoBehaviour
    {
        public string customName = "";
        public SkillSlot skillSlot = SkillSlot.None;
    }
}
