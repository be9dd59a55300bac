using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Lists the locale files of the locale repository and installs one into the game's Lang folder.
    /// The list is a JSON array of { "Name", "FileName" } objects; each file sits next to the list.
    /// </summary>
    internal static class LocaleDownloader
    {
        /// <summary>
        /// PlayerPrefs key holding the address of the locale list. It is empty by default, and
        /// then the list cannot be fetched.
        /// </summary>
        internal const string LocaleListUrlPrefKey = "qol.locale.listurl";

        /// <summary>
        /// Filled by the last successful FetchLocaleList.
        /// </summary>
        internal static readonly List<RemoteLocale> AvailableLocales = new List<RemoteLocale>();

        private static string listUrl;

        /// <summary>
        /// Calls done with true once AvailableLocales holds the fetched list, or with false if the
        /// list could not be fetched or read, leaving the previous list in place.
        /// </summary>
        public static IEnumerator FetchLocaleList(Action<bool> done)
        {
            string url = PlayerPrefs.GetString(LocaleListUrlPrefKey, string.Empty);
            if (string.IsNullOrWhiteSpace(url))
            {
                done?.Invoke(false);
                yield break;
            }

            // The download runs on the thread pool; polling once per frame keeps the callback on
            // Unity's main thread.
            Task<byte[]> download = DownloadAsync(url);
            while (!download.IsCompleted)
            {
                yield return null;
            }

            List<RemoteLocale> parsed = null;
            try
            {
                parsed = JsonConvert.DeserializeObject<List<RemoteLocale>>(System.Text.Encoding.UTF8.GetString(download.Result));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Failed to fetch the locale list: " + (ex.InnerException ?? ex).Message);
            }

            if (parsed == null)
            {
                done?.Invoke(false);
                yield break;
            }

            listUrl = url;
            AvailableLocales.Clear();
            AvailableLocales.AddRange(parsed.Where(locale => locale != null && !string.IsNullOrWhiteSpace(locale.Name) && !string.IsNullOrWhiteSpace(locale.FileName)));
            done?.Invoke(true);
        }

        /// <summary>
        /// Writes the locale's file to Application.dataPath/Lang/FileName, then calls onInstalled
        /// with its language code, the file name without extension (e.g. "de" for "de.json").
        /// On failure only a warning is logged.
        /// </summary>
        public static IEnumerator DownloadAndInstall(RemoteLocale locale, Action<string> onInstalled)
        {
            if (locale == null || listUrl == null)
            {
                yield break;
            }

            string fileName = Path.GetFileName(locale.FileName);
            Task<byte[]> download = DownloadAsync(new Uri(new Uri(listUrl), fileName).ToString());
            while (!download.IsCompleted)
            {
                yield return null;
            }

            try
            {
                string langDirectory = Path.Combine(Application.dataPath, "Lang");
                Directory.CreateDirectory(langDirectory);
                File.WriteAllBytes(Path.Combine(langDirectory, fileName), download.Result);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("Failed to install locale " + locale.Name + ": " + (ex.InnerException ?? ex).Message);
                yield break;
            }

            onInstalled?.Invoke(Path.GetFileNameWithoutExtension(fileName));
        }

        private static async Task<byte[]> DownloadAsync(string url)
        {
            using (var client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromSeconds(20);
                client.DefaultRequestHeaders.UserAgent.ParseAdd("QoLUnknownMod");
                var response = await client.GetAsync(url).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        internal sealed class RemoteLocale
        {
            public string Name { get; set; }
            public string FileName { get; set; }
        }
    }
}
