// Stand-in for TextMeshPro's assets (TMP_Asset, TMP_FontAsset, TMP_SpriteAsset) and TMP_Settings: names, materials
// and fallback lists as plain data; no glyphs.
using System.Collections.Generic;
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        public int hashCode;
        public Material material;
        public int materialHashCode;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public Font sourceFontFile;
        public Texture2D atlasTexture;
        public List<TMP_FontAsset> fallbackFontAssetTable = new List<TMP_FontAsset>();
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            // Unlike TextMeshPro, which loads the font face and builds an atlas, this stub only
            // stores the font and its name; atlasTexture stays null.
            var asset = CreateInstance<TMP_FontAsset>();
            asset.sourceFontFile = font;
            if (font != null) asset.name = font.name;
            return asset;
        }
    }

    public class TMP_SpriteAsset : TMP_Asset
    {
        public Texture spriteSheet;
        public List<TMP_SpriteAsset> fallbackSpriteAssets = new List<TMP_SpriteAsset>();
    }

    public class TMP_Settings : ScriptableObject
    {
        private static List<TMP_FontAsset> s_FallbackFontAssets = new List<TMP_FontAsset>();
        public static List<TMP_FontAsset> fallbackFontAssets { get => s_FallbackFontAssets; set => s_FallbackFontAssets = value; }
        public static TMP_FontAsset defaultFontAsset { get; set; }
        public static TMP_SpriteAsset defaultSpriteAsset { get; set; }
        public static float defaultFontSize { get; set; } = 36f;
        public static bool enableWordWrapping { get; set; } = true;
    }
}
