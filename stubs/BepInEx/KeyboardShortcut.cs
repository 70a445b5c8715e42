// Stand-in for BepInEx's KeyboardShortcut (the loader can't be had here): a main key and modifiers, read from the stand-in Input.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public struct KeyboardShortcut
    {
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers ?? Array.Empty<KeyCode>();
        }

        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        /// <summary>The main key went down this frame and every modifier is held.</summary>
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && Modifiers.All(Input.GetKey);

        /// <summary>"V", "V + LeftShift"; how the .cfg writes it.</summary>
        public override string ToString() => string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        internal static bool TryParse(string text, out KeyboardShortcut shortcut)
        {
            shortcut = default;
            var keys = new List<KeyCode>();
            foreach (string part in (text ?? "").Split('+'))
            {
                if (part.Trim().Length == 0) continue;
                if (!Enum.TryParse(part.Trim(), true, out KeyCode key)) return false;
                keys.Add(key);
            }
            shortcut = keys.Count == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
            return true;
        }

        public override bool Equals(object obj) => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);
        public override int GetHashCode() => (int)MainKey;
    }
}
