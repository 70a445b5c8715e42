/*
 * Each test gets a fresh instance, so the constructor builds a bare character every time. It
 * writes a temporary config set to the blockout and makes a root object with a Commando-like mesh
 * child and a ChildLocator whose MuzzleRight points at a plain child transform. A test adds the
 * visuals component with Add, which steps one frame. It then calls Show, which writes the static
 * Preview fields and steps again, and reads the result back by part name through Shown, or from
 * the renderers, the locator and the component's report. Preview, the config entries and the loop
 * are all static, so Dispose puts them back before it deletes the temp directory, and the shared
 * collection keeps these tests from running alongside the config tests.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using SalvagerMod.Art;
using SalvagerMod.Survivors.Salvager;
using StandIn;
using UnityEngine;
using Xunit;
using Preview = SalvagerMod.Art.SalvagerRobotVisuals.Preview;

namespace SalvagerMod.Tests.Art
{
    // SalvagerRobotVisuals on a live object in the stand-in loop, building the blockout (ModelSource = Blockout) and
    // showing its parts by tier, choice and Overdrive as the debug preview forces them.
    [Collection("SalvagerConfig statics")]
    public class RobotVisualsTests : IDisposable
    {
        /// <summary>
        /// A new Guid names the directory for every test instance, so no two tests share a .cfg;
        /// Dispose deletes the directory with its contents.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "salvager-visuals-" + Guid.NewGuid().ToString("N"));
        private readonly GameObject go;
        private readonly Renderer commando;
        private readonly Transform commandoMuzzle;

        public RobotVisualsTests()
        {
            Directory.CreateDirectory(dir);
            LogOutput.ToConsole = false;
            Log.Init(new ManualLogSource("Salvager"));
            SalvagerConfig.Init(new ConfigFile(Path.Combine(dir, "com.zenlavex.salvager.cfg"), false));
            // This is set once Init has made the entry. Dispose writes HandoffPreview back, so the
            // next test that reuses the static entry starts from that value.
            SalvagerConfig.ModelSource.Value = "Blockout";
            Assets.Register("RoR2/Base/Shaders/HGStandard.shader", () => Shader.Find("HGStandard"));
            Loop.Reset();

            // No ModelLocator and no CharacterModel: the object is its own model, with no rig, so the parts hang on it.
            go = new GameObject("SalvagerTest");
            commando = new GameObject("CommandoMesh").AddComponent<MeshRenderer>();
            // With worldPositionStays false, the child keeps the local pose it was created with
            // under the root rather than having it recomputed from world space.
            commando.transform.SetParent(go.transform, false);
            commandoMuzzle = new GameObject("MuzzleRight").transform;
            commandoMuzzle.SetParent(go.transform, false);
            // The locator's only pair maps MuzzleRight to commandoMuzzle; the blockout test later
            // checks that, after a build, FindChild gives a different transform for that name.
            go.AddComponent<ChildLocator>().transformPairs = new[] { new ChildLocator.NameTransformPair { name = "MuzzleRight", transform = commandoMuzzle } };
        }

        public void Dispose()
        {
            // Preview's fields are static and outlive this instance, so they go back to off, tier
            // 0 and no choices; -1 is the same value Show uses for "none".
            Preview.active = Preview.hideModel = Preview.overdrive = false;
            Preview.tier = 0;
            Array.Fill(Preview.choices, -1);
            SalvagerConfig.ModelSource.Value = "HandoffPreview";
            // Two tests turn these entries off, and they are set back on so later tests that reuse
            // the static entries build the parts again.
            SalvagerConfig.RobotBlockout.Value = true;
            SalvagerConfig.PlaceholderHardware.Value = true;
            Loop.Reset();
            Directory.Delete(dir, true);
        }

        private SalvagerRobotVisuals Add()
        {
            var v = go.AddComponent<SalvagerRobotVisuals>();
            // The new component goes through one frame here, before any test forces a build
            // through Show.
            Loop.Step();
            return v;
        }

        // Forces a build through the preview and runs a frame.
        private static void Show(int tier, int core = -1, int mod = -1, int shoulder = -1, bool overdrive = false)
        {
            Preview.active = true;
            Preview.tier = tier;
            (Preview.choices[1], Preview.choices[2], Preview.choices[3]) = (core, mod, shoulder);
            Preview.overdrive = overdrive;
            Loop.Step();
        }

        /// <summary>
        /// This searches inactive children too, because hidden parts are inactive. Single throws
        /// when a part is missing or its name appears twice, which fails the test. activeSelf reads
        /// the part's own flag, whatever the state of its parents.
        /// </summary>
        private bool Shown(string id) =>
            go.GetComponentsInChildren<Transform>(true).Single(t => t.name == "SalvagerRobot_" + id).gameObject.activeSelf;

        [Fact]
        public void TierAndChoices_ShowTheirPartsAndHideTheOthers()
        {
            Add();
            Show(0);
            Assert.True(Shown("Furnace_Base"));                  // tier 0 only
            Assert.True(Shown("Weapon_Scrapcaster_Housing"));    // no core installed
            Assert.False(Shown("Head_EyeRim"));                  // from tier 1

            // The parts each choice shows bear out that core 0 is the Shredder and core 1 the
            // Siege; the Scrapcaster housing stands for no core.
            Show(1, core: 0);
            Assert.False(Shown("Furnace_Base"));
            Assert.True(Shown("Furnace_Retrofit"));
            Assert.True(Shown("Head_EyeRim"));
            Assert.True(Shown("Weapon_Shredder_Drum"));
            Assert.False(Shown("Weapon_Scrapcaster_Housing"));
            Assert.False(Shown("Weapon_Siege_Housing"));

            Show(1, core: 1);
            Assert.False(Shown("Weapon_Shredder_Drum"));
            Assert.True(Shown("Weapon_Siege_Housing"));

            // A choice counts only once its tier is reached.
            Show(2, core: 1, mod: 0, shoulder: 1);
            Assert.True(Shown("Mod_AcceleratedFeed_Drum"));
            // Shoulder 1 is already chosen at tier 2, but its pod stays hidden until tier 3.
            Assert.False(Shown("Shoulder_Missile_PodR"));
            Show(3, core: 1, mod: 0, shoulder: 1);
            Assert.True(Shown("Shoulder_Missile_PodR"));
        }

        [Fact]
        public void Overdrive_SwapsTheEyeAndAddsItsParts()
        {
            Add();
            Show(0);
            Assert.True(Shown("Head_MainEye"));
            Assert.False(Shown("Head_MainEyeOD"));
            Assert.False(Shown("Overdrive_SensorLensR"));

            Show(0, overdrive: true);
            Assert.False(Shown("Head_MainEye"));
            Assert.True(Shown("Head_MainEyeOD"));
            Assert.True(Shown("Overdrive_SensorLensR"));
            Assert.True(Shown("Head_Base"));                     // both states
        }

        [Fact]
        public void RobotBlockout_HidesCommandoAndMovesTheMuzzleToTheCore()
        {
            var v = Add();
            Show(0);
            // The Commando mesh is not removed; it is only kept from rendering once the blockout
            // is built.
            Assert.True(commando.forceRenderingOff);
            // After one Add, the static instances list holds exactly one entry.
            Assert.Single(SalvagerRobotVisuals.instances);
            var muzzle = go.GetComponent<ChildLocator>().FindChild("MuzzleRight");
            // The build gives MuzzleRight a new transform instead of moving the one the fixture
            // made.
            Assert.NotSame(commandoMuzzle, muzzle);
            // The comparison is to three decimals, so both sides round to 0.447 and a y that is
            // off by more than about 0.0005 fails.
            Assert.Equal(0.4471f, muzzle.localPosition.y, 3);   // the Scrapcaster's muzzle
            // Picking the Siege core moves the same muzzle transform found above to the Siege's
            // height.
            Show(1, core: 1);
            Assert.Equal(0.1636f, muzzle.localPosition.y, 3);   // the Siege's

            // This is set directly, not through Show, so the tier and choices stay as they were;
            // the next frame applies it.
            Preview.hideModel = true;
            Loop.Step();
            // Without true, GetComponentsInChildren lists only active renderers, so this checks
            // every one still visible, Commando's included.
            Assert.True(go.GetComponentsInChildren<Renderer>().All(r => r.forceRenderingOff));
            Assert.False(v.ActiveConcept(out _, out _));
            Assert.Contains("source: blockout (ModelSource = Blockout)", v.Report("test"));
        }

        [Fact]
        public void WithoutRobotBlockout_OnlyTheHardwareShowsOverCommando()
        {
            // This is set before Add, so the very first build already reads it.
            SalvagerConfig.RobotBlockout.Value = false;
            Add();
            Show(1, core: 0);
            Assert.False(commando.forceRenderingOff);
            // The chassis is hidden while the tier and core hardware still show.
            Assert.False(Shown("Head_Base"));                    // chassis
            Assert.True(Shown("Head_EyeRim"));
            Assert.True(Shown("Weapon_Shredder_Drum"));
        }

        [Fact]
        public void PlaceholderHardwareOff_BuildsNothing()
        {
            // This is set before Add, so the component turns itself off on its first frame, stays
            // out of instances and makes no SalvagerRobot_ objects.
            SalvagerConfig.PlaceholderHardware.Value = false;
            var v = Add();
            Show(1, core: 0);
            Assert.False(v.enabled);
            Assert.Empty(SalvagerRobotVisuals.instances);
            Assert.DoesNotContain(go.GetComponentsInChildren<Transform>(true), t => t.name.StartsWith("SalvagerRobot_"));
        }
    }
}
