/*
 * Loads a TextMeshPro font asset from an asset bundle embedded in the plugin assembly and appends
 * it to the fallback lists of TMP_Settings and of the TMP font assets found in memory, so glyphs
 * missing from game fonts can come from it. Initialize stores the logger, loads the bundle font
 * into a static field, subscribes to scene loads and applies fallbacks once straight away. Each
 * pass scans all font assets again and appends only entries not yet present, so repeated scene
 * loads add no duplicates. Lookup helpers let other code fetch the regular retro font or the
 * extended one by name hints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using TMPro;

namespace QoL_Unknown
{
    /// <summary>
    /// Loads the Retro Gaming Extended font from an embedded asset bundle and adds it as a
    /// fallback to the loaded TextMeshPro fonts.
    /// </summary>
    internal class FontPatcher
    {
        private static ManualLogSource Logger;
        /// <summary>
        /// Set once by LoadCustomFonts; null when the resource or its font could not be loaded, in
        /// which case no fallbacks are added and GetRetroPixelExtendedFont searches loaded fonts by
        /// name instead.
        /// </summary>
        private static TMP_FontAsset retroGamingExtendedFontAsset;
        /// <summary>
        /// Substrings matched case-insensitively by MatchesAny; the first loaded font whose name
        /// contains either one is treated as the regular retro font.
        /// </summary>
        private static readonly string[] RetroNormalNameHints = { "Retro GamingPix", "Retro Gaming" };

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            // Loading must come before ApplyFallbacks, because both fallback chains are built only
            // from the static extended font field.
            LoadCustomFonts();

            // Apply fallbacks on scene load, after fonts are instantiated
            SceneManager.sceneLoaded += OnSceneLoaded;
            
            // Also attempt to apply right now in case fonts are already loaded
            ApplyFallbacks("initial");
        }

        private static void LoadCustomFonts()
        {
            retroGamingExtendedFontAsset = LoadFontFromBundle("retrogamingextended.bundle", "Retro Gaming Extended");
        }

        private static TMP_FontAsset LoadFontFromBundle(string bundleName, string fontDisplayName)
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // Embedded resource names carry a namespace prefix, so the bundle is matched by
                // case-insensitive suffix; if nothing matches, resourceName is null, the stream
                // lookup throws and the catch returns null.
                var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(bundleName, StringComparison.OrdinalIgnoreCase));

                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    var bundleData = new byte[stream.Length];
                    stream.Read(bundleData, 0, bundleData.Length);

                    // Only the first TMP_FontAsset in the bundle is used; any others are ignored.
                    var bundle = AssetBundle.LoadFromMemory(bundleData);
                    var font = bundle.LoadAllAssets<TMP_FontAsset>().FirstOrDefault();
                    // DontDestroyOnLoad keeps the font alive across scene changes, and
                    // Unload(false) releases the bundle while leaving the already loaded font in
                    // place.
                    UnityEngine.Object.DontDestroyOnLoad(font);
                    bundle.Unload(false);
                    return font;
                }
            }
            catch (Exception)
            {
                // A missing resource or unreadable bundle yields null instead of stopping plugin
                // startup.
                return null;
            }
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            ApplyFallbacks(scene.name);
        }

        private static void ApplyFallbacks(string contextName)
        {
            // Holds just the extended font, or is empty when it failed to load, in which case the
            // loops below add nothing.
            var globalChain = GetGlobalFallbackChain();

            foreach (var font in globalChain)
            {
                // The Contains check keeps the calls made on every scene load from adding the same
                // global entry again.
                if (!TMP_Settings.fallbackFontAssets.Contains(font))
                    TMP_Settings.fallbackFontAssets.Add(font);
            }

            var retroNormal = FindRetroNormalFont();

            foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                // LiberationSans SDF is skipped and gets no extra fallback.
                if (font == null || font.name == "LiberationSans SDF") continue;

                if (font.fallbackFontAssetTable == null)
                {
                    font.fallbackFontAssetTable = new List<TMP_FontAsset>();
                }

                // For the regular retro font the chain is only the extended font; for any other
                // font it is the global chain, which holds the same single member here.
                var fontChain = BuildPerFontChain(font, retroNormal, globalChain);
                foreach (var fallback in fontChain)
                {
                    if (!font.fallbackFontAssetTable.Contains(fallback))
                    {
                        font.fallbackFontAssetTable.Add(fallback);
                    }
                }
            }
        }

        /// <summary>
        /// Searches every TMP_FontAsset in memory, including ones not used by a scene, and returns
        /// the first whose name contains a hint, or null when none does.
        /// </summary>
        private static TMP_FontAsset FindRetroNormalFont()
        {
            return Resources.FindObjectsOfTypeAll<TMP_FontAsset>()
                .FirstOrDefault(f => f != null && MatchesAny(f.name, RetroNormalNameHints));
        }

        internal static TMP_FontAsset GetRetroGamingFont()
        {
            // Tries the in-memory scan first, then ResourceLookupCache for each hint in turn;
            // returns null only if all three miss.
            return FindRetroNormalFont()
                ?? ResourceLookupCache.FindFontContains("Retro GamingPix")
                ?? ResourceLookupCache.FindFontContains("Retro Gaming");
        }

        internal static TMP_FontAsset GetRetroPixelExtendedFont()
        {
            // The bundle font wins; otherwise loaded fonts are searched by several spellings of
            // the extended name.
            if (retroGamingExtendedFontAsset != null)
                return retroGamingExtendedFontAsset;

            return Resources.FindObjectsOfTypeAll<TMP_FontAsset>().FirstOrDefault(f =>
                f != null && MatchesAny(f.name, new[] { "Retro Pixel Extended", "RetroPixelExtended", "Retro Gaming Extended", "retrogamingextended" }));
        }

        private static List<TMP_FontAsset> GetGlobalFallbackChain()
        {
            var chain = new List<TMP_FontAsset>();
            AddIfPresent(chain, retroGamingExtendedFontAsset);
            return chain;
        }

        private static List<TMP_FontAsset> BuildPerFontChain(TMP_FontAsset targetFont, TMP_FontAsset retroNormal, List<TMP_FontAsset> globalChain)
        {
            var chain = new List<TMP_FontAsset>();

            // The regular retro font is handled separately so its chain is never built from the
            // global list.
            if (retroNormal != null && targetFont == retroNormal)
            {
                AddIfPresent(chain, retroGamingExtendedFontAsset);
                return chain;
            }

            foreach (var font in globalChain)
                AddIfPresent(chain, font);

            return chain;
        }

        private static bool MatchesAny(string value, IEnumerable<string> hints)
        {
            // Null or empty names never match.
            if (string.IsNullOrEmpty(value)) return false;
            foreach (var hint in hints)
            {
                // Substring match ignoring case: a font named "Retro Gaming SDF" matches the hint
                // "retro gaming".
                if (value.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        private static void AddIfPresent(List<TMP_FontAsset> list, TMP_FontAsset font)
        {
            // Skips null fonts and ones already listed, so chains hold no null or repeated
            // entries.
            if (font != null && !list.Contains(font))
                list.Add(font);
        }
    }
}
