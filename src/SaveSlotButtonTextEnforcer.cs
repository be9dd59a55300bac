/*
 * Three components reapply values every LateUpdate so that other code cannot undo them.
 * SaveSlotButtonTextEnforcer keeps a TextMeshProUGUI showing textToEnforce. The two followers
 * rerun SaveMenuPatcher's seed-field and quick-load positioning against their source rect each
 * frame.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using QoL_Unknown;
using HarmonyLib;
using Newtonsoft.Json;

namespace QoL_Unknown
{
    public class SaveSlotButtonTextEnforcer : MonoBehaviour
    {
        public string textToEnforce;

        private TextMeshProUGUI tmp;

        void Awake()
        {
            tmp = GetComponent<TextMeshProUGUI>();
        }

        void OnEnable()
        {
            Enforce();
        }

        void LateUpdate()
        {
            Enforce();
        }

        /// <summary>
        /// Does nothing while textToEnforce is null or empty. Only when the text has been changed
        /// does it restore it and also force font size 24 with auto-sizing off. While the text
        /// still matches, the size is left alone.
        /// </summary>
        void Enforce()
        {
            if (tmp != null && !string.IsNullOrEmpty(textToEnforce))
            {
                if (tmp.text != textToEnforce)
                {
                    tmp.text = textToEnforce;
                    if (tmp.fontSize != 24f)
                    {
                        tmp.fontSize = 24f;
                    }
                    if (tmp.enableAutoSizing)
                    {
                        tmp.enableAutoSizing = false;
                    }
                }
            }
        }
    }

    internal sealed class SeedInputLayoutFollower : MonoBehaviour
    {
        public RectTransform sourceRect;
        public Vector2 originalOffsetMin;
        public float widthFactor;
        public float maxWidth;
        public float spacingFactor;

        private RectTransform rect;

        void Awake()
        {
            rect = GetComponent<RectTransform>();
        }

        void LateUpdate()
        {
            if (rect == null || sourceRect == null || sourceRect.parent == null)
            {
                return;
            }

            SaveMenuPatcher.ConfigureSeedInputRect(rect, sourceRect, originalOffsetMin, widthFactor, maxWidth, spacingFactor);
        }
    }

    internal sealed class QuickLoadButtonLayoutFollower : MonoBehaviour
    {
        public RectTransform sourceRect;
        public int index;
        public float width;
        public float height;
        public float spacing;

        /// <summary>
        /// Has no null checks of its own; ConfigureQuickLoadRect returns early when the source rect
        /// or its parent is missing.
        /// </summary>
        void LateUpdate()
        {
            SaveMenuPatcher.ConfigureQuickLoadRect(gameObject, sourceRect, index, width, height, spacing);
        }
    }
}
