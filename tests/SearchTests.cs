/*
 * Drives the plugin through scripted input commands and reads back the rendered screen text to
 * check the search field, chips, suggestions, sorting and pager. Other tests skip the UI and call
 * Query.Parse and Query.Suggest directly against the live Catalog. Every test calls Open first,
 * because the window must be opened and given a simulated second before the catalog is read.
 * Results keeps only the part of the screen above the bookmarks panel, and Keys turns a query into
 * a sorted, comma-joined list of matching keys that can be compared as a plain string.
 */
using System.Linq;
using System.Reflection;
using RecipeBrowser;
using Xunit;

namespace Tests;

public sealed class SearchTests : HostTest
{
    /// <summary>
    /// Opens the browser, waits one simulated second, then reads the plugin's private instance
    /// field catalog through reflection; the null-forgiving operators make a missing field or null
    /// value throw rather than fail an assertion.
    /// </summary>
    private Catalog Open()
    {
        Run("open", "wait 1");
        return (Catalog)typeof(Plugin).GetField("catalog", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Host.Plugin)!;
    }

    /// <summary>
    /// Cuts the screen at the first "== Bookmarks" heading so bookmarked cards never count as
    /// results; if the heading is absent IndexOf gives -1 and Substring throws.
    /// </summary>
    private static string Results(string screen) =>
        screen.Substring(0, screen.IndexOf("== Bookmarks", System.StringComparison.Ordinal));

    /// <summary>
    /// Filters every catalog entry with the parsed query and joins the matching keys in ordinal
    /// order, so uppercase sorts first, e.g. "ShieldWood,Stone,Wood,piece_chest_wood"; no match
    /// yields "".
    /// </summary>
    private static string Keys(Catalog catalog, string text) =>
        string.Join(",", catalog.All.Where(Query.Parse(text, catalog).Matches).Select(e => e.Key).OrderBy(k => k, System.StringComparer.Ordinal));

    [Fact]
    public void TypedQueriesFilterSuggestCompleteAndSortAndSurviveARebuild()
    {
        Open();
        // The suggestion line shows the tag, its label and the number of entries carrying it, and
        // non-food cards such as Wood are already filtered out while typing.
        string screen = Results(Run("type #fo"));
        Assert.Contains("#food  Food  (4)", screen);
        Assert.DoesNotContain("[Wood]", screen);

        // Tab accepts the tag completion, then the mod prefix is typed and its suggestion clicked,
        // leaving the caret after "s" in a three-term query.
        screen = Results(Run("key Tab", "type @mo"));
        Assert.Contains("@MoreFood  Mod MoreFood  (1)", screen);
        screen = Results(Run("click @MoreFood", "type s"));
        Assert.Contains("<#food @MoreFood s|>", screen);
        Assert.Contains("(Food*)", screen);
        Assert.Contains("[Fish stew]", screen);
        Assert.DoesNotContain("[Honey]", screen);

        // Changing a setting rebuilds the catalog; the query text and its results must survive,
        // with the caret no longer drawn.
        screen = Results(Run("set Catalog \"Hide unobtainable\" false", "wait 1", "show"));
        Assert.Contains("<#food @MoreFood s>", screen);
        Assert.Contains("[Fish stew]", screen);

        // Clearing with × leaves the placeholder and falls back to progression order with biome
        // separators.
        screen = Results(Run("click ×"));
        Assert.Contains("<Search…", screen);
        Assert.Contains("— Black Forest —", screen);
        Assert.Contains("[Bronze]", screen);

        // The sort button cycles progression, name, mod and back, stores the mode in the
        // Display/Sort config entry, and only name order drops separators.
        screen = Results(Run("click \"Sort: progression\""));
        Assert.Contains("(Sort: name)", screen);
        Assert.DoesNotContain("— Meadows —", screen);
        Assert.Equal("Name", Host.Config["Display", "Sort"].GetSerializedValue());
        Assert.Contains("(Sort: mod)", Run("click \"Sort: name\""));
        Assert.Contains("— Meadows —", Run("click \"Sort: mod\""));
        Assert.DoesNotContain("— Meadows —", Run("set Display \"Biome separators\" false", "type wood"));
    }

    [Fact]
    public void LiveQueriesRefreshOnStockAndBookmarksKeepingThePageWhileTypingGoesBackToTheFirst()
    {
        Open();
        // Craftable is a live filter: giving the ingredients brings the Hammer in without clicking
        // again.
        Assert.DoesNotContain("[Hammer]", Run("click Craftable"));
        Assert.Contains("[Hammer]", Run("give Wood 3", "give Stone 2", "wait 1"));

        // Turns Craftable off, excludes bookmarked entries with a right click, and moves to page 2
        // of 2.
        string screen = Run("click Craftable", "click Bookmarked right", "scroll results 5");
        Assert.Contains("(<)  2/2  (>)", screen);
        Assert.Contains("[Bronze]", Results(screen));

        // Bookmarking the hovered inventory item with A moves Bronze from the results to the
        // bookmarks panel, yet the page is kept; typing instead returns to page 1.
        screen = Run("give Bronze 1", "hover inventory 2 0", "key A");
        Assert.Contains("[Bronze]", screen.Substring(screen.IndexOf("== Bookmarks", System.StringComparison.Ordinal)));
        Assert.DoesNotContain("[Bronze]", Results(screen));
        Assert.Contains("(<)  2/2  (>)", screen);

        Assert.Contains("(<)  1/", Results(Run("type o")));
    }

    /// <summary>
    /// Terms separated by spaces must all match, "|" starts an alternative, "-" negates, "@" is a
    /// mod, "#" a tag whose ":" parts narrow it, and "^" an ingredient; matching ignores case, and
    /// a non-matching alternative adds nothing.
    /// </summary>
    [Theory]
    [InlineData("wood | stone", "ShieldWood,Stone,Wood,piece_chest_wood")]
    [InlineData("WOOD shield|zzz", "ShieldWood")]
    [InlineData("bronzenails", "BronzeNails")]
    [InlineData("@more", "FishStew")]
    [InlineData("#set", "ArmorLeatherChest")]
    [InlineData("#Station:FORGE", "Bronze,BronzeNails,Cultivator,SwordBronze")]
    [InlineData("#station:fo", "Bronze,BronzeNails,Cultivator,SwordBronze")]
    [InlineData("#station:forge:meadows", "")]
    [InlineData("#food:health", "CookedMeat,FishStew")]
    [InlineData("^wood -#pieces -#weapons -#tools", "Coal")]
    [InlineData("^ore", "Copper,Tin")]
    [InlineData("^copper", "Bronze,Cultivator,forge,forge_cooler")]
    [InlineData("^zzz|@more", "FishStew")]
    public void QueriesMatchByNameKeyCompactNameModTagAndIngredient(string text, string keys)
    {
        Assert.Equal(keys, Keys(Open(), text));
    }

    [Theory]
    [InlineData("-")]
    [InlineData("--")]
    [InlineData("-@")]
    [InlineData("-#")]
    [InlineData("#::")]
    [InlineData("-^ | |")]
    public void BareSignsAndEmptyPrefixesGiveNoTerm(string text)
    {
        Catalog catalog = Open();
        Assert.True(Query.Parse(text, catalog).IsEmpty);
        Assert.Equal(catalog.All.Count, Keys(catalog, text).Split(',').Length);
    }

    [Theory]
    [InlineData("#mead", "#meadows|#meads", false)]
    [InlineData("#craft", "#crafting", false)]
    [InlineData("#book|wood", "#bookmarked|wood", true)]
    public void AmbiguousTagPrefixesMatchEveryTagTheyStartAndAUniqueOneResolves(string text, string same, bool live)
    {
        Catalog catalog = Open();
        Assert.Equal(live, Query.Parse(text, catalog).IsLive);
        Assert.Equal(Keys(catalog, same), Keys(catalog, text));
    }

    [Theory]
    [InlineData("wood ", "")]
    [InlineData("^", "")]
    [InlineData("-#fo", "#food")]
    [InlineData("wood|#fi", "#fish")]
    [InlineData("#food:mea", "#food:meadows")]
    [InlineData("#station:fo", "#station:forge,#station:food")]
    [InlineData("^c", "^Coal,^Coins,^CookedMeat,^Copper,^CopperOre,^LeatherScraps,^Fish1")]
    public void SuggestionsCompleteTheLastAlternativeInOrder(string text, string completions)
    {
        Assert.Equal(completions, string.Join(",", Query.Suggest(text, Open()).Select(s => s.Completion)));
    }

    [Fact]
    public void SuggestionsAreCappedAtTwentyPrefixesAndMostFrequentFirstAndTheOverlayAtEight()
    {
        Catalog catalog = Open();
        // "@m" matches both mod descriptions; "#" alone is capped at twenty suggestions in
        // descending count, and the overlay shows only eight lines starting with "#".
        Assert.Equal(["Mod MoreFood", "Vanilla"], Query.Suggest("@m", catalog).Select(s => s.Description));
        var suggestions = Query.Suggest("#", catalog);
        Assert.Equal(20, suggestions.Count);
        Assert.Equal(suggestions.OrderByDescending(s => s.Count).Select(s => s.Count), suggestions.Select(s => s.Count));
        Assert.Equal(8, Results(Run("type #", "wait 0.1")).Split('\n').Count(l => l.StartsWith("#")));
    }

    [Theory]
    [InlineData("", "Food", "<#food >")]
    [InlineData("#food", "Food", "<Search…")]
    [InlineData("#food|#fish", "Food", "<#food >")]
    [InlineData("wood", "+Fish", "<#fish wood >")]
    [InlineData("#food", "+Fish", "<#food|#fish >")]
    [InlineData("#food|#fish", "+Food", "<#fish >")]
    [InlineData("#food|#fish", "-Food", "<#fish -#food >")]
    [InlineData("-#food", "-Food", "<Search…")]
    [InlineData("-#food", "Food", "<#food >")]
    [InlineData("wood #craftable", "+Craftable", "<wood >")]
    [InlineData("#food", "Craftable", "<#food #craftable >")]
    public void ChipsSetAddRemoveAndExcludeTags(string text, string chip, string field)
    {
        Open();
        if (text.Length > 0) Run("type " + text, "key Tab");
        // The first character of chip selects the gesture and is stripped from the clicked name.
        string screen = chip[0] switch
        {
            '+' => Run("hold LeftShift", "click " + chip.Substring(1), "release LeftShift"),
            '-' => Run("click " + chip.Substring(1) + " right"),
            _ => Run("click " + chip),
        };
        Assert.Contains(field, screen);
        // The Food chip's label marks an excluded tag with "!" and an included one with "*",
        // otherwise no mark.
        string food = field.Contains("-#food") ? "(Food!)" : field.Contains("#food") ? "(Food*)" : "(Food)";
        Assert.Contains(food, screen);
    }

    [Theory]
    [InlineData("-#fo", "<-#food |>")]
    [InlineData("#food|-#fi", "<#food|-#fish |>")]
    [InlineData("wood #food:mea", "<wood #food:meadows |>")]
    public void TabReplacesOnlyTheLastPartKeepingSignsAndAlternatives(string text, string field)
    {
        Open();
        Assert.Contains(field, Run("type " + text, "key Tab"));
    }
}
