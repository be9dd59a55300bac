using BepInEx;
using BepInEx.Logging;
using System.Reflection;
using UnityEngine.SceneManagement;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// Local utility for calling internal console methods safely.
    /// </summary>
    internal static class ConsoleHelper
    {
        // Cached references to internal methods
        private static MethodInfo logToConsoleMethod;
        /// <summary>
        /// Resolved on first use and kept. If not found it stays null, the call is skipped, and the
        /// lookup is retried next time.
        /// </summary>
        private static MethodInfo runCommandStringMethod;
        private static MethodInfo checkForWorldMethod;

        /// <summary>
        /// Logs a formatted message to the internal console UI and Unity console.
        /// </summary>
        public static void LogToConsole(ConsoleScript instance, string message)
        {
            // Without a console instance the message is dropped.
            if (instance == null)
                return;

            // The access flags let the call reach the method whatever its visibility. The message
            // is the only argument.
            logToConsoleMethod = typeof(ConsoleScript).GetMethod("LogToConsole", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            logToConsoleMethod.Invoke(instance, new object[] { message });
        }

        /// <summary>
        /// Invokes internal console to process a raw command string.
        /// </summary>
        public static void RunCommandString(ConsoleScript instance, string commandString)
        {
            if (instance == null)
                return;

            if (runCommandStringMethod == null)
                runCommandStringMethod = typeof(ConsoleScript).GetMethod("RunCommandString", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            if (runCommandStringMethod != null)
                runCommandStringMethod.Invoke(instance, new object[] { commandString });
        }

        /// <summary>
        /// Invokes internal console to validate world state.
        /// </summary>
        public static void CheckForWorld(ConsoleScript instance)
        {
            if (instance == null)
                return;

            if (checkForWorldMethod == null)
                checkForWorldMethod = typeof(ConsoleScript).GetMethod("CheckForWorld", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            if (checkForWorldMethod != null)
                checkForWorldMethod.Invoke(instance, null);
        }
    }
}
