// Stand-in for the player's controls (keyboard, mouse and the game's player input, which can't be had here): the host sets them, and each frame they reach the local player's body.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace StandIn
{
    // Buttons held, aim and movement of the local player. At the start of each frame that runs a fixed step they are pushed
    // into the InputBankTest of the body whose master has a PlayerCharacterMasterController, before any FixedUpdate reads it.
    public static class PlayerInput
    {
        private static readonly string[] buttons = { "skill1", "skill2", "skill3", "skill4", "jump", "sprint" };
        private static readonly HashSet<string> held = new HashSet<string>();

        public static Vector3 aimDirection = Vector3.forward;
        public static Vector3 moveVector;

        static PlayerInput() => Loop.onFrameStart += Push;

        /// <summary>Holds or releases a button: skill1..skill4, jump or sprint.</summary>
        public static void Hold(string button, bool down)
        {
            string key = (button ?? "").ToLowerInvariant();
            if (Array.IndexOf(buttons, key) < 0)
                throw new ArgumentException("No button '" + button + "' (skill1, skill2, skill3, skill4, jump, sprint).", nameof(button));
            if (down) held.Add(key);
            else held.Remove(key);
        }

        /// <summary>Releases every button and clears the aim and movement (a fresh start).</summary>
        public static void Reset()
        {
            held.Clear();
            aimDirection = Vector3.forward;
            moveVector = Vector3.zero;
        }

        // The body of the local player: its master has a PlayerCharacterMasterController (whose user is local, if it has one).
        internal static CharacterBody LocalBody()
        {
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.master) continue;
                var controller = body.master.GetComponent<PlayerCharacterMasterController>();
                if (controller && (!controller.networkUser || controller.networkUser.isLocalPlayer || controller.networkUser.localUser != null))
                    return body;
            }
            return null;
        }

        // A paused frame runs no fixed step, so nothing is pushed and no press is lost.
        private static void Push()
        {
            if (Time.timeScale <= 0f) return;
            var body = LocalBody();
            var bank = body ? body.GetComponent<InputBankTest>() : null;
            if (!bank) return;
            if (aimDirection.sqrMagnitude > 1e-8f) bank.aimDirection = aimDirection.normalized;
            bank.moveVector = moveVector;
            bank.skill1.PushState(held.Contains("skill1"));
            bank.skill2.PushState(held.Contains("skill2"));
            bank.skill3.PushState(held.Contains("skill3"));
            bank.skill4.PushState(held.Contains("skill4"));
            bank.jump.PushState(held.Contains("jump"));
            bank.sprint.PushState(held.Contains("sprint"));
        }
    }
}
