// Stand-in for Unity UI's Image and RawImage: sprite/texture and drawing settings as values; nothing is drawn.
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public enum FillMethod { Horizontal = 0, Vertical = 1, Radial90 = 2, Radial180 = 3, Radial360 = 4 }

        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private float m_FillAmount = 1f;
        public Sprite sprite { get => m_Sprite; set { if (m_Sprite != value) { m_Sprite = value; SetAllDirty(); } } }
        public Sprite overrideSprite { get; set; }
        public Sprite activeSprite => overrideSprite != null ? overrideSprite : sprite;
        [field: SerializeField] public Type type { get; set; }
        [field: SerializeField] public bool preserveAspect { get; set; }
        [field: SerializeField] public bool fillCenter { get; set; } = true;
        [field: SerializeField] public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = Mathf.Clamp01(value); }
        [field: SerializeField] public bool fillClockwise { get; set; } = true;
        [field: SerializeField] public int fillOrigin { get; set; }
        [field: SerializeField] public bool useSpriteMesh { get; set; }
        [field: SerializeField] public float alphaHitTestMinimumThreshold { get; set; }
        [field: SerializeField] public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public override Texture mainTexture => activeSprite != null ? activeSprite.texture : null;
        public override void SetNativeSize()
        {
            if (activeSprite != null && rectTransform != null)
                rectTransform.sizeDelta = new Vector2(activeSprite.rect.width, activeSprite.rect.height);
        }
    }

    public class RawImage : MaskableGraphic
    {
        [field: SerializeField] public Texture texture { get; set; }
        [field: SerializeField] public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public override Texture mainTexture => texture;
        public override void SetNativeSize()
        {
            if (texture != null && rectTransform != null) rectTransform.sizeDelta = new Vector2(texture.width, texture.height);
        }
    }
}
