/*
 * Drives the browser's interface: the results and bookmarks panels, the recipe window with its
 * tabs, group chips, pages and back trail, collapsing into bars, the delayed tooltip, and placing
 * frames on the canvas. Most cases send commands to the host and read its text screen, with Window
 * cutting out the recipe window section. The paging cases build a lone ItemPanel through Panel and
 * read its grid objects directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using RecipeBrowser;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests;

public sealed class PanelTests : HostTest
{
    /// <summary>
    /// Returns the screen text from the recipe window heading to the next "== " heading, or an
    /// empty string when no window is shown.
    /// </summary>
    private string Window(params string[] commands)
    {
        string screen = Run(commands);
        int at = screen.IndexOf("== Recipe window ==", StringComparison.Ordinal);
        return at < 0 ? "" : screen[at..].Split("\n== ")[0];
    }

    /// <summary>
    /// Lists every object under the front canvas with that name, active or not.
    /// </summary>
    private List<GameObject> Named(string name) =>
        Host.World.Front.GetComponentsInChildren<RectTransform>().Where(t => t.gameObject.name == name).Select(t => t.gameObject).ToList();

    [Fact]
    public void OpeningShowsBothPanelsSizedByRowsAndClosingHidesThemAndTheWindow()
    {
        // Slot spacing comes from the game's inventory grid, so with 50 and 3 rows each grid is
        // 150 high and slots sit 50 apart.
        Host.World.Gui.m_playerGrid.m_elementSpace = 50;
        string screen = Run("set Display Rows 3", "open", "wait 0.5", "show");

        Assert.Contains("== Results ==", screen);
        Assert.Contains("== Bookmarks ==", screen);
        List<GameObject> grids = Named("Grid");
        Assert.Equal(2, grids.Count);
        Assert.All(grids, g => Assert.Equal(150f, ((RectTransform)g.transform).rect.height));
        Assert.Equal(50f, ((RectTransform)grids[0].transform.GetChild(1)).anchoredPosition.x - ((RectTransform)grids[0].transform.GetChild(0)).anchoredPosition.x);

        // Closing while a recipe window is open prints nothing, and reopening brings back the
        // panels without the window.
        Assert.Equal("", Run("hover slot Wood", "key R", "close"));
        screen = Run("hover none", "open", "wait 0.5");
        Assert.Contains("== Results ==", screen);
        Assert.DoesNotContain("Recipe window", screen);
        // Unity's truth test on the object fails once it is destroyed, so the grid from before is
        // reused.
        Assert.True(grids[0] && grids[0].activeInHierarchy);
    }

    [Theory]
    [InlineData("hover slot Bronze", "key R", "Bronze", "Recipes")]
    [InlineData("hover inventory 0 0", "key U", "Bronze", "Usages")]
    [InlineData("hover chest 0 0", "key R", "Copper", "Recipes")]
    [InlineData("hover crafting 1", "key R", "Fish stew", "Recipes")]
    [InlineData("hover none", "click Bronze", "Bronze", "Recipes")]
    [InlineData("hover none", "click Bronze right", "Bronze", "Usages")]
    [InlineData("click Bronze", "click Tin right", "Tin", "Usages")]
    public void KeysAndClicksOpenRecipesOrUsagesOfTheItemUnderThePointer(string first, string then, string title, string tab)
    {
        // Bronze goes to the player and copper to a chest so each pointer target has an item; the
        // title starts with the item name and the active tab is starred with its card count.
        string window = Window("give Bronze 1", "chest Copper 1", "open", "wait 0.5", first, then);

        Assert.StartsWith("== Recipe window ==\n" + title + " ", window);
        Assert.Matches(@"\(" + tab + @" \(\d+\)\*\)", window);
    }

    [Fact]
    public void RecipeWindowShowsTabsChipsPagesStockAndStepsBackAndCloses()
    {
        // Two bronze are held, so a usage needing one shows ok and one needing five shows short.
        string window = Window("give Bronze 2", "open", "wait 0.5", "hover slot Bronze", "key U");
        Assert.Contains("(Recipes (1))  (Upgrades (3))  (Usages (4)*)", window);
        Assert.DoesNotContain("Sources", window);
        Assert.Contains("[Bronze ok]", window);
        Assert.Contains("[Bronze ×5 short]", window);
        // Three cards fit a page; the pager and the wheel move one card, so the next page starts
        // at card 2.
        Assert.Contains("1–3 of 4", window);
        Assert.Contains("2–4 of 4", Window("click >"));
        Assert.Contains("1–3 of 4", Window("scroll window -1"));
        Assert.Contains("2–4 of 4", Window("scroll window 1"));

        // A group chip limits the cards to that station and is starred.
        window = Window("click Forge");
        Assert.Contains("(Forge (2)*)", window);
        Assert.Contains("1–2 of 2", window);
        Assert.DoesNotContain("Sap extractor", window);

        // Clicking an ingredient opens it and starts a trail: Back returns to Bronze's view, the
        // next Backspace closes, and × closes at once.
        Assert.Contains("(Recipes (1)*)", Window("click Bronze"));
        Assert.Contains("(All (4)*)", Window("click Back"));
        Assert.Equal("", Window("key Backspace"));
        Assert.Equal("", Window("click Wood", "click ×"));
        // Escape first closes the window and leaves the inventory; the next Escape closes the
        // inventory.
        Assert.Contains("== Inventory ==", Run("click Wood", "key Escape"));
        Assert.Equal("", Window());
        Assert.DoesNotContain("== Inventory ==", Run("key Escape"));
    }

    [Fact]
    public void CollapseKeyAndButtonsTurnPanelsIntoBarsAndBack()
    {
        Run("open", "wait 0.5");
        // Y collapses both panels into bars and a second press restores them.
        string screen = Run("key Y");
        Assert.Contains("== Results bar ==", screen);
        Assert.Contains("== Bookmarks bar ==", screen);
        Assert.DoesNotContain("== Results ==", screen);
        screen = Run("key Y");
        Assert.Contains("== Results ==", screen);
        Assert.Contains("== Bookmarks ==", screen);

        // The first "–" collapses only the bookmarks; clicking one after typing collapses the
        // results and ends the input block, and Expand twice restores both with the search text
        // kept.
        screen = Run("click –");
        Assert.Contains("== Bookmarks bar ==", screen);
        Assert.Contains("== Results ==", screen);
        screen = Run("type wo", "click –");
        Assert.Contains("== Results bar ==", screen);
        Assert.False(GUIManager.IsInputBlocked);
        screen = Run("click Expand", "click Expand");
        Assert.Contains("<wo>", screen);
        Assert.DoesNotContain("bar ==", screen);
    }

    [Fact]
    public void RestingOnASlotShowsTheGameTooltipThatFollowsThePointerAndGoesOnLeaving()
    {
        // The tooltip appears only after resting between 0.2 and 0.35 seconds.
        Assert.DoesNotContain("== Tooltip ==", Run("open", "wait 0.5", "hover slot Bronze", "wait 0.2"));
        string screen = Run("wait 0.15");
        Assert.Contains("== Tooltip ==\nBronze  Bronze from the example world.", screen);
        Assert.Contains("item · Bronze ·", screen);
        GameObject tip = Named("Bkg").Single().transform.parent.gameObject;
        // It sits at the pointer and follows it after one engine step.
        Assert.Equal(Input.mousePosition, tip.transform.position);
        Input.mousePosition += new Vector3(4, 2);
        Engine.Step();
        Assert.Equal(Input.mousePosition, tip.transform.position);
        // Moving to another slot restarts the delay, and leaving all slots hides it.
        Assert.DoesNotContain("== Tooltip ==", Run("hover slot Wood"));
        Assert.DoesNotContain("== Tooltip ==", Run("wait 0.4", "hover none"));
    }

    /// <summary>
    /// The mod doubles as the section name when Panel groups by mod.
    /// </summary>
    private static Entry Make(string key, string mod) => new(key, key, null, mod, key, () => "");

    private (ItemPanel panel, Func<string> read) Panel(bool sections, string spec)
    {
        // A spec such as "a23 _1" makes entries a0 to a22 with mod "a" and one entry with no mod.
        // Read walks the grid: slots are counted, and each other child is a line break that prints
        // "#" plus its header text when active, or otherwise the active slots since the last
        // break, followed by the page text containing "/".
        var panel = new ItemPanel(Host.World.Front, new Layout(50, 40, 2, default, default, default), false, (_, _) => { }, () => { });
        panel.Frame.Place(new Rect(0, 0, 520, 20 + 38 + 100));
        panel.Section = sections ? e => e.Mod : null;
        var entries = spec.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(s => Enumerable.Range(0, int.Parse(s[1..])).Select(i => Make(s[0] + "" + i, s[0] == '_' ? null : s[..1]))).ToList();
        panel.Show(entries, true);
        Transform grid = panel.Root.transform.Cast<Transform>().First(t => t.gameObject.name == "Grid");
        string Read()
        {
            var rows = new List<string>();
            int shown = 0;
            foreach (Transform child in grid)
            {
                if (child.GetComponent<Slot>() is Slot) { shown += child.gameObject.activeSelf ? 1 : 0; continue; }
                rows.Add(child.gameObject.activeSelf ? "#" + child.GetComponent<Text>().text : shown.ToString());
                shown = 0;
            }
            string page = panel.Header.GetComponentsInChildren<Text>().Select(t => t.text).First(t => t.Contains('/'));
            return string.Join(" ", rows) + " " + page;
        }
        return (panel, Read);
    }

    /// <summary>
    /// Rows expect ten slots to a line and two lines to a page, so 23 entries give 10, 10 then 3; a
    /// section header takes its own line, so "a3 b12" needs three pages, and a null mod shows an
    /// empty header.
    /// </summary>
    [Theory]
    [InlineData(false, "", 0, "0 0 1/1")]
    [InlineData(false, "a23", 0, "10 10 1/2")]
    [InlineData(false, "a23", 1, "10 3 2/2")]
    [InlineData(true, "a3 b12", 0, "#a 3 1/3")]
    [InlineData(true, "a3 b12", 2, "10 2 3/3")]
    [InlineData(true, "a2 _1", 1, "# 1 2/2")]
    public void PanelsBreakLinesAtFullRowsAndSectionsAndPageByRows(bool sections, string spec, int nexts, string expected)
    {
        var (panel, read) = Panel(sections, spec);
        Button next = panel.Header.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == ">");
        for (int i = 0; i < nexts; i++) next.onClick.Invoke();
        Assert.Equal(expected, read());
    }

    /// <summary>
    /// Forty-five entries make five lines and three pages, the last holding 5; "&lt;" on the first
    /// page and "&gt;" past the last change nothing.
    /// </summary>
    [Fact]
    public void PanelPagerAndWheelStopAtTheEnds()
    {
        var (panel, read) = Panel(false, "a45");
        Button Pager(string text) => panel.Header.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == text);
        Pager("<").onClick.Invoke();
        Assert.Equal("10 10 1/3", read());
        ScrollArea wheel = panel.Root.GetComponentInChildren<ScrollArea>();
        // Two wheel steps down reach page 2.
        for (int i = 0; i < 2; i++) wheel.OnScroll(new PointerEventData { scrollDelta = new Vector2(0, -1) });
        Assert.Equal("10 10 2/3", read());
        for (int i = 0; i < 4; i++) Pager(">").onClick.Invoke();
        Assert.Equal("10 5 3/3", read());
    }

    /// <summary>
    /// When the asked view has no cards the window opens the first that has some: Fish stew has no
    /// usages and shows Recipes, Wood only its source.
    /// </summary>
    [Theory]
    [InlineData("Wood", "key U", "Usages (13)*")]
    [InlineData("\"Fish stew\"", "key U", "Recipes (1)*")]
    [InlineData("Wood", "key R", "Sources (1)*")]
    public void WindowFallsBackToTheFirstViewWithCards(string item, string key, string tab) =>
        Assert.Contains("(" + tab + ")", Window("open", "wait 0.5", "hover slot " + item, key));

    [Fact]
    public void WindowWithoutCardsKeepsTheAskedViewAndShowsNothingFound()
    {
        Run("open", "wait 0.5");
        var catalog = (Catalog)typeof(Plugin).GetField("catalog", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Host.Plugin);
        // Opened directly for an entry with no cards, the window shows no Usages tab, "Nothing
        // found" and an empty count.
        var window = new RecipeWindow(Host.World.Front, catalog, new Rect(-340, -100, 680, 600));
        window.Open(Make("Nothing", "x"), View.Usages);
        string screen = Window();
        Assert.Contains("Nothing found", screen);
        Assert.Contains("0 of 0", screen);
        Assert.DoesNotContain("(Usages", screen);
    }

    [Fact]
    public void BackReturnsToTheViewLeftAndTabsAndClosingLeaveNoTrail()
    {
        // Switching Wood's tab adds no step, so one Backspace returns to Bronze in the Usages view
        // it was left in, the next closes, and after Escape the trail is empty, so Backspace on
        // Wood closes too.
        Run("open", "wait 0.5", "hover slot Bronze", "key R", "hover none", "click Usages", "click Wood");
        Assert.Contains("(Usages (13)*)", Window("click Usages"));
        string window = Window("key Backspace");
        Assert.StartsWith("== Recipe window ==\nBronze ", window);
        Assert.Contains("(Usages (4)*)", window);
        Assert.Equal("", Window("key Backspace"));
        Assert.Equal("", Window("click Bronze", "click Tin", "key Escape", "click Wood", "key Backspace"));
    }

    /// <summary>
    /// Chips wrap into rows 28 high: Bronze's recipes need no chip row, its usages one, and
    /// narrowing Wood's window by 300 takes its chips from two rows to three.
    /// </summary>
    [Theory]
    [InlineData("Bronze", "key R", 0, 0)]
    [InlineData("Bronze", "key U", 0, 1)]
    [InlineData("Wood", "key U", 0, 2)]
    [InlineData("Wood", "key U", -300, 3)]
    public void GroupChipsWrapIntoRowsByWindowWidth(string item, string key, int narrow, int rows)
    {
        Run("open", "wait 0.5", "hover slot " + item, key, "resize window " + narrow + " 0");
        GameObject groups = Named("Groups").Single();
        var chips = groups.transform.Cast<Transform>().Select(t => ((RectTransform)t).anchoredPosition.y).Distinct().Count();
        Assert.Equal(rows, chips);
        Assert.Equal(rows * 28f, ((RectTransform)groups.transform).rect.height);
    }

    /// <summary>
    /// The rows put the canvas at −960 to 960 across and −540 to 540 up; a rect is pushed back
    /// inside, one wider than the canvas sits at the left edge, and one taller keeps its top at
    /// 540, so 1200 high gives bottom −660.
    /// </summary>
    [Theory]
    [InlineData(100, 100, 200, 100, 100, 100)]
    [InlineData(-1000, -600, 200, 100, -960, -540)]
    [InlineData(900, 500, 200, 100, 760, 440)]
    [InlineData(300, 0, 2000, 100, -960, 0)]
    [InlineData(0, 0, 200, 1200, 0, -660)]
    public void PlaceKeepsTheRectOnTheCanvas(float x, float y, float width, float height, float left, float bottom)
    {
        var target = (RectTransform)new GameObject("Target", typeof(RectTransform)).transform;
        target.SetParent(Host.World.Front, false);
        var frame = new Frame(Host.World.Front, target, r => r, Vector2.one);
        frame.Place(new Rect(x, y, width, height));
        Assert.Equal(new Rect(left, bottom, width, height), frame.Rect);
        // The target lands at the rect's top-left corner, measured from the canvas position.
        Assert.Equal(Host.World.Front.position + new Vector3(left, bottom + height), target.position);
    }
}
