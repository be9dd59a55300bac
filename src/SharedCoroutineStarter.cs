using System.Collections;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Runs coroutines for static code on one hidden object that survives scene loads, so a
    /// coroutine started on the title screen keeps running into a run and back.
    /// </summary>
    internal static class SharedCoroutineStarter
    {
        private static Runner runner;

        public static Coroutine StartCoroutine(IEnumerator routine)
        {
            // Created on first use; Unity's == also treats a destroyed runner as missing, so a
            // new one replaces it.
            if (runner == null)
            {
                GameObject runnerObj = new GameObject("QoL_SharedCoroutineStarter");
                runnerObj.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(runnerObj);
                runner = runnerObj.AddComponent<Runner>();
            }

            return runner.StartCoroutine(routine);
        }

        private sealed class Runner : MonoBehaviour
        {
        }
    }
}
