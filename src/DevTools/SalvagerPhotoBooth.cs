/*
 * Captures art-review screenshots and frame-time measurements for the locally controlled Salvager
 * through console-started sessions. The static Start methods lazily create one persistent booth
 * object and run a coroutine on it. A shared busy flag lets only one tour, burst or perf session
 * run at a time. The tour forces each evolution state through the visuals' static preview settings
 * and samples one second of frame times. For each visible state it then takes a normal screenshot
 * and five orbit renders from a temporary camera, and it restores the preview flags at the end.
 * Screenshots and orbit renders land in the same folder with time-stamped, sanitized file names.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Grumpy;
using RoR2;
using SalvagerMod.Art;
using UnityEngine;

namespace SalvagerMod.DevTools
{
    /// <summary>
    /// Art-review photo booth. Saves PNG screenshots into BepInEx/SalvagerShots/.
    /// salvager_shot [label]  one capture of the current view
    /// salvager_photo_tour    walks through every evolution state in both ways the model is shown:
    ///                        a direct screenshot of the normal gameplay camera, and five orbit views
    ///                        around the model pivot. Upgrade choices are forced through the debug
    ///                        preview, and the performance numbers for each state are logged at the end.
    /// salvager_photo_burst [sec] one screenshot every 0.5 s for the given time (default 8) so the
    ///                        animations and effects can be reviewed while actually playing
    /// salvager_perf  [sec]   no console, no screenshots: samples frame time for the given time
    ///                        and prints average and worst frame
    /// </summary>
    public class SalvagerPhotoBooth : MonoBehaviour
    {
        /// <summary>
        /// Single booth object shared by all sessions; Unity's destroyed-object check in Get makes
        /// a destroyed booth count as missing, so a new one is created.
        /// </summary>
        private static SalvagerPhotoBooth instance;
        /// <summary>
        /// Set for the life of a session coroutine and cleared when it ends; each Start method
        /// refuses to begin another session while it is true.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Resolved on each access under the BepInEx root; Shot and Orbit create the directory
        /// before writing, so it need not exist beforehand.
        /// </summary>
        public static string Folder => Path.Combine(BepInEx.Paths.BepInExRootPath, "SalvagerShots");

        private static SalvagerPhotoBooth Get()
        {
            if (instance) return instance;
            GameObject go = new GameObject("SalvagerPhotoBooth");
            // DontDestroyOnLoad keeps the booth and its running coroutines alive across scene
            // changes, which a tour or burst may span.
            UnityEngine.Object.DontDestroyOnLoad(go);
            instance = go.AddComponent<SalvagerPhotoBooth>();
            return instance;
        }

        public static string Shot(string label)
        {
            Directory.CreateDirectory(Folder);
            // The name is the wall-clock hours, minutes, seconds and milliseconds followed by the
            // sanitized label, so a label "T1 arc" ends the name as _T1_arc.png.
            string name = DateTime.Now.ToString("HHmmss_fff") + "_" + Sanitize(label) + ".png";
            string path = Path.Combine(Folder, name);
            // Unity writes the screenshot at the end of the current frame, so the returned path
            // may not exist yet when this method returns.
            ScreenCapture.CaptureScreenshot(path);
            return path;
        }

        public static string StartTour()
        {
            SalvagerPhotoBooth booth = Get();
            // All three session types share the busy flag, so a tour, burst or perf run blocks the
            // others.
            if (booth.busy) return "a photo session is already running";
            SalvagerRobotVisuals visuals = LocalVisuals();
            // Checked before starting so the tour always has a locally controlled Salvager to
            // pose; the caller gets the reason as the returned string.
            if (!visuals) return "no Salvager body with visuals found (start a run as The Salvager)";
            booth.StartCoroutine(booth.Tour(visuals));
            return "photo tour started (~40 s, keep still and don't move the camera); files go to " + Folder;
        }

        public static string StartBurst(float seconds)
        {
            SalvagerPhotoBooth booth = Get();
            if (booth.busy) return "a photo session is already running";
            // Seconds are clamped to 1–30 and the clamp is repeated for the message; with 8 s the
            // loop fires at t = 0, 0.5, … 7.5, giving 16 screenshots.
            booth.StartCoroutine(booth.Burst(Mathf.Clamp(seconds, 1f, 30f)));
            return $"burst: one screenshot every 0.5 s for {Mathf.Clamp(seconds, 1f, 30f):0} s - run, jump and shoot now; files go to {Folder}";
        }

        public static string StartPerf(float seconds)
        {
            SalvagerPhotoBooth booth = Get();
            if (booth.busy) return "a photo session is already running";
            // Clamped to 1–60 seconds, so a request of 0 still samples for one second.
            booth.StartCoroutine(booth.Perf(Mathf.Clamp(seconds, 1f, 60f)));
            return $"measuring frame time for {Mathf.Clamp(seconds, 1f, 60f):0} s - play normally; the result goes to the console and LogOutput.log";
        }

        private IEnumerator Perf(float seconds)
        {
            busy = true;
            // The try/finally clears busy even if sampling throws, because an iterator's finally
            // block runs as the exception leaves it.
            try
            {
                SalvagerRobotVisuals v = LocalVisuals();
                string liveLabel = "live";
                if (v)
                {
                    // Only the module count goes into the label here; SamplePerf queries modules
                    // and vertices again after sampling.
                    v.ActiveConcept(out int modules, out _);
                    liveLabel = $"live ({modules} mod)";
                }
                // Yielding the nested iterator makes Unity run SamplePerf to completion before
                // this coroutine resumes; the throwaway list exists only because SamplePerf also
                // collects lines for the tour summary.
                yield return SamplePerf(liveLabel, v, seconds, new List<string>());
            }
            finally
            {
                busy = false;
            }
        }

        private static SalvagerRobotVisuals LocalVisuals()
        {
            // Returns the first visuals whose body has effective authority on this machine, so
            // other players' Salvagers are skipped in multiplayer; null means none was found.
            foreach (SalvagerRobotVisuals v in SalvagerRobotVisuals.instances)
            {
                CharacterBody body = v.GetComponent<CharacterBody>();
                if (body && body.hasEffectiveAuthority) return v;
            }
            return null;
        }

        private IEnumerator Burst(float seconds)
        {
            busy = true;
            // The 0.5 s step matches the real-time wait below; the label formats t with two
            // integer digits, e.g. burst_03.5s.
            for (float t = 0f; t < seconds; t += 0.5f)
            {
                Shot($"burst_{t:00.0}s");
                // A real-time wait, so pauses or time-scale changes neither stretch nor shrink the
                // interval.
                yield return new WaitForSecondsRealtime(0.5f);
            }
            busy = false;
            Debug.Log("[Salvager] photo burst finished");
        }

        // Real-time frame samples for the given time, reported as average frame time, frames per second,
        // 95 % frame, worst frame and the module and vertex counts of the active concept.
        private IEnumerator SamplePerf(string label, SalvagerRobotVisuals v, float seconds, List<string> lines)
        {
            // Skips the frame in which sampling starts, so that frame's delta, which may include
            // work done before the call, is not counted.
            yield return null;
            List<float> ms = new List<float>();
            float end = Time.realtimeSinceStartup + seconds;
            while (Time.realtimeSinceStartup < end)
            {
                yield return null;
                // unscaledDeltaTime is in seconds and ignores time scale; multiplying by 1000
                // gives milliseconds per frame.
                ms.Add(Time.unscaledDeltaTime * 1000f);
            }
            // With no frames recorded, nothing is logged or added to lines.
            if (ms.Count == 0) yield break;
            float sum = 0f;
            foreach (float x in ms) sum += x;
            ms.Sort();
            float avg = sum / ms.Count;
            // The 95th-percentile frame comes from the sorted list: with 60 samples the index is
            // (int)57.0 = 57, the 58th smallest; the Min keeps the index inside the list.
            float p95 = ms[Mathf.Min(ms.Count - 1, (int)(ms.Count * 0.95f))];
            float worst = ms[ms.Count - 1];
            int modules = 0, verts = 0;
            if (v) v.ActiveConcept(out modules, out verts);
            // The fps figure is derived from the average frame, e.g. avg 16.67 ms gives 60 fps;
            // the fixed field widths keep lines from different states in columns.
            string line = $"[Salvager][Perf] {label,-14} frames {ms.Count,4}  avg {avg,6:0.00} ms ({1000f / avg,5:0} fps)  p95 {p95,6:0.00} ms  worst {worst,6:0.00} ms  modules {modules,3}  vertices {verts,6}";
            lines.Add(line);
            Debug.Log(line);
        }

        private IEnumerator Tour(SalvagerRobotVisuals v)
        {
            busy = true;
            // The shared preview choices array is written in place, with slots 1–4 set from core,
            // mod, shoulder and apex; the states use -1 for every tier above their own.
            int[] p = SalvagerRobotVisuals.Preview.choices;
            // Baseline hides the model so its frame time serves as the reference, and the other
            // nine states are photographed; stow -1 is the value the finally block restores, while
            // the two overdrive states force 0 and 1.
            State[] states =
            {
                new State { name = "baseline", tier = 0, core = -1, mod = -1, shoulder = -1, apex = -1, stow = -1f, hide = true },
                new State { name = "T0", tier = 0, core = -1, mod = -1, shoulder = -1, apex = -1, stow = -1f },
                new State { name = "T1_siege", tier = 1, core = 1, mod = -1, shoulder = -1, apex = -1, stow = -1f },
                new State { name = "T2_siege", tier = 2, core = 1, mod = 0, shoulder = -1, apex = -1, stow = -1f },
                new State { name = "T3_siege", tier = 3, core = 1, mod = 0, shoulder = 1, apex = -1, stow = -1f },
                new State { name = "T4_siege", tier = 4, core = 1, mod = 0, shoulder = 1, apex = 1, stow = -1f },
                new State { name = "T4_OD_planted", tier = 4, core = 1, mod = 0, shoulder = 1, apex = 1, overdrive = true, stow = 0f },
                new State { name = "T4_OD_stowed", tier = 4, core = 1, mod = 0, shoulder = 1, apex = 1, overdrive = true, stow = 1f },
                new State { name = "T1_shredder", tier = 1, core = 0, mod = -1, shoulder = -1, apex = -1, stow = -1f },
                new State { name = "T1_arc", tier = 1, core = 2, mod = -1, shoulder = -1, apex = -1, stow = -1f }
            };

            // Grab the main scene camera while it still follows the player.
            Camera sceneCam = null;
            // Taken once before the loop; the first rig with a scene camera becomes the template
            // for every orbit render, and orbit views are skipped if none is found.
            foreach (CameraRigController crc in CameraRigController.readOnlyInstancesList)
            {
                if (crc && crc.sceneCam) { sceneCam = crc.sceneCam; break; }
            }

            int orbitShots = 0;
            List<string> perf = new List<string>();
            try
            {
                foreach (State s in states)
                {
                    SalvagerRobotVisuals.Preview.active = true;
                    SalvagerRobotVisuals.Preview.hideModel = s.hide;
                    SalvagerRobotVisuals.Preview.tier = s.tier;
                    // Slot 0 of the choices array is left untouched.
                    p[1] = s.core; p[2] = s.mod; p[3] = s.shoulder; p[4] = s.apex;
                    SalvagerRobotVisuals.Preview.overdrive = s.overdrive;
                    SalvagerRobotVisuals.Preview.stabiliserStow = s.stow;

                    // A short real-time wait before sampling and shooting gives the preview state
                    // frames to take effect.
                    yield return new WaitForSecondsRealtime(0.35f);

                    // One second of real frame times while this state is standing still, so the
                    // session finishes with a measured cost of every evolution in context.
                    yield return SamplePerf(s.name, v, 1f, perf);

                    // The hidden baseline is measured but not photographed, which is why the final
                    // message counts states.Length - 1 = 9 gameplay screenshots.
                    if (!s.hide)
                    {
                        Shot($"tour_{s.name}_gameplay");
                        // Two frames pass before the orbit renders, giving the end-of-frame
                        // screenshot of the normal view time to be taken.
                        yield return null;
                        yield return null;
                        if (v && v.ModelTransform && sceneCam)
                        {
                            (string name, float yaw, float pitch)[] shots =
                            {
                                ("front", 180f, 5f), ("side", 90f, 5f), ("back", 0f, 10f),
                                ("front34", 145f, 10f), ("back34", -35f, 20f)
                            };
                            // Each orbit render is followed by one frame; with all nine visible
                            // states and a camera this makes 45 orbit views, counted even when a
                            // render fails inside Orbit.
                            foreach ((string name, float yaw, float pitch) in shots)
                            {
                                Orbit(sceneCam, v.ModelTransform, yaw, pitch, $"tour_{s.name}_{name}");
                                orbitShots++;
                                yield return null;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Preview mode is switched off even if the tour throws, so the model goes back to
                // its real evolution state.
                SalvagerRobotVisuals.Preview.active = false;
                SalvagerRobotVisuals.Preview.hideModel = false;
                SalvagerRobotVisuals.Preview.stabiliserStow = -1f;
                busy = false;
            }
            // These summary lines run only when the loop completes normally, since an exception
            // leaves the coroutine through the finally block.
            Debug.Log($"[Salvager] photo tour finished: {states.Length - 1} gameplay screenshots, {orbitShots} orbit views in {Folder}");
            Debug.Log("[Salvager][Perf] summary (1 s per state, robot standing still; baseline = robot hidden):\n  " + string.Join("\n  ", perf));
            foreach (SalvagerRobotVisuals x in SalvagerRobotVisuals.instances) Debug.Log(x.Report("after photo tour"));
        }

        // Renders an orbit view around the model pivot and writes a PNG. Used instead of capturing
        // the real camera so the framing is always centred on the robot regardless of camera motion.
        private static void Orbit(Camera template, Transform model, float yawDeg, float pitchDeg, string label)
        {
            // A temporary camera object owned by this call; the finally block destroys it along
            // with the render and read-back textures, so repeated views do not accumulate.
            GameObject camGo = new GameObject("SalvagerPhotoCam");
            RenderTexture rt = null;
            Texture2D tex = null;
            try
            {
                Camera cam = camGo.AddComponent<Camera>();
                cam.CopyFrom(template);                 // same culling mask, layers and environment
                // Disabled so it renders only through the explicit Render call below, not every
                // frame; HDR and MSAA are turned off for the plain ARGB32 target.
                cam.enabled = false;
                cam.allowHDR = false;
                cam.allowMSAA = false;
                cam.fieldOfView = 32f;
                cam.nearClipPlane = 0.05f;
                Vector3 focus = model.position + model.up * 1.05f;
                float distance = 5.2f;
                // Yaw 0 places the camera along the model's forward axis; pitch is negated so
                // positive values raise the camera, e.g. pitch 20 puts it about 1.8 m above the
                // focus at the 5.2 m distance.
                Vector3 dir = model.rotation * Quaternion.Euler(-pitchDeg, yawDeg, 0f) * Vector3.forward;
                camGo.transform.position = focus + dir * distance;
                // Looks back along -dir at the focus point and uses the model's up, so the robot
                // stays upright in the frame even when the model is tilted.
                camGo.transform.rotation = Quaternion.LookRotation(-dir, model.up);
                rt = new RenderTexture(1280, 960, 24, RenderTextureFormat.ARGB32);
                cam.targetTexture = rt;
                cam.Render();
                // ReadPixels reads from the active render texture, so the target is made active
                // for the read and the previous one is restored afterwards.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                // RGB24 drops alpha for the PNG, and the size must match the 1280×960 render
                // texture being read back.
                tex = new Texture2D(1280, 960, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0, 0, 1280, 960), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(Path.Combine(Folder, $"{DateTime.Now:HHmmss_fff}_{Sanitize(label)}.png"), tex.EncodeToPNG());
                cam.targetTexture = null;
            }
            catch (Exception e)
            {
                // A failed view is logged and skipped, so the tour continues with the next angle.
                Log.Error($"[Salvager] orbit shot '{label}' failed: {e.Message}");
            }
            finally
            {
                if (rt)
                {
                    rt.Release();
                    UnityEngine.Object.Destroy(rt);
                }
                if (tex) UnityEngine.Object.Destroy(tex);
                UnityEngine.Object.Destroy(camGo);
            }
        }

        private static string Sanitize(string s)
        {
            // Null or empty labels become "shot"; invalid file-name characters and spaces turn
            // into underscores, e.g. "T4 OD" becomes "T4_OD".
            if (string.IsNullOrEmpty(s)) return "shot";
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Replace(' ', '_');
        }

        private struct State
        {
            public string name;
            public int tier;
            public int core;
            public int mod;
            public int shoulder;
            public int apex;
            public bool overdrive;
            public float stow;
            public bool hide;
        }
    }
}
