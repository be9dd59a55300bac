/*
 * Zooms the main orthographic player camera with the plus and minus keys, smoothing each change
 * and capping the view to the world's size. The first time a camera is seen, its original size is
 * captured and its sight limiter is hidden. Pixel-perfect rendering is turned off while zoom runs.
 * Switching to another camera or disabling the feature restores all three first.
 */
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Experimental.Rendering.Universal;
using UnityEngine.UI;

namespace QoL_Unknown
{
    internal static class CameraZoomPatcher
    {
        private static bool enabled;
        /// <summary>
        /// targetScale moves with the keys within 0.5 to 2; currentScale eases toward it and
        /// multiplies originalSize.
        /// </summary>
        private static float targetScale = 1f, currentScale = 1f;
        private static Camera zoomCamera;
        private static PixelPerfectCamera pixelPerfectCamera;
        private static GameObject sightLimiter;
        private static float originalSize, zoomVelocity;

        public static void Initialize(ManualLogSource logger)
        {
            RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.camerazoom", typeof(CameraZoomPatcher), logger);
        }

        internal static void SetEnabled(bool value) { enabled = value; if (!enabled) RestoreCamera(); }
        private static void RestoreCamera()
        {
            if (zoomCamera != null) zoomCamera.orthographicSize = originalSize;
            // Pixel-perfect comes back from the "pixelate" setting, not from its state before
            // zooming.
            if (pixelPerfectCamera != null) pixelPerfectCamera.enabled = Settings.Get<SettingBool>("pixelate").value;
            if (sightLimiter != null) sightLimiter.SetActive(true);
            // Clearing the references makes the next prefix capture the camera and its original
            // size again.
            zoomCamera = null; pixelPerfectCamera = null; sightLimiter = null;
            targetScale = currentScale = 1f; zoomVelocity = 0f;
        }

        [HarmonyPatch(typeof(PlayerCamera), "HandleCameraPosition")]
        [HarmonyPrefix]
        private static void HandleCameraPositionPrefix(PlayerCamera __instance)
        {
            if (!enabled || __instance != PlayerCamera.main || __instance.body == null || WorldGeneration.world == null) return;
            Camera cam = __instance.GetComponent<Camera>();
            if (cam == null || !cam.orthographic) return;
            // The old camera is restored before the new one is captured, so its original size is
            // not lost.
            if (zoomCamera != cam)
            {
                RestoreCamera();
                zoomCamera = cam;
                pixelPerfectCamera = __instance.GetComponent<PixelPerfectCamera>();
                originalSize = cam.orthographicSize;
                sightLimiter = cam.transform.Find("SightLimiter")?.gameObject;
                if (sightLimiter != null) sightLimiter.SetActive(false);
            }
            // Turned off every frame while zoom is active, so it stays off even if something
            // re-enables it.
            if (pixelPerfectCamera != null) pixelPerfectCamera.enabled = false;

            // Unscaled time keeps zoom working whatever the time scale; the 0.1 s cap keeps a long
            // frame from jumping the zoom.
            float delta = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            if (CanReadInput())
            {
                bool zoomKeyHeld = Input.GetKey(KeyCode.Equals) || Input.GetKey(KeyCode.Plus) || Input.GetKey(KeyCode.KeypadPlus);
                bool unzoomKeyHeld = Input.GetKey(KeyCode.Minus) || Input.GetKey(KeyCode.KeypadMinus);
                // Holding minus raises the target by 1 per second and plus lowers it; with both
                // held they cancel, e.g. 0.5 s of minus from 1 gives 1.5.
                targetScale = Mathf.Clamp(targetScale + ((unzoomKeyHeld ? 1f : 0f) - (zoomKeyHeld ? 1f : 0f)) * delta, 0.5f, 2f);
            }
            currentScale = Mathf.SmoothDamp(currentScale, targetScale, ref zoomVelocity, 0.12f, Mathf.Infinity, delta);

            // The view never grows beyond the world's width/height.
            float surfaceLimitedSize = Mathf.Min(WorldGeneration.world.height * 0.5f,
                WorldGeneration.world.width * 0.5f / cam.aspect);
            // E.g. a world 100 high and 200 wide at aspect 16/9 caps the size at min(50, 56.25) =
            // 50.
            cam.orthographicSize = Mathf.Min(originalSize * currentScale, surfaceLimitedSize);
        }

        private static bool CanReadInput()
        {
            if (!Application.isFocused || PauseHandler.paused || (ConsoleScript.instance != null && ConsoleScript.instance.active)) return false;
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (selected != null)
            {
                TMP_InputField textField = selected.GetComponentInParent<TMP_InputField>();
                InputField legacyField = selected.GetComponentInParent<InputField>();
                // Keeps typing = or - into a focused text field from zooming.
                if ((textField != null && textField.isFocused) || (legacyField != null && legacyField.isFocused)) return false;
            }
            return true;
        }
    }
}
