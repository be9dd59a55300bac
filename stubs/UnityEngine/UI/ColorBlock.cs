// Stand-in for Unity UI's ColorBlock, Navigation and SpriteState: plain values.
namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        [field: SerializeField] public Color normalColor { get; set; }
        [field: SerializeField] public Color highlightedColor { get; set; }
        [field: SerializeField] public Color pressedColor { get; set; }
        [field: SerializeField] public Color selectedColor { get; set; }
        [field: SerializeField] public Color disabledColor { get; set; }
        [field: SerializeField] public float colorMultiplier { get; set; }
        [field: SerializeField] public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock { get; } = new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public struct Navigation
    {
        [System.Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        [field: SerializeField] public Mode mode { get; set; }
        [field: SerializeField] public bool wrapAround { get; set; }
        [field: SerializeField] public Selectable selectOnUp { get; set; }
        [field: SerializeField] public Selectable selectOnDown { get; set; }
        [field: SerializeField] public Selectable selectOnLeft { get; set; }
        [field: SerializeField] public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public struct SpriteState
    {
        [field: SerializeField] public Sprite highlightedSprite { get; set; }
        [field: SerializeField] public Sprite pressedSprite { get; set; }
        [field: SerializeField] public Sprite selectedSprite { get; set; }
        [field: SerializeField] public Sprite disabledSprite { get; set; }
    }
}
