/*
 * Hooks the chat box update and the pause toggle so that Enter and Escape bound to the selector do
 * not also open chat or pause the game. The HUD reports the selector's open state and the moments
 * those keys were used. Each hook then drops the original call while the selector is open or
 * within 0.25 s of use.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using SalvagerMod.Survivors.Salvager;
using UnityEngine;
using UnityEngine.Networking;

namespace SalvagerMod.UI
{
    internal static class SelectorInputGuards
    {
        private static bool installed;

        private static bool selectorOpen;

        private static float lastConfirmKeyAt = -10f;

        private static float lastCloseKeyAt = -10f;

        private const float Window = 0.25f;

        internal static void Init()
        {
            // The flag keeps repeated Init calls from adding the hooks twice.
            if (!installed)
            {
                installed = true;
                On.RoR2.UI.ChatBox.Update += ChatBox_Update;
                On.RoR2.PauseManager.CCTogglePause += PauseManager_CCTogglePause;
            }
        }

        internal static void SetSelectorOpen(bool open)
        {
            selectorOpen = open;
        }

        internal static void NoteConfirmKeyUsed()
        {
            lastConfirmKeyAt = Time.unscaledTime;
        }

        internal static void NoteCloseKeyUsed()
        {
            lastCloseKeyAt = Time.unscaledTime;
        }

        private static bool ConfirmIsEnter()
        {
            KeyCode mainKey = SalvagerConfig.SelectorConfirmKey.Value.MainKey;
            return mainKey == KeyCode.Return || mainKey == KeyCode.KeypadEnter;
        }

        private static bool CloseIsEscape()
        {
            return SalvagerConfig.SelectorCloseKey.Value.MainKey == KeyCode.Escape;
        }

        private static void ChatBox_Update(On.RoR2.UI.ChatBox.orig_Update orig, RoR2.UI.ChatBox self)
        {
            bool enterPressed = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter);
            // Applies only when confirm is bound to an Enter key, so other bindings never
            // interfere with chat.
            bool guardEnter = (selectorOpen || Time.unscaledTime - lastConfirmKeyAt < Window) && ConfirmIsEnter();
            // When chat is already active, Enter still reaches it so typed messages can be sent.
            if (enterPressed && guardEnter && !ChatBox.IsActive)
            {
                return;
            }
            orig(self);
        }

        private static void PauseManager_CCTogglePause(On.RoR2.PauseManager.orig_CCTogglePause orig, ConCommandArgs args)
        {
            bool guardEscape = (selectorOpen || Time.unscaledTime - lastCloseKeyAt < Window) && CloseIsEscape();
            // Only an unpause goes through, so Escape can still leave an open pause menu while the
            // selector is up.
            if (!PauseManager.isPaused && guardEscape && Input.GetKey(KeyCode.Escape))
            {
                return;
            }
            orig(args);
        }
    }
}
