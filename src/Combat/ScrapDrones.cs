using System;
using System.Collections.Generic;
using R2API;
using RoR2;
using RoR2.Networking;
using SalvagerMod.Art;
using SalvagerMod.Modules;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace SalvagerMod.Combat
{
    /// <summary>
    /// Scrap Drones: vanilla drone bodies wearing nonvanilla looks as a second model on
    /// the body's own ModelLocator. Summon and orbit behaviour is vanilla drone AI.
    ///
    ///  - Death runs through ScrapDroneDeath instead of the vanilla death state.
    ///  - Living visibility. AttachModel turns every original renderer off with
    ///    forceRenderingOff and registers the scrap renderers as the body's base
    ///    renderers. Particles, trails and lines stay.
    ///  - Orientation. ScrapDroneRotors sends the model's "up", its alignment with the
    ///    model base and its scale to the debug log on the first LateUpdate.
    /// </summary>
    public static class ScrapDrones
    {
        /// <summary>
        /// The pack file is read from the plugin's own directory, next to the mod's assembly.
        /// </summary>
        public const string PackFile = "SalvagerDrones.smp";

        /// <summary>
        /// Vanilla drone bodies and masters are fetched from the prefab tables by
        /// address.
        /// </summary>
        public sealed class Variant
        {
            /// <summary>
            /// Id keys the localisation token, the icon resource and the pack's pivots, modules and
            /// lights, which use it as a prefix.
            /// </summary>
            public string Id;
            public string DisplayName;
            public string BodyKey;
            public string MasterKey;
            /// <summary>
            /// Relative weight for Pick; the four variants sum to 1, but only the ratios among
            /// registered variants matter.
            /// </summary>
            public float Weight;

            /// <summary>
            /// Body and Master stay null until Init builds them; Pick and callers treat a null
            /// Master as "not registered".
            /// </summary>
            public GameObject Body;
            public GameObject Master;

            /// <summary>
            /// For example, Id "Gunner" gives SALVAGER_SCRAP_DRONE_GUNNER_NAME.
            /// </summary>
            public string Token { get { return "SALVAGER_SCRAP_DRONE_" + Id.ToUpperInvariant() + "_NAME"; } }
        }

        public static readonly Variant[] Variants = new[]
        {
            new Variant { Id = "Gunner", DisplayName = "Scrap Gunner Drone", Weight = 0.35f,
                BodyKey = "RoR2/Base/Drones/Drone1Body.prefab", MasterKey = "RoR2/Base/Drones/Drone1Master.prefab" },
            new Variant { Id = "Rocket", DisplayName = "Scrap Rocket Drone", Weight = 0.25f,
                BodyKey = "RoR2/Base/Drones/MissileDroneBody.prefab", MasterKey = "RoR2/Base/Drones/DroneMissileMaster.prefab" },
            new Variant { Id = "Torch", DisplayName = "Scrap Torch Drone", Weight = 0.25f,
                BodyKey = "RoR2/Base/Drones/FlameDroneBody.prefab", MasterKey = "RoR2/Base/Drones/FlameDroneMaster.prefab" },
            new Variant { Id = "Mender", DisplayName = "Scrap Mender Drone", Weight = 0.15f,
                BodyKey = "RoR2/Base/Drones/Drone2Body.prefab", MasterKey = "RoR2/Base/Drones/Drone2Master.prefab" }
        };

        private static ModelPack pack;
        private static Material[] materials;
        private static bool initialised;

        public static void Init()
        {
            // Init runs once; a second call must not clone and register the prefabs again.
            if (initialised) return;
            initialised = true;

            try
            {
                pack = ModelPack.Read(System.IO.File.ReadAllBytes(
                    System.IO.Path.Combine(System.IO.Path.GetDirectoryName(SalvagerPlugin.instance.Info.Location), PackFile)));
            }
            catch (Exception e)
            {
                // Without the pack the clones keep the vanilla looks: the mod still
                // summons working drones.
                Log.Error("[Salvager] scrap drone models not loaded (" + e.GetType().Name + ": " + e.Message + "); Scrap Drones keep the vanilla look");
                // A null pack makes every variant skip AttachModel, and Materials and MeshFor are
                // never reached.
                pack = null;
            }

            // The death state has to be registered before the bodies that use it.
            Content.AddEntityState(typeof(ScrapDroneDeath));

            int built = 0;
            foreach (var v in Variants)
            {
                try
                {
                    // WaitForCompletion blocks until the vanilla prefab is loaded, so the clone
                    // below sees a complete object.
                    var baseBody = Addressables.LoadAssetAsync<GameObject>(v.BodyKey).WaitForCompletion();
                    var baseMaster = Addressables.LoadAssetAsync<GameObject>(v.MasterKey).WaitForCompletion();
                    // A failed address skips only this variant; the others still build.
                    if (!baseBody || !baseMaster)
                    {
                        Log.Error("[Salvager] scrap drone " + v.Id + ": vanilla prefab missing");
                        continue;
                    }

                    // The final true registers the clone as a networked prefab, which clients need
                    // for summoned drones.
                    var body = PrefabAPI.InstantiateClone(baseBody, "SalvagerScrap" + v.Id + "DroneBody", true);
                    var cb = body.GetComponent<CharacterBody>();
                    cb.baseNameToken = v.Token;

                    // The summon card UI reads the body's own portrait.
                    var icon = SalvagerAssets.LoadTexture("texScrapDrone_" + v.Id);
                    if (icon) cb.portraitIcon = icon;

                    // Parts is the count of scrap renderers attached, used only for the log line.
                    int parts = pack != null ? AttachModel(body, v.Id) : 0;

                    var death = body.GetComponent<CharacterDeathBehavior>();
                    // The old state name is read before it is replaced, so the log can show the
                    // change.
                    string deathWas = death && death.deathState.stateType != null ? death.deathState.stateType.Name : "none";
                    if (death)
                    {
                        // Death runs through ScrapDroneDeath instead of the vanilla death state.
                        death.deathState = new EntityStates.SerializableEntityStateType(typeof(ScrapDroneDeath));
                    }

                    var master = PrefabAPI.InstantiateClone(baseMaster, "SalvagerScrap" + v.Id + "DroneMaster", true);
                    // The cloned master must point at the cloned body, or it would spawn the
                    // vanilla body.
                    master.GetComponent<CharacterMaster>().bodyPrefab = body;

                    Content.AddCharacterBodyPrefab(body);
                    Content.AddMasterPrefab(master);

                    v.Body = body;
                    v.Master = master;
                    built++;

                    Log.Info(string.Format("[Salvager] scrap drone '{0}': clone of {1}, {2} scrap model part(s), death {3} -> {4}",
                        v.DisplayName, baseBody.name, parts, deathWas,
                        death ? "ScrapDroneDeath" : "unchanged"));
                }
                catch (Exception e)
                {
                    // A throw inside one variant leaves its Body and Master null, so Pick never
                    // chooses it.
                    Log.Error(string.Format("[Salvager] scrap drone {0} could not be built: {1}", v.Id, e));
                }
            }

            Log.Info(string.Format("[Salvager] scrap drones: {0} of {1} variants registered", built, Variants.Length));
        }

        /// <summary>
        /// Weighted pick among the variants that registered. Null when none did, so a
        /// caller can fall back rather than summon a body with no master.
        /// </summary>
        public static Variant Pick()
        {
            float total = 0f;
            // Only variants with a master count toward the total.
            foreach (var v in Variants) if (v.Master) total += v.Weight;
            if (total <= 0f) return null;

            // For example, with all four registered, total is 1.0; a roll of 0.5 passes Gunner
            // (0.35) and stops at Rocket (0.60 cumulative).
            float roll = UnityEngine.Random.value * total;
            foreach (var v in Variants)
            {
                if (!v.Master) continue;
                roll -= v.Weight;
                if (roll <= 0f) return v;
            }
            // Reached only when float rounding leaves roll just above zero after the last weight;
            // the first registered variant is returned.
            foreach (var v in Variants) if (v.Master) return v;
            return null;
        }

        /// <summary>
        /// Summons one scrap drone next to the owner: summonerBodyObject links it to the
        /// owner, the temporary sits out of the team cap, and HealthDecay limits its life.
        /// </summary>
        public static CharacterMaster ServerSummon(GameObject masterPrefab, CharacterBody owner, Vector3 position, float seconds)
        {
            if (!masterPrefab || !owner) return null;

            // The drone faces the owner; a zero offset would make LookRotation degenerate, so
            // forward is used instead.
            Vector3 toOwner = owner.corePosition - position;
            var summon = new MasterSummon
            {
                masterPrefab = masterPrefab,
                position = position,
                rotation = Quaternion.LookRotation(toOwner == Vector3.zero ? Vector3.forward : toOwner),
                summonerBodyObject = owner.gameObject,
                ignoreTeamMemberLimit = true,
                useAmbientLevel = true
            };
            var master = summon.Perform();

            if (master && master.inventory && seconds > 0f)
            {
                // The stack count is the lifetime rounded to whole seconds, at least 1; for
                // example, 12.4 s gives 12 stacks.
                master.inventory.GiveItem(RoR2.RoR2Content.Items.HealthDecay, Mathf.Max(1, Mathf.RoundToInt(seconds)));
            }

            var body = master ? master.GetBodyObject() : null;
            // When the summon fails, no lifetime marker is added and the returned master is null.
            if (body) body.AddComponent<ScrapDroneLifetime>().decaySeconds = seconds;

            return master;
        }

        public static Variant Find(string id)
        {
            // The match ignores case, so "gunner" finds Gunner.
            foreach (var v in Variants)
                if (string.Equals(v.Id, id, System.StringComparison.OrdinalIgnoreCase)) return v;
            return null;
        }

        /// <summary>
        /// The model itself, on the body's own ModelLocator.
        /// Returns the number of parts attached.
        /// </summary>
        private static int AttachModel(GameObject body, string id)
        {
            var locator = body.GetComponent<ModelLocator>();
            var anchor = locator ? locator.modelTransform : null;
            // A body without a model transform keeps its vanilla look and reports zero parts.
            if (!anchor) return 0;

            // Every original renderer goes, with forceRenderingOff so nothing turns it
            // back on. Particle, trail and line renderers keep running.
            foreach (var r in anchor.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                r.enabled = false;
                r.forceRenderingOff = true;
            }
            // Vanilla lights go dark too; the scrap model brings its own.
            foreach (var l in anchor.GetComponentsInChildren<Light>(true)) l.enabled = false;

            var skins = anchor.GetComponent<RoR2.ModelSkinController>();
            // The skin controller is removed so it cannot reapply vanilla renderers or materials
            // over the scrap model.
            if (skins) UnityEngine.Object.DestroyImmediate(skins);

            var modelBase = locator.modelBaseTransform ? locator.modelBaseTransform : body.transform;

            var modelRoot = new GameObject("ScrapDroneModel").transform;
            modelRoot.SetParent(modelBase, false);
            // Centred on the body's origin. Where the model base is the body's own
            // transform the offset between them is zero.
            modelRoot.localPosition = modelBase == body.transform
                ? Vector3.zero
                : modelBase.InverseTransformPoint(body.transform.position);
            modelRoot.localRotation = Quaternion.identity;
            // The model base's scale is cancelled so the pack's parts keep their size.
            var ls = modelBase.lossyScale;
            // A zero scale axis keeps a factor of 1 rather than dividing by zero.
            modelRoot.localScale = new Vector3(
                ls.x != 0f ? 1f / ls.x : 1f,
                ls.y != 0f ? 1f / ls.y : 1f,
                ls.z != 0f ? 1f / ls.z : 1f);

            var mats = Materials();
            var pivots = new Dictionary<string, Transform>();
            var spinners = new List<Transform>();
            foreach (var pivot in pack.Pivots)
            {
                // Pivot ids are "<Id>.<name>", so only this variant's pivots are built.
                if (!pivot.Id.StartsWith(id + ".", StringComparison.Ordinal)) continue;
                var t = new GameObject(pivot.Id).transform;
                t.SetParent(modelRoot, false);
                t.localPosition = new Vector3(pivot.Pos[0], pivot.Pos[1], pivot.Pos[2]);
                pivots[pivot.Id] = t;
                if (pivot.Anim == "Rotor") spinners.Add(t);
            }

            var renderers = new List<CharacterModel.RendererInfo>();
            foreach (var m in pack.Modules)
            {
                Transform parent;
                if (string.IsNullOrEmpty(m.Pivot))
                {
                    // A module with no pivot belongs to this variant only when its id starts with
                    // "<Id>/", and it hangs from the model root.
                    if (m.Id.StartsWith(id + "/", StringComparison.Ordinal)) parent = modelRoot;
                    else continue;
                }
                else if (!pivots.TryGetValue(m.Pivot, out parent)) continue;

                var go = new GameObject(m.Id);
                go.transform.SetParent(parent, false);
                // Meshes are cached by module id and shared across every clone.
                go.AddComponent<MeshFilter>().sharedMesh = MeshFor(m);
                var mr = go.AddComponent<MeshRenderer>();
                var mat = mats[m.Material];
                mr.sharedMaterial = mat;
                bool shadows = pack.Materials[m.Material].CastShadows;
                mr.shadowCastingMode = shadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                renderers.Add(new CharacterModel.RendererInfo
                {
                    renderer = mr,
                    defaultMaterial = mat,
                    defaultShadowCastingMode = mr.shadowCastingMode,
                    ignoreOverlays = !shadows
                });
            }

            var lights = new List<CharacterModel.LightInfo>();
            foreach (var l in pack.Lights)
            {
                if (!l.Id.StartsWith(id + ".", StringComparison.Ordinal)) continue;
                var go = new GameObject(l.Id);
                go.transform.SetParent(modelRoot, false);
                go.transform.localPosition = new Vector3(l.Pos[0], l.Pos[1], l.Pos[2]);
                var light = go.AddComponent<Light>();
                light.type = UnityEngine.LightType.Point;
                light.color = new Color(l.Color[0], l.Color[1], l.Color[2]);
                light.intensity = l.Intensity;
                light.range = l.Range;
                light.shadows = LightShadows.None;
                lights.Add(new CharacterModel.LightInfo { light = light, defaultColor = light.color });
            }

            // Rotors are added only when the pack gives this variant rotor pivots, so the
            // orientation log runs only for those models.
            if (spinners.Count > 0) modelRoot.gameObject.AddComponent<ScrapDroneRotors>().rotors = spinners.ToArray();

            // Living visibility rides the machinery bodies already have: CharacterModel
            // drives the renderers and lights it knows about.
            var cm = anchor.GetComponent<CharacterModel>();
            if (cm)
            {
                // This replaces the base renderer and light lists rather than appending to them,
                // so CharacterModel drives only the scrap parts.
                cm.baseRendererInfos = renderers.ToArray();
                cm.baseLightInfos = lights.ToArray();
            }
            return renderers.Count;
        }

        private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();

        private static Mesh MeshFor(PackModule m)
        {
            Mesh mesh;
            if (meshes.TryGetValue(m.Id, out mesh)) return mesh;

            int n = m.VertexCount;
            var verts = new Vector3[n];
            var norms = new Vector3[n];
            var colors = new Color32[n];
            for (int i = 0; i < n; i++)
            {
                verts[i] = new Vector3(m.Positions[3 * i], m.Positions[3 * i + 1], m.Positions[3 * i + 2]);
                norms[i] = new Vector3(m.Normals[3 * i], m.Normals[3 * i + 1], m.Normals[3 * i + 2]);
                colors[i] = new Color32(m.Colors[4 * i], m.Colors[4 * i + 1], m.Colors[4 * i + 2], m.Colors[4 * i + 3]);
            }
            mesh = new Mesh { name = "SalvagerScrapDrone_" + m.Id };
            // Past 65000 vertices the 16-bit index format cannot address them all, so 32-bit
            // indices are used.
            if (n > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts;
            mesh.normals = norms;
            mesh.colors32 = colors;
            // Vertices are assigned before triangles, as Unity checks indices against the vertex
            // count.
            mesh.triangles = m.Indices;
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            meshes[m.Id] = mesh;
            return mesh;
        }

        private static Material[] Materials()
        {
            // Materials are built once from the pack and shared by every variant.
            if (materials != null) return materials;
            var shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
            materials = new Material[pack.Materials.Length];
            for (int i = 0; i < materials.Length; i++)
            {
                var src = pack.Materials[i];
                var mat = new Material(shader) { name = "matSalvagerScrapDrone_" + src.Key };
                mat.SetColor("_Color", new Color(src.Color[0], src.Color[1], src.Color[2], 1f));
                mat.SetFloat("_Smoothness", src.Smoothness);
                mat.SetFloat("_SpecularStrength", src.SpecularStrength);
                mat.SetFloat("_SpecularExponent", src.SpecularExponent);
                // Emission is set only when the pack gives it positive power.
                if (src.EmPower > 0f)
                {
                    mat.SetColor("_EmColor", new Color(src.Emission[0], src.Emission[1], src.Emission[2], 1f));
                    mat.SetFloat("_EmPower", src.EmPower);
                }
                if (src.VertexColors)
                {
                    mat.SetFloat("_ColorsOn", 1f);
                    mat.EnableKeyword("USE_VERTEX_COLORS");
                }
                materials[i] = mat;
            }
            return materials;
        }

    }

    /// <summary>
    /// Marks a summoned scrap drone and records its decay time and age.
    /// </summary>
    public class ScrapDroneLifetime : MonoBehaviour
    {
        public float decaySeconds;
        private float spawnTime;

        /// <summary>
        /// Age is measured from the moment this component is added.
        /// </summary>
        private void Awake() { spawnTime = Time.time; }
        public float Age { get { return Time.time - spawnTime; } }
    }

    /// <summary>
    /// Spins the rotor pivots and, once at the first LateUpdate after the model is
    /// attached, reports what the body does to this model.
    /// </summary>
    public class ScrapDroneRotors : MonoBehaviour
    {
        public Transform[] rotors;
        public float degreesPerSecond = 1440f;
        private bool checkedOnce;

        private void LateUpdate()
        {
            // The report runs once; after that LateUpdate returns at once.
            if (checkedOnce) return;
            checkedOnce = true;
            // Whatever vanilla renderers are still on in the anchor are the ones that
            // survived the attach pass.
            var body = GetComponentInParent<CharacterBody>();
            int living = 0;
            var locator = body ? body.GetComponent<ModelLocator>() : null;
            if (locator && locator.modelTransform)
            {
                foreach (var r in locator.modelTransform.GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                    if (r.enabled && !r.forceRenderingOff) living++;
                }
            }
            Log.Debug(string.Format("[Salvager] scrap drone model on {0}: up.y {1:0.00}, ",
                body ? body.name : "?", transform.up.y) +
                string.Format("forward vs model base {0:0.00}, ",
                locator && locator.modelBaseTransform ? Vector3.Dot(transform.forward, locator.modelBaseTransform.forward) : 0f) +
                string.Format("scale {0:0.00}, vanilla renderers still on {1}",
                transform.lossyScale.x, living));
        }

        private void Update()
        {
            if (rotors == null) return;
            float step = degreesPerSecond * Time.deltaTime;
            for (int i = 0; i < rotors.Length; i++)
                if (rotors[i]) rotors[i].Rotate(0f, (i % 2 == 0 ? step : -step), 0f, Space.Self);
        }
    }
}
