/*
 * Exercises the catalog that the plugin builds from the game world: the cards it makes for each
 * item and view, the counts it logs for hidden entries, its rebuild after a failed build, and the
 * helpers behind it (filter, ignore list, progression ranks, boss-key labels, tags). Integration
 * cases drive the host with scripted commands through Run, then read the plugin's private catalog
 * by reflection or the log lines in Host.Lines. Theories call the static helpers directly on
 * hand-made values, so they need no open inventory. Catalog, Card and E serve both kinds.
 */
using System.Linq;
using System.Reflection;
using RecipeBrowser;
using UnityEngine;
using Xunit;
using Biome = Heightmap.Biome;
using ItemType = ItemDrop.ItemData.ItemType;
using Skill = Skills.SkillType;

namespace Tests;

public sealed class CatalogTests : HostTest
{
    /// <summary>
    /// Reads the plugin's private catalog field on every call, so a check sees whatever catalog the
    /// last build published rather than a copy taken earlier.
    /// </summary>
    private Catalog Catalog() => (Catalog)typeof(Plugin).GetField("catalog", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(Host.Plugin);

    /// <summary>
    /// Single throws when no card, or more than one card, of that view has a "Title | Group" text
    /// containing the fragment, so each fragment must pick out exactly one card.
    /// </summary>
    private RecipeCard Card(string key, View view, string title) => Catalog().Cards(Catalog().Find(key), view).Single(c => $"{c.Title} | {c.Group}".Contains(title));

    /// <summary>
    /// Minimal entry whose key and name are both the key, for cases that build entries and cards by
    /// hand.
    /// </summary>
    private static Entry E(string key) => new(key, key, null, "", key, () => "");

    [Fact]
    public void OpeningBuildsACardForEveryRouteOfTheWorld()
    {
        Run("open", "wait 1");
        // Each triple is an item key, the view to open and a fragment of one card's title and
        // group; together they cover every kind of route: crafting, upgrades, building with hammer
        // or cultivator, growing, processing stations, production, and every source from pickup to
        // trader.
        foreach (var (key, view, title) in new[]
        {
            ("Bronze", View.Recipes, "Crafting | Forge"), ("SwordBronze", View.Upgrades, "Upgrade to level 3 | Forge"),
            ("ShieldWood", View.Upgrades, "Upgrade to level 2 | Forge"), ("forge", View.Recipes, "Build · Hammer"),
            ("sapling_barley", View.Recipes, "Build · Cultivator"), ("Barley", View.Recipes, "Growing"),
            ("Copper", View.Recipes, "Processing | Smelter"), ("BarleyWine", View.Recipes, "Processing | Fermenter"),
            ("CookedMeat", View.Recipes, "Processing | Cooking station"), ("Coal", View.Recipes, "Processing | Obliterator"),
            ("Honey", View.Recipes, "Production | Beehive"), ("Sap", View.Recipes, "Production | Sap extractor"),
            ("Raspberry", View.Sources, "Pickup · Raspberries"), ("CopperOre", View.Sources, "Mining · rock 4 copper"),
            ("TinOre", View.Sources, "Mining · Tin deposit"), ("Wood", View.Sources, "Chopping · Beech 1"),
            ("Flint", View.Sources, "Breaking · Rock small"), ("Coins", View.Sources, "Chest · Chest"),
            ("HardAntler", View.Sources, "Drop · Eikthyr"), ("Fish1", View.Sources, "Fishing · Perch"),
            ("FishingRod", View.Sources, "Trader · Haldor"), ("Amber", View.Sources, "Found · Amber"),
        })
            Assert.NotNull(Card(key, view, title));
        // The wooden shield has exactly one recipe card: its upgrade levels appear only under
        // Upgrades and add nothing to Recipes.
        Assert.Single(Catalog().Cards(Catalog().Find("ShieldWood"), View.Recipes));
        // A boss drop carries "Boss" as its first note.
        Assert.Equal("Boss", Card("HardAntler", View.Sources, "Eikthyr").Notes[0]);
        // A fishing card lists the bait among its inputs, by display name.
        Assert.Contains("Fishing bait", Card("Fish1", View.Sources, "Perch").Inputs.Select(i => i.Entry.Name));

        // The same routes must show on screen when a slot is hovered and the recipe key pressed;
        // crafting and processing lines use doubled spaces around the dot, source lines single
        // ones.
        foreach (var (slot, text) in new[] { ("Bronze", "Crafting  ·  Forge"), ("Copper", "Processing  ·  Smelter"),
                     ("CopperOre", "Mining · rock 4 copper"), ("RawMeat", "Drop · Boar"), ("FishingBait", "Trader · Haldor") })
            Assert.Contains(text, Run("hover slot " + slot, "key R", "show"));
    }

    [Fact]
    public void HiddenEntriesAreCountedAndTheIgnoreListRebuildsTheBrowser()
    {
        Run("open", "wait 0.5");
        // The exact tail pins both the hide reasons present in the example world, each with its
        // count, and their order.
        Assert.Contains(Host.Lines, l => l.EndsWith("Hidden: no source or use 2, cheat/test 1, missing translation 1, DLC 1, station not in any piece table 1, duplicate 1"));

        // Setting the ignore list rebuilds the catalog, so a new Hidden line is logged and the
        // screen shows the rebuilt results.
        string screen = Run("set Catalog \"Ignore list\" Honey", "wait 0.5", "show");

        // Last picks the line from the rebuild, not the one logged on opening.
        Assert.Contains("ignore list 1", Host.Lines.Last(l => l.Contains("Hidden: ")));
        Assert.DoesNotContain("[Honey]", screen);
        // Raspberries stay, so only the listed name is dropped.
        Assert.Contains("[Raspberries]", screen);
    }

    [Fact]
    public void BiomesComeFromVegetationSpawnsLocationsAndOverrides()
    {
        // A chick that only hatches from an egg lying in the ruin.
        var prefabs = Host.World.Prefabs["Boar"].transform.parent;
        // The chick has only a drop table (one coal, always) and the egg grows into it; a copy of
        // the egg placed under the ruin is its only way into the world, so the coal's biome can
        // come only through ruin, egg, chick.
        var chick = new GameObject("Chick");
        chick.transform.SetParent(prefabs, false);
        chick.AddComponent<Character>();
        chick.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = Host.World.Prefabs["Coal"], m_amountMin = 1, m_amountMax = 1, m_chance = 1 });
        var egg = new GameObject("ChickEgg");
        egg.transform.SetParent(prefabs, false);
        egg.AddComponent<ItemDrop>();
        egg.AddComponent<EggGrow>().m_grownPrefab = chick;
        // Registering both in the scene's prefab list lets the catalog build find them like any
        // game prefab.
        ZNetScene.instance.m_prefabs.AddRange(new[] { chick, egg });
        // The placed copy carries a ZNetView and the egg's prefab name, so the egg counts as lying
        // inside the Meadows ruin.
        var lying = new GameObject("ChickEgg", typeof(ZNetView));
        lying.transform.SetParent(Host.World.Prefabs["Meadows_Ruin"].transform, false);

        Run("open");
        // At first one entry has no known biome and only that count is logged, with no per-item
        // line.
        Assert.Contains(Host.Lines, l => l.Contains("unknown biome for 1"));
        Assert.DoesNotContain(Host.Lines, l => l.Contains("Unknown biome:"));

        // Turning off "Hide unobtainable" brings back items with no source, such as the old coin,
        // and the override moves copper ore to the Plains.
        Run("wait 1", "set Catalog \"Hide unobtainable\" false", "set Biomes \"Biome overrides\" CopperOre=plains");

        // The ranks here come from the world's vegetation, spawns and locations; the two card
        // seeds show a boss drop and the chick's coal ranked at the Meadows through the ruin.
        Assert.Equal(Progression.BlackForest, Catalog().Find("TinOre").Biome);
        Assert.Equal(Progression.Meadows, Catalog().Find("RawMeat").Biome);
        Assert.Equal(Progression.BlackForest, Catalog().Find("BoneFragments").Biome);
        Assert.Equal(Progression.Meadows, Card("HardAntler", View.Sources, "Eikthyr").Seed);
        Assert.Equal(Progression.Meadows, Card("Coal", View.Sources, "Drop · Chick").Seed);
        Assert.Equal(Progression.Plains, Catalog().Find("CopperOre").Biome);
        // An item with no source is logged on its own line with its display name, ending in " · no
        // cards".
        Assert.Contains(Host.Lines, l => l.Contains("Unknown biome: OldCoin (Old coin, ") && l.EndsWith(" · no cards"));
    }

    [Fact]
    public void AFailedBuildKeepsThePreviousCatalogAndRetriesAfterTenSeconds()
    {
        Run("open", "wait 0.5");
        // With no shared data this item makes the next build fail.
        var broken = new GameObject("Broken").AddComponent<ItemDrop>();
        broken.m_itemData.m_shared = null;
        ObjectDB.instance.m_items.Add(broken.gameObject);
        // Counts the builds so far; each successful build logs one "Catalog: " line.
        int builds = Host.Lines.Count(l => l.Contains("Catalog: "));

        // Nine seconds on, the browser still shows the previous catalog and only one failure is
        // logged, so no retry has run yet.
        Assert.Contains("[Wood]", Run("wait 9", "show"));
        Assert.Single(Host.Lines, l => l.Contains("Catalog build failed"));

        // Repairs the item; 1.5 seconds later, past the ten second mark, exactly one more build
        // has succeeded.
        broken.m_itemData.m_shared = new();
        Run("wait 1.5");
        Assert.Equal(builds + 1, Host.Lines.Count(l => l.Contains("Catalog: ")));
    }

    [Fact]
    public void OnlyDuplicatesBesideAnItemOnACardAreHidden()
    {
        var coin = Host.World.Prefabs["OldCoin"];
        // Unity's Instantiate names the copy "OldCoin(Clone)", a second item beside the original.
        ObjectDB.instance.m_items.Add(Object.Instantiate(coin));
        Run("set Catalog \"Hide unobtainable\" false", "open", "wait 0.5");

        // The duplicate count stays at 1: WoodOld is hidden while the old coin and its clone both
        // remain.
        Assert.Contains("duplicate 1", Host.Lines.Last(l => l.Contains("Hidden: ")));
        Assert.Null(Catalog().Find("WoodOld"));
        Assert.NotNull(Catalog().Find("OldCoin"));
        Assert.NotNull(Catalog().Find("OldCoin(Clone)"));
    }

    /// <summary>
    /// Worked rows: flint has weight 1 of 4, so two rolls give 1 − 0.75² = 0.4375, shown as 44%;
    /// one roll at chance 0.5 with equal weights gives 25% and a 2–5 stack; with one-of-each the
    /// drop chance alone counts (60%); zero weights still give flint for certain; 0.12 × 1/10 gives
    /// 1.2%; 0.996 rounds to 100%; a 0–0 stack reads 1×.
    /// </summary>
    [Theory]
    [InlineData(2, 1f, 3f, 1f, false, 1, 1, "Flint 1× 44%")]
    [InlineData(1, 1f, 1f, 0.5f, false, 2, 5, "Flint 2–5× 25%")]
    [InlineData(3, 1f, 1f, 0.6f, true, 0, 0, "Flint 1× 60%")]
    [InlineData(1, 0f, 0f, 1f, false, 3, 3, "Flint 3× 100%")]
    [InlineData(1, 1f, 9f, 0.12f, false, 1, 1, "Flint 1× 1.2%")]
    [InlineData(1, 1f, 0f, 0.996f, false, 1, 1, "Flint 1× 100%")]
    public void DropTablesGiveTheChanceOfAtLeastOneAndTheAmount(int rolls, float flint, float stone, float chance, bool oneOfEach, int min, int max, string note)
    {
        // Rock_small's table lists flint first and stone second; each row sets rolls, chance, the
        // one-of-each flag, both weights and flint's stack range.
        var table = Host.World.Prefabs["Rock_small"].GetComponent<DropOnDestroyed>().m_dropWhenDestroyed;
        (table.m_dropMax, table.m_dropChance, table.m_oneOfEach) = (rolls, chance, oneOfEach);
        (table.m_drops[0].m_weight, table.m_drops[1].m_weight, table.m_drops[0].m_stackMin, table.m_drops[0].m_stackMax) = (flint, stone, min, max);
        Run("open");
        Assert.Contains(note, Card("Flint", View.Sources, "Rock small").Notes);
    }

    /// <summary>
    /// The rows show cheat/test winning over a DLC tag (TestArrow), a DLC tag over a missing
    /// translation (Contest with beta), "Contest" itself not taken for a test item, and missing
    /// translations and unreleased items reported only for vanilla items; null means kept.
    /// </summary>
    [Theory]
    [InlineData("SwordCheat", ItemType.Customization, "", "$item_wood", true, "type Customization")]
    [InlineData("SP_Sword", ItemType.Material, "", "$item_wood", true, "prefab SP_/FW_")]
    [InlineData("Rock_NoChest", ItemType.Material, "", "$item_wood", true, "technical variant")]
    [InlineData("Sword_TEST", ItemType.Material, "", "$item_wood", true, "cheat/test")]
    [InlineData("TestArrow", ItemType.Material, "beta", "$nothing", true, "cheat/test")]
    [InlineData("Contest", ItemType.Material, "beta", "$nothing", true, "DLC beta")]
    [InlineData("Contest", ItemType.Material, "", "$nothing", true, "missing translation $nothing")]
    [InlineData("Contest", ItemType.Material, "", "$nothing", false, null)]
    [InlineData("Shovel", ItemType.Material, "base", "$item_wood", true, "unreleased or unused vanilla")]
    [InlineData("Shovel", ItemType.Material, "", "$item_wood", false, null)]
    public void FilterRejectsAnItemForTheFirstReasonThatApplies(string prefab, ItemType type, string dlc, string token, bool vanilla, string reason) =>
        Assert.Equal(reason, new Filter().RejectItem(prefab, new() { m_itemType = type, m_dlc = dlc, m_name = token }, vanilla));

    /// <summary>
    /// A repair tool is rejected before its FW_ prefix counts, the prefix decides a plant with no
    /// cost before its missing resources do, a plain wall without resources is rejected, and one
    /// with a cost is kept.
    /// </summary>
    [Theory]
    [InlineData("FW_Fire", true, false, true, "repair/remove tool")]
    [InlineData("Wall", false, false, false, "no resources")]
    [InlineData("FW_Seed", false, true, false, "prefab SP_/FW_")]
    [InlineData("Wall", false, false, true, null)]
    public void FilterRejectsAPieceForTheFirstReasonThatApplies(string name, bool repair, bool plant, bool cost, string reason)
    {
        var piece = new GameObject(name).AddComponent<Piece>();
        (piece.m_repairPiece, piece.m_name) = (repair, "$item_wood");
        if (plant) piece.gameObject.AddComponent<Plant>();
        if (cost) piece.m_resources = new[] { new Piece.Requirement { m_resItem = Host.World.Prefabs["Wood"].GetComponent<ItemDrop>() } };
        Assert.Equal(reason, new Filter().RejectPiece(piece, true));
    }

    /// <summary>
    /// A translatable token gives the translation; an untranslated or empty token falls back to the
    /// prefab name split at case changes and digits, with underscores collapsed into one space and
    /// "HRD" kept whole.
    /// </summary>
    [Theory]
    [InlineData("$item_wood", "Sword_IronFire2", "Wood")]
    [InlineData("$nothing", "Sword_IronFire2", "Sword Iron Fire 2")]
    [InlineData("", "HelmetBronzeHRD__x", "Helmet Bronze HRD x")]
    public void DisplayNameFallsBackToTheCleanedPrefabName(string token, string prefab, string name) =>
        Assert.Equal(name, Filter.DisplayName(token, prefab));

    /// <summary>
    /// Patterns split on commas and semicolons and match without case; a leading * matches a
    /// suffix, a trailing * a prefix, a lone * everything, while a * inside a name is not a
    /// wildcard and separators alone ignore nothing.
    /// </summary>
    [Theory]
    [InlineData("SwordCheat, *_nochest; NPC_*", "swordcheat", true)]
    [InlineData("SwordCheat, *_nochest; NPC_*", "Rock_NoChest", true)]
    [InlineData("SwordCheat, *_nochest; NPC_*", "npc_Guard", true)]
    [InlineData("SwordCheat, *_nochest; NPC_*", "Guard_NPC", false)]
    [InlineData("Sw*rd", "Sword", false)]
    [InlineData(" * ", "Anything", true)]
    [InlineData(" ,; ", "Anything", false)]
    public void IgnoreListMatchesExactNamesSuffixesAndPrefixes(string patterns, string name, bool ignored)
    {
        DataConfig.IgnoreList.Value = patterns;
        Assert.Equal(ignored, DataConfig.Ignored()(name));
    }

    /// <summary>
    /// A mask of Plains with Ocean yields 3, and an empty mask yields null.
    /// </summary>
    [Theory]
    [InlineData(Biome.Plains | Biome.Ocean, 3)]
    [InlineData(Biome.None, null)]
    public void FromMaskTakesTheEarliestStage(Biome mask, int? rank) => Assert.Equal(rank, Progression.FromMask(mask));

    /// <summary>
    /// An index, a name with surrounding spaces trimmed, or the name as one lowercase word is
    /// accepted; 9, −1 and unknown names give null.
    /// </summary>
    [Theory]
    [InlineData("1", 1)]
    [InlineData(" Black Forest ", 1)]
    [InlineData("deepnorth", 8)]
    [InlineData("9", null)]
    [InlineData("-1", null)]
    [InlineData("moor", null)]
    public void ParseRankReadsAnIndexTagOrName(string text, int? rank) => Assert.Equal(rank, Progression.ParseRank(text));

    /// <summary>
    /// Boss keys match without case; any other key is shown raw after "key: ".
    /// </summary>
    [Theory]
    [InlineData("defeated_gdking", "after defeating The Elder")]
    [InlineData("Defeated_Dragon", "after defeating Moder")]
    [InlineData("defeated_fader", "after defeating Fader")]
    [InlineData("killed_troll", "key: killed_troll")]
    public void KeyLabelNamesTheBoss(string key, string label) => Assert.Equal(label, Progression.KeyLabel(key));

    [Fact]
    public void UserOverridesReplaceBuiltInsAndSkipBadPairs()
    {
        // Names and values are trimmed and a value may be a name or an index; an unknown biome, an
        // empty name or a second equals sign skips the pair, and built-ins not named, like Chitin
        // at the Ocean, remain.
        DataConfig.BiomeOverrides.Value = "Coins=plains; Wood = 1;Foo=moon;=2;A=1=2";
        var overrides = Progression.Overrides();
        Assert.Equal(Progression.Plains, overrides["Coins"]);
        Assert.Equal(Progression.BlackForest, overrides["Wood"]);
        Assert.Equal(Progression.Ocean, overrides["Chitin"]);
        Assert.False(overrides.ContainsKey("Foo") || overrides.ContainsKey("A") || overrides.ContainsKey(""));
        Assert.Contains(Host.Lines, l => l.Contains("Unknown biome in override: Foo=moon"));
    }

    [Fact]
    public void AssignReachesTheFixpointWithWeakCardsExtensionsAndTools()
    {
        // Gives the entry a drop with the tool tier and a non-zero pickaxe damage, which Source
        // cards read through ToolDamage.
        Entry Tool(string key, int tier)
        {
            var e = E(key);
            e.Drop = new GameObject(key).AddComponent<ItemDrop>();
            (e.Drop.m_itemData.m_shared.m_toolTier, e.Drop.m_itemData.m_shared.m_damages.m_pickaxe) = (tier, 5);
            return e;
        }
        RecipeCard Source(Entry output, int seed, bool weak = false, int tier = 0) =>
            new("s", "s", false, null, 0, new(), new() { new(output, 1) }, new()) { Kind = CardKind.Source, Seed = seed, Weak = weak, ToolTier = tier, ToolDamage = d => d.m_pickaxe };
        RecipeCard Craft(Entry output, Entry station, int level, params Entry[] inputs) =>
            new("c", "c", false, station, level, inputs.Select(i => new ItemStack(i, 1)).ToList(), new() { new(output, 1) }, new()) { Kind = CardKind.Craft };

        Entry bench = E("bench"), ext1 = E("ext1"), ext2 = E("ext2"), ore = E("ore"), bar = E("bar"), low = Tool("low", 1), high = Tool("high", 2),
            level2 = E("level2"), level9 = E("level9"), traded = E("traded"), weakOnly = E("weakOnly"), pinned = E("pinned"), orphan = E("orphan"), lost = E("lost");
        var entries = new[] { bench, ext1, ext2, ore, bar, low, high, level2, level9, traded, weakOnly, pinned, orphan, lost };
        var cards = new[]
        {
            Source(low, 0), Source(high, 3), Craft(bar, bench, 1, ore), Source(ore, 1, tier: 2), Source(bench, 0), Source(ext2, 5), Source(ext1, 2),
            Craft(level2, bench, 2), Craft(level9, bench, 9), Source(traded, 0, weak: true), Source(traded, 4), Source(weakOnly, 2, weak: true),
            Source(pinned, 0), Craft(orphan, null, 0, lost),
        };

        // Traced: ore needs tier 2 and only high (seed 3) has it, so ore and the bar crafted at
        // the seed-0 bench are 3; level 2 takes ext1 (2) though ext2 is listed first, level 9
        // needs both, so 5; a weak card counts only without a strong one, so traded is 4, weakOnly
        // 2; the override pins 6; orphan stays null as lost has no card.
        Progression.Assign(entries, cards, new() { [bench] = new() { ext2, ext1 } }, new() { ["pinned"] = 6 });

        Assert.Equal(new int?[] { 3, 3, 2, 5, 4, 2, 6, null }, new[] { ore, bar, level2, level9, traded, weakOnly, pinned, orphan }.Select(e => e.Biome));
    }

    /// <summary>
    /// Consumables are split by health and stamina: 30/10 is health food, equal values a balanced
    /// drink, neither a mead under potions, and the feast flag adds feasts; two-handed weapons and
    /// bows gain "2h" and pickaxes go to tools.
    /// </summary>
    [Theory]
    [InlineData(ItemType.Consumable, Skill.None, 30f, 10f, false, false, "food", "health,food")]
    [InlineData(ItemType.Consumable, Skill.None, 10f, 10f, true, false, "food", "balanced,drinks,food")]
    [InlineData(ItemType.Consumable, Skill.None, 0f, 0f, true, false, "potions", "meads,potions")]
    [InlineData(ItemType.Consumable, Skill.None, 30f, 10f, false, true, "food", "feasts,food")]
    [InlineData(ItemType.TwoHandedWeapon, Skill.Pickaxes, 0f, 0f, false, false, "tools", "pickaxes,2h,tools")]
    [InlineData(ItemType.Bow, Skill.None, 0f, 0f, false, false, "weapons", "bows,2h,weapons")]
    [InlineData(ItemType.Shield, Skill.None, 0f, 0f, false, false, "weapons", "shields,weapons")]
    [InlineData(ItemType.Hands, Skill.None, 0f, 0f, false, false, "armor", "gloves,armor")]
    [InlineData(ItemType.Misc, Skill.None, 0f, 0f, false, false, "misc", "misc")]
    public void OfItemSetsTheMainCategoryAndTags(ItemType type, Skill skill, float health, float stamina, bool drink, bool feast, string main, string tags)
    {
        var entry = E("x");
        Tags.OfItem(entry, new() { m_itemType = type, m_skillType = skill, m_food = health, m_foodStamina = stamina, m_isDrink = drink }, feast);
        Assert.Equal(main, entry.MainTag);
        Assert.Equal(tags.Split(',').OrderBy(t => t), entry.Tags.OrderBy(t => t));
    }

    /// <summary>
    /// Every piece gets main tag "pieces"; a seed is filed under "seeds" whatever its category,
    /// Meads under feasts, and Misc has no subcategory.
    /// </summary>
    [Theory]
    [InlineData(Piece.PieceCategory.Crafting, false, "crafting")]
    [InlineData(Piece.PieceCategory.Meads, false, "feasts")]
    [InlineData(Piece.PieceCategory.Crafting, true, "seeds")]
    [InlineData(Piece.PieceCategory.Misc, false, null)]
    public void OfPieceFilesPiecesByCategoryWithSeedsFirst(Piece.PieceCategory category, bool seed, string sub)
    {
        var entry = E("x");
        var piece = new GameObject("p").AddComponent<Piece>();
        piece.m_category = category;
        Tags.OfPiece(entry, piece, seed);
        Assert.Equal(("pieces", sub), (entry.MainTag, entry.Subcategory));
    }
}
