// Stand-in for the game's start-up and its run (no part of the game itself): the boot the host and tests share, one run with a local player, enemies on request.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Orbs;
using RoR2.Projectile;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Game
    {
        private static readonly HashSet<GameObject> persistent = new HashSet<GameObject>();

        /// <summary>True once Boot has run.</summary>
        public static bool booted { get; private set; }

        /// <summary>The loaded plugin.</summary>
        public static BaseUnityPlugin plugin { get; private set; }

        /// <summary>The game folder given to Boot (BepInEx/ is below it).</summary>
        public static string gameDir { get; private set; }

        /// <summary>The local player of the run, its master and its body (null outside a run or while dead).</summary>
        public static NetworkUser localUser { get; private set; }
        public static CharacterMaster playerMaster { get; private set; }
        public static CharacterBody playerBody => playerMaster ? playerMaster.GetBody() : null;

        /// <summary>
        /// Starts the game once per process: the loader on gameDir/BepInEx (config and LogOutput.log there), the game's
        /// assets, the plugin in the dll, the game's managers, then the content (catalogs and RoR2Application.onLoad).
        /// </summary>
        public static BaseUnityPlugin Boot(string gameDir, string pluginDllPath)
        {
            if (booted) throw new InvalidOperationException("The stand-in game boots once per process (the plugin keeps statics).");
            booted = true;
            Game.gameDir = Path.GetFullPath(gameDir);
            Directory.CreateDirectory(Game.gameDir);
            Chainloader.Start(Path.Combine(Game.gameDir, "BepInEx"));
            AssetWorld.Register();
            plugin = Chainloader.LoadPlugin(pluginDllPath);

            // The game's managers; its console (with the chat box) finds the plugin's [ConCommand] methods.
            var managers = new GameObject("GameManagers");
            managers.AddComponent<GlobalEventManager>();
            managers.AddComponent<ProjectileManager>();
            managers.AddComponent<OrbManager>();
            _ = RoR2.Console.instance;

            ContentManager.LoadContent(AssetWorld.GamePack());
            foreach (var go in Loop.SceneObjects())
                if (go.transform.parent == null) persistent.Add(go);
            return plugin;
        }

        /// <summary>
        /// Starts a run (ending any earlier one): the Run, the local player (NetworkUser, LocalUser, a player master with
        /// the loadout and skin), the stage (its start events run in the first frame), then the survivor's body at the
        /// origin. The loadout maps a slot (primary, secondary, utility, special, or a skill slot's name such as
        /// EvolutionCore) to a variant, 0 where not given. The survivor is the named body's, else the first registered.
        /// </summary>
        public static CharacterMaster StartRun(IDictionary<string, int> loadout = null, int skin = 0, string survivorBodyName = null)
        {
            if (!booted) throw new InvalidOperationException("Boot the game first.");
            if (Run.instance) EndRun();

            var bodyPrefab = SurvivorBody(survivorBodyName);
            var bodyIndex = bodyPrefab.GetComponent<CharacterBody>().bodyIndex;
            new GameObject("Run").AddComponent<Run>();

            var userObject = new GameObject("NetworkUser");
            localUser = userObject.AddComponent<NetworkUser>();
            Net.SetLocalPlayer(userObject, true);
            localUser.userName = "Player";
            localUser.localUser = new LocalUser { userProfile = new UserProfile { name = "Player" } };

            var masterObject = Object.Instantiate(AssetWorld.Get("Prefabs/CharacterMasters/PlayerMaster"));
            playerMaster = masterObject.GetComponent<CharacterMaster>();
            playerMaster.bodyPrefab = bodyPrefab;
            playerMaster.teamIndex = TeamIndex.Player;
            playerMaster.playerCharacterMasterController.networkUser = localUser;
            localUser.master = playerMaster;
            SetLoadout(playerMaster.loadout.bodyLoadoutManager, bodyIndex, loadout);
            int skins = SkinCatalog.GetBodySkinCount(bodyIndex);
            if (skin < 0 || (skin > 0 && skin >= skins)) throw new ArgumentException("Skin " + skin + " is out of range: the body has " + skins + " skins.");
            playerMaster.loadout.bodyLoadoutManager.SetSkinIndex(bodyIndex, (uint)skin);

            var stage = new GameObject("Stage").AddComponent<Stage>();
            stage.sceneDef = ScriptableObject.CreateInstance<SceneDef>();
            stage.sceneDef.cachedName = "standin";
            Loop.Step();

            playerMaster.SpawnBody(Vector3.zero, Quaternion.identity);
            Loop.Step();
            return playerMaster;
        }

        /// <summary>Ends the run: the Run is destroyed first (Run.onRunDestroyGlobal), then the rest of the run's scene.</summary>
        public static void EndRun()
        {
            if (Run.instance) Object.DestroyImmediate(Run.instance.gameObject);
            foreach (var go in Loop.SceneObjects())
                if (go && go.transform.parent == null && !persistent.Contains(go)) Object.DestroyImmediate(go);
            localUser = null;
            playerMaster = null;
        }

        /// <summary>
        /// Spawns an enemy (team Monster, with its AI master) the given distance in front of the player, facing it.
        /// bodyName is a body ("Lemurian", "GolemBody"); an "Elite" or "Boss" prefix makes it elite or the boss.
        /// </summary>
        public static CharacterBody SpawnEnemy(string bodyName, float distance = 10f, bool elite = false, bool boss = false)
        {
            if (!Run.instance) throw new InvalidOperationException("No run.");
            string name = bodyName ?? "";
            for (bool more = true; more;)
            {
                more = false;
                if (name.StartsWith("Elite", StringComparison.OrdinalIgnoreCase)) { elite = true; name = name.Substring(5); more = true; }
                if (name.StartsWith("Boss", StringComparison.OrdinalIgnoreCase)) { boss = true; name = name.Substring(4); more = true; }
            }
            var bodyIndex = BodyCatalog.FindBodyIndex(name);
            if (bodyIndex == BodyIndex.None) bodyIndex = BodyCatalog.FindBodyIndex(name + "Body");
            if (bodyIndex == BodyIndex.None)
            {
                foreach (string known in AssetWorld.EnemyBodies)
                    if (string.Equals(known, name, StringComparison.OrdinalIgnoreCase) || string.Equals(known, name + "Body", StringComparison.OrdinalIgnoreCase))
                        bodyIndex = BodyCatalog.FindBodyIndex(known);
            }
            if (bodyIndex == BodyIndex.None)
                throw new ArgumentException("No body '" + bodyName + "'; known enemies: " + string.Join(", ", AssetWorld.EnemyBodies));
            var bodyPrefab = BodyCatalog.GetBodyPrefab(bodyIndex);

            GameObject masterPrefab = null;
            foreach (var m in MasterCatalog.allMasters)
            {
                var cm = m ? m.GetComponent<CharacterMaster>() : null;
                if (cm && cm.bodyPrefab == bodyPrefab && !m.GetComponent<PlayerCharacterMasterController>()) { masterPrefab = m; break; }
            }
            var master = Object.Instantiate(masterPrefab ? masterPrefab : AssetWorld.Get("Prefabs/CharacterMasters/CommandoMonsterMaster")).GetComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Monster;

            Vector3 origin = Vector3.zero, forward = Vector3.forward;
            var player = playerBody;
            if (player)
            {
                origin = player.transform.position;
                var input = player.inputBank;
                forward = input ? input.aimDirection : player.transform.forward;
            }
            forward.y = 0f;
            forward = forward.sqrMagnitude > 1e-6f ? forward.normalized : Vector3.forward;
            var body = master.SpawnBody(new Vector3(origin.x, 0f, origin.z) + forward * distance, Quaternion.LookRotation(-forward));
            if (body)
            {
                body.isElite = elite;
                body.isBoss = boss;
            }
            return body;
        }

        private static GameObject SurvivorBody(string bodyName)
        {
            foreach (var def in SurvivorCatalog.allSurvivorDefs)
                if (def && def.bodyPrefab && (bodyName == null || def.bodyPrefab.name == bodyName)) return def.bodyPrefab;
            throw new ArgumentException(bodyName == null ? "No survivor is registered." : "No survivor with the body '" + bodyName + "'.");
        }

        // Each slot's variant, as character select stores it: by the slot's index among the body prefab's skill slots.
        private static void SetLoadout(Loadout.BodyLoadoutManager manager, BodyIndex bodyIndex, IDictionary<string, int> loadout)
        {
            if (loadout == null) return;
            var slots = BodyCatalog.GetBodyPrefabSkillSlots(bodyIndex);
            var locator = BodyCatalog.GetBodyPrefab(bodyIndex).GetComponent<SkillLocator>();
            foreach (var choice in loadout)
            {
                GenericSkill slot = null;
                switch (choice.Key.ToLowerInvariant())
                {
                    case "primary": slot = locator ? locator.primary : null; break;
                    case "secondary": slot = locator ? locator.secondary : null; break;
                    case "utility": slot = locator ? locator.utility : null; break;
                    case "special": slot = locator ? locator.special : null; break;
                    default:
                        foreach (var s in slots)
                            if (string.Equals(s.skillName, choice.Key, StringComparison.OrdinalIgnoreCase)) slot = s;
                        break;
                }
                int index = slot ? Array.IndexOf(slots, slot) : -1;
                if (index < 0)
                {
                    var names = new List<string> { "primary", "secondary", "utility", "special" };
                    foreach (var s in slots)
                        if (s != locator.primary && s != locator.secondary && s != locator.utility && s != locator.special) names.Add(s.skillName);
                    throw new ArgumentException("No skill slot '" + choice.Key + "'; the slots are " + string.Join(", ", names));
                }
                int count = slot.skillFamily ? slot.skillFamily.variants.Length : 0;
                if (choice.Value < 0 || choice.Value >= count)
                    throw new ArgumentException("Slot '" + choice.Key + "' has " + count + " variants; " + choice.Value + " is out of range.");
                manager.SetSkillVariant(bodyIndex, index, (uint)choice.Value);
            }
        }
    }
}
