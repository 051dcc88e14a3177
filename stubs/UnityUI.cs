// Stand-in for Unity's UI, events, event system and TextMeshPro: graphics, buttons, input fields,
// and an event system that raycasts the pointer against the graphics each frame and sends the
// pointer handlers their events. A plain replacement that lets the plug-in run; not Unity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T>(T value);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToList()) call(); }
    }

    public class UnityEvent<T>
    {
        private readonly List<UnityAction<T>> listeners = new();
        public void AddListener(UnityAction<T> call) => listeners.Add(call);
        public void Invoke(T value) { foreach (UnityAction<T> call in listeners.ToList()) call(value); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
        /// <summary>An estimate: half the font size for each visible character.</summary>
        public float preferredWidth => Regex.Replace(text ?? "", "<[^>]*>", "").Length * fontSize * 0.5f;
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public sealed class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();

        public void OnPointerClick(PointerEventData eventData)
        {
            // Unity's Button also refuses clicks while it is not active and enabled; this stub
            // checks only the button and interactable.
            if (eventData.button == PointerEventData.InputButton.Left && interactable) onClick.Invoke();
        }
    }

    /// <summary>A text field. A click gives it focus a frame later; while focused it takes the
    /// typed characters (Input.inputString), backspace included.</summary>
    public class InputField : Selectable, IPointerClickHandler, IDeselectHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public sealed class OnChangeEvent : UnityEvent<string> { }

        private string value = "";
        private bool activating;
        public ContentType contentType { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new();
        public bool isFocused { get; private set; }
        public int caretPosition { get; set; }

        public string text
        {
            get => value;
            set
            {
                string next = value ?? "";
                if (next == this.value) return;
                // Unity's InputField filters the characters by contentType and the character
                // limit; this stub stores any text as given.
                this.value = next;
                if (textComponent) textComponent.text = next;
                caretPosition = Math.Min(caretPosition, next.Length);
                onValueChanged.Invoke(next);
            }
        }

        public void ActivateInputField() => activating = true;

        public void DeactivateInputField()
        {
            activating = false;
            isFocused = false;
            if (EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }

        /// <summary>
        /// The shift argument is ignored here, while Unity extends the selection to the end when it
        /// is true.
        /// </summary>
        public void MoveTextEnd(bool shift) => caretPosition = value.Length;

        public void OnPointerClick(PointerEventData eventData) => ActivateInputField();
        public void OnDeselect(BaseEventData eventData) => DeactivateInputField();

        private void Update()
        {
            if (isFocused)
            {
                foreach (char c in Input.inputString)
                {
                    if (c == '\b') { if (caretPosition > 0) { caretPosition--; text = value.Remove(caretPosition, 1); } }
                    else if (c != '\t' && c != '\n' && c != '\r') { string before = value; int at = caretPosition; caretPosition++; text = before.Insert(at, c.ToString()); }
                }
            }
            if (activating)
            {
                activating = false;
                isFocused = true;
                caretPosition = value.Length;
                if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
            }
        }

        private void OnDisable() => DeactivateInputField();
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData { }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scrollDelta;
        public bool dragging;
        public RaycastResult pointerCurrentRaycast;
        public GameObject pointerPress;
        public GameObject pointerDrag;
    }

    /// <summary>Raycasts the pointer against every graphic that takes raycasts, the last drawn on
    /// top, and sends enter, exit, down, click, drag and scroll events to the handlers on the hit
    /// object or its nearest parent that has one.</summary>
    public sealed class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// The threshold is fixed at 5 pixels, while Unity's EventSystem defaults to 10 and lets
        /// the value be set.
        /// </summary>
        private const float DragThreshold = 5f;
        public static EventSystem current { get; private set; }
        public GameObject currentSelectedGameObject { get; private set; }

        private readonly List<GameObject> hovered = new();
        private PointerEventData press;
        private Vector2 pressedAt, last;

        private void Awake() { current = this; Engine.pointer = Process; }
        private void OnDestroy() { if (current == this) { current = null; Engine.pointer = null; } }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            GameObject previous = currentSelectedGameObject;
            currentSelectedGameObject = selected;
            // Only the old selection hears of the change; Unity also sends OnSelect to the newly
            // selected object.
            if (previous) foreach (IDeselectHandler h in previous.GetComponents<IDeselectHandler>()) h.OnDeselect(new BaseEventData());
        }

        /// <summary>The topmost graphic under a screen point, or null.</summary>
        public static GameObject RaycastAt(Vector2 point)
        {
            GameObject hit = null;
            IEnumerable<Canvas> canvases = GameObject.all.Where(g => g.activeInHierarchy && g.transform.parent is null)
                .SelectMany(g => g.GetComponents<Canvas>()).OrderBy(c => c.sortingOrder);
            void Walk(Transform t)
            {
                if (!t.gameObject.activeInHierarchy) return;
                if (t.gameObject.GetComponent<UI.Graphic>() is UI.Graphic g && g is not null && g.enabled && g.raycastTarget
                    && t is RectTransform rect && rect.rect.Contains(rect.InverseTransformPoint(point)))
                    hit = t.gameObject;
                foreach (Transform child in t.children) Walk(child);
            }
            foreach (Canvas canvas in canvases) Walk(canvas.transform);
            return hit;
        }

        /// <summary>The hit object, or its nearest parent, that has a handler of the kind.</summary>
        private static GameObject Handler<T>(GameObject go) where T : class
        {
            for (Transform t = go ? go.transform : null; t is not null; t = t.parent)
                if (Handlers<T>(t.gameObject).Any()) return t.gameObject;
            return null;
        }

        private static IEnumerable<T> Handlers<T>(GameObject go) where T : class =>
            go ? go.GetComponents<T>().Where(h => h is not Behaviour b || b.enabled).ToList() : Enumerable.Empty<T>();

        private void Process()
        {
            Vector2 point = Input.mousePosition;
            GameObject hit = RaycastAt(point);
            var data = new PointerEventData { position = point, delta = point - last, pointerCurrentRaycast = new RaycastResult { gameObject = hit } };
            last = point;

            // Enter and exit go to every object between the hit and the root that changed.
            var chain = new List<GameObject>();
            for (Transform t = hit ? hit.transform : null; t is not null; t = t.parent) chain.Add(t.gameObject);
            foreach (GameObject left in hovered.Where(g => !chain.Contains(g)).ToList())
                if (left) foreach (IPointerExitHandler h in left.GetComponents<IPointerExitHandler>()) h.OnPointerExit(data);
            foreach (GameObject entered in chain.Where(g => !hovered.Contains(g)).Reverse())
                foreach (IPointerEnterHandler h in entered.GetComponents<IPointerEnterHandler>()) h.OnPointerEnter(data);
            hovered.Clear();
            hovered.AddRange(chain);

            if (Input.mouseScrollDelta != Vector2.zero)
            {
                data.scrollDelta = Input.mouseScrollDelta;
                foreach (IScrollHandler h in Handlers<IScrollHandler>(Handler<IScrollHandler>(hit))) h.OnScroll(data);
            }

            // Only the left and right buttons are handled, while Unity's standalone input module
            // also handles the middle one.
            for (int button = 0; button < 2; button++)
            {
                if (!Input.GetMouseButtonDown(button)) continue;
                press = new PointerEventData { button = (PointerEventData.InputButton)button, position = point, pointerCurrentRaycast = data.pointerCurrentRaycast };
                pressedAt = point;
                SetSelectedGameObject(Handler<UI.Selectable>(hit));
                foreach (IPointerDownHandler h in Handlers<IPointerDownHandler>(Handler<IPointerDownHandler>(hit))) h.OnPointerDown(press);
                press.pointerPress = Handler<IPointerClickHandler>(hit);
                press.pointerDrag = Handler<IDragHandler>(hit);
            }
            if (press is null) return;

            press.position = point;
            press.pointerCurrentRaycast = data.pointerCurrentRaycast;
            if (press.pointerDrag && !press.dragging && Vector2.Distance(point, pressedAt) >= DragThreshold)
            {
                // A drag begins where the button went down.
                press.dragging = true;
                press.position = pressedAt;
                foreach (IBeginDragHandler h in press.pointerDrag.GetComponents<IBeginDragHandler>()) h.OnBeginDrag(press);
                press.position = point;
            }
            if (press.dragging && press.pointerDrag && data.delta != Vector2.zero)
                foreach (IDragHandler h in press.pointerDrag.GetComponents<IDragHandler>()) h.OnDrag(press);

            if (!Input.GetMouseButtonUp((int)press.button)) return;
            PointerEventData done = press;
            press = null;
            if (done.pointerPress && Handler<IPointerClickHandler>(hit) == done.pointerPress)
                foreach (IPointerClickHandler h in Handlers<IPointerClickHandler>(done.pointerPress)) h.OnPointerClick(done);
            if (done.dragging && done.pointerDrag)
                foreach (IEndDragHandler h in done.pointerDrag.GetComponents<IEndDragHandler>()) h.OnEndDrag(done);
        }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text { get; set; } = "";
        public bool isFocused { get; set; }
    }
}
