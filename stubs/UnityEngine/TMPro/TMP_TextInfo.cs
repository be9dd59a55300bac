// Stand-in for TextMeshPro's TMP_TextInfo, TMP_CharacterInfo and TMP_TextUtilities: the character boxes TMP_Text lays out.
using UnityEngine;

namespace TMPro
{
    public class TMP_TextInfo
    {
        public TMP_Text textComponent;
        public int characterCount;
        public int spriteCount;
        public int lineCount;
        /// <summary>
        /// Here characterInfo always has exactly characterCount entries, because Layout assigns a
        /// fresh array. TextMeshPro reuses a buffer that can be longer, so loops should stop at
        /// characterCount rather than at the array length.
        /// </summary>
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_TextInfo() { }
        public TMP_TextInfo(TMP_Text textComponent) { this.textComponent = textComponent; }
        public void Clear() { characterCount = spriteCount = lineCount = 0; characterInfo = new TMP_CharacterInfo[0]; }
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int stringLength;
        public TMP_TextElementType elementType;
        public int spriteIndex;
        public int lineNumber;
        public int pageNumber;
        public bool isVisible;
        public float pointSize;
        public float scale;
        public float origin;
        public float xAdvance;
        public float ascender;
        public float descender;
        public float baseLine;
        public Vector3 topLeft;
        public Vector3 bottomLeft;
        public Vector3 topRight;
        public Vector3 bottomRight;
        public Color32 color;
        public FontStyles style;
    }

    public static class TMP_TextUtilities
    {
        public static int FindIntersectingCharacter(TMP_Text text, Vector3 position, Camera camera, bool visibleOnly)
        {
            if (text == null || text.rectTransform == null) return -1;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(text.rectTransform, position, camera, out Vector2 local)) return -1;
            var info = text.textInfo;
            for (int i = 0; i < info.characterCount; i++)
            {
                var c = info.characterInfo[i];
                if (visibleOnly && !c.isVisible) continue;
                if (local.x >= c.bottomLeft.x && local.x <= c.topRight.x && local.y >= c.bottomLeft.y && local.y <= c.topRight.y) return i;
            }
            return -1;
        }
    }
}
