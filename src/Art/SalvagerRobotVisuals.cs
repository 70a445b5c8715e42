using System;
using System.Collections.Generic;
using System.Text;
using RoR2;
using SalvagerMod.Combat;
using SalvagerMod.Network;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Rendering;

namespace SalvagerMod.Art
{
    // The Salvager's robot on the body and on the character-select display. Built once onto the
    // borrowed Commando model, from the model pack (ConceptModel) or from the primitive blockout; it
    // shows the parts of the installed tier, choices and Overdrive, wears the skin's palette, moves
    // the muzzles onto the robot's weapons and turns the shoulder turrets. Cosmetic and local.
    public sealed class SalvagerRobotVisuals : MonoBehaviour
    {
        /// <summary>Every enabled instance; none while Debug.PlaceholderHardware is off.</summary>
        public static readonly List<SalvagerRobotVisuals> instances = new List<SalvagerRobotVisuals>();

        /// <summary>
        /// A developer override shared by every Salvager (salvager_preview_skin, the photo tour).
        /// While active, tier, choices, overdrive and hideModel replace the body's own; skinIndex and
        /// stabiliserStow apply whenever they are not negative.
        /// </summary>
        public static class Preview
        {
            public static int skinIndex = -1;
            public static bool active;
            public static bool hideModel;
            public static int tier;
            // Indexed by tier like the networker's choices; slot 0 is unused. Callers write into it.
            public static readonly int[] choices = { -1, -1, -1, -1, -1 };
            public static bool overdrive;
            public static float stabiliserStow = -1f;
        }

        // Pack pivots whose animation name starts with this are the Overdrive stabiliser legs.
        private const string StabiliserAnim = "Stabiliser";
        // Seconds the legs take to fold or plant fully.
        private const float StowSeconds = 0.25f;
        // The blockout's Shredder rotor at full spin, the Siege slide's kick and return, the Arc core's swell after a
        // shot (twice that after an Overdrive one) and its settling time, and the glow parts' lights.
        private const float RotorDegreesPerSecond = 1500f, SlideKick = 0.06f, SlideReturnSeconds = 0.3f;
        private const float CorePulse = 0.25f, CorePulseSeconds = 0.35f, GlowIntensity = 1.5f, GlowRange = 1.5f;

        private CharacterBody body;
        private SalvagerEvolutionNetworker net;
        private SalvagerWeaponFx fx;
        private ModelSkinController skinController;
        private Transform model;
        private SkinnedMeshRenderer rig;
        private Matrix4x4[] bindposes;
        private Matrix4x4 modelToRig;
        private bool built, robotBlockout;
        private string source = "not built yet (no model transform)";
        private int unrigged;

        private ConceptModel concept;
        private ShoulderAnimator shoulders;
        private readonly List<Piece> pieces = new List<Piece>();
        private readonly List<Moving> moving = new List<Moving>();
        private float rotorAngle;
        private readonly List<Renderer> vanilla = new List<Renderer>();
        private readonly Dictionary<string, Transform> muzzles = new Dictionary<string, Transform>();
        private Posed chest, head, gunArm;
        private float stow;

        // The state to show, and the one last shown; any difference refreshes the parts.
        private int tier, skin;
        private bool overdrive, hidden;
        private readonly int[] choices = { -1, -1, -1, -1, -1 };
        private int shownTier = -1, shownSkin = -1, appliedSkin = -1;
        private bool shownOverdrive, shownHidden, dirty;
        private readonly int[] shownChoices = { -1, -1, -1, -1, -1 };
        private int shownParts;

        private sealed class Piece
        {
            public BlockoutPart data;
            public GameObject go;
            public Renderer renderer;
            public Light light;
            public bool shown;
        }

        // A blockout pivot or part that its animation moves from the pose it was built in.
        private sealed class Moving
        {
            public BlockoutAnim anim;
            public Transform t;
            public Vector3 pos, size;
            public Quaternion rot;
        }

        // A bone leaned on top of the animation.
        private sealed class Posed
        {
            public Transform t;
            public Quaternion animated, written;
        }

        /// <summary>The robot's model: the body's model transform, or the display's own model.</summary>
        public Transform ModelTransform
        {
            get
            {
                if (!model) model = FindModel();
                return model;
            }
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            net = GetComponent<SalvagerEvolutionNetworker>();
            fx = GetComponent<SalvagerWeaponFx>();
            skinController = GetComponentInChildren<ModelSkinController>(true);
            // Off: the plain Commando placeholder, no parts at all and no entry in instances.
            if (!SalvagerConfig.PlaceholderHardware.Value) enabled = false;
        }

        private void OnEnable() => instances.Add(this);

        private void OnDisable() => instances.Remove(this);

        private void OnDestroy()
        {
            instances.Remove(this);
            // The pack's meshes are made per build and are not in the hierarchy.
            if (concept != null) concept.DestroyMeshes();
        }

        // After the animation, so the posture and the turrets sit on top of it.
        private void LateUpdate()
        {
            if (!built && !TryBuild()) return;
            ReadState();
            if (dirty || Changed()) Refresh();
            if (concept != null) Animate();
            else AnimateBlockout();
        }

        private Transform FindModel()
        {
            var locator = GetComponent<ModelLocator>();
            // A body: null until its model exists.
            if (locator) return locator.modelTransform;
            // The display carries its model below it.
            var cm = GetComponentInChildren<CharacterModel>(true);
            return cm ? cm.transform : transform;
        }

        private bool TryBuild()
        {
            model = FindModel();
            if (!model) return false;
            built = true;
            dirty = true;

            // Read before anything is added, so only Commando's own renderers are collected. The rig is
            // its body mesh, or the first skinned mesh with a rig.
            foreach (var r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (!r.sharedMesh || (rig && r.name != "CommandoMesh")) continue;
                rig = r;
                if (r.name == "CommandoMesh") break;
            }
            foreach (var r in model.GetComponentsInChildren<Renderer>(true))
                if (!(r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)) vanilla.Add(r);
            if (rig)
            {
                bindposes = rig.sharedMesh.bindposes;
                // Model space into the Commando mesh's space, where the bindposes start.
                modelToRig = (model.worldToLocalMatrix * rig.transform.localToWorldMatrix).inverse;
            }
            chest = Posable("chest");
            head = Posable("head");
            gunArm = Posable("upper_arm.r");

            // Cosmetic and local: read once, at the build.
            robotBlockout = SalvagerConfig.RobotBlockout.Value;
            string wanted = SalvagerConfig.ModelSource.Value;
            string file = wanted == "Blockout" ? null : wanted == "ConceptModel" ? ConceptModel.FileName : ConceptModel.HandoffFileName;
            string why;
            if (file == null) why = "ModelSource = Blockout";
            else if (!robotBlockout) why = "RobotBlockout = false: the vanilla model with the evolution hardware";
            else if (!rig) why = "no skinned Commando mesh to bind the pack to";
            else if (!ConceptModel.EnsureLoaded(file)) why = "pack not loaded: " + ConceptModel.LoadError;
            else why = BuildConcept();
            if (concept == null) BuildBlockout(why);

            var locator = model.GetComponent<ChildLocator>();
            if (locator) RegisterMuzzles(locator);
            Log.Info("[Salvager] robot visuals on '" + name + "': " + source);
            return true;
        }

        private string BuildConcept()
        {
            try
            {
                var c = Bone("chest");
                concept = ConceptModel.Build(model, rig, model.gameObject.layer, c.HasValue ? BoneScale(c.Value.Item2) : 1f, Bone);
                shoulders = new ShoulderAnimator(concept);
                source = "concept model from " + ConceptModel.LoadedFile;
                return null;
            }
            catch (Exception e)
            {
                // Bad pack data leaves the blockout; whatever was half built stays hidden.
                concept = null;
                shoulders = null;
                Log.Error("[Salvager] concept model build failed: " + e);
                return "pack build failed: " + e.GetType().Name + ": " + e.Message;
            }
        }

        private void BuildBlockout(string why)
        {
            if (!PlaceholderMaterials.Ensure())
            {
                source = "nothing: no placeholder materials (" + why + ")";
                return;
            }
            source = "blockout (" + why + ")";
            int layer = model.gameObject.layer;
            var pivots = new Dictionary<string, BlockoutPivot>();
            var pivotT = new Dictionary<string, Transform>();
            foreach (var pv in RobotBlockoutData.Pivots)
            {
                var t = new GameObject("SalvagerRobot_Pivot_" + pv.id).transform;
                t.gameObject.layer = layer;
                if (!Attach(t, pv.bone, new Vector3(pv.px, pv.py, pv.pz), new Quaternion(pv.qx, pv.qy, pv.qz, pv.qw), Vector3.one)) unrigged++;
                pivots[pv.id] = pv;
                pivotT[pv.id] = t;
                if (pv.anim != BlockoutAnim.None) moving.Add(new Moving { anim = pv.anim, t = t, pos = t.localPosition, rot = t.localRotation });
            }
            foreach (var p in RobotBlockoutData.Parts)
            {
                var go = Make(p);
                var pos = new Vector3(p.px, p.py, p.pz);
                var rot = new Quaternion(p.qx, p.qy, p.qz, p.qw);
                RobotBlockoutModel.PrimitiveScale(p.shape, p.sx, p.sy, p.sz, out float x, out float y, out float z);
                if (p.pivot != null && pivotT.TryGetValue(p.pivot, out var parent))
                {
                    // Parts are authored in model space; under a pivot they sit relative to its pose.
                    var pv = pivots[p.pivot];
                    var inv = Quaternion.Inverse(new Quaternion(pv.qx, pv.qy, pv.qz, pv.qw));
                    go.transform.SetParent(parent, false);
                    go.transform.localPosition = inv * (pos - new Vector3(pv.px, pv.py, pv.pz));
                    go.transform.localRotation = inv * rot;
                    go.transform.localScale = new Vector3(x, y, z);
                }
                else if (!Attach(go.transform, p.bone, pos, rot, new Vector3(x, y, z))) unrigged++;
                go.layer = layer;
                var r = go.GetComponent<Renderer>();
                if (RobotBlockoutModel.IsGlow(p.mat)) r.shadowCastingMode = ShadowCastingMode.Off;
                if (p.anim == BlockoutAnim.ArcCore) moving.Add(new Moving { anim = p.anim, t = go.transform, size = go.transform.localScale });
                // A light in the part's glow colour, which Refresh turns on with the part.
                var light = p.anim == BlockoutAnim.GlowLight ? ConceptModel.AddLight(go, r.sharedMaterial.GetColor("_EmColor"), GlowIntensity, GlowRange) : null;
                // Parts start hidden; Refresh shows those whose conditions hold.
                go.SetActive(false);
                pieces.Add(new Piece { data = p, go = go, renderer = r, light = light });
            }
        }

        private static GameObject Make(BlockoutPart p)
        {
            string n = "SalvagerRobot_" + p.id;
            var mat = PlaceholderMaterials.For(p.mat);
            switch (p.shape)
            {
                case BlockoutShape.Cube: return PlaceholderMaterials.Primitive(PrimitiveType.Cube, n, mat);
                case BlockoutShape.Cylinder: return PlaceholderMaterials.Primitive(PrimitiveType.Cylinder, n, mat);
                case BlockoutShape.Sphere: return PlaceholderMaterials.Primitive(PrimitiveType.Sphere, n, mat);
            }
            var go = new GameObject(n);
            go.AddComponent<MeshFilter>().sharedMesh = RobotMeshes.Get(p.shape, p.shapeParam);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        // Commando's own muzzles give way to points on the robot's weapons, placed per core by Refresh.
        private void RegisterMuzzles(ChildLocator locator)
        {
            var names = new List<string>();
            if (concept != null) foreach (var s in ConceptModel.Pack.Sockets) names.Add(s.Child);
            else if (pieces.Count > 0) foreach (var m in RobotBlockoutData.Muzzles) names.Add(m.childName);
            foreach (var n in names)
            {
                if (muzzles.ContainsKey(n)) continue;
                var t = new GameObject("SalvagerRobot_" + n).transform;
                t.SetParent(model, false);
                muzzles[n] = t;
                int i = locator.FindChildIndex(n);
                if (i >= 0) locator.transformPairs[i].transform = t;
                else
                {
                    var pairs = locator.transformPairs;
                    Array.Resize(ref pairs, pairs.Length + 1);
                    pairs[pairs.Length - 1] = new ChildLocator.NameTransformPair { name = n, transform = t };
                    locator.transformPairs = pairs;
                }
            }
        }

        private void PlaceMuzzles(int core)
        {
            foreach (var kv in muzzles)
            {
                if (concept != null)
                {
                    var s = ConceptModel.Pack.SocketFor(kv.Key, core);
                    if (s == null) continue;
                    Attach(kv.Value, s.Bone, new Vector3(s.Pos[0], s.Pos[1], s.Pos[2]), new Quaternion(s.Rot[0], s.Rot[1], s.Rot[2], s.Rot[3]), Vector3.one);
                }
                else
                {
                    var m = RobotBlockoutModel.MuzzleFor(RobotBlockoutData.Muzzles, kv.Key, core);
                    if (m == null) continue;
                    Attach(kv.Value, m.bone, new Vector3(m.px, m.py, m.pz), new Quaternion(m.qx, m.qy, m.qz, m.qw), Vector3.one);
                }
            }
        }

        // The rig bone of that name, with the matrix from model space into its local space; null without it.
        private ValueTuple<Transform, Matrix4x4>? Bone(string boneName)
        {
            if (!rig || string.IsNullOrEmpty(boneName)) return null;
            var bones = rig.bones;
            for (int i = 0; i < bones.Length && i < bindposes.Length; i++)
                if (bones[i] && bones[i].name == boneName) return (bones[i], bindposes[i] * modelToRig);
            return null;
        }

        // The bone's scale relative to the model, which its children cancel to keep their authored size.
        private static float BoneScale(Matrix4x4 modelToBone) =>
            1f / Mathf.Max(0.0001f, ((Vector3)modelToBone.GetColumn(0)).magnitude);

        // Hangs t on the bone at a model-space pose and size; without the bone, on the model itself (false).
        private bool Attach(Transform t, string boneName, Vector3 pos, Quaternion rot, Vector3 size)
        {
            var b = Bone(boneName);
            var m = b.HasValue ? b.Value.Item2 : Matrix4x4.identity;
            t.SetParent(b.HasValue ? b.Value.Item1 : model, false);
            t.localPosition = m.MultiplyPoint3x4(pos);
            t.localRotation = ConceptModel.RotationOf(m) * rot;
            t.localScale = size / BoneScale(m);
            return b.HasValue;
        }

        private Posed Posable(string boneName)
        {
            var b = Bone(boneName);
            return b.HasValue ? new Posed { t = b.Value.Item1 } : null;
        }

        private void ReadState()
        {
            if (Preview.active)
            {
                tier = Mathf.Clamp(Preview.tier, 0, 4);
                for (int t = 1; t <= 4; t++) choices[t] = Preview.choices[t];
                overdrive = Preview.overdrive;
                hidden = Preview.hideModel;
            }
            else
            {
                tier = net ? net.reachedTier : 0;
                for (int t = 1; t <= 4; t++) choices[t] = net ? net.GetChoice(t) : -1;
                overdrive = SalvagerAbilities.Overdrive(body);
                hidden = false;
            }
            if (Preview.skinIndex >= 0) skin = Preview.skinIndex;
            else if (body) skin = (int)body.skinIndex;
            else skin = skinController ? Mathf.Max(0, skinController.currentSkinIndex) : 0;
        }

        private bool Changed()
        {
            if (tier != shownTier || overdrive != shownOverdrive || hidden != shownHidden || skin != shownSkin) return true;
            for (int t = 1; t <= 4; t++)
                if (choices[t] != shownChoices[t]) return true;
            return false;
        }

        private void Refresh()
        {
            dirty = false;
            shownTier = tier;
            shownOverdrive = overdrive;
            shownHidden = hidden;
            shownSkin = skin;
            Array.Copy(choices, shownChoices, choices.Length);

            shownParts = 0;
            if (concept != null)
            {
                if (skin != appliedSkin) concept.ApplyPalette(SalvagerSkins.ForIndex(skin));
                appliedSkin = skin;
                shownParts = concept.Refresh(tier, choices, overdrive, skin);
                foreach (var p in concept.parts)
                    if (p.renderer) p.renderer.forceRenderingOff = hidden;
                concept.SetLightsVisible(!hidden);
            }
            foreach (var p in pieces)
            {
                bool visible = RobotBlockoutModel.IsVisible(in p.data.cond, tier, choices, overdrive, robotBlockout);
                if (visible) shownParts++;
                if (visible != p.shown)
                {
                    p.shown = visible;
                    p.go.SetActive(visible);
                }
                p.renderer.forceRenderingOff = hidden;
                if (p.light) p.light.enabled = visible && !hidden;
            }
            bool hideVanilla = HidesVanilla;
            foreach (var r in vanilla)
                if (r) r.forceRenderingOff = hideVanilla;
            // The right-hand muzzle sits on the installed core's weapon.
            PlaceMuzzles(tier >= 1 ? choices[1] : -1);
        }

        // Commando's renderers go while a robot body replaces them, or while the preview hides the model.
        private bool HidesVanilla => hidden || concept != null || (pieces.Count > 0 && robotBlockout);

        private void Animate()
        {
            // Posture: the chest leans forward, the head tilts back up, the gun arm swings out.
            Vector3 right = model.right, forward = model.forward;
            Lean(chest, SalvagerConfig.PostureHunch.Value, right);
            Lean(head, -SalvagerConfig.PostureHeadUp.Value, right);
            Lean(gunArm, SalvagerConfig.PostureGunArmOut.Value, forward);

            if (Preview.stabiliserStow >= 0f) stow = Mathf.Clamp01(Preview.stabiliserStow);
            else stow = Mathf.MoveTowards(stow, AutoStow(), Time.deltaTime / StowSeconds);
            concept.Pose(StabiliserAnim, stow);

            if (shoulders != null) shoulders.Tick(net, body, tier, choices, overdrive, !hidden);
        }

        // The Shredder rotor turns about its barrels with their spin, the Siege slide kicks back along the barrel on
        // each shot, and the Arc core swells after each shot; all from what the weapon states record on the body.
        private void AnimateBlockout()
        {
            if (!fx) return;
            float now = Time.time;
            rotorAngle = Mathf.Repeat(rotorAngle + RotorDegreesPerSecond * fx.shredderSpin * Time.deltaTime, 360f);
            float slide = SlideKick * (1f - Mathf.Clamp01((now - fx.lastSiegeShotTime) / SlideReturnSeconds));
            float swell = CorePulse * (fx.lastArcOverdrive ? 2f : 1f) * (1f - Mathf.Clamp01((now - fx.lastArcShotTime) / CorePulseSeconds));
            foreach (var m in moving)
            {
                // The pivots' local z runs along the barrels, towards the muzzle.
                if (m.anim == BlockoutAnim.ShredderRotor) m.t.localRotation = m.rot * Quaternion.AngleAxis(rotorAngle, Vector3.forward);
                else if (m.anim == BlockoutAnim.SiegeSlide) m.t.localPosition = m.pos - m.rot * Vector3.forward * (slide * m.t.localScale.z);
                else if (m.anim == BlockoutAnim.ArcCore) m.t.localScale = m.size * (1f + swell);
            }
        }

        // Folded (1) while moving or airborne, planted (0) when still; always planted with auto-stow off.
        private float AutoStow()
        {
            var motor = body ? body.characterMotor : null;
            if (!SalvagerConfig.StabilisersAutoStow.Value || !motor) return 0f;
            var v = motor.velocity;
            v.y = 0f;
            return !motor.isGrounded || v.sqrMagnitude > 1f ? 1f : 0f;
        }

        private static void Lean(Posed p, float degrees, Vector3 axis)
        {
            if (p == null || !p.t) return;
            // The animator writes the bone every frame; a bone it left alone still holds last frame's lean.
            if (p.t.localRotation != p.written) p.animated = p.t.localRotation;
            p.t.localRotation = p.animated;
            p.t.rotation = Quaternion.AngleAxis(degrees, axis) * p.t.rotation;
            p.written = p.t.localRotation;
        }

        /// <summary>
        /// Whether the pack's concept model is active, with its shown modules and their vertices.
        /// </summary>
        public bool ActiveConcept(out int modules, out int vertices)
        {
            modules = 0;
            vertices = 0;
            if (concept == null) return false;
            foreach (var p in concept.parts)
            {
                if (!p.shown) continue;
                modules++;
                vertices += p.data.VertexCount;
            }
            return true;
        }

        /// <summary>What was built, what is shown and why, one item per line.</summary>
        public string Report(string why)
        {
            // Brought up to date first: a caller between frames (the photo tour's end, which has just left the
            // preview) would otherwise get the last frame's parts and state under the current preview flag.
            if (built)
            {
                ReadState();
                if (dirty || Changed()) Refresh();
            }
            var sb = new StringBuilder();
            sb.Append("[Salvager][Visuals] ").Append(why).Append(": '").Append(name).Append("' (")
              .Append(body ? "body" : "display").AppendLine(")");
            sb.AppendLine("  settings: ModelSource=" + SalvagerConfig.ModelSource.Value + ", RobotBlockout="
                          + SalvagerConfig.RobotBlockout.Value + ", PlaceholderHardware=" + SalvagerConfig.PlaceholderHardware.Value);
            sb.AppendLine("  source: " + source);
            if (!built) return sb.ToString().TrimEnd();
            if (concept != null)
            {
                ActiveConcept(out int modules, out int vertices);
                int lights = 0;
                foreach (var l in concept.lights) if (l.light && l.light.enabled) lights++;
                sb.AppendLine($"  modules: {modules}/{concept.parts.Count} shown, vertices {vertices}/{concept.vertexTotal}, lights {lights}/{concept.lights.Count} on, "
                              + $"pivots {concept.pivots.Count}, shoulder mounts {(shoulders != null ? shoulders.PivotsFound : 0)}, missing bones {concept.missingBones}"
                              + (concept.unknownBones.Length > 0 ? " (weighted to the chest: " + concept.unknownBones + ")" : ""));
            }
            else
            {
                sb.AppendLine($"  parts: {shownParts}/{pieces.Count} shown, {pieces.Count - shownParts} hidden, {unrigged} off the rig"
                              + (robotBlockout ? "" : ", chassis parts off"));
            }
            sb.AppendLine($"  state: tier {tier}, choices {choices[1]},{choices[2]},{choices[3]},{choices[4]}, overdrive {overdrive}"
                          + (Preview.active ? " (preview" + (hidden ? ", model hidden)" : ")") : " (" + (net ? "networker" : "no networker") + ")"));
            var palette = SalvagerSkins.ForIndex(skin);
            sb.AppendLine($"  skin {skin} {SalvagerSkins.NameOf(skin)}" + (Preview.skinIndex >= 0 ? " (preview)" : "")
                          + ", palette " + (concept == null ? "none (the blockout keeps its placeholder colours)" : palette != null ? palette.id : "the model's own colours"));
            sb.Append($"  vanilla renderers: {vanilla.Count} " + (HidesVanilla ? "hidden" : "shown") + "; muzzles:");
            if (muzzles.Count == 0) sb.Append(" Commando's own");
            foreach (var kv in muzzles)
                sb.Append(" " + kv.Key + "->" + (kv.Value.parent ? kv.Value.parent.name : "-"));
            return sb.ToString();
        }
    }
}
