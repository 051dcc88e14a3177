/*
 * Shows a list of entries as a paged grid of slots inside a draggable, resizable wood panel. Frame
 * calls Fit on every placement, which snaps the size to whole cells, lays out the header and grid,
 * and rebuilds slots only when the grid shape changes. Show stores the entries, BuildLines splits
 * them into rows with a heading row wherever the Section value changes, and Refresh fills the
 * slots from row first onward. Nothing is drawn until the first placement creates slots.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RecipeBrowser;

/// <summary>
/// A slot grid with a header row above it that holds a page control.
/// The header row is the drag handle.
/// </summary>
internal sealed class ItemPanel
{
  public const float Pad = 10f;
  public const float HeaderHeight = 76f;
  public const float PagerWidth = 140f;
  public const float RowHeight = 32f;
  private const float MinInner = 480f;
  private const float CollapseWidth = 32f;
  private const int MaxCells = 40;
  private readonly Layout layout;
  private readonly bool inBookmarks;
  private readonly Action<Entry, View> open;
  private readonly Action<Entry, Entry> reorder;

  private readonly List<Slot> slots = new();
  private readonly List<Text> headings = new();
  private int columns;
  private int rows;

  public GameObject Root { get; }
  public Transform Header => header;
  public float HeaderWidth { get; private set; }

  private readonly RectTransform header;
  private readonly RectTransform grid;
  private readonly Button previous;
  private readonly Button next;
  private readonly Button collapse;
  private readonly Text pageLabel;
  public Frame Frame { get; }

  private int first;
  private (int columns, int rows) built;
  private List<Entry> entries = new();
  private readonly List<(int at, int count, string heading)> lines = new();
  private int linedFor = -1;

  /// <summary>Headings shown in the grid when entries change category. Null means no headings.</summary>
  public Func<Entry, string> Section { get; set; }

  /// <summary>Lays out the panel's own header controls at the chosen width and returns the height they need.</summary>
  public Func<float, float> LayoutHeader { get; set; } = _ => HeaderHeight / 2f;

  /// <summary>Height of the header plus a grid of that many rows.</summary>
  public static float Height(int rows, float cell) => 20f + HeaderHeight + rows * cell;

  public ItemPanel(RectTransform canvas, Layout layout, bool inBookmarks,
    Action<Entry, View> open, Action onCollapse, Action<Entry, Entry> reorder = null)
  {
    this.layout = layout;
    this.inBookmarks = inBookmarks;
    this.open = open;
    this.reorder = reorder;

    Root = GUIManager.Instance.CreateWoodpanel(canvas, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 400, 200, false);
    RectTransform rect = (RectTransform)Root.transform;
    // A step of one cell makes resize drags snap to whole cells through Fit.
    Frame = new Frame(canvas, rect, Fit, new Vector2(layout.Cell, layout.Cell));

    header = (RectTransform)Ui.Rect("Header", Root.transform, Pad, Pad, 100f, HeaderHeight).transform;
    Frame.AddMoveHandle(header.gameObject);
    // Paging reads rows at click time, so one click moves one screen of lines.
    previous = Ui.Button(header, "<", 0, 0, 32, RowHeight, () => Scroll(-rows));
    pageLabel = Ui.Label(header, "", 0, 0, 72, RowHeight, 14, TextAnchor.MiddleCenter, Ui.Muted);
    next = Ui.Button(header, ">", 0, 0, 32, RowHeight, () => Scroll(rows));
    collapse = Ui.Button(header, "–", 0, 0, CollapseWidth, RowHeight, onCollapse);

    grid = (RectTransform)Ui.Rect("Grid", Root.transform, Pad, Pad + HeaderHeight, 100f, 100f).transform;
    grid.gameObject.AddComponent<Image>().color = Color.clear;
    grid.gameObject.AddComponent<ScrollArea>().Scrolled = Scroll;
    // Added last so, as the last child, it draws over the header and grid.
    Frame.AddResizeHandle();
  }

  /// <summary>Snaps the desired rect to whole cells and lays out the header and grid.</summary>
  private Rect Fit(Rect desired)
  {
    float cell = layout.Cell;
    // The 0.01 keeps a width that is an exact multiple from flooring one short; with cell 64 and
    // width 660, (660 - 20) / 64 gives 10 columns, at least ceil(480 / 64) = 8.
    columns = Mathf.Clamp(Mathf.FloorToInt((desired.width - 2 * Pad) / cell + 0.01f), Mathf.CeilToInt(MinInner / cell), MaxCells);
    float inner = columns * cell;
    // Room left for custom header controls beside the pager, collapse button and gaps.
    HeaderWidth = inner - PagerWidth - CollapseWidth - 12f;
    float headerHeight = LayoutHeader(inner);
    rows = Mathf.Clamp(Mathf.FloorToInt((desired.height - 2 * Pad - headerHeight) / cell + 0.01f), 1, MaxCells);

    Ui.Place(header.gameObject, Root.transform, Pad, Pad, inner, headerHeight);
    float pagerRight = inner - CollapseWidth - 6;
    Ui.Place(previous.gameObject, header, pagerRight - PagerWidth, 0, 32, RowHeight);
    Ui.Place(pageLabel.gameObject, header, pagerRight - PagerWidth + 34, 0, 72, RowHeight);
    Ui.Place(next.gameObject, header, pagerRight - 32, 0, 32, RowHeight);
    Ui.Place(collapse.gameObject, header, inner - CollapseWidth, 0, CollapseWidth, RowHeight);
    Ui.Place(grid.gameObject, Root.transform, Pad, Pad + headerHeight, inner, rows * cell);
    BuildSlots();
    // Keeps the desired top and left edges and returns the snapped size.
    return new Rect(desired.xMin, desired.yMax - (2 * Pad + headerHeight + rows * cell), inner + 2 * Pad, 2 * Pad + headerHeight + rows * cell);
  }

  private void BuildSlots()
  {
    // Slot i sits at row i / columns, column i % columns, which Refresh relies on.
    if (built == (columns, rows)) { Refresh(); return; }
    built = (columns, rows);
    foreach (Slot slot in slots) UnityEngine.Object.Destroy(slot.gameObject);
    foreach (Text text in headings) UnityEngine.Object.Destroy(text.gameObject);
    slots.Clear();
    headings.Clear();
    float cell = layout.Cell;
    float gap = (cell - layout.SlotSize) / 2f;
    // One heading label per row, laid over the row's cells.
    for (int row = 0; row < rows; row++)
    {
      for (int column = 0; column < columns; column++)
        slots.Add(Slot.Create(grid, column * cell + gap, row * cell + gap, layout.SlotSize, inBookmarks, open, reorder));
      headings.Add(Ui.Label(grid, "", gap, row * cell, columns * cell - gap * 2f, cell, 16, TextAnchor.LowerLeft, Ui.Orange));
    }
    Refresh();
  }

  public void Show(List<Entry> list, bool resetPage)
  {
    entries = list;
    // Forces BuildLines to redo the rows for the new list.
    linedFor = -1;
    if (resetPage) first = 0;
    Refresh();
  }

  /// <summary>Moves the view by whole rows.</summary>
  private void Scroll(int deltaRows)
  {
    // first counts lines, not entries; Refresh clamps it.
    first += deltaRows;
    Refresh();
  }

  /// <summary>
  /// One line per row. When sections are in use each heading gets a line of its own, and no
  /// section begins anywhere but the first cell of a line.
  /// </summary>
  private void BuildLines()
  {
    // Cached per column count. Heading lines have count 0 and a non-null heading, entry lines a
    // null heading: with 4 columns, six entries in A then two in B give heading A, (0,4), (4,2),
    // heading B, (6,2).
    if (linedFor == columns) return;
    linedFor = columns;
    lines.Clear();
    string section = null;
    int i = 0;
    while (i < entries.Count)
    {
      // A null section counts as empty, and a non-empty list always starts with a heading line
      // when Section is set.
      if (Section != null && (lines.Count == 0 || (Section(entries[i]) ?? "") != section))
        lines.Add((0, 0, section = Section(entries[i]) ?? ""));
      int at = i;
      while (i < entries.Count && i - at < columns && (Section == null || (Section(entries[i]) ?? "") == section))
        i++;
      lines.Add((at, i - at, null));
    }
  }

  private void Refresh()
  {
    if (slots.Count == 0) return;
    BuildLines();
    // The last screen is always full of lines, so scrolling past the end stops there rather than
    // on a page boundary.
    first = Mathf.Clamp(first, 0, Mathf.Max(0, lines.Count - rows));
    for (int row = 0; row < rows; row++)
    {
      (int at, int count, string heading) line = first + row < lines.Count ? lines[first + row] : default;
      headings[row].text = line.heading ?? "";
      headings[row].gameObject.SetActive(line.heading != null);
      for (int column = 0; column < columns; column++)
        slots[row * columns + column].Show(column < line.count ? entries[line.at + column] : null, 0, null);
    }
    int page = Mathf.Max(1, Mathf.CeilToInt((float)lines.Count / rows));
    // With 10 lines and 4 rows there are 3 pages; first 4 shows 2/3, and the next click is clamped
    // to first 6, which shows 3/3.
    int current = first + rows >= lines.Count ? page : first / rows + 1;
    pageLabel.text = $"{current}/{page}";
  }
}
