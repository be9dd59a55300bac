// Stand-in for TextMeshPro's TMP_InputField: text with its events, focus and caret as plain data; while focused it takes the
// frame's Input.inputString as typed text (sent by the input module's update-selected event).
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

        protected string m_Text = string.Empty;
        private TMP_Text m_TextComponent;
        private Graphic m_Placeholder;
        private ContentType m_ContentType;
        private int m_CaretPosition, m_SelectionAnchor;
        [NonSerialized] private bool m_Activating;
        [NonSerialized] private string m_OriginalText = string.Empty;

        public TMP_Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => m_Placeholder; set { m_Placeholder = value; UpdateLabel(); } }
        public RectTransform textViewport { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public InputType inputType { get; set; }
        public CharacterValidation characterValidation { get; set; }
        public ContentType contentType
        {
            get => m_ContentType;
            set
            {
                m_ContentType = value;
                // TextMeshPro's field also forces a single line for Alphanumeric, Name,
                // EmailAddress and Password, which this stub leaves on the current lineType.
                if (value == ContentType.IntegerNumber || value == ContentType.DecimalNumber || value == ContentType.Pin) lineType = LineType.SingleLine;
                characterValidation = value switch
                {
                    ContentType.IntegerNumber => CharacterValidation.Integer, ContentType.DecimalNumber => CharacterValidation.Decimal,
                    ContentType.Alphanumeric => CharacterValidation.Alphanumeric, ContentType.Name => CharacterValidation.Name,
                    ContentType.EmailAddress => CharacterValidation.EmailAddress, ContentType.Pin => CharacterValidation.Digit,
                    ContentType.Custom => characterValidation, _ => CharacterValidation.None
                };
                // Autocorrected gets InputType.Standard here, where TextMeshPro sets
                // InputType.AutoCorrect.
                inputType = value == ContentType.Password || value == ContentType.Pin ? InputType.Password : value == ContentType.Custom ? inputType : InputType.Standard;
            }
        }
        public bool multiLine => lineType != LineType.SingleLine;
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public bool isRichTextEditingAllowed { get; set; }
        public bool onFocusSelectAll { get; set; } = true;
        public bool resetOnDeActivation { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public bool shouldHideMobileInput { get; set; }
        public bool shouldHideSoftKeyboard { get; set; }
        public char asteriskChar { get; set; } = '*';
        public float caretBlinkRate { get; set; } = 0.85f;
        public int caretWidth { get; set; } = 1;
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 1f, 192f / 255f);
        public TMP_FontAsset fontAsset { get => m_TextComponent != null ? m_TextComponent.font : null; set { if (m_TextComponent != null) m_TextComponent.font = value; } }
        public float pointSize { get => m_TextComponent != null ? m_TextComponent.fontSize : 0f; set { if (m_TextComponent != null) m_TextComponent.fontSize = value; } }
        public OnValidateInput onValidateInput { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public TextSelectionEvent onTextSelection { get; set; } = new TextSelectionEvent();
        public TextSelectionEvent onEndTextSelection { get; set; } = new TextSelectionEvent();
        [field: NonSerialized] public bool isFocused { get; private set; }
        [field: NonSerialized] public bool wasCanceled { get; private set; }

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
        /// <summary>
        /// These go to the end or start of the whole text even in a multi-line field, where
        /// TextMeshPro moves within the caret's line; ctrl is ignored.
        /// </summary>
        public void MoveToEndOfLine(bool shift, bool ctrl) => MoveTextEnd(shift);
        public void MoveToStartOfLine(bool shift, bool ctrl) => MoveTextStart(shift);

        public void ActivateInputField()
        {
            // Focus is set at once here, while TextMeshPro only flags the request and focuses on
            // its next LateUpdate, and does nothing while textComponent is missing. The
            // m_Activating flag stops the SetSelectedGameObject call below from entering this
            // method again through OnSelect.
            if (m_Activating || isFocused || !IsActive() || !IsInteractable()) return;
            m_Activating = true;
            isFocused = true;
            m_OriginalText = m_Text;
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
            onEndEdit.Invoke(m_Text);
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

        // Typing while focused: the frame's Input.inputString ('\b' deletes, '\n' or '\r' submits a single-line field), Escape cancels.
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!isFocused) return;
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                wasCanceled = true;
                if (restoreOriginalTextOnEscape) text = m_OriginalText;
                DeactivateInputField();
                return;
            }
            // Only inputString is read, so arrow keys, Delete and shortcut keys do nothing here,
            // unlike TextMeshPro, which handles each keyboard event. For example, with text "ab",
            // caret 2 and anchor 2, an inputString of "\bc" deletes 'b' and then inserts 'c',
            // which gives "ac" with the caret at 2.
            foreach (char c in Input.inputString)
            {
                if ((c == '\n' || c == '\r') && lineType != LineType.MultiLineNewline)
                {
                    onSubmit.Invoke(m_Text);
                    DeactivateInputField();
                    return;
                }
                if (readOnly) continue;
                int from = Mathf.Min(m_CaretPosition, m_SelectionAnchor), to = Mathf.Max(m_CaretPosition, m_SelectionAnchor);
                if (c == '\b')
                {
                    if (from == to && from > 0) from--;
                    Replace(from, to, "");
                }
                else if (c >= ' ' || c == '\n' || c == '\t')
                {
                    // Typed characters pass only through onValidateInput here; TextMeshPro, when
                    // onValidateInput is not set, filters them by characterValidation (digits only
                    // for Integer, and so on), which this stub stores but never applies. A '\r'
                    // reaches this branch only in a MultiLineNewline field, where it is handed to
                    // onValidateInput as '\n' but inserted as '\r' when there is no
                    // onValidateInput.
                    char ch = onValidateInput != null ? onValidateInput(m_Text, from, c == '\r' ? '\n' : c) : c;
                    if (ch != 0 && (characterLimit <= 0 || m_Text.Length - (to - from) < characterLimit)) Replace(from, to, ch.ToString());
                }
            }
        }

        private void Replace(int from, int to, string insert)
        {
            string value = m_Text.Substring(0, from) + insert + m_Text.Substring(to);
            SetText(value);
            m_CaretPosition = m_SelectionAnchor = Mathf.Min(from + insert.Length, m_Text.Length);
        }
    }
}
