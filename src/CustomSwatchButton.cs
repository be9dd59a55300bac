/*
 * Right-clicking a custom swatch button opens the color editor for that swatch, seeded with its
 * stored color and placed below the button; other clicks and unknown ids do nothing here.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace QoL_Unknown
{
    internal sealed class CustomSwatchButton : MonoBehaviour, IPointerClickHandler
    {
        public int Id;

        public void OnPointerClick(PointerEventData eventData)
        {
            Color color;
            if (eventData.button == PointerEventData.InputButton.Right
                && CustomSwatches.TryGetColor(Id, out color))
            {
                ColorEditor.Open(Id, color, (RectTransform)transform);
            }
        }
    }
}
