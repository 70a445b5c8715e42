/*
 * Starts runs, drives them through player commands and held inputs, and checks the robot model the
 * mod attaches to the body and the display. The tests cover which blockout parts show for a tier,
 * its choices and overdrive, the moving rotor and slide, skin colours, the harpoon cable and
 * weapon effects, and the report, skin preview, screenshot and perf commands. Tests change shared
 * config and preview state, so Dispose puts back the config values captured when the instance was
 * built, releases held input, ends the run and resets the preview skin index. Say clears the log
 * before each command, so the lines it returns belong to that command alone.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using SalvagerMod.Art;
using SalvagerMod.Combat;
using SalvagerMod.DevTools;
using SalvagerMod.Survivors.Salvager;
using StandIn;
using UnityEngine;
using Xunit;
using static SalvagerMod.Tests.Host.Host;

namespace SalvagerMod.Tests.Host
{
    // Issue 13: J30 the robot on the body and the display, J26 salvager_visuals_report and salvager_preview_skin, J27 the
    // photo booth and perf commands; each test starts its own run and drives it as examples/Host does.
    [Collection("Booted game")]
    public sealed class VisualsTests : IDisposable
    {
        /// <summary>
        /// These are read when the instance is built, before the test body changes them, so Dispose
        /// can restore them.
        /// </summary>
        private readonly string modelSource = SalvagerConfig.ModelSource.Value;
        private readonly bool devCommands = SalvagerConfig.EnableDevCommands.Value;

        /// <summary>
        /// Runs after every test, passed or failed. Input is released before the run ends, so no
        /// key is still held when the next run starts.
        /// </summary>
        public void Dispose()
        {
            PlayerInput.Reset();
            Game.EndRun();
            SalvagerConfig.ModelSource.Value = modelSource;
            SalvagerConfig.EnableDevCommands.Value = devCommands;
            SalvagerRobotVisuals.Preview.skinIndex = -1;
        }

        /// <summary>
        /// Runs a tenth of a second after the start so the player body exists before it is
        /// returned.
        /// </summary>
        private static CharacterBody Start(string loadout = null, int skin = 0)
        {
            Game.StartRun(Loadout(loadout), skin);
            Loop.Run(0.1f);
            return Game.playerBody;
        }

        /// <summary>
        /// Clearing the log first means the returned lines come only from this command; any reply
        /// containing "error" fails the test.
        /// </summary>
        private static string[] Say(string line)
        {
            LogOutput.Clear();
            Assert.DoesNotContain("error", PlayerCommands.Run(line));
            return LogOutput.Lines;
        }

        /// <summary>
        /// Lines before the first Visuals line are dropped, and the report is kept from there to
        /// the end.
        /// </summary>
        private static string Report()
        {
            var lines = Say("salvager_visuals_report");
            return string.Join("\n", lines.SkipWhile(l => !l.Contains("[Salvager][Visuals]")));
        }

        // The concept model's one module (the shipped pack is a one-triangle placeholder) and its colour.
        private static Color ConceptColour(CharacterBody body)
            => body.modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true)
                .Single(r => r.sharedMaterial && r.sharedMaterial.name.StartsWith("matSalvagerR27_")).sharedMaterial.GetColor("_Color");

        /// <summary>
        /// Uses the mod's own palette parser; a string it cannot parse yields default, an all-zero
        /// colour.
        /// </summary>
        private static Color Hex(string hex) => SkinPalettes.TryParseHex(hex, out float[] c) ? new Color(c[0], c[1], c[2], 1f) : default;

        [Fact]
        public void J30_TheBlockoutShowsThePartsOfTheTierChoicesAndOverdrive()
        {
            // Switches to the blockout model and turns on the dev commands this test issues.
            SalvagerConfig.ModelSource.Value = "Blockout";
            SalvagerConfig.EnableDevCommands.Value = true;
            var body = Start("EvolutionCore=1,EvolutionShoulders=2");
            // Only named robot parts that carry a Renderer are counted, inactive ones included,
            // and their number must equal the length of the blockout data's part list.
            var parts = body.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name.StartsWith("SalvagerRobot_") && t.GetComponent<Renderer>()).ToList();
            Assert.Equal(RobotBlockoutData.Parts.Length, parts.Count);
            // Every skinned mesh under the model must have rendering forced off while the blockout
            // is in use.
            Assert.All(body.modelLocator.modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>(true), r => Assert.True(r.forceRenderingOff));

            // Compares the set of active parts with the set RobotBlockoutModel.IsVisible picks
            // from the data for the given state, sorted so that order does not matter. It then
            // checks that the report's shown count agrees.
            void Check(int tier, int[] choices, bool overdrive)
            {
                var shown = parts.Where(t => t.gameObject.activeSelf).Select(t => t.name).ToHashSet();
                var want = RobotBlockoutData.Parts.Where(p => RobotBlockoutModel.IsVisible(in p.cond, tier, choices, overdrive, true))
                    .Select(p => "SalvagerRobot_" + p.id).ToHashSet();
                Assert.Equal(want.OrderBy(n => n), shown.OrderBy(n => n));
                Assert.Contains($"parts: {want.Count}/{parts.Count} shown", Report());
            }

            // Before any tier is reached, the loadout's picks do not count yet, so all five
            // choices read -1.
            Check(0, new[] { -1, -1, -1, -1, -1 }, false);
            Assert.Contains("SalvagerRobot_Head_MainEye", parts.Where(t => t.gameObject.activeSelf).Select(t => t.name));
            Assert.DoesNotContain("SalvagerRobot_Weapon_Siege_Housing", parts.Where(t => t.gameObject.activeSelf).Select(t => t.name));

            // One frame after the jump to tier 4, the choices read -1,1,0,2,0, which include the
            // loadout's picks of 1 and 2, and the siege housing now shows.
            Say("salvager_set_tier 4");
            Loop.Step();
            Check(4, new[] { -1, 1, 0, 2, 0 }, false);
            Assert.True(parts.Single(t => t.name == "SalvagerRobot_Weapon_Siege_Housing").gameObject.activeSelf);

            // Holding the special for half a second enters overdrive; with the same tier and
            // choices, the main eye is then swapped for its overdrive version.
            Say("hold skill4 0.5");
            Assert.True(SalvagerAbilities.Overdrive(body));
            Check(4, new[] { -1, 1, 0, 2, 0 }, true);
            Assert.True(parts.Single(t => t.name == "SalvagerRobot_Head_MainEyeOD").gameObject.activeSelf);
            Assert.False(parts.Single(t => t.name == "SalvagerRobot_Head_MainEye").gameObject.activeSelf);
        }

        [Fact]
        public void J30_TheBlockoutsShredderRotorTurnsWithItsSpinAndTheSiegeSlideKicksBackOnAShot()
        {
            SalvagerConfig.ModelSource.Value = "Blockout";
            SalvagerConfig.EnableDevCommands.Value = true;
            var body = Start("EvolutionCore=0");
            Transform Pivot(string id) => body.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true).Single(t => t.name == "SalvagerRobot_Pivot_" + id);
            var rotor = Pivot("ShredderRotor");
            var slide = Pivot("SiegeSlide");
            // The rest pose is taken before any frame runs, and a frame at tier 0 without firing
            // must not move the rotor.
            var rest = rotor.localRotation;
            var slideRest = slide.localPosition;
            Loop.Step();
            Assert.Equal(rest, rotor.localRotation);

            Say("salvager_set_tier 1");
            // Holding the primary at tier 1 spins the barrels, so two readings one frame apart
            // must differ by more than 5 degrees.
            PlayerInput.Hold("skill1", true);
            Loop.Run(0.5f);
            var turned = rotor.localRotation;
            Loop.Step();
            Assert.True(Quaternion.Angle(turned, rotor.localRotation) > 5f, "the rotor turns while the barrels spin");
            // A turn only about the local forward axis leaves forward unchanged, so forward
            // rotated by the inverse rest rotation times the current rotation must stay within
            // 1e-3 of forward.
            Assert.True(Vector3.Distance(Vector3.forward, Quaternion.Inverse(rest) * rotor.localRotation * Vector3.forward) < 1e-3f, "about the barrels' axis");
            PlayerInput.Hold("skill1", false);
            Loop.Run(1f);

            // With the siege core, a 0.05 s shot must move the slide more than 0.01 from rest, and
            // one second later it must be back within 1e-4.
            Say("salvager_set_core siege");
            Say("hold skill1 0.05");
            Assert.True(Vector3.Distance(slideRest, slide.localPosition) > 0.01f, "the slide kicks back on the shot");
            Loop.Run(1f);
            Assert.True(Vector3.Distance(slideRest, slide.localPosition) < 1e-4f, "and returns");
        }

        [Fact]
        public void J30_TheSkinPickedAtTheStartColoursTheModel_OnTheBodyAndTheDisplay()
        {
            // Skin 1 is picked at the start, and the one concept module's colour must equal the
            // cobalt hex.
            var body = Start(skin: 1);
            Assert.Contains("source: concept model from SalvagerModel_Handoff.smp", Report());
            Assert.Contains("skin 1 Cobalt, palette cobalt", Report());
            Assert.Equal(Hex("#2F5FA8"), ConceptColour(body));

            // The character-select display builds the same robot and wears the skin its controller applies.
            var display = UnityEngine.Object.Instantiate(SurvivorCatalog.FindSurvivorDefFromBody(BodyCatalog.GetBodyPrefab(body.bodyIndex)).displayPrefab);
            // The skin is applied directly on the new display instance, and a frame is stepped
            // before the report is read.
            display.GetComponentInChildren<ModelSkinController>().ApplySkin(1);
            Loop.Step();
            var report = Report();
            Assert.Contains("'SalvagerR27Display(Clone)' (display)", report);
            // The body and the display each report the cobalt palette, so the phrase must appear
            // exactly twice.
            Assert.Equal(2, Regex.Matches(report, "palette cobalt").Count);
        }

        [Fact]
        public void J30_TheHarpoonCableAndTheWeaponEffectsFollowTheSkills()
        {
            SalvagerConfig.EnableDevCommands.Value = true;
            var body = Start("EvolutionCore=0");
            // The aim is set before a 0.15 s press of the secondary.
            PlayerCommands.Run("aim 0 0.3 1");
            PlayerInput.Hold("skill2", true);
            Loop.Run(0.15f);
            PlayerInput.Hold("skill2", false);
            // Single fails if there is no cable or more than one; a y scale above 0.5 shows the
            // cable stretched out.
            var cable = Loop.SceneObjects().Single(go => go.name == "SalvagerHarpoonCable");
            Assert.True(cable.activeSelf);
            Assert.True(cable.transform.localScale.y > 0.5f, "the cable stretches out to the flying head");
            Loop.Run(3f);
            // Three seconds later the cable is destroyed, which Unity's bool conversion reads as
            // false.
            Assert.False(cable);

            Say("salvager_set_tier 1");
            var fx = body.GetComponent<SalvagerWeaponFx>();
            Say("hold skill1 1");
            // The last shredder shot must fall within the last 0.2 s of game time, so the primary
            // was firing until it was let go.
            Assert.InRange(fx.lastShredderShotTime, Time.time - 0.2f, Time.time);
            float spin = fx.shredderSpin;
            Assert.True(spin > 0f);
            Loop.Run(2f);
            Assert.True(fx.shredderSpin < spin, "the barrels wind down once the trigger is let go");
        }

        [Fact]
        public void J26_TheVisualsReportAndTheSkinPreview()
        {
            // Before any run starts, the report only says that no visuals are active.
            Assert.Contains(Say("salvager_visuals_report"), l => l.Contains("[Salvager] no Salvager visuals active"));

            var body = Start();
            // The colour at skin 0 is kept, to compare against once the preview is switched off.
            Color rust = ConceptColour(body);
            string report = Report();
            Assert.Contains("'SalvagerR27Body(Clone)' (body)", report);
            Assert.Contains("modules: 1/1 shown", report);
            Assert.Contains("skin 0 Rust Bucket, palette the model's own colours", report);

            Assert.Contains(Say("salvager_preview_skin"), l => l.EndsWith("[Salvager] skins: 0 Rust Bucket, 1 Cobalt; preview off"));
            Assert.Contains(Say("salvager_preview_skin 1"), l => l.EndsWith("[Salvager] previewing skin 1 Cobalt on every Salvager"));
            // The preview takes effect on the next frame, so a step runs before the colour is
            // read.
            Loop.Step();
            Assert.Equal(Hex("#2F5FA8"), ConceptColour(body));
            Assert.Contains("skin 1 Cobalt (preview), palette cobalt", Report());

            // Skins can be named as well as numbered: RustBucket picks skin 0 and cobalt picks
            // skin 1, while an unknown name only lists the skins.
            Assert.Contains(Say("salvager_preview_skin RustBucket"), l => l.EndsWith("[Salvager] previewing skin 0 Rust Bucket on every Salvager"));
            Assert.Contains(Say("salvager_preview_skin cobalt"), l => l.EndsWith("[Salvager] previewing skin 1 Cobalt on every Salvager"));
            Assert.Contains(Say("salvager_preview_skin chrome"), l => l.Contains("[Salvager] unknown skin 'chrome'; skins: 0 Rust Bucket, 1 Cobalt"));
            // Turning the preview off returns the body to its loadout skin after a frame, so the
            // colour must again equal the one read at the start.
            Assert.Contains(Say("salvager_preview_skin off"), l => l.EndsWith("[Salvager] skin preview off: each Salvager wears its loadout skin"));
            Loop.Step();
            Assert.Equal(rust, ConceptColour(body));
            Assert.Contains("skin 0 Rust Bucket, palette the model's own colours", Report());
        }

        [Fact]
        public void J27_AShotBurstAndPerfWriteTheirFilesAndLine()
        {
            Start();
            // The path is taken from the single "saved ....png" reply, and exactly one line must
            // match.
            string shot = Say("salvager_shot hello world").Select(l => Regex.Match(l, @"\[Salvager\] saved (.+\.png)$")).Single(m => m.Success).Groups[1].Value;
            Assert.Equal(Path.Combine(BootedGame.Dir, "BepInEx", "SalvagerShots"), Path.GetDirectoryName(shot));
            // The file name ends with the first word of the label only, so "hello world" gives
            // "_hello.png".
            Assert.EndsWith("_hello.png", shot);
            Loop.Step();
            // After a step, the file must begin with the PNG signature bytes.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(shot).Take(4));

            // Files are counted before and after, so shots left behind by earlier tests do not
            // count.
            int before = Directory.GetFiles(SalvagerPhotoBooth.Folder, "*_burst_*.png").Length;
            Assert.Contains(Say("salvager_photo_burst 2"), l => l.Contains("burst: one screenshot every 0.5 s for 2 s"));
            // Only one photo session runs at a time, so perf is refused while the burst is still
            // going.
            Assert.Contains(Say("salvager_perf 1"), l => l.Contains("a photo session is already running"));
            Loop.Run(2.5f);
            // A 2 s burst with one shot every 0.5 s gives 2 / 0.5 = 4 new burst files once 2.5 s
            // have run.
            Assert.Equal(4, Directory.GetFiles(SalvagerPhotoBooth.Folder, "*_burst_*.png").Length - before);

            Assert.Contains(Say("salvager_perf 1"), l => l.Contains("measuring frame time for 1 s"));
            LogOutput.Clear();
            Loop.Run(1.5f);
            // Frames of 16.67 ms give 60 fps, and the pattern accepts 60 to 69 frames over the
            // measured second, with the placeholder's 1 module and 3 vertices.
            Assert.Contains(LogOutput.Lines, l => Regex.IsMatch(l, @"\[Salvager\]\[Perf\] live \(1 mod\) +frames +6\d +avg +16\.67 ms \( +60 fps\) +p95 +16\.67 ms +worst +16\.67 ms +modules +1 +vertices +3$"));
        }

        [Fact]
        public void J27_ThePhotoTourShootsEveryStateAndRestoresThePreview()
        {
            var body = Start();
            // A missing folder counts as no earlier tour files.
            int before = Directory.Exists(SalvagerPhotoBooth.Folder) ? Directory.GetFiles(SalvagerPhotoBooth.Folder, "*_tour_*.png").Length : 0;
            Assert.Contains(Say("salvager_photo_tour"), l => l.Contains("photo tour started"));
            Assert.Contains(Say("salvager_photo_tour"), l => l.Contains("a photo session is already running"));
            Loop.Run(1f);
            // One second in, the tour has the preview active and the model hidden.
            Assert.True(SalvagerRobotVisuals.Preview.active && SalvagerRobotVisuals.Preview.hideModel);

            LogOutput.Clear();
            Loop.Run(20f);
            var log = LogOutput.Lines;
            // The 9 gameplay shots and 45 orbit views make the 54 new files checked below, and the
            // log holds 10 perf lines besides the summary.
            Assert.Contains(log, l => l.EndsWith("photo tour finished: 9 gameplay screenshots, 45 orbit views in " + SalvagerPhotoBooth.Folder));
            Assert.Equal(10, log.Count(l => l.Contains("[Salvager][Perf] ") && !l.Contains("summary")));
            Assert.Equal(54, Directory.GetFiles(SalvagerPhotoBooth.Folder, "*_tour_*.png").Length - before);
            // Exactly one file must exist for the tier 4 overdrive planted front view.
            Assert.Single(Directory.GetFiles(SalvagerPhotoBooth.Folder, "*_tour_T4_OD_planted_front34.png"));

            // When the tour ends, the preview is off, the model shows again, stabiliserStow is
            // back at -1 and the state has returned to tier 0 with no choices and no overdrive.
            Assert.False(SalvagerRobotVisuals.Preview.active || SalvagerRobotVisuals.Preview.hideModel);
            Assert.Equal(-1f, SalvagerRobotVisuals.Preview.stabiliserStow);
            Assert.Contains("state: tier 0, choices -1,-1,-1,-1, overdrive False (networker)", string.Join("\n", log));
        }
    }
}
