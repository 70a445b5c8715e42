/*
 * Loads a binary model pack once per process and turns it into Unity objects attached to a
 * commando body. Build creates pivot transforms, one mesh per module and point lights, and leaves
 * all of them inactive. Ordinary modules become skinned meshes that share the commando's bones and
 * bind poses; modules naming a pivot become rigid meshes under that pivot. After Build, Refresh
 * decides which parts and lights match the current tier, choices, overdrive and skin,
 * SetLightsVisible applies the light flags and Pose turns animated pivots. ApplyPalette swaps in
 * palette-tinted materials from a static cache shared by every instance, and DestroyMeshes
 * releases the generated meshes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace SalvagerMod.Art
{
    // The imported concept model, built from the model pack. Ordinary
    // modules are rebound onto the commando rig's bones as skinned meshes;
    // detached modules are rigid and parented under named pivots.
    internal sealed class ConceptModel
    {
        public const string FileName = "SalvagerModel.smp";
        public const string HandoffFileName = "SalvagerModel_Handoff.smp";
        /// <summary>
        /// Null until EnsureLoaded succeeds; Build, Materials and ApplyPalette read it without
        /// checking, so they require a successful load first.
        /// </summary>
        public static ModelPack Pack { get; private set; }
        public static string LoadedFile { get; private set; }
        /// <summary>
        /// Set only when loading fails, in the form "path: ExceptionType: message".
        /// </summary>
        public static string LoadError { get; private set; }

        // Material cache: tinted per-skin-palette copies are created once and
        // shared across every Commando body.
        private static readonly Dictionary<string, Material[]> materials =
            new Dictionary<string, Material[]>();
        private static Shader hgStandard;
        /// <summary>
        /// Makes loading one-shot: a failed load is not retried.
        /// </summary>
        private static bool loadAttempted;

        /// <summary>
        /// Counts pivots, detached modules and lights that were skipped because their bone or
        /// parent pivot could not be resolved.
        /// </summary>
        public int missingBones;
        /// <summary>
        /// Sum of the vertex counts of every part that Build created.
        /// </summary>
        public int vertexTotal;

        /// <summary>
        /// Only the first call reads a file; later calls ignore fileName and report whether that
        /// first load produced a pack. The file is looked for next to the plugin assembly. Any
        /// exception, from a missing file to an InvalidDataException thrown by ModelPack.Read, is
        /// caught and logged, and Pack is left null.
        /// </summary>
        public static bool EnsureLoaded(string fileName = FileName)
        {
            if (loadAttempted) return Pack != null;
            loadAttempted = true;
            LoadedFile = fileName;

            string path = null;
            try
            {
                path = Path.Combine(Path.GetDirectoryName(SalvagerPlugin.instance.Info.Location), fileName);
                Pack = ModelPack.Read(File.ReadAllBytes(path));
                Log.Info("[Salvager] model pack loaded: " + Pack.Modules.Length + " modules, "
                         + Pack.Materials.Length + " materials, " + Pack.Pivots.Length + " pivots, "
                         + Pack.Sockets.Length + " sockets (" + path + ")");
                return true;
            }
            catch (Exception e)
            {
                LoadError = (path ?? fileName) + ": " + e.GetType().Name + ": " + e.Message;
                Log.Error("[Salvager] model pack not loaded, falling back to the blockout: " + LoadError);
                Pack = null;
                return false;
            }
        }

        /// <summary>
        /// Returns one material per pack material, in pack order, so a module's Material index
        /// selects its entry directly. Sets are cached by palette id, with the empty key for no
        /// palette, so each id builds its set only once and palettes with equal ids share it.
        /// </summary>
        private static Material[] Materials(SkinPalette palette)
        {
            string key = palette == null ? "" : palette.id;
            if (materials.TryGetValue(key, out var cached)) return cached;
            // The HGStandard shader is loaded synchronously when the first set is built and reused
            // afterwards.
            if (!hgStandard)
                hgStandard = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();

            var created = new Material[Pack.Materials.Length];
            for (int i = 0; i < created.Length; i++)
            {
                var pm = Pack.Materials[i];
                // The palette may override the pack material's values; mr holds the values that
                // are written to the material.
                var mr = SkinPalettes.Resolve(pm, palette);
                var m = new Material(hgStandard);
                // Example: pack key "hull" with palette id "red" gives "matSalvagerR27_hull_red";
                // with no palette the name is "matSalvagerR27_hull".
                m.name = "matSalvagerR27_" + pm.Key + (key.Length > 0 ? "_" + key : "");
                m.SetColor("_Color", new Color(mr.Color[0], mr.Color[1], mr.Color[2], 1.0f));
                m.SetFloat("_Smoothness", mr.Smoothness);
                m.SetFloat("_SpecularStrength", mr.SpecularStrength);
                m.SetFloat("_SpecularExponent", mr.SpecularExponent);
                // Emission is set only for materials with positive power; other materials keep the
                // shader's default emission.
                if (mr.EmPower > 0.0f)
                {
                    m.SetColor("_EmColor", new Color(mr.Emission[0], mr.Emission[1], mr.Emission[2], 1.0f));
                    m.SetFloat("_EmPower", mr.EmPower);
                }
                if (mr.VertexColors)
                {
                    // HGStandard multiplies _Color by the mesh's vertex colors
                    // when _ColorsOn is set.
                    m.SetFloat("_ColorsOn", 1.0f);
                    m.EnableKeyword("USE_VERTEX_COLORS");
                }
                // A _Cull value of 0 turns face culling off, so both sides are drawn.
                if (pm.DoubleSided) m.SetFloat("_Cull", 0.0f);
                created[i] = m;
            }
            materials[key] = created;
            return created;
        }

        public SkinPalette Palette { get; private set; }

        /// <summary>
        /// Recolours an existing model without rebuilding it: each part gets the palette's material
        /// for its pack material index, and each light gets a new colour. Destroyed renderers and
        /// lights are skipped.
        /// </summary>
        public void ApplyPalette(SkinPalette palette)
        {
            Palette = palette;
            // This local set shadows the static cache field of the same name.
            var materials = Materials(palette);
            foreach (var part in parts)
                if (part.renderer) part.renderer.sharedMaterial = materials[part.data.Material];
            foreach (var ls in lights)
                if (ls.light)
                {
                    var c = SkinPalettes.LightColor(ls.data.Color, Pack.Materials, palette);
                    ls.light.color = new Color(c[0], c[1], c[2]);
                }
        }

        /// <summary>
        /// One generated mesh object per pack module. shown mirrors the last SetActive state, so
        /// Refresh toggles a part only when its visibility changes.
        /// </summary>
        public sealed class Part
        {
            public PackModule data;
            public GameObject go;
            public Renderer renderer;
            public Mesh mesh;
            public bool shown;
        }

        /// <summary>
        /// A pivot's transform together with its rest rotation and the rotation Pose blends toward;
        /// Pose writes rest multiplied by a partial stow.
        /// </summary>
        public sealed class PivotState
        {
            public PackPivot data;
            public Transform t;
            public Quaternion rest;
            public Quaternion stow;
        }

        /// <summary>
        /// shown holds whether the light's condition matched at the last Refresh; the Light
        /// component itself is enabled only by SetLightsVisible.
        /// </summary>
        public sealed class LightState
        {
            public PackLight data;
            public Light light;
            public bool shown;
        }

        public readonly List<Part> parts = new List<Part>();
        public readonly List<PivotState> pivots = new List<PivotState>();
        public readonly List<LightState> lights = new List<LightState>();
        // Pack bones this rig lacks that still carry weight; their vertices
        // follow the chest instead.
        public string unknownBones = "";

        /// <summary>
        /// Creates the model for one commando body. modelToBone resolves a pack bone name to a
        /// transform and a matrix from pack space into that bone's local space; null means the bone
        /// is absent. Root pivots get a local scale of 1/bindposeScale. All parts start inactive
        /// and all lights disabled, so Refresh and SetLightsVisible must run before anything shows.
        /// </summary>
        public static ConceptModel Build(Transform model, SkinnedMeshRenderer commando, int layer,
                                         float bindposeScale,
                                         Func<string, ValueTuple<Transform, Matrix4x4>?> modelToBone,
                                         SkinPalette palette = null)
        {
            var cm = new ConceptModel { Palette = palette };
            var materials = Materials(palette);
            var bones = commando.bones;
            var boneByName = new Dictionary<string, int>();
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] && !boneByName.ContainsKey(bones[i].name)) boneByName[bones[i].name] = i;

            // Map the pack's bones onto this rig by name, falling back to its
            // chest for any bone the rig doesn't have.
            var boneIndex = new int[Pack.Bones.Length];
            var missingBone = new bool[Pack.Bones.Length];
            var usedBone = new bool[Pack.Bones.Length];
            for (int i = 0; i < boneIndex.Length; i++)
            {
                if (boneByName.TryGetValue(Pack.Bones[i], out int bi)) boneIndex[i] = bi;
                else
                {
                    // If there is no "chest" bone either, index 0 is used.
                    boneIndex[i] = boneByName.TryGetValue("chest", out int ci) ? ci : 0;
                    missingBone[i] = true;
                }
            }
            var bindposes = commando.sharedMesh.bindposes;

            // Model-local space -> animated commando local space.
            var toBody = model.worldToLocalMatrix * commando.transform.localToWorldMatrix;
            // fromBody maps pack vertices, which are stored in model space, into the commando
            // renderer's local space; that is the space the borrowed bind poses expect.
            var fromBody = toBody.inverse;
            // The commando's bounds, enlarged so the added geometry isn't culled.
            var bounds = commando.localBounds;
            // Example: extents (0.4, 0.9, 0.4) become (1.62, 2.48, 1.62).
            bounds.extents = Vector3.Scale(bounds.extents, new Vector3(2.8f, 2.2f, 2.8f)) + Vector3.one * 0.5f;

            var pivotT = new Dictionary<string, Transform>();
            // Pivots are built in pack order. A parent is found only if it appeared earlier;
            // otherwise the pivot is attached to its own bone as a root.
            foreach (var pv in Pack.Pivots)
            {
                var p = new Vector3(pv.Pos[0], pv.Pos[1], pv.Pos[2]);
                var t = new GameObject("SalvagerModel_Pivot_" + pv.Id).transform;
                t.gameObject.layer = layer;
                Quaternion rest;
                if (!string.IsNullOrEmpty(pv.Parent) && pivotT.TryGetValue(pv.Parent, out var parent))
                {
                    var parentPack = Pack.PivotById(pv.Parent);
                    t.SetParent(parent, false);
                    // A child pivot inherits its parent's orientation and scale, so its local
                    // position is just the difference of the two pack positions: (0,1,0) under a
                    // parent at (0,0.5,0) gives (0,0.5,0).
                    t.localPosition = p - new Vector3(parentPack.Pos[0], parentPack.Pos[1], parentPack.Pos[2]);
                    rest = Quaternion.identity;
                    t.localScale = Vector3.one;
                }
                else
                {
                    var bone = modelToBone(pv.Bone);
                    // A root pivot whose bone cannot be resolved is dropped and counted; detached
                    // modules under it are then skipped as well.
                    if (!bone.HasValue) { cm.missingBones++; UnityEngine.Object.Destroy(t.gameObject); continue; }
                    t.SetParent(bone.Value.Item1, false);
                    t.localPosition = bone.Value.Item2.MultiplyPoint3x4(p);
                    rest = RotationOf(bone.Value.Item2);
                    // Example: bindposeScale 0.01 gives a local scale of 100. The 0.0001 floor
                    // turns zero or negative input into a scale of 10000 instead of a division by
                    // zero.
                    t.localScale = Vector3.one / Mathf.Max(0.0001f, bindposeScale);
                }
                t.localRotation = rest;
                pivotT[pv.Id] = t;
                cm.pivots.Add(new PivotState
                {
                    data = pv, t = t, rest = rest,
                    stow = new Quaternion(pv.Stow[0], pv.Stow[1], pv.Stow[2], pv.Stow[3])
                });
            }

            for (int si = 0; si < Pack.Modules.Length; si++)
            {
                var pm = Pack.Modules[si];
                int n = pm.VertexCount;
                // Detached modules are authored in their pivot's local space,
                // so their vertices need no transform into body space. The
                // ordinary modules are rebound onto the body's bones.
                bool detached = !string.IsNullOrEmpty(pm.Pivot);
                var pos = new Vector3[n];
                var nrm = new Vector3[n];
                var col = new Color32[n];
                for (int i = 0; i < n; i++)
                {
                    var sp = new Vector3(pm.Positions[3 * i], pm.Positions[3 * i + 1], pm.Positions[3 * i + 2]);
                    var sn = new Vector3(pm.Normals[3 * i], pm.Normals[3 * i + 1], pm.Normals[3 * i + 2]);
                    pos[i] = detached ? sp : fromBody.MultiplyPoint3x4(sp);
                    // Normals are renormalized after the transform because fromBody may carry
                    // scale.
                    nrm[i] = detached ? sn : fromBody.MultiplyVector(sn).normalized;
                    col[i] = new Color32(pm.Colors[4 * i], pm.Colors[4 * i + 1], pm.Colors[4 * i + 2], pm.Colors[4 * i + 3]);
                }

                var mesh = new Mesh { name = "SalvagerR27_" + pm.Id };
                // Above 65000 vertices the mesh switches to 32-bit indices, since 16-bit indices
                // reach only 65535.
                if (n > 65000) mesh.indexFormat = IndexFormat.UInt32;
                mesh.vertices = pos;
                mesh.normals = nrm;
                mesh.colors32 = col;
                // All triangles go into a single submesh, which matches the single material each
                // renderer gets.
                mesh.SetTriangles(pm.Indices, 0);

                GameObject go;
                Renderer r;
                if (detached)
                {
                    // The mesh was already created, and the skipped module has no entry in parts for
                    // DestroyMeshes to release, so it is destroyed here.
                    if (!pivotT.TryGetValue(pm.Pivot, out var parent)) { cm.missingBones++; UnityEngine.Object.Destroy(mesh); continue; }
                    // Bounds are computed in the pivot's space; the rigid mesh then follows the
                    // pivot's transform.
                    mesh.RecalculateBounds();
                    go = new GameObject("SalvagerModel_" + pm.Id);
                    go.transform.SetParent(parent, false);
                    var mf = go.AddComponent<MeshFilter>();
                    mf.sharedMesh = mesh;
                    r = go.AddComponent<MeshRenderer>();
                }
                else
                {
                    // Up to two influences per vertex.
                    var bw = new BoneWeight[n];
                    for (int i = 0; i < n; i++)
                    {
                        // Example: a Weight0 of 192 gives 0.753 on bone a and 0.247 on bone b.
                        float w0 = pm.Weight0[i] / 255.0f;
                        int a = pm.BoneIndices[2 * i], b = pm.BoneIndices[2 * i + 1];
                        // Records missing pack bones that actually receive weight, for
                        // unknownBones: a when it has any weight, and b when it has some weight
                        // and differs from a.
                        if (missingBone[a] && pm.Weight0[i] > 0) usedBone[a] = true;
                        if (missingBone[b] && pm.Weight0[i] < 255 && b != a) usedBone[b] = true;
                        int ia = boneIndex[a], ib = boneIndex[b];
                        // A single influence is used when both pack bones map to the same rig
                        // bone, for instance two missing bones that both fall back to the chest,
                        // or when Weight0 is 255, the only byte value with w0 at or above 0.999.
                        if (ia == ib || w0 >= 0.999f) bw[i] = new BoneWeight { boneIndex0 = ia, weight0 = 1.0f };
                        else bw[i] = new BoneWeight { boneIndex0 = ia, weight0 = w0, boneIndex1 = ib, weight1 = 1.0f - w0 };
                    }
                    mesh.boneWeights = bw;
                    // Sharing the commando's bind poses and bone array keeps the rig indices
                    // valid, because boneIndex values index commando.bones.
                    mesh.bindposes = bindposes;
                    mesh.RecalculateBounds();

                    go = new GameObject("SalvagerModel_" + pm.Id);
                    // The new object copies the commando renderer's local placement under the same
                    // parent, so its local space is the one fromBody targeted.
                    go.transform.SetParent(commando.transform.parent, false);
                    go.transform.localPosition = commando.transform.localPosition;
                    go.transform.localRotation = commando.transform.localRotation;
                    go.transform.localScale = commando.transform.localScale;

                    var smr = go.AddComponent<SkinnedMeshRenderer>();
                    smr.sharedMesh = mesh;
                    smr.bones = bones;
                    smr.rootBone = commando.rootBone;
                    // Bone2 matches the two influences written above.
                    smr.quality = SkinQuality.Bone2;
                    smr.updateWhenOffscreen = false;
                    // With updateWhenOffscreen off, these bounds stay as set, so the enlarged
                    // commando bounds decide culling.
                    smr.localBounds = bounds;
                    r = smr;
                }
                go.layer = layer;
                var pmat = Pack.Materials[pm.Material];
                r.sharedMaterial = materials[pm.Material];
                // Shadow casting follows the pack material; every part receives shadows.
                r.shadowCastingMode = pmat.CastShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
                r.receiveShadows = true;
                // Parts start hidden, matching the default false of shown, until Refresh activates
                // them.
                go.SetActive(false);

                cm.vertexTotal += n;
                cm.parts.Add(new Part { data = pm, go = go, renderer = r, mesh = mesh });
            }

            // Builds the list in pack bone order; for example, two used missing bones named x and
            // y give "x,y".
            for (int i = 0; i < usedBone.Length; i++)
                if (usedBone[i]) cm.unknownBones += (cm.unknownBones.Length > 0 ? "," : "") + Pack.Bones[i];

            // Point lights, disabled until SetLightsVisible turns them on.
            foreach (var pl in Pack.Lights)
            {
                // Lights use the same bone lookup as root pivots, and their pack positions pass
                // through the bone matrix into bone-local space.
                var bone = modelToBone(pl.Bone);
                if (!bone.HasValue) { cm.missingBones++; continue; }
                var go = new GameObject("SalvagerModel_Light_" + pl.Id);
                go.layer = layer;
                go.transform.SetParent(bone.Value.Item1, false);
                go.transform.localPosition = bone.Value.Item2.MultiplyPoint3x4(new Vector3(pl.Pos[0], pl.Pos[1], pl.Pos[2]));
                var lc = SkinPalettes.LightColor(pl.Color, Pack.Materials, palette);
                cm.lights.Add(new LightState { data = pl, light = AddLight(go, new Color(lc[0], lc[1], lc[2]), pl.Intensity, pl.Range) });
            }
            return cm;
        }

        // A point light without shadows on go, disabled until it is shown.
        internal static Light AddLight(GameObject go, Color color, float intensity, float range)
        {
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.shadows = LightShadows.None;
            light.color = color;
            light.intensity = intensity;
            light.range = range;
            light.enabled = false;
            return light;
        }

        // Returns the number of visible parts.
        public int Refresh(int tier, int[] choices, bool overdrive, int skin = 0)
        {
            int count = 0;
            foreach (var p in parts)
            {
                bool visible = RobotBlockoutModel.IsVisible(in p.data.Cond, tier, choices, overdrive, true)
                               && ModelPack.SkinMatches(p.data.SkinMask, skin);
                if (visible) count++;
                if (visible != p.shown)
                {
                    p.shown = visible;
                    // A destroyed GameObject is skipped, but its shown flag is still updated.
                    if (p.go) p.go.SetActive(visible);
                }
            }
            foreach (var l in lights)
                l.shown = RobotBlockoutModel.IsVisible(in l.data.Cond, tier, choices, overdrive, true)
                          && ModelPack.SkinMatches(l.data.SkinMask, skin);
            return count;
        }

        /// <summary>
        /// Destroys only the generated meshes; GameObjects and the cached shared materials are left
        /// alone. Clearing the reference makes a repeated call do nothing for parts already
        /// handled.
        /// </summary>
        public void DestroyMeshes()
        {
            foreach (var p in parts)
            {
                if (p.mesh) UnityEngine.Object.Destroy(p.mesh);
                p.mesh = null;
            }
        }

        // Enables each light whose condition currently holds, while visible.
        public void SetLightsVisible(bool visible)
        {
            foreach (var l in lights)
                if (l.light) l.light.enabled = visible && l.shown;
        }

        // Rotates every pivot whose animation name starts with anim from its
        // rest rotation toward its stowed rotation.
        public void Pose(string anim, float stow)
        {
            // stow is clamped to 0..1: 0 restores rest, 1 gives rest * stow, and 0.5 turns the
            // pivot halfway along the slerp. Matching is a prefix test, so an empty anim matches
            // every pivot whose Anim is non-null.
            foreach (var s in pivots)
                if (s.t && s.data.Anim != null && s.data.Anim.StartsWith(anim))
                    s.t.localRotation = s.rest * Quaternion.Slerp(Quaternion.identity, s.stow, Mathf.Clamp01(stow));
        }

        /// <summary>
        /// Builds a rotation from the matrix's third column as forward and its second column as up.
        /// LookRotation normalizes both, so uniform scale in the matrix does not change the result;
        /// a near-zero column gives identity.
        /// </summary>
        public static Quaternion RotationOf(Matrix4x4 m)
        {
            Vector3 forward = m.GetColumn(2), up = m.GetColumn(1);
            if (forward.sqrMagnitude < 1e-8f || up.sqrMagnitude < 1e-8f) return Quaternion.identity;
            return Quaternion.LookRotation(forward, up);
        }
    }
}
