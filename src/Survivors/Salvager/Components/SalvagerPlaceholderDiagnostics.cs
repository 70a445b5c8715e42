/*
 * Logs one snapshot of a character model's renderers, meshes, materials and animator controller
 * once a skin has been applied and the main renderer is enabled. Awake subscribes to the skin
 * controller's applied event, which sets the flag that Update checks on each poll. Report latches
 * the reported flag so polling ends, and OnDestroy removes the subscription.
 */
using System.Text;
using RoR2;
using UnityEngine;

namespace SalvagerMod.Survivors.Salvager.Components
{
    // Diagnostics-only: disables itself unless SalvagerPlugin.VerboseLogging is
    // on. Dumps the placeholder model's state exactly once - as soon as it is
    // visible, or after 90 s if it still isn't - and polls no more afterwards.
    public class SalvagerPlaceholderDiagnostics : MonoBehaviour
    {
        /// <summary>
        /// Both are looked up on this same GameObject and stay null when absent; every use below
        /// checks them first.
        /// </summary>
        private ModelSkinController skinController;
        private CharacterModel characterModel;

        private bool skinApplied;
        private bool reported;
        private float age;
        private float nextPoll;

        /// <summary>
        /// Disabling here stops Update from running and skips the subscription, so OnDestroy finds
        /// no skin controller to unhook.
        /// </summary>
        private void Awake()
        {
            if (!SalvagerPlugin.VerboseLogging.Value)
            {
                enabled = false;   // diagnostics-only
                return;
            }

            skinController = GetComponent<ModelSkinController>();
            characterModel = GetComponent<CharacterModel>();
            if (skinController)
                skinController.onSkinApplied += OnSkinApplied;
        }

        private void OnSkinApplied(int index)
        {
            skinApplied = true;
        }

        private void Update()
        {
            // Report sets this flag first, so after one dump every later frame returns here.
            if (reported) return;

            // Unscaled time keeps the 1 s poll interval and the 90 s limit in real seconds.
            // nextPoll starts at 0, so the first frame polls, and each poll pushes the next one 1
            // s later.
            age += Time.unscaledDeltaTime;
            if (age < nextPoll) return;
            nextPoll = age + 1f;

            var r = FindMainRenderer();
            // Both a skin-applied event and an enabled main renderer are needed; either one alone
            // keeps polling.
            if (skinApplied && r && r.enabled)
            {
                Report("model visible");
                return;
            }

            if (age > 90f)
                Report($"WARNING: model not visible after 90 s (skinApplied={skinApplied})");
        }

        /// <summary>
        /// Prefers the renderer named CommandoMesh; otherwise it returns the first entry's
        /// renderer, which may itself be null, or null when the array is empty.
        /// </summary>
        private Renderer FindMainRenderer()
        {
            if (!characterModel) return null;
            foreach (var info in characterModel.baseRendererInfos)
            {
                if (info.renderer && info.renderer.name == "CommandoMesh")
                    return info.renderer;
            }
            return characterModel.baseRendererInfos.Length > 0 ? characterModel.baseRendererInfos[0].renderer : null;
        }

        private void Report(string header)
        {
            reported = true;

            var sb = new StringBuilder(
                $"[Salvager][Diagnostics] placeholder model on '{name}': {header} (t={age:0.0}s)\n");

            if (characterModel)
            {
                foreach (var info in characterModel.baseRendererInfos)
                {
                    var r = info.renderer;
                    // A missing renderer is logged and skipped, so the remaining entries are still
                    // reported.
                    if (!r)
                    {
                        sb.AppendLine("  renderer: NULL");
                        continue;
                    }

                    string mesh = "n/a";
                    if (r is SkinnedMeshRenderer skr)
                        mesh = skr.sharedMesh ? skr.sharedMesh.name : "NULL MESH";

                    string mat = r.sharedMaterial ? r.sharedMaterial.name : "NULL MATERIAL";
                    string defaultMat = info.defaultMaterial ? info.defaultMaterial.name : "null";

                    sb.AppendLine($"  renderer '{r.name}': enabled={r.enabled} mesh={mesh} material={mat} (skin default={defaultMat})");
                }
            }

            var animator = GetComponent<Animator>();
            sb.AppendLine("  animator controller: " + (animator && animator.runtimeAnimatorController
                ? animator.runtimeAnimatorController.name
                : "NULL"));

            Log.Info(sb.ToString());
        }

        private void OnDestroy()
        {
            if (skinController)
                skinController.onSkinApplied -= OnSkinApplied;
        }
    }
}
