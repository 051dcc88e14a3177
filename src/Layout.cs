using UnityEngine;

namespace RecipeBrowser;

// Everything is sized against the game's own inventory grid, so the custom UI inherits the
// player's UI scaling: Cell is the spacing between vanilla slot centres, SlotSize the width of a slot.
internal sealed record Layout(float Cell, float SlotSize, int Rows, Rect Results, Rect Bookmarks, Rect Window)
{
    private const float Margin = 12f;

    // Fraction of the row the results take; the rest is the bookmark rail.
    private const float ResultsShare = 0.62f;

    // Cap on the window height.
    private const float MaxWindowHeight = 1300f;

    private const float WindowWidth = 680f;

    public static Layout Fit(InventoryGui gui, RectTransform root, int rows)
    {
        var vanilla = gui.m_playerGrid.m_gridRoot;
        var scale = LocalSize(vanilla, root);
        var cell = scale * gui.m_playerGrid.m_elementSpace;
        var slotSize = ((RectTransform)gui.m_playerGrid.m_elementPrefab.transform).rect.width * scale;

        var screen = root.rect;
        var height = ItemPanel.Height(rows, cell);
        var top = screen.yMin + Margin;

        // This is the split point. Each side backs off half a margin, so the results and the rail
        // sit one margin apart. For example, a width of 1920 from 0 gives 12 + 1896 × 0.62 =
        // 1187.52.
        var resultsRight = screen.xMin + Margin + (screen.width - 2 * Margin) * ResultsShare;
        var results = Rect.MinMaxRect(screen.xMin + Margin, top, resultsRight - Margin / 2, top + height);
        var bookmarks = Rect.MinMaxRect(resultsRight + Margin / 2, top, screen.xMax - Margin, top + height);

        var windowTop = results.yMax + Margin;
        var window = Rect.MinMaxRect(screen.center.x - WindowWidth / 2, windowTop, screen.center.x + WindowWidth / 2, Mathf.Min(screen.yMax - Margin, windowTop + MaxWindowHeight));

        return new Layout(cell, slotSize, rows, results, bookmarks, window);
    }

    private static float LocalSize(RectTransform vanilla, RectTransform root)
    {
        var camera = Ui.CameraOf(vanilla);
        Vector2 ToLocal(Vector3 world) => Ui.ScreenToLocal(root, RectTransformUtility.WorldToScreenPoint(camera, vanilla.TransformPoint(world)));
        // Measures how many root units one local unit of the vanilla grid spans by projecting a
        // unit step through screen space, so canvas and UI scaling carry into the layout.
        return Vector2.Distance(ToLocal(Vector3.zero), ToLocal(Vector3.right));
    }
}
