/*
 * Adds a shortcut past the exit confirmation and lets keybinds hold keyboard combos.
 * ExitConfirmationPatcher hooks PauseHandler.TryQuit with a Harmony prefix. When a saved
 * PlayerPrefs flag is set, or Shift is held, the prefix skips the original method and goes
 * straight to the main menu, except on a test level. KeybindCombos packs Ctrl, Shift and Alt flags
 * into the upper bits of a KeyCode, so a combo fits wherever a KeyCode is stored. Split and Format
 * read that value back, Refresh caches its pressed state once per frame, and the Capture coroutine
 * builds such values from live input and commits them to a SettingKeybind.
 */
using System;
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace QoL_Unknown
{
    internal class ExitConfirmationPatcher
    {
        private const string SkipExitAnimationPrefKey = "Setting_SkipExitAnimation";
        private static ManualLogSource Logger;

        /// <summary>
        /// Must be called before the prefix has any effect. PatchAll scans this class for
        /// HarmonyPatch attributes, which makes TryQuit_Prefix the patch applied.
        /// </summary>
        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            Harmony harmony = new Harmony("org.bepinex.plugins.qol.exitconfirm");
            harmony.PatchAll(typeof(ExitConfirmationPatcher));
        }

        internal static bool IsSkipExitAnimationEnabled()
        {
            // Any stored value other than 1 counts as disabled, including the default 0 returned
            // for a missing key.
            return PlayerPrefs.GetInt("Setting_SkipExitAnimation", 0) == 1;
        }

        internal static void SetSkipExitAnimationEnabled(bool enabled)
        {
            // Stored as 1 or 0 to match the check above. Save writes it out at once instead of
            // waiting for the application to quit.
            PlayerPrefs.SetInt("Setting_SkipExitAnimation", enabled ? 1 : 0);
            PlayerPrefs.Save();
        }

        private static bool ShouldSkipExitConfirmation()
        {
            // Holding either Shift key at the moment of quitting bypasses the confirmation even
            // while the saved setting is off.
            return IsSkipExitAnimationEnabled()
                || Input.GetKey(KeyCode.LeftShift)
                || Input.GetKey(KeyCode.RightShift);
        }

        /// <summary>
        /// Harmony prefix: returning true lets the original TryQuit run, and returning false
        /// replaces it entirely.
        /// </summary>
        [HarmonyPatch(typeof(PauseHandler), "TryQuit")]
        [HarmonyPrefix]
        private static bool TryQuit_Prefix(PauseHandler __instance)
        {
            if (!ShouldSkipExitConfirmation())
            {
                return true;
            }

            // Test levels keep the original quit flow even when the skip applies. A null world
            // counts as not a test level.
            if (WorldGeneration.world != null
                && WorldGeneration.world.biomeOverride == WorldGeneration.OverrideSceneType.TestLevel)
            {
                return true;
            }

            // With the original skipped, the prefix performs the exit itself. It clears the
            // handler's quit-pressed state, then calls ToMainMenu, and each step is skipped if its
            // target is null.
            __instance?.ResetQuitPressed();
            PlayerCamera.main?.ToMainMenu();
            return false;
        }
    }

    /// <summary>
    /// Keyboard combos for keybind settings. A combo is a normal KeyCode with a
    /// modifier mask stored above bit 16 and a marker at bit 30: pressing
    /// "Shift + G" stores KeyCode.G | modifiers, and it formats like
    /// "Shift + G". Plain KeyCodes are untouched.
    /// </summary>
    internal static class KeybindCombos
    {
        /// <summary>
        /// Per-key result cached by Refresh: the frame it was computed, the raw base-key state,
        /// whether modifiers were satisfied when the press began, and the three answers for that
        /// frame.
        /// </summary>
        private class PressState
        {
            public int Frame = InitialFrame;
            public bool WasDown;
            public bool ModsDuringPress;
            public bool Held;
            public bool Pressed;
            public bool Released;
        }

        [Flags]
        internal enum Modifiers
        {
            None = 0,
            Ctrl = 1,
            Shift = 2,
            Alt = 4,
        }

        /// <summary>
        /// The marker bit tells a combo apart from a plain KeyCode. For example, Combine(KeyCode.G
        /// (103), Modifiers.Shift) gives 0x40000000 | 0x20000 | 0x67 = 0x40020067.
        /// </summary>
        private const int ComboMarker = 1 << 30;
        private const int ModifierShift = 16;
        private const int BaseKeyMask = 0xFFFF;
        private const int ModifierMask = (int)(Modifiers.Ctrl | Modifiers.Shift | Modifiers.Alt);
        /// <summary>
        /// Time.frameCount is never negative, so -2 can never equal frameCount or frameCount - 1. A
        /// fresh state is therefore recognised only by the explicit check in Refresh.
        /// </summary>
        private const int InitialFrame = -2;

        /// <summary>
        /// Keyed by the full KeyCode, so G and Shift + G keep separate state even though they share
        /// a base key.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<KeyCode, PressState> states =
            new System.Collections.Generic.Dictionary<KeyCode, PressState>();

        public static bool IsCombo(KeyCode key)
        {
            return ((int)key & ComboMarker) != 0;
        }

        public static KeyCode Combine(KeyCode baseKey, Modifiers modifiers)
        {
            return ((KeyCode)((int)modifiers << ModifierShift)) | baseKey | (KeyCode)ComboMarker;
        }

        public static void Split(KeyCode key, out KeyCode baseKey, out Modifiers modifiers)
        {
            // The 0xFFFF mask drops both the modifier bits and the marker, and shifting down then
            // masking with 7 drops the marker. For 0x40020067 this yields base 0x67 and Shift. A
            // plain KeyCode comes back unchanged with Modifiers.None.
            baseKey = key & (KeyCode)BaseKeyMask;
            modifiers = (Modifiers)(((int)key >> ModifierShift) & ModifierMask);
        }

        public static string Format(KeyCode key)
        {
            KeyCode baseKey;
            Modifiers modifiers;
            Split(key, out baseKey, out modifiers);

            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            AppendModifier(stringBuilder, modifiers, Modifiers.Ctrl, "Ctrl");
            AppendModifier(stringBuilder, modifiers, Modifiers.Shift, "Shift");
            AppendModifier(stringBuilder, modifiers, Modifiers.Alt, "Alt");
            // The separator is added only after at least one modifier, so Ctrl|Shift over G reads
            // "Ctrl + Shift + G", and a plain key is just its friendly name.
            if (stringBuilder.Length > 0) stringBuilder.Append(" + ");
            stringBuilder.Append(InputDisplayHelper.GetFriendlyName(baseKey));
            return stringBuilder.ToString();
        }

        private static void AppendModifier(System.Text.StringBuilder builder, Modifiers modifiers, Modifiers flag, string name)
        {
            if ((modifiers & flag) == Modifiers.None)
            {
                return;
            }
            if (builder.Length > 0)
            {
                builder.Append(" + ");
            }
            builder.Append(name);
        }

        /// <summary>
        /// All three queries share the state computed on the first call in a frame, so the order of
        /// calls within a frame does not change their answers.
        /// </summary>
        public static bool GetKey(KeyCode key)
        {
            return Refresh(key).Held;
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return Refresh(key).Pressed;
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return Refresh(key).Released;
        }

        // Refreshes the key's state once per frame, so every query of a key
        // agrees within a frame. Transitions count only between consecutive
        // frames. Modifiers held when the press began still count for the
        // hold and the release, so "Ctrl+S" keeps working after releasing
        // Ctrl first.
        private static PressState Refresh(KeyCode key)
        {
            KeyCode baseKey;
            Modifiers modifiers;
            Split(key, out baseKey, out modifiers);

            PressState state;
            if (!states.TryGetValue(key, out state))
            {
                state = new PressState();
                states[key] = state;
            }
            if (state.Frame == Time.frameCount)
            {
                return state;
            }

            bool down = RawHeld(baseKey);
            bool mods = ModifiersHeld(modifiers);
            // An edge counts only if the last refresh was the previous frame, or if there has been
            // none yet. After skipped frames no Pressed or Released is reported, but a key found
            // down still recaptures its modifiers.
            bool sequential = state.Frame == Time.frameCount - 1 || state.Frame == InitialFrame;
            bool carried = state.ModsDuringPress;
            bool edge = sequential && down && !state.WasDown;
            bool releaseEdge = sequential && !down && state.WasDown;
            // Example Ctrl+S: on frame 10 both keys go down, giving an edge with mods true, so
            // Pressed and Held are true. On frame 11 Ctrl is up, and carried keeps Held true. On
            // frame 12 S is released, Released is true and the carry resets.
            if (edge || (!sequential && down))
            {
                carried = mods;
                state.ModsDuringPress = mods;
            }
            else if (releaseEdge)
            {
                state.ModsDuringPress = false;
            }
            state.WasDown = down;
            state.Frame = Time.frameCount;

            bool modsSatisfied = mods || carried;
            state.Held = down && modsSatisfied;
            // Pressed needs the modifiers held now, not carried ones, so pressing S after letting
            // Ctrl go does not fire Ctrl+S.
            state.Pressed = edge && mods;
            state.Released = releaseEdge && modsSatisfied;
            return state;
        }

        // The Mouse0..Mouse6 codes are read through the mouse button query.
        private static bool RawHeld(KeyCode baseKey)
        {
            int button = MouseButtonIndex(baseKey);
            return button < 0 ? Input.GetKey(baseKey) : Input.GetMouseButton(button);
        }

        /// <summary>
        /// Mouse0 through Mouse6 are contiguous, so Mouse2 maps to button 2. Anything outside that
        /// range gives -1 and is read as a keyboard key.
        /// </summary>
        private static int MouseButtonIndex(KeyCode key)
        {
            int button = (int)key - (int)KeyCode.Mouse0;
            return button < 0 || button > 6 ? -1 : button;
        }

        private static bool ModifiersHeld(Modifiers modifiers)
        {
            // Either the left or the right key satisfies each flag. With Modifiers.None every
            // check passes, so a plain key needs no modifiers.
            if ((modifiers & Modifiers.Ctrl) != 0 && !Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl))
            {
                return false;
            }
            if ((modifiers & Modifiers.Shift) != 0 && !Input.GetKey(KeyCode.LeftShift) && !Input.GetKey(KeyCode.RightShift))
            {
                return false;
            }
            if ((modifiers & Modifiers.Alt) != 0 && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt))
            {
                return false;
            }
            return true;
        }

        // Capture coroutine for a recapture button. Modifiers held when a
        // non-modifier key is pressed contribute to the bind, so holding Shift
        // and pressing G stores "Shift + G". Pressing a modifier alone and
        // releasing all modifiers commits that modifier as a plain key.
        public static IEnumerator Capture(SettingKeybind keybind, TextMeshProUGUI text)
        {
            if (text != null)
            {
                text.text = "...";
            }

            // Remembers only the first modifier pressed. It becomes the bind if all modifiers are
            // released before any other key is pressed.
            KeyCode pendingModifier = KeyCode.None;
            while (true)
            {
                bool isHeldModifier;
                KeyCode pressed = FindPressedKey(out isHeldModifier);

                if (pressed != KeyCode.None && isHeldModifier)
                {
                    if (pendingModifier == KeyCode.None)
                    {
                        pendingModifier = pressed;
                    }
                }
                else if (pressed != KeyCode.None)
                {
                    Modifiers modifiers = HeldModifiers();
                    // With no modifiers held, the bare key is stored, so the result is identical
                    // to an ordinary uncombined KeyCode.
                    Commit(keybind, text, modifiers == Modifiers.None ? pressed : Combine(pressed, modifiers));
                    yield break;
                }

                // Checked after the press handling. On the frame a modifier goes down it is still
                // held, so nothing commits until every modifier is up. Pressing G first instead
                // commits Shift + G.
                if (pendingModifier != KeyCode.None && HeldModifiers() == Modifiers.None)
                {
                    Commit(keybind, text, pendingModifier);
                    yield break;
                }

                // Waits one frame and polls again; the loop ends only through one of the two
                // commits.
                yield return null;
            }
        }

        private static Modifiers HeldModifiers()
        {
            Modifiers modifiers = Modifiers.None;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                modifiers |= Modifiers.Ctrl;
            }
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
            {
                modifiers |= Modifiers.Shift;
            }
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt))
            {
                modifiers |= Modifiers.Alt;
            }
            return modifiers;
        }

        private static bool IsModifier(KeyCode key)
        {
            return key == KeyCode.LeftControl || key == KeyCode.RightControl
                || key == KeyCode.LeftShift || key == KeyCode.RightShift
                || key == KeyCode.LeftAlt || key == KeyCode.RightAlt;
        }

        // Modifiers yield to the first non-modifier press of the frame.
        private static KeyCode FindPressedKey(out bool isModifier)
        {
            // Scans every KeyCode and returns the first non-modifier pressed this frame. Otherwise
            // it returns the first modifier found. With nothing pressed it returns None with
            // isModifier true, which Capture ignores because it tests for None first.
            KeyCode modifier = KeyCode.None;
            foreach (KeyCode keyCode in (KeyCode[])Enum.GetValues(typeof(KeyCode)))
            {
                if (!Input.GetKeyDown(keyCode))
                {
                    continue;
                }
                if (IsModifier(keyCode))
                {
                    if (modifier == KeyCode.None)
                    {
                        modifier = keyCode;
                    }
                }
                else
                {
                    isModifier = false;
                    return keyCode;
                }
            }
            isModifier = true;
            return modifier;
        }

        private static void Commit(SettingKeybind keybind, TextMeshProUGUI text, KeyCode value)
        {
            // The value is set and applied first, so the label text is then read back from the
            // keybind's own display string.
            keybind.SetValue(value);
            keybind.Apply();
            if (text != null)
            {
                text.text = keybind.GetDisplayString();
            }
        }
    }
}
