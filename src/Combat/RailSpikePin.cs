/*
 * Runs Rail Spike's shot on the server and builds the pinned-spike visual. ServerShot raycasts the
 * world to find how far the wall is, and Sweep collects enemies along a sphere cast up to that
 * distance. AbilityRules then decides the stun, pin and root timings from charge and Overdrive.
 * Every victim is stunned; when the shot pins, heavy bodies are rooted, bodies near the wall are
 * stacked against it, and the rest are held in place through RailPinController. SpawnSpike sends
 * the networked effect built once by CreatePinnedSpikeEffect, and RailSpikeVisual removes each
 * spawned copy after the lifetime carried in its data.
 */
using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Skills;
using SalvagerMod.Art;
using SalvagerMod.Modules;
using SalvagerMod.Progression;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;
using Log = SalvagerMod.Log;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// Rail Spike's pierce shot on the server. Enemies on the line are stunned; when the shot pins,
    /// those near the wall are nailed to it, stacked back from the hit point, the rest are held in
    /// place, and heavy targets take a short root instead.
    /// </summary>
    public static class RailSpikePin
    {
        public struct Victim
        {
            public CharacterBody body;
            public float distance;
        }

        public static GameObject pinnedSpikeEffect;

        public static void ServerShot(CharacterBody attacker, Vector3 origin, Vector3 direction,
                                      float charge, bool overdrive)
        {
            // A near-zero direction is rejected before it is normalised.
            if (!NetworkServer.active || !attacker || direction.sqrMagnitude < 1e-6f) return;
            AbilitySettings s = SalvagerConfig.Abilities;
            Vector3 dir = direction.normalized;
            float range = s.railSpikeRange;
            float radius = AbilityRules.RailSpikeRadius(overdrive, s);

            // Only the world layer can stop the shot, and triggers are ignored. wallHit is read
            // only when hitWall is true.
            bool hitWall = Physics.Raycast(origin, dir, out RaycastHit wallHit, range,
                                           LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            // With no wall, the sweep covers the full range and no body can reach the
            // wall-stacking branch.
            float wallDistance = hitWall ? wallHit.distance : range;

            List<Victim> victims = Sweep(attacker, origin, dir, radius, wallDistance, s);

            bool pins = AbilityRules.RailSpikePins(charge, overdrive, s);
            float stunSeconds = AbilityRules.RailSpikeStunSeconds(charge, overdrive, s);
            float pinSeconds = AbilityRules.RailSpikePinSeconds(charge, overdrive, s);
            float rootSeconds = AbilityRules.RailSpikeRootSeconds(overdrive, s);
            HarpoonSettings h = SalvagerConfig.Harpoon;

            List<Victim> leadOnWall = new List<Victim>();
            int stunned = 0, pinnedFree = 0, pinnedOnWall = 0, rooted = 0;

            foreach (Victim v in victims)
            {
                CharacterBody body = v.body;
                // Heavy bodies are identified before any pin is applied.
                bool heavy = HarpoonTargeting.IsHeavy(body, h, out _);

                // Every body on the line is stunned; pinned non-heavy bodies for the longer of the two.
                SetStateOnHurt.SetStunOnObject(body.gameObject, pins && !heavy
                                               ? Mathf.Max(stunSeconds, pinSeconds) : stunSeconds);
                stunned++;

                // A shot that does not pin ends at the stun for every victim.
                if (!pins) continue;
                if (heavy)
                {
                    // The root buff is added only for a positive duration, and SpawnSpike likewise
                    // draws nothing for zero seconds.
                    if (rootSeconds > 0f) body.AddTimedBuff(RoR2Content.Buffs.Entangle, rootSeconds);
                    SpawnSpike(body.corePosition, dir, rootSeconds);
                    rooted++;
                    continue;
                }
                // Example: wall at 20, victim at 18.5 and pin reach 2 give 1.5, which is within 2,
                // so the victim is nailed to the wall.
                if (hitWall && wallDistance - v.distance <= s.railSpikePinReach) { leadOnWall.Add(v); continue; }

                // Zero travel to the body's own core holds it exactly where it was struck.
                RailPinController.Begin(body, body.corePosition, 0f, pinSeconds);   // held in place
                SpawnSpike(body.corePosition, dir, pinSeconds);
                pinnedFree++;
            }

            // Stack against the wall furthest-first, back from the hit point and nudged out along
            // the surface normal.
            if (leadOnWall.Count > 0)
            {
                // After sorting, index 0 is the body nearest the wall and gets the first slot in
                // the stack.
                leadOnWall.Sort((a, b) => b.distance.CompareTo(a.distance));   // furthest first
                float[] radii = new float[leadOnWall.Count];
                // Radii are clamped to 0.3–2.5 so very small or very large bodies cannot collapse
                // or stretch the stack.
                for (int i = 0; i < leadOnWall.Count; i++) radii[i] = Mathf.Clamp(leadOnWall[i].body.radius, 0.3f, 2.5f);

                for (int i = 0; i < leadOnWall.Count; i++)
                {
                    // Each body's distance back from the wall comes from the clamped radii, its
                    // index and a 0.15 gap.
                    float offset = AbilityRules.RailSpikeStackOffset(radii, i, 0.15f);
                    // The target is the wall hit point, moved back along the shot by the offset
                    // and out from the surface by 0.15 along the normal.
                    Vector3 target = wallHit.point - dir * offset + wallHit.normal * 0.15f;
                    // A 0.12 s travel slides each body into its wall slot instead of snapping it
                    // there.
                    RailPinController.Begin(leadOnWall[i].body, target, 0.12f, pinSeconds);
                    SpawnSpike(target, dir, pinSeconds);
                    pinnedOnWall++;
                }
            }

            Log.Debug($"[Salvager] rail spike (server): charge {charge:0.00}{(overdrive ? " OVERDRIVE" : "")}, " +
                      $"{victims.Count} on the line, {stunned} stunned {stunSeconds:0.#} s, " +
                      $"{pinnedOnWall} nailed to the wall, {pinnedFree} pinned in place, {rooted} heavy rooted");
        }

        /// <summary>Enemies on the pierce line: swept cast out to the wall, nearest hit per
        /// body, nearest-first, as many as the proc rule allows.</summary>
        public static List<Victim> Sweep(CharacterBody attacker, Vector3 origin, Vector3 dir,
                                         float radius, float distance, AbilitySettings s)
        {
            // An attacker without a team component is treated as a player-team attacker when
            // filtering.
            TeamIndex team = attacker.teamComponent ? attacker.teamComponent.teamIndex : TeamIndex.Player;
            // The cast targets the precise entity layer and includes trigger colliders.
            RaycastHit[] cast = Physics.SphereCastAll(origin, radius, dir, distance, LayerIndex.entityPrecise.mask,
                                                      QueryTriggerInteraction.Collide);

            Dictionary<HealthComponent, float> best = new Dictionary<HealthComponent, float>();
            foreach (RaycastHit hit in cast)
            {
                HurtBox box = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
                HealthComponent health = box ? box.healthComponent : null;
                // Hits are skipped on dead bodies, hurtboxes with no body, and the attacker
                // itself.
                if (!health || !health.alive || !health.body || health.body == attacker) continue;
                if (health.body.teamComponent && health.body.teamComponent.teamIndex == team) continue;
                // SphereCastAll gives a distance of 0 for colliders already inside the sphere at
                // the origin. In that case the core is projected onto the shot direction to get a
                // distance.
                float d = hit.distance > 0f ? hit.distance : Vector3.Dot(health.body.corePosition - origin, dir);
                // A body can have several hurtboxes along the line, so only the smallest distance
                // is kept for each HealthComponent.
                if (!best.TryGetValue(health, out float existing) || d < existing) best[health] = d;
            }

            List<Victim> all = new List<Victim>();
            foreach (KeyValuePair<HealthComponent, float> e in best) all.Add(new Victim { body = e.Key.body, distance = e.Value });
            // Sorting nearest-first keeps the closest enemies when the list is cut down.
            all.Sort((a, b) => a.distance.CompareTo(b.distance));

            // Victims are kept in order until RailSpikeProc first returns a negative value for an
            // index. Everything from that index on is dropped.
            int keep = 0;
            while (keep < all.Count && AbilityRules.RailSpikeProc(keep, s) >= 0f) keep++;
            if (keep < all.Count) all.RemoveRange(keep, all.Count - keep);
            return all;
        }

        private static void SpawnSpike(Vector3 at, Vector3 dir, float seconds)
        {
            // Nothing is spawned if the effect was never built or the duration is not positive.
            if (!pinnedSpikeEffect || seconds <= 0f) return;
            // Render lifetime rides on effect data so the client copy lives as long as the pin does.
            EffectManager.SpawnEffect(pinnedSpikeEffect,
                                      new EffectData { origin = at, rotation = Quaternion.LookRotation(dir), genericFloat = seconds + 0.25f },
                                      transmit: true);
        }

        public static GameObject CreatePinnedSpikeEffect()
        {
            // The prefab is built only once and reused afterwards.
            if (pinnedSpikeEffect) return pinnedSpikeEffect;
            // Without the materials, null is returned and nothing is cached, so a later call tries
            // again.
            if (!PlaceholderMaterials.Ensure()) return null;

            // A temporary scene object is assembled from primitives and later cloned into the
            // prefab.
            GameObject root = new GameObject("SalvagerRailSpikePinned");
            // Stuck in, pointing back down the shot: a dark needle with a hot core.
            Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0f, -0.35f), new Vector3(0.09f, 0.95f, 0.09f), true, PlaceholderMaterials.Gunmetal);
            // A glowing cap at the forward end.
            Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0f, 0.45f), new Vector3(0.13f, 0.12f, 0.13f), true, PlaceholderMaterials.HotOrangeGlow);
            Part(root, PrimitiveType.Cylinder, new Vector3(0f, 0f, -0.25f), new Vector3(0.11f, 0.05f, 0.11f), true, PlaceholderMaterials.CyanGlow);
            Part(root, PrimitiveType.Cube, new Vector3(0f, 0f, -1.25f), new Vector3(0.26f, 0.26f, 0.07f), false, PlaceholderMaterials.Steel);
            Part(root, PrimitiveType.Cube, new Vector3(0f, 0f, -1.25f), new Vector3(0.07f, 0.4f, 0.12f), false, PlaceholderMaterials.Steel);

            GameObject lightObj = new GameObject("Glow");
            lightObj.transform.SetParent(root.transform, false);
            lightObj.transform.localPosition = new Vector3(0f, 0f, 0.3f);
            Light light = lightObj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.55f, 0.2f);
            light.range = 3f;
            light.intensity = 2.5f;

            // applyScale is off, so the EffectData scale does not resize the spike.
            root.AddComponent<EffectComponent>().applyScale = false;
            VFXAttributes attrs = root.AddComponent<VFXAttributes>();
            // With pooling off, each spawn is a new instance whose Start reads its own lifetime.
            attrs.DoNotPool = true;
            attrs.vfxPriority = VFXAttributes.VFXPriority.Always;
            root.AddComponent<RailSpikeVisual>();

            // The clone becomes the prefab, and the scene copy is destroyed straight after.
            GameObject prefab = PrefabAPI.InstantiateClone(root, "SalvagerRailSpikePinned", false);
            UnityEngine.Object.Destroy(root);
            // Registering the effect def allows the effect to be spawned through EffectManager
            // with transmit.
            Content.CreateAndAddEffectDef(prefab);
            pinnedSpikeEffect = prefab;
            Log.Info("[Salvager] effect 'SalvagerRailSpikePinned' built (rail spike pin visual)");
            return prefab;
        }

        private static void Part(GameObject root, PrimitiveType type, Vector3 pos, Vector3 scale, bool alongZ, Material mat)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            // The collider is removed immediately, so the cloned prefab has no physics shape.
            UnityEngine.Object.DestroyImmediate(part.GetComponent<Collider>());
            part.transform.SetParent(root.transform, false);
            part.transform.localPosition = pos;
            // Unity's cylinders run along Y. A 90° turn about X lays them along Z, the direction
            // that LookRotation(dir) points down the shot.
            part.transform.localRotation = alongZ ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity;
            part.transform.localScale = scale;
            MeshRenderer r = part.GetComponent<MeshRenderer>();
            if (r && mat) r.sharedMaterial = mat;
        }
    }

    /// <summary>Self-cleanup for the pinned-spike effect after the lifetime carried in its effect data.</summary>
    public class RailSpikeVisual : MonoBehaviour
    {
        private void Start()
        {
            EffectComponent effect = GetComponent<EffectComponent>();
            // When no positive lifetime arrives in the effect data, 3 s is used.
            float seconds = effect != null && effect.effectData != null && effect.effectData.genericFloat > 0f
                ? effect.effectData.genericFloat : 3f;
            // The lifetime is clamped to 0.2–15 s. Example: a 2 s pin sends 2.25, so the spike is
            // removed after 2.25 s.
            UnityEngine.Object.Destroy(gameObject, Mathf.Clamp(seconds, 0.2f, 15f));
        }
    }
}
