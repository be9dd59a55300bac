/*
 * Caches sprites and TextMeshPro fonts already in memory, keyed by name without regard to case.
 * The first lookup of each kind scans Resources.FindObjectsOfTypeAll. After that, a miss can
 * trigger a rescan at most once every two seconds of real time per kind. Fragment lookups search
 * names for a substring and remember the hit per fragment; each rescan clears those remembered
 * hits. Sprites support both exact and fragment lookups, fonts only fragment lookups.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace QoL_Unknown
{
    internal static class ResourceLookupCache
    {
        /// <summary>
        /// Seconds of Time.realtimeSinceStartup between rescans, so the throttle keeps running
        /// while the game is paused.
        /// </summary>
        private const float MissingResourceRescanInterval = 2f;

        private static bool spritesLoaded;
        private static bool fontsLoaded;
        private static float nextSpriteRescanTime;
        private static float nextFontRescanTime;

        /// <summary>
        /// A rescan adds and overwrites entries but never removes them, so destroyed objects can
        /// remain as values that compare equal to null.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpritesByName = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Sprite> SpriteContainsCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, TMP_FontAsset> FontsByName = new Dictionary<string, TMP_FontAsset>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, TMP_FontAsset> FontContainsCache = new Dictionary<string, TMP_FontAsset>(StringComparer.OrdinalIgnoreCase);

        public static Sprite FindSprite(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;

            EnsureSpritesLoaded();
            Sprite sprite;
            // A missing or destroyed entry triggers a rescan attempt. The second lookup runs
            // whether or not the throttle allowed that rescan.
            if (!SpritesByName.TryGetValue(name, out sprite) || sprite == null)
            {
                TryRescanSprites();
                SpritesByName.TryGetValue(name, out sprite);
            }
            return sprite;
        }

        public static Sprite FindSpriteContains(string fragment)
        {
            if (string.IsNullOrEmpty(fragment))
                return null;

            EnsureSpritesLoaded();
            Sprite cached;
            if (SpriteContainsCache.TryGetValue(fragment, out cached) && cached != null)
                return cached;

            Sprite found = FindByFragment(SpritesByName, SpriteContainsCache, fragment);
            if (found != null)
                return found;

            // When the throttle blocks a rescan, nothing has changed, so searching again would
            // give the same miss.
            if (!TryRescanSprites())
                return null;

            return FindByFragment(SpritesByName, SpriteContainsCache, fragment);
        }

        public static TMP_FontAsset FindFontContains(string fragment)
        {
            if (string.IsNullOrEmpty(fragment))
                return null;

            EnsureFontsLoaded();
            TMP_FontAsset cached;
            if (FontContainsCache.TryGetValue(fragment, out cached) && cached != null)
                return cached;

            TMP_FontAsset found = FindByFragment(FontsByName, FontContainsCache, fragment);
            if (found != null)
                return found;

            if (!TryRescanFonts())
                return null;

            return FindByFragment(FontsByName, FontContainsCache, fragment);
        }

        private static T FindByFragment<T>(Dictionary<string, T> byName, Dictionary<string, T> containsCache, string fragment)
            where T : UnityEngine.Object
        {
            // When several names contain the fragment, the first one met in dictionary enumeration
            // order wins and is remembered.
            foreach (KeyValuePair<string, T> entry in byName)
            {
                if (entry.Value != null && entry.Key.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    containsCache[fragment] = entry.Value;
                    return entry.Value;
                }
            }
            return null;
        }

        private static void EnsureSpritesLoaded()
        {
            if (spritesLoaded)
                return;

            // The flag is set before scanning, so later calls never scan in full again; from then
            // on, only TryRescan can refresh the cache.
            spritesLoaded = true;
            ScanSprites();
            nextSpriteRescanTime = Time.realtimeSinceStartup + MissingResourceRescanInterval;
        }

        private static void ScanSprites()
        {
            SpriteContainsCache.Clear();
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite != null && !string.IsNullOrEmpty(sprite.name))
                    SpritesByName[sprite.name] = sprite;
            }
        }

        private static void EnsureFontsLoaded()
        {
            if (fontsLoaded)
                return;

            fontsLoaded = true;
            ScanFonts();
            nextFontRescanTime = Time.realtimeSinceStartup + MissingResourceRescanInterval;
        }

        private static bool TryRescanSprites()
        {
            float now = Time.realtimeSinceStartup;
            // With a miss at 5.0 seconds and a next time of 4.0, a rescan happens and the next
            // time becomes 7.0. Another miss at 6.5 then returns false.
            if (now < nextSpriteRescanTime)
                return false;

            nextSpriteRescanTime = now + MissingResourceRescanInterval;
            ScanSprites();
            return true;
        }

        private static void ScanFonts()
        {
            FontContainsCache.Clear();
            foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (font != null && !string.IsNullOrEmpty(font.name))
                    FontsByName[font.name] = font;
            }
        }

        private static bool TryRescanFonts()
        {
            float now = Time.realtimeSinceStartup;
            if (now < nextFontRescanTime)
                return false;

            nextFontRescanTime = now + MissingResourceRescanInterval;
            ScanFonts();
            return true;
        }
    }
}
