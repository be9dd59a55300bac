// Stand-in for Unity UI's CanvasScaler and GraphicRaycaster: settings as values (a screen-size scaler sets its
// canvas's scale factor each frame); the raycaster finds nothing itself
// (EventSystem.RaycastAll reports what the host sets).
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public enum Unit { Centimeters = 0, Millimeters = 1, Inches = 2, Points = 3, Picas = 4 }

        private float m_ScaleFactor = 1f;
        public ScaleMode uiScaleMode { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor
        {
            get => m_ScaleFactor;
            set { m_ScaleFactor = Mathf.Max(0.01f, value); var c = GetComponent<Canvas>(); if (c != null) c.scaleFactor = m_ScaleFactor; }
        }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public Unit physicalUnit { get; set; } = Unit.Points;
        public float fallbackScreenDPI { get; set; } = 96f;
        public float defaultSpriteDPI { get; set; } = 96f;
        public float dynamicPixelsPerUnit { get; set; } = 1f;

        // Each frame, as Unity's: scaling with the screen, the canvas's scale factor is the screen over the reference
        // resolution, taken between width (0) and height (1) by matchWidthOrHeight on a log scale.
        protected virtual void Update()
        {
            var c = GetComponent<Canvas>();
            if (c == null || uiScaleMode != ScaleMode.ScaleWithScreenSize) return;
            float logWidth = Mathf.Log(Screen.width / referenceResolution.x, 2f);
            float logHeight = Mathf.Log(Screen.height / referenceResolution.y, 2f);
            c.scaleFactor = Mathf.Pow(2f, Mathf.Lerp(logWidth, logHeight, matchWidthOrHeight));
        }
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public enum BlockingObjects { None = 0, TwoD = 1, ThreeD = 2, All = 3 }
        public bool ignoreReversedGraphics { get; set; } = true;
        public BlockingObjects blockingObjects { get; set; }
        public override Camera eventCamera
        {
            get { var c = GetComponent<Canvas>(); return c == null || c.renderMode == RenderMode.ScreenSpaceOverlay ? null : c.worldCamera; }
        }
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList) { }
    }
}
