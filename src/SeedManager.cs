using System.Globalization;

namespace QoL_Unknown
{
    /// <summary>
    /// Holds the run seed typed on the run screen. A whole number is used as it is, any other text
    /// is turned into a number by a stable hash, and empty text means an unseeded run.
    /// SaveMetadata's SeedInput, SeedValue and SeedFormatVersion mirror these values.
    /// </summary>
    internal static class SeedManager
    {
        /// <summary>
        /// Format 2 and later scope the RNG around each seeded generation step (see
        /// SeededRunPatcher.ShouldUseScopedRng). New seeds always get this format.
        /// </summary>
        internal const int LatestSeedFormatVersion = 2;

        public static int CurrentSeed { get; private set; }
        public static bool IsSeeded { get; private set; }
        /// <summary>
        /// Settable so a loaded save can keep the format its layers were generated with.
        /// </summary>
        public static int SeedFormatVersion { get; set; } = LatestSeedFormatVersion;
        /// <summary>
        /// The text as typed, so the seed field and the seed command can show it again.
        /// </summary>
        public static string InputString { get; private set; } = string.Empty;

        /// <summary>
        /// Also the seed field's onValueChanged listener, so it runs on every keystroke. Surrounding
        /// spaces are ignored: " 42 " is the number 42, "abc" is GetStableHash("abc").
        /// </summary>
        public static void SetSeed(string input)
        {
            InputString = input ?? string.Empty;
            SeedFormatVersion = LatestSeedFormatVersion;

            string text = InputString.Trim();
            if (text.Length == 0)
            {
                CurrentSeed = 0;
                IsSeeded = false;
                return;
            }

            CurrentSeed = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
                ? number
                : GetStableHash(text);
            IsSeeded = true;
        }

        /// <summary>
        /// A seed the host sent: the number is taken as it is, so a client never hashes the text
        /// itself.
        /// </summary>
        public static void SetNetworkSeed(int seed, string input)
        {
            InputString = input ?? string.Empty;
            CurrentSeed = seed;
            IsSeeded = true;
            SeedFormatVersion = LatestSeedFormatVersion;
        }

        /// <summary>
        /// The same text gives the same number on every machine and run, unlike
        /// string.GetHashCode. Case counts: "abc" and "ABC" are different seeds.
        /// </summary>
        public static int GetStableHash(string value)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            unchecked
            {
                int hash = 23;
                for (int index = 0; index < value.Length; index++)
                    hash = hash * 31 + value[index];
                return hash;
            }
        }

        /// <summary>
        /// A loaded run saved with seed 0 (older saves) gets a random nonzero seed, so its later
        /// layers can be generated again from it. Returns true only when it assigned one.
        /// </summary>
        public static bool EnsureNonZeroSeedForLoadedRun()
        {
            if (!SaveSystem.loadedRun || CurrentSeed != 0)
                return false;

            int seed = 0;
            while (seed == 0)
                seed = new System.Random().Next(int.MinValue, int.MaxValue);

            CurrentSeed = seed;
            IsSeeded = true;
            return true;
        }
    }
}
