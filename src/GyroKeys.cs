/*
 * Reads a BepInEx KeyboardShortcut against live Unity input, either held or pressed this frame.
 * Every listed modifier must also be held.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CoreGyro
{
    internal static class GyroKeys
    {
        private static bool Modifiers(KeyboardShortcut key)
        {
            foreach (KeyCode modifier in key.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }

        internal static bool Held(KeyboardShortcut key)
        {
            // An unbound main key (None) is never active. A shortcut with no modifiers needs only
            // its main key.
            return key.MainKey != KeyCode.None && Input.GetKey(key.MainKey) && Modifiers(key);
        }

        internal static bool RightMouseHeld() => Input.GetMouseButton(1);

        internal static bool Down(KeyboardShortcut key)
        {
            return key.MainKey != KeyCode.None && Input.GetKeyDown(key.MainKey) && Modifiers(key);
        }
    }
}
