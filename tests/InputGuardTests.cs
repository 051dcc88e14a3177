/*
 * Checks that the browser's keys never leak into the game: an action key held over an item
 * suppresses movement, typing in the search field blocks input until typing ends, focus in chat,
 * console or another text field disables the action keys, and Escape closes the recipe window
 * before the inventory. Walking is detected by the host's "Player walked" log line.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace Tests;

public sealed class InputGuardTests : HostTest
{
    private bool Walked => Host.Lines.Any(l => l.StartsWith("Player walked"));

    [Fact]
    public void HoldingBookmarkOverAnItemBookmarksWithoutWalkingAndTypedKeysDoNothing()
    {
        // A is both the default bookmark key and a movement key; held over a slot it bookmarks and
        // no walk is logged.
        string screen = Run("open", "wait 1", "hover slot Bronze", "hold A", "wait 0.5", "release A", "show");
        Assert.Contains("[Bronze]", screen.Split("== Bookmarks ==")[1]);
        Assert.False(Walked);

        // While typing the input block stays on, so "r" becomes search text instead of opening a
        // recipe, and W does not walk.
        screen = Run("type bronze r", "hold W", "wait 0.5", "release W");
        Assert.True(GUIManager.IsInputBlocked);
        Assert.DoesNotContain("Recipe window", screen);
        Assert.False(Walked);

        // Clicking a category ends typing; with nothing hovered, A walks again.
        Run("click Weapons", "hover none", "hold A", "wait 0.5", "release A");
        Assert.False(GUIManager.IsInputBlocked);
        Assert.True(Walked);
    }

    [Fact]
    public void ActionKeysDoNothingWhileTyping()
    {
        string before = Run("open", "wait 1", "hover slot Bronze", "key R", "type wood", "hover slot Wood", "show");
        // The screen must not change at all when action keys are pressed while typing.
        Assert.Equal(before, Run("key R U A Backspace Y", "show"));
    }

    [Theory]
    [InlineData("chat")]
    [InlineData("console")]
    [InlineData("text")]
    public void ActionKeysDoNothingWhileOtherTextHasFocus(string which)
    {
        Run("open", "wait 1", "hover slot Bronze");
        try
        {
            if (which == "chat") Chat.instance.m_hasFocus = true;
            Console.m_visible = which == "console";
            TextInput.m_visible = which == "text";
            string screen = Run("key R", "key A", "key Y", "show");
            Assert.DoesNotContain("Recipe window", screen);
            Assert.DoesNotContain("[Bronze]", screen.Split("== Bookmarks ==")[1]);
        }
        finally
        {
            // Resets the static flags even when an assertion fails, so later cases start with no
            // text focus.
            Console.m_visible = TextInput.m_visible = false;
        }
    }

    [Theory]
    [InlineData("set Layout \"Results collapsed\" true")]
    [InlineData("close")]
    [InlineData("set Catalog \"Hide unobtainable\" false")]
    [InlineData("click Weapons")]
    public void TypingReleasesTheBlockOnceWhenItEnds(string end)
    {
        Run("open", "wait 1", "type bronze", "wait 0.2");
        Assert.True(GUIManager.IsInputBlocked);
        Run(end, "wait 0.5");
        Assert.False(GUIManager.IsInputBlocked);
    }

    [Fact]
    public void RebindingBookmarkMovesTheSuppressionWithIt()
    {
        string screen = Run("open", "wait 1", "set Keys Bookmark D", "hover slot Bronze", "hold D", "wait 0.3", "release D", "show");
        Assert.Contains("[Bronze]", screen.Split("== Bookmarks ==")[1]);
        Assert.False(Walked);

        screen = Run("hover slot Wood", "hold A", "wait 0.3", "release A", "show");
        Assert.DoesNotContain("[Wood]", screen.Split("== Bookmarks ==")[1]);
        Assert.True(Walked);
    }

    [Fact]
    public void EveryMovementButtonIsSuppressedWhileAnActionKeyIsHeldOverAnItem()
    {
        // One held action key suppresses every movement key pressed while it is down, not only the
        // one it shares.
        Run("open", "wait 1", "hover slot Bronze", "hold U", "hold W", "hold D", "wait 0.3", "release W", "release D", "release U");
        Assert.False(Walked);
    }

    [Fact]
    public void EscapeClosesTheRecipeFirstAndOnlyEscapeIsSwallowed()
    {
        Assert.Contains("Recipe window", Run("open", "wait 1", "hover slot Bronze", "key R", "hover none", "show"));
        // Keys are read back through the patched ZInput: Tab passes while Escape is swallowed
        // because it closes the recipe window.
        Input.Press(KeyCode.Tab);
        Input.Press(KeyCode.Escape);
        try
        {
            Assert.True(ZInput.GetKeyDown(KeyCode.Tab));
            Assert.False(ZInput.GetKeyDown(KeyCode.Escape));
        }
        finally
        {
            Input.Release(KeyCode.Tab);
            Input.Release(KeyCode.Escape);
        }
        Assert.DoesNotContain("Recipe window", Run("key Escape", "show"));
        Assert.True(InventoryGui.IsVisible());
        // The second Escape reaches the game and closes the inventory.
        Run("key Escape");
        Assert.False(InventoryGui.IsVisible());
    }
}
