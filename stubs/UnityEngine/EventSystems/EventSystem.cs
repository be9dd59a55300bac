// Stand-in for Unity's EventSystem: the current selection, a raycast that reports the objects the host or a test says are under
// the pointer, and a per-frame call of its input module (StandaloneInputModule) as Unity's EventSystem.Update does.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> m_EventSystems = new List<EventSystem>();
        public static EventSystem current
        {
            get { m_EventSystems.RemoveAll(e => e == null); return m_EventSystems.Count > 0 ? m_EventSystems[0] : null; }
            set { int i = m_EventSystems.IndexOf(value); if (i > 0) { m_EventSystems.RemoveAt(i); m_EventSystems.Insert(0, value); } }
        }

        // Stand-in only: nothing is rendered to hit-test, so RaycastAll reports these objects (topmost first,
        // active ones only). The host or a test sets them; destroyed ones drop out.
        public static readonly List<GameObject> HostPointerHits = new List<GameObject>();

        public bool sendNavigationEvents = true;
        public int pixelDragThreshold = 10;
        private GameObject m_FirstSelected;
        public GameObject firstSelectedGameObject { get => m_FirstSelected; set => m_FirstSelected = value; }
        [NonSerialized] private GameObject m_CurrentSelected;
        public GameObject currentSelectedGameObject => m_CurrentSelected;
        [field: NonSerialized] public bool alreadySelecting { get; private set; }
        public bool isFocused => true;

        protected override void OnEnable() { base.OnEnable(); m_EventSystems.Add(this); }
        protected override void OnDisable() { m_EventSystems.Remove(this); base.OnDisable(); }

        private void Update()
        {
            var module = GetComponent<BaseInputModule>();
            if (current == this && module != null && module.isActiveAndEnabled) { module.UpdateModule(); module.Process(); }
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting || selected == m_CurrentSelected) return;
            alreadySelecting = true;
            ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.deselectHandler);
            m_CurrentSelected = selected;
            ExecuteEvents.Execute(m_CurrentSelected, pointer, ExecuteEvents.selectHandler);
            alreadySelecting = false;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            HostPointerHits.RemoveAll(go => go == null);
            foreach (var go in HostPointerHits)
                if (go != null && go.activeInHierarchy)
                    raycastResults.Add(new RaycastResult { gameObject = go, module = go.GetComponentInParent<BaseRaycaster>(), index = raycastResults.Count, screenPosition = eventData.position, depth = -raycastResults.Count });
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);
        public bool IsPointerOverGameObject(int pointerId) => HostPointerHits.Exists(go => go != null && go.activeInHierarchy);
    }
}
