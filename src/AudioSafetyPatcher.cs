/*
 * Quiets loud game sounds and caps their pitch by patching Sound.Play with Harmony, lets players
 * set per-sound volume multipliers with a "noise" console command, and saves those multipliers in
 * PlayerPrefs. Initialize must run first, because it loads the saved overrides into the shared
 * static dictionary before any hook is installed. Each hooked Sound.Play call goes through
 * ApplyAudioSafety, where a matching user override takes the place of the built-in keyword
 * reductions. The MusicManager hooks apply the same overrides to the music and drone sources
 * around each Update. The MP3 menu is reordered so tracks added after the built-in ones come
 * first, and SoundLibrary gathers clip names from Resources and, when it is loaded, from the
 * CuCoreLib plugin's audio cache.
 */
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

namespace QoL_Unknown
{
    internal class AudioSafetyPatcher
    {
        /// <summary>
        /// Set only by Initialize; the save and load error paths log through it.
        /// </summary>
        private static ManualLogSource Logger;
        /// <summary>
        /// Keys are tested as substrings of a lowercased sound name, and values are multipliers
        /// kept between 0 and MaxUserVolumeOverride. Every hook and the console command share this
        /// one dictionary.
        /// </summary>
        private static Dictionary<string, float> UserVolumeOverrides = new Dictionary<string, float>();

        const string PREFS_KEY = "QoL_AudioOverrides";

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            // Loading before PatchAll means the first hooked Sound.Play already sees the saved
            // overrides.
            LoadOverrides();

            var harmony = new Harmony("org.bepinex.plugins.qol.audiosafety");
            // PatchAll on this type applies every Harmony-attributed method declared in it,
            // including the ConsoleScript, MusicManager and MP3Menu hooks.
            harmony.PatchAll(typeof(AudioSafetyPatcher));
        }

        private static void SaveOverrides()
        {
            try
            {
                // Writes name=value pairs joined by ';'. For example, {explosion: 0.5, zap: 1.2}
                // becomes "explosion=0.5;zap=1.2", which is the format LoadOverrides splits again.
                string data = string.Join(";", UserVolumeOverrides.Select(x => $"{x.Key}={x.Value}"));
                PlayerPrefs.SetString(PREFS_KEY, data);
                PlayerPrefs.Save();
            }
            catch (Exception ex) { Logger.LogError("Read/write issue in mod :( " + ex); }
        }

        // load user configuration
        private static void LoadOverrides()
        {
            try
            {
                // With no saved key the method returns before Clear, so the dictionary keeps
                // whatever it already holds.
                if (!PlayerPrefs.HasKey(PREFS_KEY)) return;

                string data = PlayerPrefs.GetString(PREFS_KEY);
                string[] entries = data.Split(';');

                UserVolumeOverrides.Clear();
                foreach (var entry in entries)
                {
                    if (string.IsNullOrWhiteSpace(entry)) continue;

                    string[] kv = entry.Split('=');
                    // Entries that do not split into exactly two parts, or whose value does not
                    // parse, are skipped without a message. Stored values are clamped again, so
                    // 3.0 loads as 1.2.
                    if (kv.Length == 2 && float.TryParse(kv[1], out float storedVolume))
                    {
                        UserVolumeOverrides[kv[0]] = Mathf.Clamp(storedVolume, 0f, MaxUserVolumeOverride);
                    }
                }
            }
            catch (Exception ex) { Logger.LogError("Read/write issue in mod :( " + ex); }
        }

        /// <summary>
        /// Returns the multiplier of the first key contained in the name, or 1 when no key matches.
        /// </summary>
        public static float GetOverride(string soundName)
        {
            if (TryGetOverrideMultiplier(soundName, out float multiplier))
            {
                return multiplier;
            }

            return 1f;
        }
        /// <summary>
        /// Stores the name as given, without lowercasing. Matching compares keys against lowercased
        /// sound names, so only lowercase keys can match. The change is saved at once.
        /// </summary>
        public static void SetOverride(string soundName, float volume)
        {
            float safeVolume = Mathf.Clamp(volume, 0f, MaxUserVolumeOverride);
            if (UserVolumeOverrides.ContainsKey(soundName))
                UserVolumeOverrides[soundName] = safeVolume;
            else
                UserVolumeOverrides.Add(soundName, safeVolume);

            SaveOverrides();
        }
        /// <summary>
        /// Saving an empty dictionary writes an empty string, which LoadOverrides reads back as no
        /// entries.
        /// </summary>
        public static void ClearAllOverrides()
        {
            UserVolumeOverrides.Clear();
            SaveOverrides();
        }

        // kind of hardcoded but works :thumbsup:
        private static readonly HashSet<string> LoudNoises = new HashSet<string>
        {
            "sonarmegaouchfixed", "sonarmegaouch", "sonarouch", "explosion", "warningloop", "lobotomy",
            "cuteye", "shotgunshot", "gunrifleshot", "pistolshot", "rifleshot", "pumpend"
        };

        /// <summary>
        /// Checked only when no LoudNoises keyword matched. Each match halves the volume.
        /// </summary>
        private static readonly HashSet<string> SomewhatLoudNoises = new HashSet<string>
        {
            "mindwipe", "healthpanel-alert", "laststanddrone", "pumpstart", "cut5", "megabite",
            "drillloop", "cut1", "cut2", "cut3", "glass", "zap", "saw", "selfharm1",
            "bulbbreak", "beep", "turretcount", "turretsee"
        };

        /// <summary>
        /// Each entry here also appears in LoudNoises, and that is the only place this set is read.
        /// </summary>
        private static readonly HashSet<string> FirearmNoises = new HashSet<string>
        {
            "shotgunshot", "gunrifleshot", "pistolshot", "rifleshot"
        };

        // hard pitch cap more than 1.25x is painful
        const float PitchCap = 1.25f;

        /// <summary>
        /// The upper bound for every stored override, applied on load, in SetOverride and in the
        /// console command.
        /// </summary>
        internal const float MaxUserVolumeOverride = 1.2f;
        const float LoudNoiseMultiplier = 0.15f;      // Drastically reduces volume (env hearing protection and other protection should feel realistic)
        const float FirearmNoiseMultiplier = 0.35f;      // Drastically reduces volume (env hearing protection and other protection should feel realistic)
        const float SomewhatLoudNoiseMultiplier = 0.50f;      // Slightly reduces volume

        /// <summary>
        /// Runs after the game has registered its own commands and appends the "noise" command to
        /// ConsoleScript.Commands.
        /// </summary>
        [HarmonyPatch(typeof(ConsoleScript), "RegisterAllCommands")]
        [HarmonyPostfix]
        private static void RegisterCommands_Postfix()
        {
            List<string> allSounds = new List<string>();

            try
            {
                // If loading fails, the empty catch keeps whatever names were gathered so far, so
                // autocomplete simply offers fewer names.
                foreach (var clip in Resources.LoadAll<AudioClip>("Sounds"))
                {
                    if (clip != null) allSounds.Add(clip.name);
                }
            }
            catch { }

            // Load fills the CuCoreLib clip table. Its names are added only when they are not
            // already listed, which avoids duplicates.
            SoundLibrary.Load();
            allSounds.AddRange(SoundLibrary.CuCoreLibClipNames.Where(name => !allSounds.Contains(name)));

            // Key 0 maps to the action words and key 1 to the sound names, matching the first two
            // parameter descriptions below.
            var autocomplete = new Dictionary<int, List<string>>
            {
                { 0, new List<string> { "change", "list", "remove", "clear" } },
                { 1, allSounds }
            };

            ConsoleScript.Commands.Add(new Command(
                "noise",
                "Manage sound volume overrides.",
                (args) => {
                    // The action is read from args[1] and the sound name from args[2], so fewer
                    // than two entries means no action was given.
                    if (args.Length < 2)
                        throw new Exception("Usage: noise [change/list/remove/clear] ...");

                    string action = args[1].ToLower();

                    if (action == "list")
                    {
                        if (UserVolumeOverrides.Count == 0)
                        {
                            ConsoleHelper.LogToConsole(ConsoleScript.instance, "No custom sound overrides set.");
                            return;
                        }

                        string msg = "Current Sound Overrides\n";
                        foreach (var kv in UserVolumeOverrides)
                            msg += $" - \"{kv.Key}\": {kv.Value * 100f:0}%\n";

                        ConsoleHelper.LogToConsole(ConsoleScript.instance, msg.TrimEnd());
                        return;
                    }

                    if (action == "clear")
                    {
                        UserVolumeOverrides.Clear();
                        SaveOverrides();
                        ConsoleHelper.LogToConsole(ConsoleScript.instance, "Cleared all custom sound overrides.");
                        return;
                    }

                    // "list" and "clear" need no sound name, so this check comes after them.
                    if (args.Length < 3)
                        throw new Exception("Missing sound name argument.");

                    // Lowercased so the key can match the lowercased sound ids in
                    // TryGetOverrideMultiplier.
                    string name = args[2].ToLower();

                    if (action == "remove" || action == "delete")
                    {
                        if (UserVolumeOverrides.ContainsKey(name))
                        {
                            UserVolumeOverrides.Remove(name);
                            SaveOverrides();
                            ConsoleHelper.LogToConsole(ConsoleScript.instance, $"Removed override for \"{name}\".");
                        }
                        else
                        {
                            ConsoleHelper.LogToConsole(ConsoleScript.instance, $"No override found for \"{name}\".");
                        }
                        return;
                    }

                    // Change/Add logic
                    if (action == "change" || action == "set" || action == "add")
                    {
                        if (args.Length < 4)
                            throw new Exception("Missing volume argument. Usage: noise change [name] [volume]");

                        if (float.TryParse(args[3], out float enteredVolume))
                        {
                            // If volume > 5, we assume they want 0-100 scaling (e.g. 100 -> 1.0)
                            // If <= 5, we assume they want direct multiplier (1.2 -> 1.2, 0.5 -> 0.5)
                            float finalVol = enteredVolume > 5f ? enteredVolume / 100f : enteredVolume;
                            // Worked values: 80 becomes 0.8; 150 becomes 1.5 and is clamped to
                            // 1.2; 3 stays a multiplier and is clamped to 1.2; a negative value
                            // becomes 0, which mutes the sound.
                            finalVol = Mathf.Clamp(finalVol, 0f, AudioSafetyPatcher.MaxUserVolumeOverride);

                            if (UserVolumeOverrides.ContainsKey(name))
                                UserVolumeOverrides[name] = finalVol;
                            else
                                UserVolumeOverrides.Add(name, finalVol);

                            SaveOverrides();
                            ConsoleHelper.LogToConsole(ConsoleScript.instance, $"Set volume for \"{name}\" to {finalVol} ({finalVol * 100f:0}%).");
                        }
                        else
                        {
                            throw new Exception("Invalid volume number.");
                        }
                    }
                    else
                    {
                        throw new Exception($"Unknown action '{action}'. Use change, list, remove, or clear.");
                    }
                },
                autocomplete,
                ("string action", "change/list/remove/clear"),
                ("string sound", "Name of the sound file"),
                ("float volume", "New volume (0.0 - 1.2 or 0 - 120)")
            ));
        }

        /// <summary>
        /// Targets the nine-parameter Sound.Play overload. Arguments 5 and 6 are its volume and
        /// pitch, and they are rewritten by ref before the original method runs.
        /// </summary>
        [HarmonyPatch(typeof(Sound), nameof(Sound.Play), new Type[]
        {
            typeof(AudioClip), typeof(Vector2), typeof(bool), typeof(bool), typeof(Transform),
            typeof(float), typeof(float), typeof(bool), typeof(bool)
        })]
        [HarmonyPrefix]
        private static void Sound_Play_Clip_Prefix(AudioClip clip, [HarmonyArgument(5)] ref float volume, [HarmonyArgument(6)] ref float pitch)
        {
            // With a null clip nothing changes, and the pitch is not capped either.
            if (clip == null) return;
            ApplyAudioSafety(clip.name, ref volume, ref pitch);
        }

        private static void ApplyAudioSafety(string soundId, ref float volume, ref float pitch)
        {
            // A blank id cannot match anything, so only the pitch cap applies.
            if (string.IsNullOrWhiteSpace(soundId))
            {
                if (pitch > PitchCap)
                    pitch = PitchCap;
                return;
            }

            string normalized = soundId.ToLowerInvariant();

            // A user override takes precedence over every built-in rule and still applies while
            // the module is disabled. For example, an "explosion" override of 0.5 turns volume 1.0
            // into 0.5 instead of 0.15.
            if (TryGetOverrideMultiplier(normalized, out float multiplier))
            {
                volume *= Mathf.Max(0f, multiplier);
            }
            else
            {
                // When the module is off and no override matched, only the pitch cap is applied.
                if (!QoLModuleManager.IsEnabled("qol_audio_safety"))
                {
                    if (pitch > PitchCap)
                        pitch = PitchCap;
                    return;
                }

                // This reduction stacks with the keyword checks below. A name containing both
                // "tinnitus" and "beep" goes from 1.0 to 0.05 × 0.5 = 0.025.
                if (normalized.Contains("tinnitus"))
                    volume *= 0.05f;

                bool isLoudNoise = false;

                // Substring match: the first keyword found ends the loop, so at most one
                // loud-noise multiplier is applied even when several keywords occur in the name.
                foreach (var keyword in LoudNoises)
                {
                    if (normalized.Contains(keyword))
                    {
                        // This works only because every firearm keyword is also in LoudNoises. For
                        // example, "pistolshot" at volume 1.0 becomes 0.35, while "explosion"
                        // becomes 0.15.
                        volume *= FirearmNoises.Contains(keyword) ? FirearmNoiseMultiplier : LoudNoiseMultiplier;
                        isLoudNoise = true;
                        break;
                    }
                }

                // <=== SOMEWHAT LOUD NOISE CHECK ===>
                // Only checked if it wasn't already determined to be a LOUD noise
                if (!isLoudNoise)
                {
                    foreach (var keyword in SomewhatLoudNoises)
                    {
                        if (normalized.Contains(keyword))
                        {
                            volume *= SomewhatLoudNoiseMultiplier;
                            break; // Exit the loop once a match is found
                        }
                    }
                }
                // <=== END SOMEWHAT LOUD NOISE CHECK ===>
            }

            // Applied on every path that gets this far. A pitch of 1.5 becomes 1.25, and lower
            // pitches are left unchanged.
            if (pitch > PitchCap)
                pitch = PitchCap;
        }

        /// <summary>
        /// Divides out the multiplier that the postfix applied on the previous frame, so the game's
        /// Update works from the unscaled drone volume. Without this step the scaling would
        /// compound every frame. For example, with 0.5, a volume of 0.4 is restored to 0.8, and the
        /// postfix lowers it to 0.4 again.
        /// </summary>
        [HarmonyPatch(typeof(MusicManager), "Update")]
        [HarmonyPrefix]
        private static void MusicManager_Update_Prefix(MusicManager __instance, List<AudioSource> ___droneSources)
        {
            if (__instance == null || ___droneSources == null || __instance.droneTracks == null)
                return;

            // Stops at the shorter list, so tracks and sources are only paired by index where both
            // exist.
            int count = Mathf.Min(___droneSources.Count, __instance.droneTracks.Count);
            for (int i = 0; i < count; i++)
            {
                var track = __instance.droneTracks[i];
                var source = ___droneSources[i];
                // A silent source has nothing to restore.
                if (track?.clip == null || source == null || source.volume <= 0f)
                    continue;

                float multiplier = GetVolumeMultiplierOrDefault(track.clip.name);
                // A zero multiplier would divide by zero, and 1 would change nothing.
                if (multiplier <= 0f || multiplier == 1f)
                    continue;

                source.volume = Mathf.Clamp01(source.volume / multiplier);
            }
        }

        /// <summary>
        /// Scales each drone source and the main music source by its clip's override after the game
        /// has set their volumes for this frame. Results are limited to 0–1.
        /// </summary>
        [HarmonyPatch(typeof(MusicManager), "Update")]
        [HarmonyPostfix]
        private static void MusicManager_Update_Postfix(MusicManager __instance, AudioSource ___source, List<AudioSource> ___droneSources)
        {
            if (__instance == null || ___droneSources == null || __instance.droneTracks == null)
                return;

            int count = Mathf.Min(___droneSources.Count, __instance.droneTracks.Count);
            for (int i = 0; i < count; i++)
            {
                var track = __instance.droneTracks[i];
                var source = ___droneSources[i];
                if (track?.clip == null || source == null)
                    continue;

                float multiplier = GetVolumeMultiplierOrDefault(track.clip.name);
                if (multiplier == 1f)
                    continue;

                source.volume = Mathf.Clamp01(source.volume * multiplier);
            }

            // The main source is scaled here only; the prefix does not divide it back.
            if (___source != null && ___source.clip != null)
            {
                float multiplier = GetVolumeMultiplierOrDefault(___source.clip.name);
                if (multiplier != 1f)
                {
                    ___source.volume = Mathf.Clamp01(___source.volume * multiplier);
                }
            }
        }

        [HarmonyPatch(typeof(MP3Menu), "LoadAllMusic")]
        [HarmonyPostfix]
        private static void MP3Menu_LoadAllMusic_Postfix(MP3Menu __instance, ref IEnumerator __result)
        {
            // Wraps the original coroutine and, once it completes, moves the tracks
            // added past the built-in clips to the top of the clip and dropdown lists.
            __result = CustomMusicFirst(__instance, __result);
        }

        /// <summary>
        /// The built-in count is read before the original coroutine takes its first step, so
        /// anything beyond it afterwards was added by the load.
        /// </summary>
        private static IEnumerator CustomMusicFirst(MP3Menu menu, IEnumerator original)
        {
            int builtInCount = MP3Menu.clips != null ? MP3Menu.clips.Count : 0;

            // Passes each yielded value through, so Unity waits exactly as it would for the
            // original coroutine.
            while (original.MoveNext())
                yield return original.Current;

            var clips = MP3Menu.clips;
            var dropdown = MP3Menu.dropdownList;

            // only safe to reorder as the two lists stayed index-aligned
            if (clips == null || dropdown == null || clips.Count != dropdown.Count || builtInCount >= clips.Count)
                yield break;

            // For example, with 10 built-in clips and 3 loaded ones, indices 10–12 move to 0–2 in
            // both lists, which keeps them aligned.
            MoveTailToFront(clips, builtInCount);
            MoveTailToFront(dropdown, builtInCount);

            if (menu != null && menu.dropdown != null)
            {
                // Rebuilds the visible options from the reordered names and selects index 0, which
                // is now the first added track.
                menu.dropdown.ClearOptions();
                menu.dropdown.AddOptions(dropdown);
                menu.dropdown.value = 0;
                menu.dropdown.RefreshShownValue();
            }
        }

        /// <summary>
        /// Moves the items from headCount onward to the front, keeping their order: [a,b,c,d,e]
        /// with headCount 3 becomes [d,e,a,b,c]. headCount must not exceed the count.
        /// </summary>
        private static void MoveTailToFront<T>(List<T> list, int headCount)
        {
            var tail = list.GetRange(headCount, list.Count - headCount);
            list.RemoveRange(headCount, tail.Count);
            list.InsertRange(0, tail);
        }

        /// <summary>
        /// The first key in dictionary enumeration order that occurs in the lowercased name wins.
        /// For example, keys "shot" and "pistolshot" both match "pistolshot2", and whichever is
        /// enumerated first supplies the value.
        /// </summary>
        private static bool TryGetOverrideMultiplier(string soundName, out float volumeMultiplier)
        {
            volumeMultiplier = 1f;
            if (string.IsNullOrWhiteSpace(soundName) || UserVolumeOverrides.Count == 0)
                return false;

            string normalized = soundName.ToLowerInvariant();
            foreach (var kvp in UserVolumeOverrides)
            {
                if (!string.IsNullOrWhiteSpace(kvp.Key) && normalized.Contains(kvp.Key))
                {
                    volumeMultiplier = kvp.Value;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gives 1 when nothing matches and never returns a negative value. The music hooks use it.
        /// </summary>
        internal static float GetVolumeMultiplierOrDefault(string soundName)
        {
            if (!TryGetOverrideMultiplier(soundName, out float multiplier))
                return 1f;

            return Mathf.Max(0f, multiplier);
        }
    }

    /// <summary>
    /// Collects the clip names offered in the UI and finds preview clips from Resources or the
    /// CuCoreLib cache.
    /// </summary>
    public static class SoundLibrary
    {
        /// <summary>
        /// Filled by Load and sorted again after each call.
        /// </summary>
        public static List<string> AllClipNames = new List<string>();
        private static bool vanillaLoaded;
        private static bool cuCoreLibCacheResolved;
        private static FieldInfo cuCoreLibAudioCacheField;
        /// <summary>
        /// Keys ignore case, so a later clip whose name differs only in case replaces the earlier
        /// one.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> CuCoreLibClips =
            new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);

        public static IEnumerable<string> CuCoreLibClipNames => CuCoreLibClips.Keys;

        public static void Load()
        {
            // Built-in clips are scanned only once. The flag is set before the scan, so a failure
            // is not retried.
            if (!vanillaLoaded)
            {
                vanillaLoaded = true;
                try
                {
                    foreach (var clip in Resources.LoadAll<AudioClip>("Sounds"))
                    {
                        // Clips whose whole name parses as an integer are left out.
                        if (clip != null && !IsIntegerClipName(clip.name))
                            AllClipNames.Add(clip.name);
                    }
                    foreach (var clip in Resources.LoadAll<AudioClip>("Sounds/music"))
                    {
                        if (clip != null && !IsIntegerClipName(clip.name) && !AllClipNames.Contains(clip.name))
                            AllClipNames.Add(clip.name);
                    }
                }
                catch { }
            }

            // The CuCoreLib cache is read again on every call, so clips it caches later still show
            // up.
            foreach (AudioClip clip in GetCuCoreLibCachedClips())
            {
                if (clip == null || string.IsNullOrWhiteSpace(clip.name))
                    continue;

                CuCoreLibClips[clip.name] = clip;
                if (!AllClipNames.Contains(clip.name))
                    AllClipNames.Add(clip.name);
            }
            AllClipNames.Sort();
        }

        public static AudioClip GetPreviewClip(string clipName)
        {
            // Tries the exact path, then a lowercased one, and finally the CuCoreLib table.
            AudioClip clip = Resources.Load<AudioClip>("Sounds/" + clipName) ??
                             Resources.Load<AudioClip>("Sounds/" + clipName.ToLowerInvariant());
            if (clip == null)
                CuCoreLibClips.TryGetValue(clipName, out clip);
            return clip;
        }

        private static List<AudioClip> GetCuCoreLibCachedClips()
        {
            // The reflection lookup runs once. If the plugin is not loaded, the field stays null
            // and every later call returns an empty list.
            if (!cuCoreLibCacheResolved)
            {
                cuCoreLibCacheResolved = true;
                if (Chainloader.PluginInfos.ContainsKey("net.cucorelib"))
                {
                    Type assetLoader = AccessTools.TypeByName("CUCoreLib.Helpers.AssetLoader");
                    cuCoreLibAudioCacheField = AccessTools.Field(assetLoader, "AudioClipCache");
                }
            }

            // Returns a copy of the cache values, or an empty list when the field is missing, its
            // value is null, or it is not a Dictionary<string, AudioClip>.
            var cache = cuCoreLibAudioCacheField?.GetValue(null)
                as Dictionary<string, AudioClip>;
            return cache == null ? new List<AudioClip>() : cache.Values.ToList();
        }

        private static bool IsIntegerClipName(string clipName)
        {
            // "12" counts as an integer name, while "12a" and "beep" do not.
            return int.TryParse(clipName, out _);
        }
    }
}
