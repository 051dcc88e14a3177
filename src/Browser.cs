/*
 * Builds a recipe browser under a root transform: a search-results panel, a bookmarks panel, a
 * recipe window, and a small bar that replaces each panel while it is collapsed. Collapse flags
 * live in config entries. ApplyCollapsed combines them with the visible flag to decide which of
 * the four objects are active. Tick is meant to run repeatedly. It polls the search bar, blocks
 * game input while the search box is focused, updates the tooltip, and every half second compares
 * a stock signature to refresh the window and any live query. Bookmark edits go through Bookmarks
 * and then re-render the bookmarks panel.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace RecipeBrowser;

/// Two panels. Either can be collapsed: each leaves a bar with an expand
/// button in its place.
internal sealed class Browser
{
    /// <summary>
    /// Searches the player grid, then its element prefab, then the whole inventory GUI, and takes
    /// the first UITooltip that has a prefab set. It returns null when none is found and logs the
    /// outcome.
    /// </summary>
    private static GameObject FindTooltipPrefab(InventoryGui gui)
    {
        var tooltip = gui.m_playerGrid.GetComponentsInChildren<UITooltip>(true)
            .Concat(gui.m_playerGrid.m_elementPrefab.GetComponentsInChildren<UITooltip>(true))
            .Concat(gui.GetComponentsInChildren<UITooltip>(true))
            .FirstOrDefault(t => t.m_tooltipPrefab);
        Log?.Invoke(tooltip ? $"Tooltip from {tooltip.name} ({tooltip.m_tooltipPrefab.name})" : "Tooltip prefab not found");
        return tooltip ? tooltip.m_tooltipPrefab : null;
    }

    /// <summary>
    /// Optional log sink. While it is null, nothing is logged.
    /// </summary>
    public static Action<string> Log { get; set; }

    private const float BarWidth = 250f;
    private const float BarHeight = 52f;
    private const float ResetWidth = 150f;
    private const float StockCheckInterval = 0.5f;

    private readonly RectTransform root;
    private readonly Tooltip tooltip;
    private readonly Catalog catalog;
    private readonly Bookmarks bookmarks;
    private readonly ItemPanel results;
    private readonly ItemPanel bookmarked;
    private readonly SearchBar searchBar;
    private readonly RecipeWindow window;
    private readonly GameObject resultsBar;
    private readonly GameObject bookmarksBar;
    private bool visible;
    private bool typing;
    /// <summary>
    /// Set by each Filter from query.IsLive. When true, stock changes and bookmark toggles re-run
    /// the filter without resetting the page.
    /// </summary>
    private bool liveQuery;
    /// <summary>
    /// Starts at 0, so the first differing signature triggers a refresh.
    /// </summary>
    private int stockSignature;
    private float stockCheckedAt;

    /// <summary>
    /// Uses Unity's object truth test, so it turns false once the results root is destroyed.
    /// </summary>
    public bool Alive => results.Root;
    public bool IsTyping => typing;
    public bool IsRecipeOpen => window.IsOpen;
    public Layout Layout { get; }

    public Browser(Catalog catalog, Bookmarks bookmarks, RectTransform root, Layout layout)
    {
        this.root = root;
        tooltip = new Tooltip(FindTooltipPrefab(InventoryGui.instance), root);
        this.catalog = catalog;
        this.bookmarks = bookmarks;
        Layout = layout;

        // The delegate is static, so the most recently constructed Browser's bookmarks answer it.
        Query.IsBookmarked = e => bookmarks.Contains(e.Key);

        results = new ItemPanel(root, layout, false, Open,
            onCollapse: () => Toggle(UiConfig.ResultsCollapsed), reorder: null);
        // Search edits call Filter(), which resets to the first page.
        searchBar = new SearchBar(results, catalog, () => Filter());
        results.LayoutHeader = searchBar.Layout;
        results.Frame.Saved = r => UiConfig.Save(UiConfig.ResultsRect, r, root.rect);

        bookmarked = new ItemPanel(root, layout, true, Open,
            onCollapse: () => Toggle(UiConfig.BookmarksCollapsed), reorder: Reorder);
        var title = Ui.Label(bookmarked.Header, "Bookmarks",
            0, 0, 100, 32, 18, TextAnchor.MiddleLeft, Ui.Orange);
        var reset = Ui.Button(bookmarked.Header, "Reset layout",
            0, 0, ResetWidth, 32, ResetLayout);
        reset.GetComponentInChildren<Text>().fontSize = 13;
        var hint = Ui.Label(bookmarked.Header, "A over an item adds / removes it · drag to reorder",
            0, 0, 100, 30, 14, TextAnchor.MiddleLeft, Ui.Muted);
        // Returns the header height: 32 + 6 + 30 + 6 = 74. With a HeaderWidth of 400, the title
        // gets 244 wide, Reset sits at x 250, and the hint row starts at y 38.
        bookmarked.LayoutHeader = inner =>
        {
            Ui.Place(title.gameObject, bookmarked.Header,
                0, 0, Mathf.Max(40, bookmarked.HeaderWidth - ResetWidth - 6), 32);
            Ui.Place(reset.gameObject, bookmarked.Header,
                Mathf.Max(0, bookmarked.HeaderWidth - ResetWidth), 0, ResetWidth, 32);
            Ui.Place(hint.gameObject, bookmarked.Header, 0, 38, inner, 30);
            return 32 + 6 + 30 + 6;
        };
        bookmarked.Frame.Saved = r => UiConfig.Save(UiConfig.BookmarksRect, r, root.rect);

        window = new RecipeWindow(root, catalog, layout.Window);
        resultsBar = CreateBar("Recipes", () => Toggle(UiConfig.ResultsCollapsed));
        bookmarksBar = CreateBar("Bookmarks", () => Toggle(UiConfig.BookmarksCollapsed));

        // The panels must be placed before the bars, because the bars use the frames' rects. Since
        // visible starts false, ApplyCollapsed hides everything until SetVisible(true).
        PlacePanels();
        ApplyCollapsed();
        Filter();
        RenderBookmarks();
    }

    private GameObject CreateBar(string title, Action expand)
    {
        var bar = GUIManager.Instance.CreateWoodpanel(root, new Vector2(0.5f, 0.5f),
            new Vector2(0.5f, 0.5f), Vector2.zero, BarWidth, BarHeight, false);
        Ui.Label(bar.transform, title, 12, 10, 100, 32, 18, TextAnchor.MiddleLeft, Ui.Orange);
        // Starts at 250 - 122 = 128 and is 110 wide, leaving a 12 margin at the right.
        Ui.Button(bar.transform, "Expand", BarWidth - 122, 10, 110, 32, expand);
        bar.SetActive(false);
        return bar;
    }

    /// Applies the saved layout to the panels and places the bars at their corners.
    private void PlacePanels()
    {
        var area = root.rect;
        results.Frame.Place(UiConfig.Load(UiConfig.ResultsRect, area, Layout.Results));
        bookmarked.Frame.Place(UiConfig.Load(UiConfig.BookmarksRect, area, Layout.Bookmarks));
        PlaceBars();
    }

    private void PlaceBars()
    {
        // Each bar sits at its panel's current rect min, so this must rerun whenever the frames
        // move.
        Ui.PlaceLocal((RectTransform)resultsBar.transform, root, results.Frame.Rect.min, Vector2.zero);
        Ui.PlaceLocal((RectTransform)bookmarksBar.transform, root, bookmarked.Frame.Rect.min, Vector2.zero);
    }

    /// Every panel goes back to the configured layout.
    public void ResetLayout()
    {
        UiConfig.ClearLayout();
        PlacePanels();
        window.Reset(Layout.Window);
    }
    
    public void SetVisible(bool value)
    {
        // Repeated calls are no-ops, so the hide steps run only on a change to hidden.
        if (visible == value) return;
        visible = value;
        if (!visible)
        {
            searchBar.Defocus();
            SetTyping(false);
            tooltip.Hide();
            // The recipe window is deactivated here. ApplyCollapsed does not touch it.
            window.Root.SetActive(false);
        }
        ApplyCollapsed();
    }

    private void ApplyCollapsed()
    {
        var resultsCollapsed = UiConfig.ResultsCollapsed.Value;
        var bookmarksCollapsed = UiConfig.BookmarksCollapsed.Value;
        // A panel is active only if the browser is visible and the panel is not collapsed. Its bar
        // is active only if the browser is visible and the panel is collapsed. When hidden, all
        // four are off.
        results.Root.SetActive(visible && !resultsCollapsed);
        bookmarked.Root.SetActive(visible && !bookmarksCollapsed);
        resultsBar.SetActive(visible && resultsCollapsed);
        bookmarksBar.SetActive(visible && bookmarksCollapsed);
    }

    /// If either panel is open, both collapse. Only once both are collapsed does it
    /// expand them again.
    public void ToggleCollapsed()
    {
        // With results open and bookmarks collapsed, collapse is true and both collapse. With both
        // collapsed, it is false and both expand.
        var collapse = !UiConfig.ResultsCollapsed.Value || !UiConfig.BookmarksCollapsed.Value;
        UiConfig.ResultsCollapsed.Value = UiConfig.BookmarksCollapsed.Value = collapse;
        Collapsed();
    }

    private void Toggle(ConfigEntry<bool> entry)
    {
        entry.Value = !entry.Value;
        Collapsed();
    }

    private void Collapsed()
    {
        // The search bar belongs to the results panel, so collapsing that panel alone drops its
        // focus.
        if (UiConfig.ResultsCollapsed.Value)
        {
            searchBar.Defocus();
            SetTyping(false);
        }
        PlaceBars();
        ApplyCollapsed();
    }

    public void Destroy()
    {
        SetTyping(false);
        tooltip.Hide();
        UnityEngine.Object.Destroy(results.Root);
        UnityEngine.Object.Destroy(bookmarked.Root);
        UnityEngine.Object.Destroy(window.Root);
        UnityEngine.Object.Destroy(resultsBar);
        UnityEngine.Object.Destroy(bookmarksBar);
    }
    
    public void Tick()
    {
        searchBar.Tick();
        // Typing is recomputed every tick, and a collapsed results panel never counts as typing.
        SetTyping(!UiConfig.ResultsCollapsed.Value && searchBar.IsActive);
        // When no slot is hovered, the tooltip gets a null entry.
        tooltip.Update(Slot.Hovered ? Slot.Hovered.Entry : null);
        // The stock check is throttled. Calls within 0.5 seconds of the last check return here,
        // while the search bar and tooltip still update on every call.
        if (Time.time - stockCheckedAt < StockCheckInterval) return;
        stockCheckedAt = Time.time;
        var signature = Stock.Signature();
        if (signature == stockSignature) return;
        stockSignature = signature;
        window.Refresh();
        // Passes false, so the current results page is kept.
        if (liveQuery) Filter(false);
    }

    /// While typing in the search box, keys should not reach the rest of the game.
    private void SetTyping(bool value)
    {
        // GUIManager.BlockInput is called only on a change. Destroy clears the flag, so input is
        // not left blocked.
        if (typing == value) return;
        typing = value;
        GUIManager.BlockInput(value);
    }

    public void Open(Entry entry, View view) => window.Open(entry, view);
    public void Back() => window.Back();
    public void Close() => window.Close();
    
    public void ToggleBookmark(Entry entry, bool remove)
    {
        if (remove) bookmarks.Remove(entry.Key);
        else bookmarks.Add(entry.Key);
        RenderBookmarks();
        if (liveQuery) Filter(false);
    }

    private void Reorder(Entry entry, Entry target)
    {
        // A null target is passed through as null, which Bookmarks.Move treats as appending at the
        // end.
        bookmarks.Move(entry.Key, target?.Key);
        RenderBookmarks();
    }

    private void Filter() => Filter(true);

    private void Filter(bool resetPage)
    {
        var query = Query.Parse(searchBar.Text, catalog);
        liveQuery = query.IsLive;
        // Biome sections are drawn only when separators are enabled and the sort is Progression.
        // Otherwise Section is null.
        results.Section = UiConfig.BiomeSeparators.Value && searchBar.Sort == SortMode.Progression
            ? e => Progression.Name(e.Biome) : null;
        results.Show(catalog.Sorted(searchBar.Sort).Where(query.Matches).ToList(), resetPage);
    }

    private void RenderBookmarks()
    {
        // Keys missing from the catalog are skipped for display but stay stored in Bookmarks.
        bookmarked.Show(bookmarks.Keys.Select(catalog.Find).Where(e => e != null).ToList(), false);
    }
}
