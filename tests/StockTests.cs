/*
 * Tests the stock side of the browser: how many of an item the player holds, with or without a
 * nearby chest, whether a recipe is craftable at the current station, when the stock signature
 * changes, whether a container plugin is detected, and how clicking a card selects a recipe in the
 * game's crafting panel. Some tests drive the UI through Run and read named screen sections with
 * Part. Others edit ObjectDB recipes and call Stock directly against a fresh Catalog.
 * SetContainerMod clears a cached static so container detection starts afresh.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RecipeBrowser;
using UnityEngine;
using Xunit;

namespace Tests;

public sealed class StockTests : HostTest
{
    /// <summary>
    /// Returns the text between the "== title ==" heading and the next line opening with "== ", or
    /// "" when the heading is absent.
    /// </summary>
    private static string Part(string screen, string title) =>
        screen.Split("== " + title + " ==").Skip(1).FirstOrDefault()?.Split("\n== ")[0] ?? "";

    /// <summary>
    /// Builds a new catalog each time, so recipe fields a test has just changed are seen.
    /// </summary>
    private Catalog Catalog() => new(ObjectDB.instance, ZNetScene.instance);

    /// <summary>
    /// Writes the private static nullable containerMod; null forces detection to run again, and
    /// tests reset it before and after.
    /// </summary>
    private static void SetContainerMod(bool? value) =>
        typeof(Stock).GetField("containerMod", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);

    [Fact]
    public void CountsAddTheNearbyChestAndCraftableFollowsTheInventory()
    {
        // Each ingredient reads as required amount, then the count in parentheses, which includes
        // the six flint held in the chest.
        Run("set Counts \"Nearby chests\" Always", "chest Flint 6", "open", "wait 2.1", "at piece_workbench", "click AxeFlint", "type #craftable", "wait 0.5");
        Assert.Contains("4× Wood (0), 6× Flint (6)", Part(Host.Screen(), "Recipe window"));
        Assert.DoesNotContain("[Flint axe]", Part(Host.Screen(), "Results"));

        string screen = Run("give Wood 4", "wait 0.5");
        Assert.Contains("4× Wood (4), 6× Flint (6)", Part(screen, "Recipe window"));
        Assert.Contains("[Flint axe]", Part(screen, "Results"));

        // Dropping wood below the four required takes the axe out of the craftable results.
        screen = Run("take Wood 1", "wait 0.5");
        Assert.Contains("4× Wood (3)", Part(screen, "Recipe window"));
        Assert.DoesNotContain("[Flint axe]", Part(screen, "Results"));
    }

    [Fact]
    public void ClickingACardAtItsStationSelectsItInCraftingElseSaysWhy()
    {
        // Clicking Crafting for a card at its station selects that recipe in the game's crafting
        // panel.
        Assert.Contains("Flint axe (selected)", Run("open", "wait 1", "at piece_workbench", "click AxeFlint", "click Crafting"));

        // Away from the station, or for an unknown recipe, the game's message line explains why
        // nothing is selected.
        Run("away", "click Crafting");
        Assert.Contains("Message: Stand at the right station to select this recipe.", Host.Lines);
        Run("at piece_workbench", "type barley wine base", "wait 0.5", "click BarleyWineBase", "click Crafting");
        Assert.Contains("Message: Not in crafting: you don't know this recipe yet.", Host.Lines);
    }

    [Fact]
    public void UpgradeCardPicksTheEntryOfItsFromQuality()
    {
        // Adds a second sword at quality 2, so each upgrade button must select the entry whose
        // quality is one below the target level.
        Object.Instantiate(Host.World.Placed["forge_cooler"]).transform.position = new Vector3(84, 0, 0);
        Host.World.Player.GetInventory().AddItem(Host.World.Prefabs["SwordBronze"], 1, 2);
        Run("give SwordBronze 1", "open", "wait 1", "at forge", "click SwordBronze", "click Upgrades");

        Assert.Contains("Upgrade: Bronze sword 2, Bronze sword 1 (selected)", Run("click \"Upgrade to level 2\""));
        Assert.Contains("Upgrade: Bronze sword 2 (selected), Bronze sword 1", Run("click \"Upgrade to level 3\""));
    }

    [Theory]
    [InlineData(true, "This station can't upgrade.")]
    [InlineData(false, "This station can't craft.")]
    public void AStationWithoutTheTabSaysSo(bool upgrade, string message)
    {
        // For the craft case the upgrade tab is shown first, then the tab under test is hidden; no
        // recipe may end up selected.
        Run("give SwordBronze 1", "open", "wait 1", "at forge", "click SwordBronze");
        if (!upgrade) Host.World.Gui.OnTabUpgradePressed();
        (upgrade ? Host.World.Gui.m_tabUpgrade : Host.World.Gui.m_tabCraft).gameObject.SetActive(false);
        Run(upgrade ? "click Upgrades" : "click Recipes", upgrade ? "click \"Upgrade to level 2\"" : "click Crafting");

        Assert.Contains("Message: " + message, Host.Lines);
        Assert.Equal(-1, Host.World.Gui.m_selectedRecipe);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void OnlyOneIngredientNeedsAnySingleInputInFull(bool onlyOne, bool craftable)
    {
        // With three wood and one stone, the Hammer is craftable only when a single ingredient
        // supplied in full is enough.
        ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_Hammer").m_requireOnlyOneIngredient = onlyOne;
        Run("give Wood 3", "give Stone 1");
        Catalog catalog = Catalog();

        Assert.Equal(craftable, Stock.CanCraft(catalog.Find("Hammer"), catalog));
    }

    [Theory]
    [InlineData("forge", 0, "piece_workbench", true)]
    [InlineData("forge", 0, "", false)]
    [InlineData("Bronze", 2, "forge", true)]
    [InlineData("Bronze", 3, "forge", false)]
    public void CraftableNeedsTheStationInRangeAtItsLevel(string key, int minLevel, string at, bool craftable)
    {
        // The forge recipe needs the workbench nearby; Bronze at the forge passes for minimum
        // level 2 and fails for 3.
        ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_Bronze").m_minStationLevel = minLevel;
        Run("give Stone 4", "give Copper 6", "give Coal 4", "give Tin 1", at == "" ? "away" : "at " + at);
        Catalog catalog = Catalog();

        Assert.Equal(craftable, Stock.CanCraft(catalog.Find(key), catalog));
    }

    [Theory]
    [InlineData("", 1)]
    [InlineData("range", 0)]
    [InlineData("tombstone", 0)]
    [InlineData("owner", 0)]
    [InlineData("own", 1)]
    [InlineData("ward", 0)]
    public void TheChestCountsOnlyWhenInRangeOpenAndNoTombstone(string change, int count)
    {
        // One flint is always held; the chest's one counts only without a short range, tombstone,
        // foreign owner or ward check.
        Container chest = Host.World.Chest;
        Run("set Counts \"Nearby chests\" Always", "chest Flint 1", "give Flint 1");
        switch (change)
        {
            case "range": Run("set Counts \"Chest range\" 10"); break;
            case "tombstone": chest.gameObject.AddComponent<TombStone>(); break;
            case "owner": chest.m_ownerID = 7; break;
            case "own": chest.m_ownerID = Host.World.Player.GetPlayerID(); break;
            case "ward":
                chest.m_checkGuardStone = true;
                new GameObject("Ward", typeof(PrivateArea)).transform.position = chest.transform.position;
                break;
        }
        Run("wait 2.1");

        Assert.Equal(1 + count, Stock.Count(Catalog().Find("Flint")));
    }

    [Theory]
    [InlineData("Always", "", "", true)]
    [InlineData("Never", "aedenthorn.CraftFromContainers", "", false)]
    [InlineData("Auto", "", "", false)]
    [InlineData("Auto", "aedenthorn.CraftFromContainers", "", true)]
    [InlineData("Auto", "example.boxes", "Crafty Boxes", true)]
    public void UsesContainersFollowsTheModeAndAContainerPlugin(string mode, string guid, string name, bool uses)
    {
        // Registers a plugin entry in Chainloader.PluginInfos; Always and Never ignore it, while
        // Auto uses containers only when a known GUID or name is present.
        if (guid != "") Chainloader.PluginInfos[guid] = new PluginInfo { Metadata = new BepInPlugin(guid, name, "1.0.0") };
        SetContainerMod(null);
        Run($"set Counts \"Nearby chests\" {mode}");
        try { Assert.Equal(uses, Stock.UsesContainers); }
        finally { SetContainerMod(null); }
    }

    [Theory]
    [InlineData("give Wood 1", true)]
    [InlineData("near", false)]
    [InlineData("cell", true)]
    [InlineData("station", true)]
    public void SignatureFollowsInventoryStationAndFourMetreCells(string change, bool changes)
    {
        Run("at piece_workbench");
        int before = Stock.Signature();
        Transform player = Host.World.Player.transform;
        switch (change)
        {
            case "near": player.position += new Vector3(-2, 0, 3); break;
            case "cell": player.position += new Vector3(0, 0, -1); break;
            case "station": Host.World.Placed["piece_workbench"].SetActive(false); break;
            default: Run(change); break;
        }

        Assert.Equal(changes, Stock.Signature() != before);
    }
}
