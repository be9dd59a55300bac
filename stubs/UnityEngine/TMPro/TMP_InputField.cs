// Stand-in for TextMeshPro's TMP_InputField: text with its events, focus and caret as plain data; nothing reads the keyboard.
// Setting text raises onValueChanged on a change (SetTextWithoutNotify does not); the label shows the text. SubmitText is
// a stand-in-only way for the host or a test to enter a line as if typed and confirmed with Enter.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler, IUpdateSelectedHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum InputType { Standard, AutoCorrect, Password }
        public enum CharacterValidation { None, Digit, Integer, Decimal, Alphanumeric, Name, Regex, EmailAddress, CustomValidator }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [Serializable] public class TextSelectionEvent : UnityEvent<string, int, int> { }

        [SerializeField] protected string m_Text = string.Empty;
        [SerializeField] private TMP_Text m_TextComponent;
        [SerializeField] private Graphic m_Placeholder;
        [SerializeField] private ContentType m_ContentType;
        private int m_CaretPosition, m_SelectionAnchor;
        private bool m_Activating;

        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        [field: SerializeField] public RectTransform textViewport { get; set; }
        [field: SerializeField] public Scrollbar verticalScrollbar { get; set; }
        [field: SerializeField] public float scrollSensitivity { get; set; } = 1f;
        [field: SerializeField] public int characterLimit { get; set; }
        [field: SerializeField] public LineType lineType { get; set; }
        [field: SerializeField] public InputType inputType { get; set; }
        [field: SerializeField] public CharacterValidation characterValidation { get; set; }
        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                if (value == ContentType.IntegerNumber || value == ContentType.DecimalNumber || value == ContentType.Pin) lineType = LineType.SingleLine;
                characterValidation = value switch
                {
                    ContentType.IntegerNumber => CharacterValidation.Integer, ContentType.DecimalNumber => CharacterValidation.Decimal,
                    ContentType.Alphanumeric => CharacterValidation.Alphanumeric, ContentType.Name => CharacterValidation.Name,
                    ContentType.EmailAddress => CharacterValidation.EmailAddress, ContentType.Pin => CharacterValidation.Digit,
                    ContentType.Custom => characterValidation, _ => CharacterValidation.None
                };
                inputType = value == ContentType.Password || value == ContentType.Pin ? InputType.Password : value == ContentType.Custom ? inputType : InputType.Standard;
            }
        }
        public bool multiLine => lineType != LineType.SingleLine;
        [field: SerializeField] public bool readOnly { get; set; }
        [field: SerializeField] public bool richText { get; set; } = true;
        [field: SerializeField] public bool isRichTextEditingAllowed { get; set; }
        [field: SerializeField] public bool onFocusSelectAll { get; set; } = true;
        [field: SerializeField] public bool resetOnDeActivation { get; set; } = true;
        [field: SerializeField] public bool restoreOriginalTextOnEscape { get; set; } = true;
        [field: SerializeField] public bool shouldHideMobileInput { get; set; }
        [field: SerializeField] public bool shouldHideSoftKeyboard { get; set; }
        [field: SerializeField] public char asteriskChar { get; set; } = '*';
        [field: SerializeField] public float caretBlinkRate { get; set; } = 0.85f;
        [field: SerializeField] public int caretWidth { get; set; } = 1;
        [field: SerializeField] public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        [field: SerializeField] public bool customCaretColor { get; set; }
        [field: SerializeField] public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public TMP_FontAsset fontAsset { get => m_TextComponent != null ? m_TextComponent.font : null; set { if (m_TextComponent != null) m_TextComponent.font = value; } }
        public float pointSize { get => m_TextComponent != null ? m_TextComponent.fontSize : 0f; set { if (m_TextComponent != null) m_TextComponent.fontSize = value; } }
        [field: SerializeField] public OnValidateInput onValidateInput { get; set; }
        [field: SerializeField] public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        [field: SerializeField] public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        [field: SerializeField] public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        [field: SerializeField] public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        [field: SerializeField] public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        [field: SerializeField] public TextSelectionEvent onTextSelection { get; set; } = new TextSelectionEvent();
        [field: SerializeField] public TextSelectionEvent onEndTextSelection { get; set; } = new TextSelectionEvent();
        public bool isFocused { get; private set; }
        public bool wasCanceled { get; private set; }

        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        protected virtual void SetText(string value, bool sendCallback = true)
        {
            value = (value ?? string.Empty).Replace("\0", string.Empty);
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            m_CaretPosition = Mathf.Min(m_CaretPosition, m_Text.Length);
            m_SelectionAnchor = Mathf.Min(m_SelectionAnchor, m_Text.Length);
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(m_Text);
        }

        private void UpdateLabel()
        {
            if (m_TextComponent != null) m_TextComponent.text = inputType == InputType.Password ? new string(asteriskChar, m_Text.Length) : m_Text;
            if (m_Placeholder != null) m_Placeholder.enabled = string.IsNullOrEmpty(m_Text);
        }

        public int caretPosition { get => m_CaretPosition; set { m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); m_SelectionAnchor = m_CaretPosition; } }
        public int stringPosition { get => caretPosition; set => caretPosition = value; }
        public int selectionAnchorPosition { get => m_SelectionAnchor; set => m_SelectionAnchor = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionFocusPosition { get => m_CaretPosition; set => m_CaretPosition = Mathf.Clamp(value, 0, m_Text.Length); }
        public int selectionStringAnchorPosition { get => selectionAnchorPosition; set => selectionAnchorPosition = value; }
        public int selectionStringFocusPosition { get => selectionFocusPosition; set => selectionFocusPosition = value; }
        public void MoveTextEnd(bool shift) { m_CaretPosition = m_Text.Length; if (!shift) m_SelectionAnchor = m_CaretPosition; }
        public void MoveTextStart(bool shift) { m_CaretPosition = 0; if (!shift) m_SelectionAnchor = 0; }
        public void MoveToEndOfLine(bool shift, bool ctrl) => MoveTextEnd(shift);
        public void MoveToStartOfLine(bool shift, bool ctrl) => MoveTextStart(shift);

        public void ActivateInputField()
        {
            if (m_Activating || isFocused || !IsActive() || !IsInteractable()) return;
            m_Activating = true;
            isFocused = true;
            wasCanceled = false;
            if (onFocusSelectAll) { m_SelectionAnchor = 0; m_CaretPosition = m_Text.Length; }
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject) EventSystem.current.SetSelectedGameObject(gameObject);
            m_Activating = false;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            if (clearSelection) m_SelectionAnchor = m_CaretPosition;
            if (!wasCanceled) onEndEdit.Invoke(m_Text);
        }

        // Stand-in only: enters value as if typed into the focused field and confirmed with Enter (onValueChanged,
        // onSubmit, then onEndEdit as the field loses focus).
        public void SubmitText(string value)
        {
            if (!isFocused) ActivateInputField();
            isFocused = true;
            text = value;
            MoveTextEnd(false);
            onSubmit.Invoke(m_Text);
            DeactivateInputField();
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            onSelect.Invoke(m_Text);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
            onDeselect.Invoke(m_Text);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable() && !isFocused) ActivateInputField();
        }

        public virtual void OnUpdateSelected(BaseEventData eventData) { }
    }
}
