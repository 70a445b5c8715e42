/*
 * Adds server-side combat effects for the Salvager loadout through handlers subscribed once in
 * Init. Stat recalculation temporarily raises base armor and scales base move speed, runs the
 * original, then restores both values. Each direct primary hit gets per-attacker cooldown state
 * and, depending on installed modules, fires a siege explosion, a fragmentation blast, or builds
 * per-victim overcharge until it bursts. A kill under Overdrive with the assimilation module
 * summons a timed drone, up to a per-owner cap. Per-body state sits in two static dictionaries
 * that are emptied when a stage begins or a run ends.
 */
using System.Collections.Generic;
using RoR2;
using SalvagerMod.Progression;
using SalvagerMod.Network;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Combat;

// Server-side behaviours for the loadout modules: the fragmentation blast, the overcharge burst, the siege protocol
// explosion and the assimilation drones, plus the passive stat bonuses.
public static class SalvagerCombatHooks
{
    /// <summary>
    /// Slot indices and module ids are compared with SalvagerAbilities.Installed results. An id
    /// only has meaning within its slot, so FragmentationModule and SiegeProtocolModule are both 1.
    /// </summary>
    private const int StrikeSlot = 2;
    private const int FragmentationModule = 1;
    private const int OverchargeModule = 2;
    private const int ProtocolSlot = 4;
    private const int SiegeProtocolModule = 1;
    private const int AssimilationModule = 2;

    /// <summary>
    /// Guards Init so the handlers are never subscribed twice.
    /// </summary>
    private static bool installed;
    /// <summary>
    /// Fallback drone master, looked up once on first need and then reused.
    /// </summary>
    private static GameObject droneMasterPrefab;
    /// <summary>
    /// Set on the first matching hit and never reset here, so the missile log line appears once per
    /// process.
    /// </summary>
    private static bool loggedMissileHit;

    // Everything here is server state, keyed by the body performing them.
    // Entries are dropped whenever a stage begins or a run ends.
    private static readonly Dictionary<CharacterBody, ModState> modStates = new();
    /// <summary>
    /// Summoned drones per owner body. Dead or bodyless masters are pruned before the count is
    /// checked against the cap.
    /// </summary>
    private static readonly Dictionary<CharacterBody, List<CharacterMaster>> drones = new();

    private class ModState
    {
        // Each gate holds the fixed time at which it may go again.
        public float fragReadyAt;

        // And the overcharge is built up per target, each with its own level and timer.
        public readonly Dictionary<HealthComponent, float[]> charge = new Dictionary<HealthComponent, float[]>();
        /// <summary>
        /// Unlike the charge levels, this single gate covers every victim, so a burst on one target
        /// delays bursts on all others.
        /// </summary>
        public float overchargeReadyAt;

        // Overdrive's set explosion rides its own clock, so it goes off at the same cadence whatever else is installed.
        public float siegeProtocolReadyAt;
    }

    public static void Init()
    {
        if (installed) return;
        installed = true;

        On.RoR2.CharacterBody.RecalculateStats += CharacterBody_RecalculateStats;
        PrimaryHits.onServerDirectPrimaryHit += OnDirectPrimaryHit;
        GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeath;
        GlobalEventManager.onServerDamageDealt += LogFirstMissileHit;

        // Clearing here also resets every cooldown, overcharge level and drone count at each
        // stage.
        Stage.onServerStageBegin += _ =>
        {
            modStates.Clear();
            drones.Clear();
        };
        Run.onRunDestroyGlobal += _ =>
        {
            modStates.Clear();
            drones.Clear();
        };
    }

    // One line the first time the seeker missiles land, so the console has the answer to whether they actually
    // connect (and with what proc chance) without being flooded on every reload.
    private static void LogFirstMissileHit(DamageReport report)
    {
        if (loggedMissileHit || report?.damageInfo == null || !report.damageInfo.inflictor) return;
        // A name prefix check also matches instantiated copies whose names carry a suffix.
        if (!report.damageInfo.inflictor.name.StartsWith("SalvagerShoulderMissile")) return;
        loggedMissileHit = true;
        Log.Info($"[Salvager] missile pods: first hit on {(report.victim ? report.victim.name : "?")}, proc {report.damageInfo.procCoefficient:0.##}, damage {report.damageDealt:0.#}");
    }

    private static void CharacterBody_RecalculateStats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self)
    {
        SalvagerEvolutionNetworker network = self ? self.GetComponent<SalvagerEvolutionNetworker>() : null;
        // Bodies without the networker get the unmodified stat pass.
        if (!network) { orig(self); return; }

        float armor, speed;
        // Returns an additive armor bonus and a move-speed factor, based on reached tier,
        // Overdrive and whether siege protocol is in the protocol slot.
        AbilityRules.StatBonuses(network.reachedTier, SalvagerAbilities.Overdrive(self), SalvagerAbilities.Installed(network, ProtocolSlot) == SiegeProtocolModule, SalvagerConfig.Abilities, out armor, out speed);
        // The originals are restored in the finally block, so the bonus never compounds across
        // recalculations, even if orig throws. For example, base armor 20 with a bonus of 10 gives
        // 30 to orig, then goes back to 20.
        float armorReal = self.baseArmor;
        float speedReal = self.baseMoveSpeed;
        self.baseArmor = armorReal + armor;
        self.baseMoveSpeed = speedReal * speed;
        try { orig(self); }
        finally { self.baseArmor = armorReal; self.baseMoveSpeed = speedReal; }
    }

    private static void OnDirectPrimaryHit(PrimaryHits.DirectHit hit)
    {
        if (!NetworkServer.active || !hit.attacker || !hit.victim) return;

        int strikeModule = SalvagerAbilities.Installed(hit.attacker, StrikeSlot);
        // Siege needs both the module and an active Overdrive.
        bool siege = SalvagerAbilities.Installed(hit.attacker, ProtocolSlot) == SiegeProtocolModule && SalvagerAbilities.Overdrive(hit.attacker);
        // Attackers with none of the three effects leave before any state is created.
        if (strikeModule != FragmentationModule && strikeModule != OverchargeModule && !siege) return;

        AbilitySettings abilities = SalvagerConfig.Abilities;
        ModState state;
        if (!modStates.TryGetValue(hit.attacker, out state)) modStates[hit.attacker] = state = new ModState();
        // Every gate compares against fixed time.
        float now = Time.fixedTime;
        // Falls back to the hit position when the victim has no body.
        Vector3 at = hit.victim.body ? hit.victim.body.corePosition : hit.damageInfo.position;
        ProcChainMask mask = hit.damageInfo.procChainMask;
        DamageTypeCombo typing = SalvagerAbilities.Typed(DamageSource.NoneSpecified, DamageType.Generic);

        // Overdrive's own pulse: whatever else is installed it strikes on its own clock, drawn in
        // its own effect so the player can see which pulse is which.
        if (siege && abilities.siegeProtocolExplosionDamage > 0f && now >= state.siegeProtocolReadyAt)
        {
            // The next ready time is set before dealing damage, so the explosion fires at most
            // once per interval.
            state.siegeProtocolReadyAt = now + abilities.siegeProtocolExplosionInterval;
            int struck = SalvagerAbilities.AreaDamage(hit.attacker, at, abilities.siegeProtocolExplosionRadius,
                hit.attacker.damage * abilities.siegeProtocolExplosionDamage, 0f, hit.damageInfo.crit, typing, mask, 800f);
            SpawnEffect(SalvagerWeapons.IgnitionBlast, at, abilities.siegeProtocolExplosionRadius);
            if (SalvagerPlugin.VerboseLogging.Value) Log.Debug($"[Salvager] siege protocol explosion at {hit.victim.name}: {struck} hit");
        }

        // Attackers with only siege stop here after the pulse.
        if (strikeModule != FragmentationModule && strikeModule != OverchargeModule) return;

        if (strikeModule == FragmentationModule)
        {
            // The return at the end of this branch keeps the overcharge code for OverchargeModule
            // only.
            if (now < state.fragReadyAt) return;
            state.fragReadyAt = now + abilities.fragCooldown;
            int struck = SalvagerAbilities.AreaDamage(hit.attacker, at, abilities.fragRadius, hit.attacker.damage * abilities.fragDamage, 0f, hit.damageInfo.crit, typing, mask, 400f);
            SpawnEffect(SalvagerWeapons.FragmentationBlast, at, abilities.fragRadius);
            if (SalvagerPlugin.VerboseLogging.Value) Log.Debug($"[Salvager] fragmentation blast at {hit.victim.name}: {struck} hit");
            return;
        }

        // This is the hit's share of the attacker's damage stat. For example, base damage 30 at
        // damage 12 gives 2.5, and zero damage gives 0 instead of dividing by zero.
        float fraction = hit.attacker.damage > 0f ? hit.baseDamage / hit.attacker.damage : 0f;
        float[] charged;
        // Each slot holds level and last hit time. A new victim starts at level 0 with a time far
        // in the past.
        if (!state.charge.TryGetValue(hit.victim, out charged)) state.charge[hit.victim] = charged = new float[] { 0f, -100f };
        float level = charged[0];
        float lastHitTime = charged[1];
        // Updates level and time by reference and reports whether the threshold was crossed. Both
        // values are then written back into the stored array.
        bool over = AbilityRules.OverchargeAdd(ref level, ref lastHitTime, now, fraction, abilities);
        charged[0] = level;
        charged[1] = lastHitTime;
        if (!over) return;
        // While the shared gate is closed, the charge is parked just under the threshold
        // (threshold 100 leaves 99.9), so it is kept without counting as over.
        if (now < state.overchargeReadyAt) { charged[0] = abilities.overchargeThreshold * 0.999f; return; }
        state.overchargeReadyAt = now + abilities.overchargeCooldown;
        int struck2 = SalvagerAbilities.AreaDamage(hit.attacker, at, abilities.overchargeRadius, hit.attacker.damage * abilities.overchargeDamage, 0f, hit.damageInfo.crit, typing, mask, 200f, null,
            hc => { if (hc.body && abilities.overchargeSlowSeconds > 0f) hc.body.AddTimedBuff(RoR2.RoR2Content.Buffs.Slow50, abilities.overchargeSlowSeconds); });
        SpawnEffect(SalvagerWeapons.OverchargeBurst, at, abilities.overchargeRadius);
        // Past 64 tracked victims, every stored charge is dropped, including partial charges on
        // other targets.
        if (state.charge.Count > 64) state.charge.Clear();
        if (SalvagerPlugin.VerboseLogging.Value) Log.Debug($"[Salvager] overcharge burst on {hit.victim.name}: {struck2} hit");
    }

    private static void SpawnEffect(GameObject prefab, Vector3 at, float scale)
    {
        if (!prefab) return;
        // Networked so clients see it too.
        EffectManager.SpawnEffect(prefab, new EffectData { origin = at, scale = scale }, transmit: true);
    }

    private static void OnCharacterDeath(DamageReport report)
    {
        // Runs on the server only, and only when both victim and attacker bodies exist.
        if (!NetworkServer.active || report == null || !report.victimBody || !report.attackerBody) return;

        // Kill credit through an owned summon? Attribute it to the owner body if one of its minions did it.
        CharacterBody attacker = report.attackerBody;
        // A minion's kill is credited to its owner only when the owner's body carries the
        // networker. Otherwise the minion stays the attacker and fails the next check.
        if (report.attackerMaster && report.attackerMaster.minionOwnership && report.attackerMaster.minionOwnership.ownerMaster)
        {
            CharacterBody owner = report.attackerMaster.minionOwnership.ownerMaster.GetBody();
            if (owner && owner.GetComponent<SalvagerEvolutionNetworker>()) attacker = owner;
        }
        if (!attacker.GetComponent<SalvagerEvolutionNetworker>() || !SalvagerAbilities.Overdrive(attacker)) return;
        if (SalvagerAbilities.Installed(attacker, ProtocolSlot) != AssimilationModule) return;
        // Player-controlled victims and same-team kills never produce a drone.
        if (report.victimBody.isPlayerControlled || report.victimTeamIndex == attacker.teamComponent.teamIndex) return;

        AbilitySettings a = SalvagerConfig.Abilities;
        if (!drones.TryGetValue(attacker, out List<CharacterMaster> myDrones)) drones[attacker] = myDrones = new List<CharacterMaster>();
        // Pruning first frees capacity. With a cap of 3 and one dead drone, a new one can spawn.
        myDrones.RemoveAll(m => !m || !m.hasBody);
        if (myDrones.Count >= a.assimilationMaxDrones) return;

        // A picked variant's master is used when it has one. Otherwise the cached vanilla master
        // is used.
        ScrapDrones.Variant variant = ScrapDrones.Pick();
        GameObject masterPrefab = variant != null ? variant.Master : null;
        if (!masterPrefab)
        {
            if (!droneMasterPrefab) droneMasterPrefab = MasterCatalog.FindMasterPrefab("Drone1Master");
            masterPrefab = droneMasterPrefab;
        }
        if (!masterPrefab) return;

        // The drone appears 1.5 units above the victim's core.
        Vector3 at = report.victimBody.corePosition + Vector3.up * 1.5f;
        CharacterMaster drone = ScrapDrones.ServerSummon(masterPrefab, attacker, at, a.assimilationDroneSeconds);
        if (!drone) return;
        myDrones.Add(drone);
        EffectManager.SpawnEffect(SalvagerWeapons.AssimilationEffect, new EffectData { origin = at, scale = 2f }, transmit: true);
        Log.Debug($"[Salvager] assimilation: {report.victimBody.name} rebuilt as a {(variant != null ? variant.DisplayName : "Gunner Drone (vanilla fallback)")} for {attacker.name} ({myDrones.Count}/{a.assimilationMaxDrones})");
    }
}
