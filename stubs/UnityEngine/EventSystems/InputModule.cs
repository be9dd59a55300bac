// Stand-in for Unity's BaseInputModule and StandaloneInputModule (mouse only): each frame the EventSystem has its
// module turn the host's mouse (Input, set through HostInput) over the objects EventSystem.RaycastAll reports into
// pointer events, as Unity's module sends them: enter/exit, down/up/click for the left, right and middle buttons,
// drag and scroll; the selected object first gets its update-selected event (a focused input field reads typing there).
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        protected EventSystem eventSystem => GetComponent<EventSystem>();
        public abstract void Process();
        public virtual void UpdateModule() { }
        public virtual bool IsPointerOverGameObject(int pointerId) => eventSystem != null && eventSystem.IsPointerOverGameObject(pointerId);
    }

    public class StandaloneInputModule : BaseInputModule
    {
        [NonSerialized] private readonly PointerEventData[] m_Buttons = new PointerEventData[3];
        [NonSerialized] private GameObject m_Hovered;
        [NonSerialized] private Vector2 m_LastPosition;

        private static List<GameObject> Chain(GameObject go)
        {
            var list = new List<GameObject>();
            for (var t = go != null ? go.transform : null; t != null; t = t.parent) list.Add(t.gameObject);
            return list;
        }

        /// <summary>
        /// Unlike Unity's StandaloneInputModule, this stub reads no touches and sends no move,
        /// submit or cancel events from the keyboard axes and buttons, so those reach a selected
        /// object only when another caller sends them.
        /// </summary>
        public override void Process()
        {
            var es = eventSystem;
            if (es == null) return;
            if (es.currentSelectedGameObject != null) ExecuteEvents.Execute(es.currentSelectedGameObject, new BaseEventData(es), ExecuteEvents.updateSelectedHandler);
            Vector2 position = Input.mousePosition;
            var hits = new List<RaycastResult>();
            es.RaycastAll(new PointerEventData(es) { position = position }, hits);
            // This takes hits[0] as it stands, while Unity's module takes the first result whose
            // gameObject is not null.
            var top = hits.Count > 0 ? hits[0] : default;
            GameObject target = top.gameObject;
            for (int i = 0; i < m_Buttons.Length; i++)
            {
                var d = m_Buttons[i] ??= new PointerEventData(es) { button = (PointerEventData.InputButton)i, pointerId = -1 - i };
                d.position = position;
                d.delta = position - m_LastPosition;
                d.pointerCurrentRaycast = top;
            }
            m_LastPosition = position;

            var left = m_Buttons[0];
            if (target != m_Hovered)
            {
                List<GameObject> oldChain = Chain(m_Hovered), newChain = Chain(target);
                foreach (var go in oldChain) if (!newChain.Contains(go)) ExecuteEvents.Execute(go, left, ExecuteEvents.pointerExitHandler);
                left.pointerEnter = target;
                foreach (var go in newChain) if (!oldChain.Contains(go)) ExecuteEvents.Execute(go, left, ExecuteEvents.pointerEnterHandler);
                m_Hovered = target;
            }

            for (int i = 0; i < m_Buttons.Length; i++) ProcessButton(es, m_Buttons[i], i, target, top);

            if (Input.mouseScrollDelta.sqrMagnitude > 0f)
            {
                left.scrollDelta = Input.mouseScrollDelta;
                ExecuteEvents.ExecuteHierarchy(ExecuteEvents.GetEventHandler<IScrollHandler>(target), left, ExecuteEvents.scrollHandler);
                left.scrollDelta = Vector2.zero;
            }
        }

        private void ProcessButton(EventSystem es, PointerEventData d, int button, GameObject target, RaycastResult hit)
        {
            d.pointerEnter = target;
            if (Input.GetMouseButtonDown(button))
            {
                d.eligibleForClick = true;
                d.pressPosition = d.position;
                d.pointerPressRaycast = hit;
                d.dragging = false;
                d.useDragThreshold = true;
                if (ExecuteEvents.GetEventHandler<ISelectHandler>(target) != es.currentSelectedGameObject) es.SetSelectedGameObject(null, d);
                var press = ExecuteEvents.ExecuteHierarchy(target, d, ExecuteEvents.pointerDownHandler) ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
                float time = Time.unscaledTime;
                d.clickCount = press == d.lastPress && time - d.clickTime < 0.3f ? d.clickCount + 1 : 1;
                d.clickTime = time;
                d.pointerPress = press;
                d.rawPointerPress = target;
                d.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(target);
                if (d.pointerDrag != null) ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.initializePotentialDrag);
            }
            if (Input.GetMouseButton(button) && d.pointerDrag != null)
            {
                if (!d.dragging && (!d.useDragThreshold || (d.position - d.pressPosition).sqrMagnitude >= es.pixelDragThreshold * es.pixelDragThreshold))
                {
                    ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.beginDragHandler);
                    d.dragging = true;
                }
                // When dragging starts on an object other than the pressed one, Unity's module
                // first sends pointer-up to pointerPress and clears the press so no click follows;
                // this stub keeps the press, so the release can still click.
                if (d.dragging && d.delta.sqrMagnitude > 0f) ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.dragHandler);
            }
            if (Input.GetMouseButtonUp(button))
            {
                ExecuteEvents.Execute(d.pointerPress, d, ExecuteEvents.pointerUpHandler);
                var clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(target);
                if (d.pointerPress != null && d.pointerPress == clickHandler && d.eligibleForClick)
                    ExecuteEvents.Execute(d.pointerPress, d, ExecuteEvents.pointerClickHandler);
                else if (d.pointerDrag != null && d.dragging)
                    ExecuteEvents.ExecuteHierarchy(target, d, ExecuteEvents.dropHandler);
                if (d.pointerDrag != null && d.dragging) ExecuteEvents.Execute(d.pointerDrag, d, ExecuteEvents.endDragHandler);
                d.eligibleForClick = false;
                d.pointerPress = null;
                d.rawPointerPress = null;
                d.pointerDrag = null;
                d.dragging = false;
            }
        }
    }
}
