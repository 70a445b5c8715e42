// Stand-in for the keyboard: the host presses and holds keys; each press is down for one frame.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    public static class Keys
    {
        private static readonly List<KeyCode> queued = new List<KeyCode>();
        private static readonly HashSet<KeyCode> pressedLastFrame = new HashSet<KeyCode>();

        static Keys()
        {
            Loop.onFrameStart += NextFrame;
        }

        /// <summary>One press: the key goes down at the next frame and comes up the frame after.</summary>
        public static void Press(KeyCode key) => queued.Add(key);

        public static void Hold(KeyCode key)
        {
            if (Input.held.Add(key)) Input.down.Add(key);
        }

        public static void Release(KeyCode key)
        {
            if (Input.held.Remove(key)) Input.up.Add(key);
        }

        private static void NextFrame()
        {
            Input.down.Clear();
            Input.up.Clear();
            foreach (var k in pressedLastFrame)
                if (Input.held.Remove(k)) Input.up.Add(k);
            pressedLastFrame.Clear();
            foreach (var k in queued)
            {
                Input.held.Add(k);
                Input.down.Add(k);
                pressedLastFrame.Add(k);
            }
            queued.Clear();
        }
    }
}
