using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using SalvagerMod.Combat;
using SalvagerMod.Network;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Progression
{
    /// <summary>
    /// Host-side salvage scoring: every living Salvager within range of a hostile
    /// victim's death receives the same award, once per victim body per stage.
    /// Masterless bodies and projectiles score nothing.
    /// </summary>
    public static class SalvageAwarder
    {
        private static readonly HashSet<int> awardedVictimsThisStage = new HashSet<int>();

        private static bool subscribed;

        public static void Init()
        {
            // Guards against subscribing twice, which would pay each death twice.
            if (subscribed)
            {
                return;
            }

            subscribed = true;
            GlobalEventManager.onCharacterDeathGlobal += OnCharacterDeathGlobal;
            // Instance ids are only kept per stage, so the set is cleared whenever they could be
            // reused.
            Stage.onServerStageBegin += _ => awardedVictimsThisStage.Clear();
            Run.onRunDestroyGlobal += _ => awardedVictimsThisStage.Clear();
        }

        /// <summary>
        /// Victim enemies only: the monster, lunar and void teams award; players and
        /// neutral bodies never do.
        /// </summary>
        private static bool IsHostileToPlayers(TeamIndex team)
        {
            return team == TeamIndex.Monster || team == TeamIndex.Lunar || team == TeamIndex.Void;
        }

        /// <summary>
        /// Server-only death handler.
        /// </summary>
        private static void OnCharacterDeathGlobal(DamageReport report)
        {
            // Awards happen only on the server; clients get totals from the networker.
            if (!NetworkServer.active || report == null)
            {
                return;
            }

            CharacterBody victimBody = report.victimBody;
            if (victimBody == null || victimBody.isPlayerControlled || !IsHostileToPlayers(report.victimTeamIndex))
            {
                return;
            }

            // Masterless bodies and projectiles never award.
            if (!EvolutionRules.IsSalvageableVictim(
                    report.victimMaster != null,
                    victimBody.GetComponent<ProjectileController>() != null,
                    victimBody.name))
            {
                if (SalvagerPlugin.VerboseLogging.Value)
                {
                    Log.Debug("[Salvager] no salvage for " + victimBody.name + " (projectile or masterless body)");
                }

                return;
            }

            // Exactly one award per victim body; the set is cleared on stage begin and run end.
            if (!awardedVictimsThisStage.Add(victimBody.GetInstanceID()))
            {
                return;
            }

            SalvageCategory category = EvolutionRules.Classify(
                report.victimIsBoss,
                report.victimIsChampion || victimBody.isChampion,
                report.victimIsElite);

            // A Reclamation Mark resting on this body pays out now.
            ReclamationMarks.ServerOnVictimDeath(victimBody, category);

            // Every living Salvager within range of the dying body gets the same award.
            if (SalvagerEvolutionNetworker.serverInstances.Count == 0)
            {
                return;
            }

            EvolutionSettings settings = SalvagerConfig.Evolution;
            int awarded = EvolutionRules.Reward(category, settings);
            if (awarded <= 0)
            {
                return;
            }

            Vector3 victimPosition = victimBody.corePosition;
            float radiusSquared = settings.radiusMeters * settings.radiusMeters;
            // Iterates a copy because awarding may add or remove networker instances.
            foreach (SalvagerEvolutionNetworker networker in new List<SalvagerEvolutionNetworker>(
                         SalvagerEvolutionNetworker.serverInstances))
            {
                if (networker == null || networker.body == null)
                {
                    continue;
                }

                HealthComponent health = networker.body.healthComponent;
                if (health == null || !health.alive)
                {
                    continue;
                }

                // Squared distance avoids a square root; 70 m range compares against 4900.
                if ((networker.body.corePosition - victimPosition).sqrMagnitude > radiusSquared)
                {
                    continue;
                }

                networker.ServerAward(awarded, category + " " + victimBody.name);
            }
        }
    }
}
