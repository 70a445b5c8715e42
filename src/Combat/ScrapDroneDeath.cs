/*
 * Death state for summoned scrap drones that suppresses the base class's explosions, death sounds
 * and impact explosion. On the server it logs how long the drone lasted against its decay time,
 * and on exit it spawns the assimilation effect at the body's core instead.
 */
using EntityStates.Drone;
using RoR2;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.Combat;

public class ScrapDroneDeath : DeathState
{
    public const float BreakEffectScale = 1.5f;

    /// <summary>
    /// The fields are cleared before base.OnEnter so the base logic reads them as null.
    /// </summary>
    public override void OnEnter()
    {
        // No base explosions; the break effect is spawned on exit instead.
        initialExplosionEffect = null;
        deathExplosionEffect = null;

        // Nor the base class's death sounds.
        initialSoundString = null;
        deathSoundString = null;

        base.OnEnter();
        ScrapDroneLifetime lifetime = gameObject ? gameObject.GetComponent<ScrapDroneLifetime>() : null;
        // The suffix appears when age exceeds decay time by more than one second.
        if (lifetime && NetworkServer.active)
            Log.Debug($"[Salvager] {gameObject.name} broke after {lifetime.Age:0.0} s (decays over {lifetime.decaySeconds:0} s)"
                      + (lifetime.Age > lifetime.decaySeconds + 1f ? ": healing kept it going" : ""));
    }

    // No impact explosion when the falling drone hits something.
    public override void OnImpactServer(Vector3 contactPoint) { }

    public override void OnExit()
    {
        GameObject effect = SalvagerWeapons.AssimilationEffect;
        if (effect && characterBody)
        {
            // Not transmitted, so the effect is spawned only where this exit runs.
            EffectManager.SpawnEffect(effect,
                new EffectData { origin = characterBody.corePosition, scale = BreakEffectScale }, transmit: false);
        }
        base.OnExit();
    }
}
