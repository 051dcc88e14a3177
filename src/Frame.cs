/*
 * Moves and resizes a UI rect inside a canvas by pointer drags. Place runs the caller's fit
 * callback, clamps the result into the canvas and applies it; both handles call Place on each drag
 * step and report the final rect through Saved when the drag ends. Drag, Clicks and Press forward
 * event-system callbacks to delegates.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RecipeBrowser;

internal sealed class Frame
{
  private RectTransform canvas;
  private RectTransform target;
  private Func<Rect, Rect> fit;
  private Vector2 step;

  public Frame(RectTransform canvas, RectTransform target, Func<Rect, Rect> fit, Vector2 step)
  {
    this.canvas = canvas;
    this.target = target;
    this.fit = fit;
    this.step = step;
  }

  public Rect Rect { get; private set; }
  public Action<Rect> Saved { get; set; }

  public void Place(Rect desired)
  {
    Rect wanted = fit(desired);
    Rect area = canvas.rect;
    // When the rect is wider than the canvas the upper x bound falls back to the left edge; when
    // taller, the lower y bound rises so the top edge stays at the canvas top.
    float x = Mathf.Clamp(wanted.xMin, area.xMin, Mathf.Max(area.xMin, area.xMax - wanted.width));
    float y = Mathf.Clamp(wanted.yMin, Mathf.Min(area.yMin, area.yMax - wanted.height), area.yMax - wanted.height);
    Rect = new Rect(x, y, wanted.width, wanted.height);
    // Rect yMax is the top, so the top-left corner is placed with pivot (0,1).
    Ui.PlaceLocal(target, canvas, new Vector2(Rect.xMin, Rect.yMax), new Vector2(0f, 1f));
    target.sizeDelta = Rect.size;
  }

  public void AddMoveHandle(GameObject handle)
  {
    // A Graphic is needed for the handle to receive drag events, so a transparent Image is added
    // when none exists.
    if (!handle.GetComponent<Graphic>()) handle.AddComponent<Image>().color = Color.clear;
    Vector2 offset = default;
    Drag drag = handle.AddComponent<Drag>();
    drag.Canvas = canvas;
    // Keeping the pointer's offset from the corner stops the frame jumping to the pointer when a
    // drag starts.
    drag.Began = p => offset = new Vector2(Rect.xMin, Rect.yMax) - p;
    drag.Moved = p => Place(new Rect(p.x + offset.x, p.y + offset.y - Rect.height, Rect.width, Rect.height));
    drag.Ended = () => Saved?.Invoke(Rect);
  }

  private const float HandleSize = 16f;

  public void AddResizeHandle()
  {
    GameObject handle = new("Resize", typeof(RectTransform));
    RectTransform rect = (RectTransform)handle.transform;
    rect.SetParent(target, false);
    Vector2 corner = new(1f, 0f);
    rect.pivot = corner;
    rect.anchorMin = rect.anchorMax = corner;
    rect.anchoredPosition = new Vector2(-3f, 3f);
    rect.sizeDelta = new Vector2(HandleSize, HandleSize);
    handle.AddComponent<Image>().color = new Color(Ui.Orange.r, Ui.Orange.g, Ui.Orange.b, 0.55f);
    Drag drag = handle.AddComponent<Drag>();
    drag.Canvas = canvas;
    // Only the bottom right corner moves; the top left stays in place.
    drag.Moved = p => Place(Rect.MinMaxRect(Rect.xMin, p.y - step.y / 2f, p.x + step.x / 2f, Rect.yMax));
    drag.Ended = () => Saved?.Invoke(Rect);
  }
}

/// <summary>Pointer drags report positions in the same coordinates as the rect they move.</summary>
internal sealed class Drag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
  public RectTransform Canvas;
  public Action<Vector2> Began;
  public Action<Vector2> Moved;
  public Action Ended;

  /// <summary>
  /// Canvas must be set before any drag, since positions are converted into its local space.
  /// </summary>
  private Vector2 Local(PointerEventData e) => Ui.ScreenToLocal(Canvas, e.position);

  public void OnBeginDrag(PointerEventData e) => Began?.Invoke(Local(e));
  public void OnDrag(PointerEventData e) => Moved?.Invoke(Local(e));
  public void OnEndDrag(PointerEventData e) => Ended?.Invoke();
}

internal sealed class Clicks : MonoBehaviour, IPointerClickHandler
{
  public Action Left;
  public Action Right;

  public void OnPointerClick(PointerEventData e)
  {
    if (e.button == PointerEventData.InputButton.Left) Left?.Invoke();
    else if (e.button == PointerEventData.InputButton.Right) Right?.Invoke();
  }
}

internal sealed class Press : MonoBehaviour, IPointerDownHandler, IPointerEnterHandler, IPointerExitHandler
{
  public Action Pressed;
  public bool Hovered { get; private set; }

  public void OnPointerDown(PointerEventData e)
  {
    if (e.button == PointerEventData.InputButton.Left) Pressed?.Invoke();
  }

  public void OnPointerEnter(PointerEventData e) => Hovered = true;
  public void OnPointerExit(PointerEventData e) => Hovered = false;
  /// <summary>
  /// Cleared on disable so a hidden object does not keep reporting hover.
  /// </summary>
  private void OnDisable() => Hovered = false;
}
