// Stand-in for Unity UI's ScrollRect: its settings as values; scrolling moves content.anchoredPosition within
// the overflow of content over viewport (content pinned top-left), and raises onValueChanged with the normalized position.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Scrollbar m_HorizontalScrollbar, m_VerticalScrollbar;
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        /// <summary>
        /// Unity's ScrollRect springs Elastic content back and carries inertia with
        /// decelerationRate in LateUpdate. This stub has no LateUpdate, so these values are only
        /// stored, and Elastic content moves as freely as Unrestricted.
        /// </summary>
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1f;
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float horizontalScrollbarSpacing { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        [field: NonSerialized] public Vector2 velocity { get; set; }
        public Scrollbar horizontalScrollbar
        {
            get => m_HorizontalScrollbar;
            set { Listen(false); m_HorizontalScrollbar = value; Listen(isActiveAndEnabled); }
        }
        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set { Listen(false); m_VerticalScrollbar = value; Listen(isActiveAndEnabled); }
        }
        protected override void OnEnable() { base.OnEnable(); Listen(true); }
        protected override void OnDisable() { Listen(false); base.OnDisable(); }

        private void Listen(bool on)
        {
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.RemoveListener(SetHorizontalNormalizedPosition);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
            if (!on) return;
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.onValueChanged.AddListener(SetHorizontalNormalizedPosition);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
        }

        protected RectTransform viewRect => viewport != null ? viewport : transform as RectTransform;

        private Vector2 Overflow()
        {
            if (content == null || viewRect == null) return Vector2.zero;
            Vector2 c = content.rect.size, v = viewRect.rect.size;
            return new Vector2(Mathf.Max(0f, c.x - v.x), Mathf.Max(0f, c.y - v.y));
        }

        public float horizontalNormalizedPosition
        {
            get { float o = Overflow().x; return o <= 0f || content == null ? 0f : -content.anchoredPosition.x / o; }
            set => SetNormalizedPosition(value, 0);
        }
        public float verticalNormalizedPosition
        {
            get { float o = Overflow().y; return o <= 0f || content == null ? 1f : 1f - content.anchoredPosition.y / o; }
            set => SetNormalizedPosition(value, 1);
        }
        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); }
        }

        private void SetHorizontalNormalizedPosition(float value) => SetNormalizedPosition(value, 0);
        private void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            if (content == null) return;
            float o = Overflow()[axis];
            var p = content.anchoredPosition;
            p[axis] = axis == 0 ? -value * o : (1f - value) * o;
            SetContentAnchoredPosition(p);
        }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            if (movementType == MovementType.Clamped)
            {
                var o = Overflow();
                position.x = Mathf.Clamp(position.x, -o.x, 0f);
                position.y = Mathf.Clamp(position.y, 0f, o.y);
            }
            // Unity raises onValueChanged and updates the scrollbars once per frame in LateUpdate
            // after a move. Here both happen at once inside this call, and a move that leaves the
            // position unchanged raises nothing.
            if (position == content.anchoredPosition) return;
            content.anchoredPosition = position;
            if (m_HorizontalScrollbar != null) m_HorizontalScrollbar.SetValueWithoutNotify(horizontalNormalizedPosition);
            if (m_VerticalScrollbar != null) m_VerticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
            onValueChanged.Invoke(normalizedPosition);
        }

        public virtual void StopMovement() => velocity = Vector2.zero;

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1;
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0; }
            SetContentAnchoredPosition(content.anchoredPosition + delta * scrollSensitivity);
        }

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => velocity = Vector2.zero;
        /// <summary>
        /// Unity's OnBeginDrag records the drag start, and its OnDrag places the content by the
        /// pointer's local-space offset from that start. Here begin and end do nothing, and OnDrag
        /// adds the raw screen delta.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData) { }
        public virtual void OnEndDrag(PointerEventData eventData) { }
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || content == null || eventData.button != PointerEventData.InputButton.Left) return;
            SetContentAnchoredPosition(content.anchoredPosition + eventData.delta);
        }
    }
}
