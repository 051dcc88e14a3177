/*
 * A square relation icon for a Unity UI list. It shows an entry's sprite and count and sends left
 * and right clicks to an open callback as the recipes or usages view. When given a reorder
 * callback, it can also be dragged onto another slot or onto its container. Create builds the
 * object tree and Show fills or hides it, while a static property tracks which slot is under the
 * pointer. Dragging shows a translucent copy of the icon on the root canvas that follows the
 * pointer and is destroyed on release or when the slot is disabled.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RecipeBrowser;

// One clickable relation icon. Left click opens recipes, right click usages.
internal sealed class Slot : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    private static readonly Color Background = new(0f, 0f, 0f, 0.45f);

    private Image icon;
    private Text amount;
    private Action<Entry, View> open;
    private Action<Entry, Entry> reorder;
    private GameObject ghost;

    /// <summary>
    /// Shared by all slots. A slot clears it only if it still holds itself, so a late exit does not
    /// wipe a newer hover.
    /// </summary>
    public static Slot Hovered { get; private set; }
    public Entry Entry { get; private set; }
    public bool InBookmarks { get; private set; }

    public static Slot Create(Transform parent, float x, float y, float size, bool inBookmarks, Action<Entry, View> open, Action<Entry, Entry> reorder = null)
    {
        GameObject root = Ui.Rect("Slot", parent, x, y, size, size);
        root.AddComponent<Image>().color = Background;
        Slot slot = root.AddComponent<Slot>();
        slot.InBookmarks = inBookmarks;
        slot.open = open;
        slot.reorder = reorder;

        GameObject iconObject = Ui.Rect("Icon", root.transform, 2, 2, size - 4, size - 4);
        slot.icon = iconObject.AddComponent<Image>();
        // The icon ignores raycasts so pointer events land on the root image that carries the
        // Slot.
        slot.icon.raycastTarget = false;

        slot.amount = Ui.Label(root.transform, "", 0, size - 18, size - 2, 18, 14, TextAnchor.LowerRight);
        // Starts empty and therefore inactive.
        slot.Show(null);
        return slot;
    }

    public void Show(Entry entry, int count = 0, Color? countColour = null)
    {
        // Reset on every call, so a colour from an earlier Show does not linger.
        amount.color = countColour ?? Color.white;
        Entry = entry;
        icon.sprite = entry?.Icon;
        icon.enabled = entry?.Icon != null;
        // Counts of 0 or 1 show no number.
        amount.text = count > 1 ? count.ToString() : "";
        // A null entry deactivates the slot, which runs OnDisable.
        gameObject.SetActive(entry != null);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        Hovered = this;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        Unhover();
    }

    private void OnDisable()
    {
        Unhover();
        // Without this, a slot hidden during a drag would leave its ghost on the canvas.
        DropGhost();
    }

    private void Unhover()
    {
        if (Hovered == this)
        {
            Hovered = null;
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // A release that ends a drag is not treated as a click.
        if (Entry == null || eventData.dragging)
        {
            return;
        }
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            open(Entry, View.Recipes);
        }
        else if (eventData.button == PointerEventData.InputButton.Right)
        {
            open(Entry, View.Usages);
        }
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (reorder == null || Entry == null || eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }
        // The ghost hangs on the root canvas so it draws above the list, and it ignores raycasts
        // so the drop raycast finds what lies beneath it.
        Canvas canvas = GetComponentInParent<Canvas>().rootCanvas;
        ghost = new GameObject("DragGhost", typeof(RectTransform));
        ghost.transform.SetParent(canvas.transform, false);
        ((RectTransform) ghost.transform).sizeDelta = ((RectTransform) transform).sizeDelta;
        Image image = ghost.AddComponent<Image>();
        image.sprite = Entry.Icon;
        image.color = new Color(1f, 1f, 1f, 0.7f);
        image.raycastTarget = false;
        ghost.transform.position = eventData.position;
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (ghost)
        {
            ghost.transform.position = eventData.position;
        }
    }

    // Dropping onto another slot reorders; dropping onto the empty area of the
    // slot's container passes no target.
    public void OnEndDrag(PointerEventData eventData)
    {
        if (!ghost)
        {
            return;
        }
        // Removed before any checks so every release that had a ghost clears it.
        DropGhost();

        GameObject target = eventData.pointerCurrentRaycast.gameObject;
        if (!target)
        {
            return;
        }
        Slot slot = target.GetComponentInParent<Slot>();
        // Matching reorder delegates mark slots of the same list. Dropping on the slot's own
        // parent rather than on another slot passes null as the target.
        if (slot && slot.reorder == reorder && slot != this)
        {
            reorder(Entry, slot.Entry);
        }
        else if (!slot && target.transform == transform.parent)
        {
            reorder(Entry, null);
        }
    }

    private void DropGhost()
    {
        if (ghost)
        {
            Destroy(ghost);
        }
        ghost = null;
    }
}
