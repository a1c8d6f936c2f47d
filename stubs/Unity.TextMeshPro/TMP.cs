// Stand-in for Unity.TextMeshPro (TextMesh Pro): text components and the input field. The input field
// focuses in the LateUpdate after it is selected, takes the frame's typed text while it is focused and
// selected ('\b' deletes, Escape or Return ends the edit), and loses focus when deselected.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514, MidlineLeft = 4097 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_Asset : ScriptableObject { }
    public class TMP_FontAsset : TMP_Asset { }

    public class TMP_Text : MaskableGraphic, ICanvasElement, IClippable, IMaskable, IMaterialModifier
    {
        Color textColor = Color.white;
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public override Color color { get { return textColor; } set { textColor = value; } }
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public new RectTransform rectTransform { get { return (RectTransform)base.transform; } }
        public new Transform transform { get { return base.transform; } }
    }

    public class TextMeshProUGUI : TMP_Text, ICanvasElement, IClippable, ILayoutElement, IMaskable, IMaterialModifier { }

    public class TMP_InputField : Selectable, IBeginDragHandler, ICancelHandler, IDeselectHandler, IDragHandler, IEndDragHandler,
        IEventSystemHandler, IMoveHandler, IPointerClickHandler, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler,
        IPointerUpHandler, IScrollHandler, ISelectHandler, ISubmitHandler, IUpdateSelectedHandler, ICanvasElement, ILayoutElement
    {
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SelectionEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        string value = "";
        bool focused, activateNext;
        public string text { get { return value; } set { if (this.value == value) return; this.value = value ?? ""; Show(); onValueChanged.Invoke(this.value); } }
        public bool isFocused { get { return focused; } }
        public int characterLimit { get; set; }
        public float caretBlinkRate { get; set; }
        public Color caretColor { get; set; }
        public int caretWidth { get; set; }
        public bool customCaretColor { get; set; }
        public LineType lineType { get; set; }
        public bool onFocusSelectAll { get; set; }
        public bool restoreOriginalTextOnEscape { get; set; }
        public bool richText { get; set; }
        public Color selectionColor { get; set; }
        public Graphic placeholder { get; set; }
        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public void SetTextWithoutNotify(string input) { value = input ?? ""; Show(); }
        void Show()
        {
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.gameObject.SetActive(value.Length == 0);
        }
        public void ActivateInputField() { activateNext = true; }
        public void DeactivateInputField(bool clearSelection = false)
        {
            activateNext = false;
            if (!focused) return;
            focused = false;
            onEndEdit.Invoke(value);
        }
        public override void OnSelect(BaseEventData eventData) { ActivateInputField(); onSelect.Invoke(value); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); onDeselect.Invoke(value); }
        /// <summary>
        /// Clicking does nothing in this stub, so focus comes only through selection; TextMesh
        /// Pro's own click handler activates the field.
        /// </summary>
        public virtual void OnPointerClick(BaseEventData eventData) { }
        protected virtual void LateUpdate()
        {
            if (activateNext && IsInteractable()) { activateNext = false; focused = true; }
        }
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!focused) return;
            // Escape and Return both end the edit whatever lineType or restoreOriginalTextOnEscape
            // holds; in TextMesh Pro, Escape can bring back the text from before the edit and a
            // MultiLineNewline field takes Return as a line break.
            if (Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.Return)) { DeactivateInputField(); return; }
            string next = value;
            foreach (char c in Input.inputString)
            {
                if (c == '\b') { if (next.Length > 0) next = next.Substring(0, next.Length - 1); }
                else if (c != '\n' && c != '\r' && (characterLimit <= 0 || next.Length < characterLimit)) next += c;
            }
            text = next;
        }
    }
}
