/*
 * Loads a PNG embedded as a manifest resource in the running assembly and turns it into a Unity
 * sprite. The shorter overloads fill in 100 pixels per unit and point filtering, then forward to
 * the five-parameter overload, which does all the work.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace QoL_Unknown.Images
{
    internal class Helper
    {
        public static Sprite LoadEmbeddedSprite(string filename) => Helper.LoadEmbeddedSprite(filename, 100f, FilterMode.Point);

        public static Sprite LoadEmbeddedSprite(string filename, float ppu) => Helper.LoadEmbeddedSprite(filename, ppu, FilterMode.Point);

        public static Sprite LoadEmbeddedSprite(string filename, float ppu, FilterMode filterMode) => Helper.LoadEmbeddedSprite(filename, ppu, filterMode, 1, 1);

        public static Sprite LoadEmbeddedSprite(
            string filename,
            float ppu,
            FilterMode filterMode,
            int widthMultiplier,
            int heightMultiplier)
        {
            System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            // Matching is by suffix, so "icon" finds "Assets.icon.png" but also "bigicon.png";
            // when several names match, the first in resource order wins.
            string resourceName = executingAssembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith(filename + ".png"));
            // Returns null when no resource ends with the name, so callers must check before using
            // the sprite.
            if (resourceName == null)
                return null;
            Stream manifestResourceStream = executingAssembly.GetManifestResourceStream(resourceName);
            byte[] buffer = new byte[manifestResourceStream.Length];
            manifestResourceStream.Read(buffer, 0, buffer.Length);
            // The 2x2 size is a placeholder; LoadImage replaces it with the PNG's own dimensions,
            // and the sprite rect then covers that full size with a centred pivot.
            Texture2D texture2D = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture2D.wrapMode = TextureWrapMode.Clamp;
            texture2D.filterMode = filterMode;
            texture2D.name = resourceName;
            Texture2D tex = texture2D;
            ImageConversion.LoadImage(tex, buffer);
            tex.Apply();
            Sprite sprite = Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu);
            sprite.name = resourceName;
            return sprite;
        }
    }
}
