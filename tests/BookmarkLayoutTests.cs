/*
 * Tests for the bookmark row and the panel layout, driven through the host's script commands (Run
 * returns the screen text, Start restarts the plug-in) and through direct calls to Bookmarks,
 * UiConfig and Layout. The bookmark tests add, remove and reorder entries, then check the saved
 * file and how it is read back after a restart. The layout tests drag and resize panels, then
 * check when the rect is saved, that it survives a catalog rebuild, and that both reset paths
 * restore it. The remaining tests pin down how rects are stored and how Fit splits the screen.
 */
using System.IO;
using System.Linq;
using RecipeBrowser;
using UnityEngine;
using Xunit;

namespace Tests;

public sealed class BookmarkLayoutTests : HostTest
{
    private string MarksFile => Path.Combine(Folder, "config", "DraraRix.RecipeBrowser.bookmarks.txt");

    /// <summary>
    /// Picks the line two below the "== Bookmarks ==" header, which lists the bookmarks in
    /// brackets; ElementAt throws if the screen has no such line.
    /// </summary>
    private static string Marks(string screen) => screen.Split('\n').SkipWhile(l => l != "== Bookmarks ==").ElementAt(2);

    /// <summary>
    /// Counts only active children of the front canvas, so index 0 is the results panel, 1 the
    /// bookmarks panel and 2 the recipe window once it is open.
    /// </summary>
    private RectTransform Panel(int i) =>
        (RectTransform)Host.World.Front.Cast<Transform>().Where(t => t.gameObject.activeSelf).ElementAt(i);

    /// <summary>
    /// Treats anchoredPosition as the top-left corner: anchored (10, 200) with size (100, 50) gives
    /// Rect(10, 150, 100, 50).
    /// </summary>
    private static Rect Placed(RectTransform panel) =>
        new(panel.anchoredPosition.x, panel.anchoredPosition.y - panel.sizeDelta.y, panel.sizeDelta.x, panel.sizeDelta.y);

    /// <summary>
    /// Allows 0.01 of float drift in the corner and the size, for rects that went through a rebuild
    /// and were scaled back.
    /// </summary>
    private static void Near(Rect expected, Rect actual) =>
        Assert.True((expected.min - actual.min).magnitude < 0.01f && (expected.size - actual.size).magnitude < 0.01f, $"{expected} != {actual}");

    [Fact]
    public void BookmarksAreAddedRemovedReorderedSavedAndReadBackOnTheNextStart()
    {
        // The second A on Bronze, which is already bookmarked, leaves the list unchanged, as the
        // next assertion shows.
        Run("give Wood 1", "chest Flint 1", "open", "wait 1", "hover slot Bronze", "key A", "hover inventory 0 0", "key A",
            "hover chest 0 0", "key A", "hover crafting 0", "key A", "hover slot Bronze", "key A");
        Assert.Equal("[Bronze]  [Wood]  [Flint]  [Hammer]", Marks(Run("show")));

        // Bronze sits above Flint, so it lands after it; Hammer sits below Wood, so it lands
        // before it.
        Assert.Equal("[Wood]  [Flint]  [Bronze]  [Hammer]", Marks(Run("move Bronze onto Flint")));
        Assert.Equal("[Hammer]  [Wood]  [Flint]  [Bronze]", Marks(Run("move Hammer onto Wood")));
        Assert.Equal("[Hammer]  [Flint]  [Bronze]  [Wood]", Marks(Run("move Wood end")));
        Assert.Equal("[Hammer]  [Bronze]  [Wood]", Marks(Run("hover bookmark Flint", "key A")));
        Assert.Equal(new[] { "Hammer", "Bronze", "Wood" }, File.ReadAllLines(MarksFile));

        // "Gone" names nothing known, so it is hidden on screen, yet it is kept when the file is
        // rewritten after Bronze is removed.
        File.WriteAllLines(MarksFile, new[] { "Hammer", "Gone", "Bronze", "Wood" });
        Start();
        Assert.Equal("[Hammer]  [Bronze]  [Wood]", Marks(Run("open", "wait 1", "show")));
        Run("hover bookmark Bronze", "key A");
        Assert.Equal(new[] { "Hammer", "Gone", "Wood" }, File.ReadAllLines(MarksFile));
    }

    [Fact]
    public void PanelsMoveAndResizeSaveOnceComeBackAfterARebuildAndReset()
    {
        int saves = 0;
        // Counts saves so the test shows a whole drag writes the setting once, not once per frame.
        Host.Config["Layout", "Results rect"].SettingChanged += (_, _) => saves++;
        Run("open", "wait 1");
        Rect results = Placed(Panel(0)), bookmarks = Placed(Panel(1));

        Run("drag results 100 50");
        Assert.True(Panel(0).anchoredPosition.x > results.xMin && Panel(0).anchoredPosition.y > results.yMax);
        Assert.Equal(1, saves);
        Assert.Equal(Placed(Panel(0)), UiConfig.Load(UiConfig.ResultsRect, Host.World.Front.rect, default));
        Run("drag results -5000 5000");
        // A drag far past the corner clamps the top-left to the canvas corner.
        Assert.Equal(new Vector2(-960, 540), Panel(0).anchoredPosition);

        float cell = Host.World.Gui.m_playerGrid.m_elementSpace;
        Run("resize bookmarks -60 70");
        // The resize snaps to whole cells: the panel ends one cell narrower and one cell shorter,
        // and its top edge stays put.
        Assert.Equal(new Rect(bookmarks.xMin, bookmarks.yMin + cell, bookmarks.width - cell, bookmarks.height - cell), Placed(Panel(1)));
        Assert.Equal(((int)((bookmarks.width - 20) / cell) - 1) * 4, Panel(1).GetComponentsInChildren<Slot>(true).Length);

        Run("hover slot Bronze", "key R");
        Rect plain = Placed(Panel(2));
        // The window opened with U is taller, but the saved window rect keeps the height of the
        // plain R window.
        Run("hover slot Wood", "key U", "drag window 40 -40");
        Rect window = Placed(Panel(2));
        Assert.True(window.height > plain.height);
        Assert.Equal(plain.height, UiConfig.Load(UiConfig.WindowRect, Host.World.Front.rect, default).height, 2);

        // Each "Catalog: " log line marks a build, so a higher count proves the setting change
        // rebuilt the catalog.
        int builds = Host.Lines.Count(l => l.Contains("Catalog: "));
        Run("set Catalog \"Hide unobtainable\" false", "wait 1", "hover slot Wood", "key U");
        Assert.True(Host.Lines.Count(l => l.Contains("Catalog: ")) > builds);
        Assert.Equal(new Vector2(-960, 540), Panel(0).anchoredPosition);
        Near(new Rect(bookmarks.xMin, bookmarks.yMin + cell, bookmarks.width - cell, bookmarks.height - cell), Placed(Panel(1)));
        Near(window, Placed(Panel(2)));

        Run("click \"Reset layout\"", "hover slot Bronze", "key R");
        Assert.Equal(results, Placed(Panel(0)));
        Assert.Equal(bookmarks, Placed(Panel(1)));
        Assert.Equal(plain, Placed(Panel(2)));
        // Reset also clears the saved window rect to an empty string.
        Assert.Equal("", UiConfig.WindowRect.Value);

        // The config toggle resets the layout as well and switches itself back off.
        Run("drag bookmarks -100 50", "set Display \"Reset layout\" true");
        Assert.Equal(bookmarks, Placed(Panel(1)));
        Assert.False(UiConfig.ResetLayout.Value);
    }

    [Theory]
    [InlineData("a", "c", "b c a")]
    [InlineData("c", "a", "c a b")]
    [InlineData("a", null, "b c a")]
    [InlineData("a", "a", "a  b c")]
    [InlineData("x", "a", "a  b c")]
    [InlineData("a", "x", "a  b c")]
    public void MoveLandsAfterATargetBelowBeforeOneAboveAndLastWithNone(string key, string target, string file)
    {
        string path = Path.Combine(Folder, "marks.txt");
        // When a move changes the order, the blank line is dropped on rewrite; a move of a key
        // onto itself or with an unknown key leaves the file as written, blank line included.
        File.WriteAllText(path, "a\n\nb\nc\n");
        new Bookmarks(path).Move(key, target);
        Assert.Equal(file, string.Join(" ", File.ReadAllLines(path)));
    }

    [Theory]
    [InlineData("b", "a c")]
    [InlineData("x", "a  b c")]
    public void RemoveRewritesTheFileOnlyWhenTheKeyWasThere(string key, string file)
    {
        string path = Path.Combine(Folder, "marks.txt");
        File.WriteAllText(path, "a\n\nb\nc\n");
        var marks = new Bookmarks(path);
        marks.Remove(key);
        Assert.Equal(file, string.Join(" ", File.ReadAllLines(path)));
        // The blank line never becomes a key.
        Assert.Equal(file.Replace("  ", " ").Split(' '), marks.Keys);
    }

    [Fact]
    public void ARectSavedOnOneCanvasLoadsInTheSamePlaceOnACanvasOfAnotherSize()
    {
        // Stored as fractions of the canvas: x (-480+960)/1920 = 0.25, y (0+540)/1080 = 0.5, width
        // 240/1920 = 0.125, height 270/1080 = 0.25; on a 1280x720 canvas this gives x -640+320 =
        // -320, y 0, size 160x180.
        UiConfig.Save(UiConfig.ResultsRect, new Rect(-480, 0, 240, 270), new Rect(-960, -540, 1920, 1080));
        Assert.Equal("0.25;0.5;0.125;0.25", UiConfig.ResultsRect.Value);
        Assert.Equal(new Rect(-320, 0, 160, 180), UiConfig.Load(UiConfig.ResultsRect, new Rect(-640, -360, 1280, 720), default));
    }

    [Theory]
    [InlineData("")]
    [InlineData("0.1;0.2;0.3")]
    [InlineData("0.1;x;0.3;0.4")]
    public void AnUnreadableSavedRectFallsBack(string text)
    {
        UiConfig.ResultsRect.Value = text;
        // An empty value, three fields, or a field that is not a number all yield the given
        // fallback.
        Assert.Equal(new Rect(1, 2, 3, 4), UiConfig.Load(UiConfig.ResultsRect, new Rect(0, 0, 100, 100), new Rect(1, 2, 3, 4)));
    }

    [Theory]
    [InlineData(1920f, 1080f, 227.52f, 528f)]
    [InlineData(1000f, 2400f, 117.12f, 540f)]
    public void FitSplitsTheRowBetweenResultsAndBookmarksAndCapsTheWindow(float width, float height, float split, float windowTop)
    {
        Host.World.Front.sizeDelta = new Vector2(width, height);
        Layout layout = Layout.Fit(Host.World.Gui, Host.World.Front, 5);
        float bottom = -height / 2 + 12;
        float top = bottom + ItemPanel.Height(5, layout.Cell);
        // Panels keep 12 from the screen edges and 6 on each side of the split; at width 1920 the
        // results span from -948 to 221.52 and the bookmarks from 233.52 to 948.
        Near(Rect.MinMaxRect(-width / 2 + 12, bottom, split - 6, top), layout.Results);
        Near(Rect.MinMaxRect(split + 6, bottom, width / 2 - 12, top), layout.Bookmarks);
        Assert.Equal(Rect.MinMaxRect(-340, top + 12, 340, windowTop), layout.Window);
    }
}
