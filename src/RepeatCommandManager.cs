/*
 * Runs a console command a set number of times with a delay, and a controlrepeat command manages
 * those runs. The first run happens at once, and the remaining runs are stored as named entries
 * that one shared coroutine counts down in unscaled time. StartRepeat checks the arguments and
 * adds entries, and Control pauses, resumes, stops or lists them. RefreshAutofill keeps
 * controlrepeat's name suggestions in step with the list. EnsureDriver starts the coroutine only
 * when needed, and the coroutine ends once the list is empty, clearing driverRunning so a later
 * repeat can start it again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QoL_Unknown
{
    internal static class RepeatCommandManager
    {
        /// <summary>
        /// TimesTotal includes the immediate first run, so TimesRemaining starts one lower.
        /// </summary>
        class RepeatEntry
        {
            public string Name;
            public string Commands;
            public float Delay;
            public int TimesTotal;
            public int TimesRemaining;
            /// <summary>
            /// Time gathered since the last run, including any leftover from overshooting the
            /// delay.
            /// </summary>
            public float Elapsed;
            public bool Paused;
        }

        static readonly List<RepeatEntry> entries = new List<RepeatEntry>();
        /// <summary>
        /// Only ever increases. GenerateName skips any number whose name is already in use.
        /// </summary>
        static int autoNameCounter;
        /// <summary>
        /// True while the Driver coroutine is running, so at most one is started.
        /// </summary>
        static bool driverRunning;

        public static void StartRepeat(string[] args)
        {
            // args[0] is the command word, [1] the count, [2] the delay, [3] the command string,
            // and [4] onward an optional name joined with spaces.
            if (args.Length <= 3)
                throw new Exception($"Expected at least {3} argument{(3 == 1 ? "" : "s")}, but got {args.Length - 1}.");

            if (!int.TryParse(args[1], out int times))
                throw new Exception($"\"{args[1]}\" is not a valid integer value! (0, 1, 5, etc)");
            // The invariant culture makes the decimal separator '.' whatever the system locale is.
            if (!float.TryParse(args[2], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float delay))
                throw new Exception($"\"{args[2]}\" is not a valid float value! (2, 0.7, 14.1, etc)");

            // A count below one does nothing, not even the first run.
            if (times < 1)
                return;

            string name = args.Length > 4 ? string.Join(" ", args.Skip(4)).Trim() : "";
            // Find compares names ignoring case, so a duplicate in any letter case is rejected.
            if (name.Length == 0)
                name = GenerateName();
            else if (Find(name) != null)
                throw new Exception($"A repeat command named \"{name}\" is already active!");

            // First run is synchronous, matching the original repeat command's first output.
            ConsoleHelper.RunCommandString(ConsoleScript.instance, args[3]);

            // A single run needs no entry and no coroutine.
            if (times == 1)
                return;

            // For example, times 5 with delay 2 gives one run now and four more, each 2 seconds
            // apart.
            entries.Add(new RepeatEntry
            {
                Name = name,
                Commands = args[3],
                Delay = delay,
                TimesTotal = times,
                TimesRemaining = times - 1,
                Elapsed = 0f,
                Paused = false
            });
            // Registers the name for autofill, then makes sure the coroutine is running to serve
            // the new entry.
            RefreshAutofill();
            EnsureDriver();
            ConsoleHelper.LogToConsole(ConsoleScript.instance,
                $"<color=green>Repeat \"{name}\" started: " + times + "x \"" + args[3] + "\" every " + delay + "s.</color>");
        }

        public static void Control(string[] args)
        {
            if (args.Length < 2)
                throw new Exception($"Expected at least {1} argument, but got {args.Length - 1}.");

            string action = args[1].ToLowerInvariant();
            if (action == "list")
            {
                ListAll();
                return;
            }

            if (action != "pause" && action != "unpause" && action != "stop")
                throw new Exception($"\"{args[1]}\" is not a valid controlrepeat action! (pause, unpause, stop, list)");

            if (args.Length < 3)
                throw new Exception($"Expected a repeat command name after \"{action}\".");

            // Names can contain spaces, so everything after the action is joined back together.
            string name = string.Join(" ", args.Skip(2)).Trim();
            RepeatEntry entry = Find(name);
            if (entry == null)
                throw new Exception($"No active repeat command named \"{name}\". Use controlrepeat list to see active repeats.");

            switch (action)
            {
                case "pause":
                    entry.Paused = true;
                    ConsoleHelper.LogToConsole(ConsoleScript.instance, $"<color=yellow>Paused repeat \"{entry.Name}\".</color>");
                    break;
                case "unpause":
                    entry.Paused = false;
                    ConsoleHelper.LogToConsole(ConsoleScript.instance, $"<color=green>Unpaused repeat \"{entry.Name}\".</color>");
                    break;
                case "stop":
                    entries.Remove(entry);
                    RefreshAutofill();
                    ConsoleHelper.LogToConsole(ConsoleScript.instance, $"<color=orange>Stopped repeat \"{entry.Name}\".</color>");
                    break;
            }
        }

        public static void RefreshAutofill()
        {
            var command = ConsoleScript.SearchExact("controlrepeat");
            if (command?.argAutofill == null)
                return;

            // Replaces argument slot 1's suggestions with the current entry names.
            command.argAutofill[1] = entries.Select(e => e.Name).ToList();
        }

        static void ListAll()
        {
            if (entries.Count == 0)
            {
                ConsoleHelper.LogToConsole(ConsoleScript.instance, "No active repeat commands.");
                return;
            }

            string output = $"<color=green>Active repeat commands ({entries.Count}):</color>";
            foreach (var entry in entries)
            {
                // done includes the first run. For example, a total of 5 with 3 remaining shows
                // 2/5.
                int done = entry.TimesTotal - entry.TimesRemaining;
                output += $"\n<color=yellow>{entry.Name}</color> - {(entry.Paused ? "<color=orange>paused</color>" : "<color=green>running</color>")}, " +
                          $"{done}/{entry.TimesTotal} repeats done, every {entry.Delay}s <color=#888888>[{entry.Commands}]</color>";
            }
            ConsoleHelper.LogToConsole(ConsoleScript.instance, output);
        }

        static RepeatEntry Find(string name) => entries.FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

        static string GenerateName()
        {
            string name;
            do
            {
                // The counter goes up before each try, so names start at repeat1.
                autoNameCounter++;
                name = "repeat" + autoNameCounter;
            } while (Find(name) != null);
            return name;
        }

        static void EnsureDriver()
        {
            // If there is no console instance to host the coroutine, the new entry stays queued
            // until a later call finds one.
            if (driverRunning || ConsoleScript.instance == null)
                return;
            driverRunning = true;
            ConsoleScript.instance.StartCoroutine(Driver());
        }

        // Drives all active repeat commands. Uses unscaledDeltaTime so time-scale controls don't affect the delays.
        static IEnumerator Driver()
        {
            while (entries.Count > 0)
            {
                float dt = Time.unscaledDeltaTime;
                // Iterates backwards so that RemoveAt(i) does not shift entries not yet visited
                // this frame.
                for (int i = entries.Count - 1; i >= 0; i--)
                {
                    var entry = entries[i];
                    // A paused entry gathers no time, so its progress toward the next run is kept.
                    if (entry.Paused)
                        continue;

                    entry.Elapsed += dt;
                    // Each entry runs at most once per frame. For example, with a delay of 0.1 and
                    // a 0.35s frame, one run fires and 0.25 carries over to catch up on later
                    // frames.
                    if (entry.Elapsed < entry.Delay)
                        continue;

                    // Carry over leftover time so delays stay accurate regardless of frame rate.
                    entry.Elapsed -= entry.Delay;
                    ConsoleHelper.RunCommandString(ConsoleScript.instance, entry.Commands);
                    entry.TimesRemaining--;
                    // A finished entry is removed from both the list and the autofill names.
                    if (entry.TimesRemaining <= 0)
                    {
                        entries.RemoveAt(i);
                        RefreshAutofill();
                    }
                }
                // Waits one frame between passes.
                yield return null;
            }
            // Reached once the list is empty, so a later EnsureDriver starts a new coroutine.
            driverRunning = false;
        }
    }
}
