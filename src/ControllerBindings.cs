/*
 * Keeps the controller's button-to-action map, with string keys and defaults built in. SetBinding
 * checks the button and the action against fixed sets, then writes the whole map to PlayerPrefs.
 * Initialize loads stored values over the defaults, keeping only known actions. ShouldTrigger is
 * the lookup that decides whether a button fires an action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Allows remapping controller buttons to different actions.
    /// Uses PlayerPrefs to persist bindings.
    /// </summary>
    public static class ControllerBindings
    {
        // Default bindings: button name -> action name
        private static Dictionary<string, string> bindings = new Dictionary<string, string>
        {
            { "A",       "jump"         },
            { "B",       "itemuse"       },
            { "X",       "autopick"     },
            { "Y",       "throw"         },
            { "DpadUp",  "toggleinventory" },
            { "DpadDown","woundview"     },
            { "DpadLeft","craft"         },
            { "DpadRight","switchhands"  },
            { "Start",   "pause"         },
            { "Back",    "console"       },  // Back button opens console
            { "RT",      "attack"        },
            { "LT",      "iteminteract"   },
            { "RB",      "slowmouse"      },
            { "LB",      "shift"         },
            { "L3",      "ragdoll"       }   // Left stick press
        };

        /// <summary>
        /// The buttons SetBinding accepts and the only keys LoadBindings reads from PlayerPrefs.
        /// </summary>
        private static readonly HashSet<string> validButtons = new HashSet<string>
        {
            "A", "B", "X", "Y", "DpadUp", "DpadDown", "DpadLeft", "DpadRight",
            "Start", "Back", "RT", "LT", "RB", "LB", "L3"
        };

        /// <summary>
        /// "none" is a valid action, so a button can be left without one.
        /// </summary>
        private static readonly HashSet<string> validActions = new HashSet<string>
        {
            "jump", "itemuse", "throw", "attack", "iteminteract",
            "toggleinventory", "woundview", "craft", "switchhands",
            "pause", "console", "autopick", "slowmouse", "shift", "ragdoll", "none"
        };

        private static ManualLogSource Logger;

        /// <summary>
        /// Until this runs, the built-in defaults are used and Logger is null, which the
        /// null-conditional logging calls allow for.
        /// </summary>
        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            LoadBindings();
        }

        /// <summary>
        /// Get the action bound to a button
        /// </summary> 
        public static string GetBinding(string button)
        {
            // An unknown or missing button reports "none", so ShouldTrigger with "none" is true
            // for it.
            if (bindings.TryGetValue(button, out string action))
                return action;
            return "none";
        }

        /// <summary>
        /// Bind a button to an action
        /// </summary>
        public static bool SetBinding(string button, string action)
        {
            if (!validButtons.Contains(button))
            {
                Logger?.LogWarning($"[ControllerBindings] Invalid button: {button}");
                return false;
            }
            if (!validActions.Contains(action))
            {
                Logger?.LogWarning($"[ControllerBindings] Invalid action: {action}");
                return false;
            }
            // Each change saves the whole map, not only the entry that changed.
            bindings[button] = action;
            SaveBindings();
            return true;
        }

        public static void ResetBindings()
        {
            // This replaces the map with a fresh copy of the defaults and saves it, overwriting
            // stored values for every button.
            bindings = new Dictionary<string, string>
            {
                { "A",       "jump"         },
                { "B",       "itemuse"       },
                { "X",       "autopick"     },
                { "Y",       "throw"         },
                { "DpadUp",  "toggleinventory" },
                { "DpadDown","woundview"     },
                { "DpadLeft","craft"         },
                { "DpadRight","switchhands"  },
                { "Start",   "pause"         },
                { "Back",    "console"       },  // Back button opens console
                { "RT",      "attack"        },
                { "LT",      "iteminteract"   },
                { "RB",      "slowmouse"      },
                { "LB",      "shift"         },
                { "L3",      "ragdoll"       }   // Left stick press
            };
            SaveBindings();
        }

        public static string ListBindings()
        {
            var lines = new List<string>
            {
                "Face Buttons:",
                $"  A      - {GetBinding("A")}",
                $"  B      - {GetBinding("B")}",
                $"  X      - {GetBinding("X")}",
                $"  Y      - {GetBinding("Y")}",
                "",
                "D-Pad:",
                $"  Up     - {GetBinding("DpadUp")}",
                $"  Down   - {GetBinding("DpadDown")}",
                $"  Left   - {GetBinding("DpadLeft")}",
                $"  Right  - {GetBinding("DpadRight")}",
                "",
                "Triggers:",
                $"  RT     - {GetBinding("RT")}",
                $"  LT     - {GetBinding("LT")}",
                "",
                "Bumpers:",
                $"  RB     - {GetBinding("RB")}",
                $"  LB     - {GetBinding("LB")}",
                "",
                "Stick Press:",
                $"  L3     - {GetBinding("L3")}",
                "",
                "Special:",
                $"  Start  - {GetBinding("Start")}",
                $"  Back   - {GetBinding("Back")}",
                "",
                "Use: controllerbind <button> <action>"
            };
            return string.Join("\n", lines);
        }

        public static string ListActions()
        {
            // The actions come out in HashSet enumeration order, which is not guaranteed to match
            // the declaration order.
            return "Valid actions: " + string.Join(",\n", validActions);
        }

        private static void SaveBindings()
        {
            try
            {
                foreach (var kvp in bindings)
                {
                    // Each button is stored under "ControllerBind_" followed by the button name,
                    // for example "ControllerBind_A".
                    PlayerPrefs.SetString($"ControllerBind_{kvp.Key}", kvp.Value);
                }
                PlayerPrefs.Save();
            }
            catch (Exception ex)
            {
                Logger?.LogError($"[ControllerBindings] Failed to save bindings: {ex.Message}");
            }
        }

        private static void LoadBindings()
        {
            try
            {
                // Loading starts from a copy of the current map, so a button with a missing or
                // unknown stored value keeps its current action. For example, a stored "fly" for A
                // is ignored and A stays "jump".
                var loaded = new Dictionary<string, string>(bindings);
                foreach (var button in validButtons)
                {
                    string action = PlayerPrefs.GetString($"ControllerBind_{button}", "");
                    if (!string.IsNullOrEmpty(action) && validActions.Contains(action))
                        loaded[button] = action;
                }
                // The map is replaced only after every button is read, so an exception leaves the
                // old map in place.
                bindings = loaded;
            }
            catch (Exception ex)
            {
                Logger?.LogError($"[ControllerBindings] Failed to load bindings: {ex.Message}");
            }
        }

        /// <summary>
        /// Check whether a button is bound to the given action
        /// </summary>
        public static bool ShouldTrigger(string button, string action)
        {
            // An exact, case-sensitive string comparison.
            return GetBinding(button) == action;
        }

        /// <summary>
        /// The enum is turned into the string key used in the map before the lookup.
        /// </summary>
        internal static bool ShouldTrigger(ControllerButton button, string action)
            => ShouldTrigger(ControllerButtonNames.ToBindingKey(button), action);
    }
}
