/*
 * Builds a complete example world in code when constructed. Every item, piece, station, recipe,
 * drop source, creature, vegetation entry, location and room is a GameObject under an inactive
 * Prefabs root, registered with ObjectDB, ZNetScene, ZoneSystem or DungeonDB; a few are then
 * copied into the scene near the player. Helpers such as Item, BuildPiece, Craft and Table all use
 * the prefabs root, the Prefabs dictionary and those registries, so they can run only after the
 * fields at the top of the constructor are set. The constructor ends by building two canvases, the
 * inventory screen with grids, tabs and tooltip, and the list of known recipes. Host reads
 * Prefabs, Placed, Player, Chest, Gui and Front to carry out its commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using Jotunn.Utils;
using SoftReferenceableAssets;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;
using Biome = Heightmap.Biome;

namespace Example;

/// <summary>
/// A small game world built in code from the stand-ins: items, recipes, pieces, the things that
/// give items in the world, a location with a dungeon room, the player with the inventory screen,
/// a workbench, a forge and a chest. At least one prefab for every route the catalog reads.
/// </summary>
public sealed class World
{
    /// <summary>
    /// The key under which Host registers the second plug-in; the constructor reads that entry back
    /// for the stew item.
    /// </summary>
    public const string ModGuid = "example.MoreFood";
    /// <summary>
    /// Inactive parent of every prefab, so the templates stay out of the active scene; only the
    /// copies made by Place are active.
    /// </summary>
    private readonly GameObject prefabs;
    private readonly ObjectDB db;
    private readonly ZNetScene scene;
    private readonly ZoneSystem zones;
    /// <summary>
    /// Every prefab by its object name. Prefab writes by name, so a repeated name replaces the
    /// earlier entry. Host's give and take look items up here.
    /// </summary>
    public Dictionary<string, GameObject> Prefabs { get; } = new();
    /// <summary>
    /// Copies made by Place, keyed by prefab name. Host's at command moves the player next to one.
    /// </summary>
    public Dictionary<string, GameObject> Placed { get; } = new();
    public Player Player { get; }
    public Container Chest { get; }
    public InventoryGui Gui { get; }
    public RectTransform Front { get; }

    public World()
    {
        // Prefabs live under an inactive root, so none of them counts as a thing in the scene.
        prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        // One root carries the object database, scene prefab list, zone system, dungeon rooms, DLC
        // list and chat. The later registrations all go through these components.
        var root = new GameObject("Game", typeof(ObjectDB), typeof(ZNetScene), typeof(ZoneSystem), typeof(DungeonDB), typeof(DLCMan), typeof(Chat));
        db = root.GetComponent<ObjectDB>();
        scene = root.GetComponent<ZNetScene>();
        zones = root.GetComponent<ZoneSystem>();

        // Materials and what they come from.
        var wood = Item("Wood", "Wood");
        var stone = Item("Stone", "Stone");
        var flint = Item("Flint", "Flint");
        var resin = Item("Resin", "Resin");
        var coins = Item("Coins", "Coins");
        var amber = Item("Amber", "Amber");
        var copperOre = Item("CopperOre", "Copper ore");
        var copper = Item("Copper", "Copper");
        var tinOre = Item("TinOre", "Tin ore");
        var tin = Item("Tin", "Tin");
        var bronze = Item("Bronze", "Bronze");
        var nails = Item("BronzeNails", "Bronze nails");
        var coal = Item("Coal", "Coal");
        // The optional action edits the shared data before the translation is registered; honey,
        // for example, gets food 8 and stamina 35.
        var honey = Item("Honey", "Honey", ItemType.Consumable, s => (s.m_food, s.m_foodStamina) = (8, 35));
        var sap = Item("Sap", "Sap");
        var barley = Item("Barley", "Barley");
        var raspberry = Item("Raspberry", "Raspberries", ItemType.Consumable, s => (s.m_food, s.m_foodStamina) = (7, 20));
        var wineBase = Item("BarleyWineBase", "Barley wine base");
        var wine = Item("BarleyWine", "Fire resistance barley wine", ItemType.Consumable, s => s.m_isDrink = true);
        var rawMeat = Item("RawMeat", "Boar meat");
        var cooked = Item("CookedMeat", "Cooked boar meat", ItemType.Consumable, s => (s.m_food, s.m_foodStamina) = (30, 10));
        var scraps = Item("LeatherScraps", "Leather scraps");
        var trophyBoar = Item("TrophyBoar", "Boar trophy", ItemType.Trophy);
        var trophyEikthyr = Item("TrophyEikthyr", "Eikthyr trophy", ItemType.Trophy);
        var antler = Item("HardAntler", "Hard antler");
        var bones = Item("BoneFragments", "Bone fragments");
        var fish = Item("Fish1", "Perch", ItemType.Fish);
        var bait = Item("FishingBait", "Fishing bait", ItemType.Ammo, s => s.m_ammoType = "$ammo_fishingbait");
        var rod = Item("FishingRod", "Fishing rod", ItemType.Tool);
        var hammer = Item("Hammer", "Hammer", ItemType.Tool);
        var cultivator = Item("Cultivator", "Cultivator", ItemType.Tool);
        var axe = Item("AxeFlint", "Flint axe", ItemType.OneHandedWeapon, s =>
            { s.m_skillType = Skills.SkillType.Axes; s.m_damages.m_slash = 20; s.m_damages.m_chop = 25; s.m_toolTier = 1; });
        var pickaxe = Item("PickaxeAntler", "Antler pickaxe", ItemType.TwoHandedWeapon, s =>
            { s.m_skillType = Skills.SkillType.Pickaxes; s.m_damages.m_pierce = 12; s.m_damages.m_pickaxe = 20; s.m_toolTier = 2; });
        var sword = Item("SwordBronze", "Bronze sword", ItemType.OneHandedWeapon, s =>
            { s.m_skillType = Skills.SkillType.Swords; s.m_damages.m_slash = 35; s.m_maxQuality = 3; });
        var shield = Item("ShieldWood", "Wood shield", ItemType.Shield, s => { s.m_timedBlockBonus = 2; s.m_maxQuality = 2; });
        var armor = Item("ArmorLeatherChest", "Leather tunic", ItemType.Chest, s => s.m_setName = "Leather");
        var lantern = Item("Lantern", "Lantern", ItemType.Utility);
        // Hidden: a cheat item, a missing translation, a second item of the same name, an item no
        // card shows, and one from DLC that isn't installed.
        Item("SwordCheat", "Cheat sword", ItemType.OneHandedWeapon);
        // A null name registers no translation and leaves the description empty.
        Item("MysteryOrb", null);
        // WoodOld is then given Wood's token, so two prefabs share $item_wood; its own
        // $item_woodold token was already registered as Wood.
        Item("WoodOld", "Wood").GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_wood";
        Item("OldCoin", "Old coin");
        Item("HelmetBeta", "Beta helmet", ItemType.Helmet, s => s.m_dlc = "beta");

        // The second plug-in adds one item.
        var stew = Item("FishStew", "Fish stew", ItemType.Consumable, s => (s.m_food, s.m_foodStamina, s.m_foodEitr) = (45, 15, 0));
        // Reads the metadata Host registered under ModGuid. The World must therefore be built
        // after that registration, or the dictionary lookup throws.
        ModQuery.Add(stew, Chainloader.PluginInfos[ModGuid].Metadata);

        // Build pieces: stations, processors, producers and a chest from the hammer; a plant from
        // the cultivator.
        var workbench = BuildPiece("piece_workbench", "Workbench", Piece.PieceCategory.Crafting, (wood, 10));
        // Station adds a CraftingStation to the piece prefab. The returned component is what
        // recipes name as their station.
        var bench = Station(workbench, "$piece_workbench");
        var forge = BuildPiece("forge", "Forge", Piece.PieceCategory.Crafting, (stone, 4), (copper, 6), (coal, 4));
        var smithy = Station(forge, "$piece_forge");
        // The forge piece names the workbench's station as its own crafting station.
        forge.GetComponent<Piece>().m_craftingStation = bench;
        var cooler = BuildPiece("forge_cooler", "Forge cooler", Piece.PieceCategory.Crafting, (copper, 5));
        // The cooler is an extension linked to the forge's station, not a station of its own.
        cooler.AddComponent<StationExtension>().m_craftingStation = smithy;
        var smelter = BuildPiece("smelter", "Smelter", Piece.PieceCategory.Crafting, (stone, 20), (resin, 5));
        var smelting = smelter.AddComponent<Smelter>();
        (smelting.m_fuelItem, smelting.m_fuelPerProduct) = (drop(coal), 2);
        smelting.m_conversion.Add(new Smelter.ItemConversion { m_from = drop(copperOre), m_to = drop(copper) });
        smelting.m_conversion.Add(new Smelter.ItemConversion { m_from = drop(tinOre), m_to = drop(tin) });
        var kiln = BuildPiece("charcoal_kiln", "Charcoal kiln", Piece.PieceCategory.Crafting, (stone, 20));
        kiln.AddComponent<Smelter>().m_conversion.Add(new Smelter.ItemConversion { m_from = drop(wood), m_to = drop(coal) });
        var fermenter = BuildPiece("fermenter", "Fermenter", Piece.PieceCategory.Crafting, (wood, 30), (resin, 10));
        // Each barley wine base yields six barley wines.
        fermenter.AddComponent<Fermenter>().m_conversion.Add(new Fermenter.ItemConversion { m_from = drop(wineBase), m_to = drop(wine), m_producedItems = 6 });
        var cooking = BuildPiece("piece_cookingstation", "Cooking station", Piece.PieceCategory.Crafting, (flint, 2));
        cooking.AddComponent<CookingStation>().m_conversion.Add(new CookingStation.ItemConversion { m_from = drop(rawMeat), m_to = drop(cooked), m_cookTime = 25 });
        var hive = BuildPiece("piece_beehive", "Beehive", Piece.PieceCategory.Furniture, (wood, 10), (resin, 2));
        hive.AddComponent<Beehive>().m_honeyItem = drop(honey);
        var tap = BuildPiece("piece_sapcollector", "Sap extractor", Piece.PieceCategory.Crafting, (bronze, 1), (wood, 5));
        tap.AddComponent<SapCollector>().m_secPerUnit = 60;
        tap.GetComponent<SapCollector>().m_spawnItem = drop(sap);
        var incinerator = BuildPiece("incinerator", "Obliterator", Piece.PieceCategory.Crafting, (bronze, 5), (stone, 10));
        // One obliterator conversion: 2 wood plus 1 resin give 1 coal.
        var burn = new Incinerator.IncineratorConversion { m_result = drop(coal), m_resultAmount = 1 };
        burn.m_requirements.Add(new Incinerator.Requirement { m_resItem = drop(wood), m_amount = 2 });
        burn.m_requirements.Add(new Incinerator.Requirement { m_resItem = drop(resin), m_amount = 1 });
        incinerator.AddComponent<Incinerator>().m_conversions.Add(burn);
        var chest = BuildPiece("piece_chest_wood", "Chest", Piece.PieceCategory.Furniture, (wood, 10));
        // The chest prefab carries a Container, which the copy made by Place exposes as Chest.
        chest.AddComponent<ZNetView>();
        chest.AddComponent<Container>().m_name = "$piece_chest_wood";
        // The hammer's table lists every build piece above. The sapling goes on the cultivator's
        // table instead. Table also stores the table on the tool's shared data.
        Table(hammer, workbench, forge, cooler, smelter, kiln, fermenter, cooking, hive, tap, incinerator, chest);
        var wildBarley = Pick("Pickable_Barley", barley, 2);
        var sapling = BuildPiece("sapling_barley", "Barley", Piece.PieceCategory.Misc, (barley, 1));
        // Grows into the wild barley pickable, with grow times from 4000 to 5000.
        var plant = sapling.AddComponent<Plant>();
        (plant.m_growTime, plant.m_growTimeMax, plant.m_grownPrefabs) = (4000, 5000, new[] { wildBarley });
        Table(cultivator, sapling);
        // A station that no piece table builds.
        var artisan = Station(Prefab("piece_artisanstation"), "$piece_artisanstation");
        Word("$piece_artisanstation", "Artisan table");

        // Crafting, with upgrades, an upgrade-only recipe and one recipe the player doesn't know.
        Craft(hammer, null, 1, (wood, 3, 0), (stone, 2, 0));
        Craft(axe, bench, 1, (wood, 4, 0), (flint, 6, 0));
        Craft(pickaxe, bench, 1, (wood, 10, 0), (antler, 1, 0));
        Craft(armor, bench, 1, (scraps, 6, 0));
        Craft(shield, bench, 1, (wood, 10, 2));
        Craft(shield, smithy, 1, (bronze, 2, 2)).m_noCraftOnlyUpgrade = true;
        Craft(cultivator, smithy, 1, (copper, 5, 0), (wood, 5, 0));
        Craft(bronze, smithy, 1, (copper, 2, 0), (tin, 1, 0));
        // One bronze makes ten nails.
        Craft(nails, smithy, 10, (bronze, 1, 0));
        Craft(sword, smithy, 1, (bronze, 8, 4), (wood, 2, 0), (scraps, 2, 0));
        Craft(lantern, artisan, 1, (bronze, 2, 0));
        Craft(stew, null, 1, (fish, 1, 0), (cooked, 1, 0));
        // This name is the one the known-recipe filter at the end leaves out.
        Craft(wineBase, bench, 1, (barley, 10, 0), (raspberry, 5, 0)).name = "Recipe_BarleyWineBase";

        // What the world gives: pickables, rocks, a tree with its logs, a breakable rock, chests.
        var bush = Pick("RaspberryBush", raspberry, 1);
        var pickStone = Pick("Pickable_Stone", stone, 1);
        var copperRock = Prefab("rock4_copper");
        // Copper needs tool tier 2, which the antler pickaxe's m_toolTier gives and the flint
        // axe's tier of 1 doesn't.
        copperRock.AddComponent<MineRock5>().m_minToolTier = 2;
        // rolls sets the table's drop minimum and maximum alike. Each tuple is item, stack
        // minimum, stack maximum and weight, so here it is two rolls of 1 to 3 copper ore.
        Table(copperRock.GetComponent<MineRock5>().m_dropItems, 2, (copperOre, 1, 3, 1f));
        var tinRock = Prefab("MineRock_Tin");
        tinRock.AddComponent<MineRock>().m_name = "$rock_tin";
        Word("$rock_tin", "Tin deposit");
        Table(tinRock.GetComponent<MineRock>().m_dropItems, 1, (tinOre, 2, 4, 1f), (stone, 1, 1, 1f));
        var halfLog = Prefab("Beech_half");
        Table(halfLog.AddComponent<TreeLog>().m_dropWhenDestroyed, 1, (wood, 5, 5, 1f));
        var log = Prefab("Beech_log");
        // The tree names its log, the log names its half log, and only the half log drops wood, 5
        // per roll.
        log.AddComponent<TreeLog>().m_subLogPrefab = halfLog;
        var tree = Prefab("Beech1");
        tree.AddComponent<TreeBase>().m_logPrefab = log;
        Table(tree.GetComponent<TreeBase>().m_dropWhenDestroyed, 1, (resin, 1, 2, 0.5f));
        var smallRock = Prefab("Rock_small");
        smallRock.AddComponent<Destructible>();
        Table(smallRock.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed, 2, (flint, 1, 1, 1f), (stone, 1, 2, 3f));
        var treasure = Prefab("TreasureChest_meadows");
        treasure.AddComponent<Container>().m_name = "$piece_chest_wood";
        // The treasure chest's items come from its default-items table, with weights 3 for coins
        // and 1 for amber.
        Table(treasure.GetComponent<Container>().m_defaultItems, 2, (coins, 5, 20, 3f), (amber, 1, 1, 1f));

        // Creatures and their drops: a boss, an animal and a monster from the spawn lists, and a
        // skeleton placed by a location's spawner.
        var eikthyr = Creature("Eikthyr", "Eikthyr", (trophyEikthyr, 1, 1, 1f), (antler, 3, 3, 1f));
        eikthyr.GetComponent<Character>().m_boss = true;
        eikthyr.GetComponent<Character>().m_defeatSetGlobalKey = "defeated_eikthyr";
        // The boar trophy's chance is 0.1.
        var boar = Creature("Boar", "Boar", (rawMeat, 1, 2, 1f), (scraps, 1, 1, 0.5f), (trophyBoar, 1, 1, 0.1f));
        var greydwarf = Creature("Greydwarf", "Greydwarf", (resin, 1, 2, 1f), (stone, 1, 1, 0.5f));
        var skeleton = Creature("Skeleton", "Skeleton", (bones, 1, 3, 1f));

        // Fishing with bait bought from a trader, who also sells a rod after the first boss.
        var catchable = fish.AddComponent<Fish>();
        catchable.m_baits.Add(new Fish.BaitSetting { m_bait = drop(bait), m_chance = 0.5f });
        var trader = Prefab("Haldor");
        trader.AddComponent<Trader>().m_name = "$npc_haldor";
        Word("$npc_haldor", "Haldor");
        trader.GetComponent<Trader>().m_items.Add(new Trader.TradeItem { m_prefab = drop(bait), m_stack = 20, m_price = 10 });
        // The rod has no stack set and is gated by the key named in Eikthyr's
        // m_defeatSetGlobalKey.
        trader.GetComponent<Trader>().m_items.Add(new Trader.TradeItem { m_prefab = drop(rod), m_price = 350, m_requiredGlobalKey = "defeated_eikthyr" });

        // Where things grow and spawn.
        Vegetation(bush, Biome.Meadows);
        Vegetation(pickStone, Biome.Meadows);
        Vegetation(tree, Biome.Meadows | Biome.BlackForest);
        Vegetation(smallRock, Biome.Meadows);
        Vegetation(copperRock, Biome.BlackForest);
        Vegetation(tinRock, Biome.BlackForest);
        Vegetation(wildBarley, Biome.Plains);
        // The spawn list sits on a child of the zone control prefab and is also added to that
        // prefab's SpawnSystem. The prefab is then set as the zone system's control prefab.
        var control = Prefab("_ZoneCtrl");
        var spawns = new GameObject("Spawns");
        spawns.transform.SetParent(control.transform, false);
        var list = spawns.AddComponent<SpawnSystemList>();
        foreach (var (creature, biome) in new[] { (boar, Biome.Meadows), (greydwarf, Biome.BlackForest), (fish, Biome.Meadows) })
            list.m_spawners.Add(new SpawnSystem.SpawnData { m_prefab = creature, m_biome = biome });
        control.AddComponent<SpawnSystem>().m_spawnLists.Add(list);
        zones.m_zoneCtrlPrefab = control;

        // A location with a chest and the trader, and a crypt whose dungeon room holds a skeleton
        // and a piece of amber lying on the floor.
        var ruin = Prefab("Meadows_Ruin");
        Child(ruin, "TreasureChest_meadows").AddComponent<ZNetView>();
        Child(ruin, "Haldor").AddComponent<ZNetView>();
        zones.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefab = new SoftReference<GameObject>(ruin), m_biome = Biome.Meadows });
        var crypt = Prefab("Crypt2");
        // The crypt's dungeon theme matches the theme of the room registered below.
        Child(crypt, "Dungeon").AddComponent<DungeonGenerator>().m_themes = Room.Theme.ForestCrypt;
        Child(crypt, "Spawner_Skeleton").AddComponent<CreatureSpawner>().m_creaturePrefab = skeleton;
        zones.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefab = new SoftReference<GameObject>(crypt), m_biome = Biome.BlackForest });
        var room = Prefab("forestcrypt_room");
        // Room contents carry numbered suffixes, such as Amber (1), after the prefab name.
        Child(room, "Amber (1)").AddComponent<ZNetView>();
        Child(room, "Skeleton (2)").AddComponent<ZNetView>();
        root.GetComponent<DungeonDB>().m_rooms.Add(new DungeonDB.RoomData { m_prefab = new SoftReference<GameObject>(room), m_theme = Room.Theme.ForestCrypt });
        // Item and BuildPiece add their own prefabs to the scene list; these came from Prefab,
        // Pick or Creature, so they are added here.
        foreach (var go in new[] { copperRock, tinRock, halfLog, log, tree, smallRock, treasure, trader, bush, pickStone, wildBarley, eikthyr, boar, greydwarf, skeleton })
            scene.m_prefabs.Add(go);

        // The player, with a workbench, a forge with its cooler and a chest in the world.
        Player = new GameObject("Player", typeof(Player)).GetComponent<Player>();
        // Placed along x at 30, 80, 82 and 15, with the player at the origin: the chest is nearest
        // and the cooler sits beside the forge.
        Place(workbench, 30);
        Place(forge, 80);
        Place(cooler, 82);
        Chest = Place(chest, 15).GetComponent<Container>();

        // The screens: the game's inventory under its own canvas, the overlay canvas in front.
        var gui = MakeCanvas("GUI", 0);
        Front = (RectTransform)MakeCanvas("GUIFront", 1).transform;
        GUIManager.CustomGUIFront = Front.gameObject;
        new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem));
        Gui = UiRect("InventoryGui", gui, 0, 0, 1920, 1080).AddComponent<InventoryGui>();
        // The cell prefab lives under the inactive root; each cell has an Image and a tooltip
        // using the panel built by TooltipPrefab.
        var element = UiRect("InventoryElement", prefabs.transform, 0, 0, 60, 60);
        element.AddComponent<Image>();
        element.AddComponent<UITooltip>().m_tooltipPrefab = TooltipPrefab();
        // Each grid is 8 by 4 cells 64 apart, 512 by 256 in all: the player's at (60, 60) and the
        // chest's at (60, 360) from the inventory's top-left.
        Gui.m_playerGrid = Grid("PlayerGrid", 60, 60, element);
        Gui.m_containerGrid = Grid("ContainerGrid", 60, 360, element);
        Gui.m_recipeListRoot = (RectTransform)UiRect("RecipeList", Gui.transform, 1460, 60, 400, 600).transform;
        // The tabs are created with zero anchors and position; PlaceRect then anchors them
        // top-left at (1460, 20) and (1570, 20), above the recipe list.
        Gui.m_tabCraft = GUIManager.Instance.CreateButton("Craft", Gui.transform, Vector2.zero, Vector2.zero, Vector2.zero, 100, 30).GetComponent<Button>();
        Gui.m_tabUpgrade = GUIManager.Instance.CreateButton("Upgrade", Gui.transform, Vector2.zero, Vector2.zero, Vector2.zero, 100, 30).GetComponent<Button>();
        PlaceRect(Gui.m_tabCraft.gameObject, 1460, 20);
        PlaceRect(Gui.m_tabUpgrade.gameObject, 1570, 20);
        // Every recipe except the barley wine base counts as known. The installed DLC list holds
        // only base, so the helmet's beta DLC is absent.
        Gui.m_knownRecipes.AddRange(db.m_recipes.Where(r => r.name != "Recipe_BarleyWineBase"));
        root.GetComponent<DLCMan>().m_installed.Add("base");
    }

    /// <summary>
    /// Returns null for a prefab that has no ItemDrop.
    /// </summary>
    private static ItemDrop drop(GameObject go) => go.GetComponent<ItemDrop>();

    private static void Word(string token, string text) => Localization.instance.AddWord(token, text);

    /// <summary>
    /// Creates an empty prefab under the inactive root and records it by name; a repeated name
    /// overwrites the earlier entry.
    /// </summary>
    private GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs.transform, false);
        return Prefabs[name] = go;
    }

    /// <summary>
    /// Children are parented in local space and not added to Prefabs, so Host cannot look them up
    /// by key.
    /// </summary>
    private static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    /// <summary>An item prefab; a null name leaves its token untranslated.</summary>
    private GameObject Item(string key, string name, ItemType type = ItemType.Material, Action<ItemDrop.ItemData.SharedData> set = null)
    {
        // The token is $item_ plus the lower-case key, so CopperOre gives $item_copperore; each
        // item has weight 1 and one sprite named after the key. The action runs before Word, so a
        // token changed there still gets the name. Every item goes into both the object database
        // and the scene list.
        var go = Prefab(key);
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = "$item_" + key.ToLowerInvariant();
        shared.m_description = name == null ? "" : name + " from the example world.";
        shared.m_icons = new[] { new Sprite { name = key } };
        shared.m_itemType = type;
        shared.m_weight = 1;
        set?.Invoke(shared);
        if (name != null) Word(shared.m_name, name);
        db.m_items.Add(go);
        scene.m_prefabs.Add(go);
        return go;
    }

    private GameObject BuildPiece(string key, string name, Piece.PieceCategory category, params (GameObject item, int amount)[] cost)
    {
        // The token is $ plus the key, so forge gives $forge, translated to the given name. Costs
        // become requirements with no per-level amount. Pieces go to the scene list but not to the
        // object database.
        var go = Prefab(key);
        var piece = go.AddComponent<Piece>();
        (piece.m_name, piece.m_description, piece.m_category) = ("$" + key, name + ", built in the example world.", category);
        piece.m_icon = new Sprite { name = key };
        piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = drop(c.item), m_amount = c.amount }).ToArray();
        Word(piece.m_name, name);
        scene.m_prefabs.Add(go);
        return go;
    }

    private static CraftingStation Station(GameObject go, string token)
    {
        // The station is added to the piece's own GameObject but takes its own token, so the forge
        // piece is $forge while its station is $piece_forge.
        var station = go.AddComponent<CraftingStation>();
        station.m_name = token;
        station.m_icon = new Sprite { name = go.name };
        return station;
    }

    private static void Table(GameObject tool, params GameObject[] pieces)
    {
        // The tool's shared data points back at the table, linking the tool to the pieces it
        // builds.
        var table = tool.AddComponent<PieceTable>();
        table.m_pieces.AddRange(pieces);
        drop(tool).m_itemData.m_shared.m_buildPieces = table;
    }

    private static void Table(DropTable table, int rolls, params (GameObject item, int min, int max, float weight)[] drops)
    {
        (table.m_dropMin, table.m_dropMax) = (rolls, rolls);
        // Each tuple becomes one drop entry with its stack range and weight.
        table.m_drops.AddRange(drops.Select(d => new DropTable.DropData { m_item = d.item, m_stackMin = d.min, m_stackMax = d.max, m_weight = d.weight }));
    }

    private Recipe Craft(GameObject item, Component station, int amount, params (GameObject item, int amount, int perLevel)[] cost)
    {
        // station may be null; a component that isn't a CraftingStation also becomes null through
        // as. For example, the sword needs 8 bronze plus 4 per level.
        var recipe = new Recipe
        {
            name = "Recipe_" + item.name, m_item = drop(item), m_amount = amount, m_craftingStation = station as CraftingStation,
            m_resources = cost.Select(c => new Piece.Requirement { m_resItem = drop(c.item), m_amount = c.amount, m_amountPerLevel = c.perLevel }).ToArray(),
        };
        db.m_recipes.Add(recipe);
        return recipe;
    }

    private GameObject Pick(string key, GameObject item, int amount)
    {
        // Holds the item prefab and the amount one pick gives.
        var go = Prefab(key);
        var pickable = go.AddComponent<Pickable>();
        (pickable.m_itemPrefab, pickable.m_amount) = (item, amount);
        return go;
    }

    private GameObject Creature(string key, string name, params (GameObject item, int min, int max, float chance)[] drops)
    {
        // The token is $enemy_ plus the lower-case key, and it is translated to the given name.
        var go = Prefab(key);
        go.AddComponent<Character>().m_name = "$enemy_" + key.ToLowerInvariant();
        Word("$enemy_" + key.ToLowerInvariant(), name);
        go.AddComponent<CharacterDrop>().m_drops.AddRange(drops.Select(d =>
            new CharacterDrop.Drop { m_prefab = d.item, m_amountMin = d.min, m_amountMax = d.max, m_chance = d.chance }));
        return go;
    }

    /// <summary>
    /// Registers the prefab as vegetation for the biome flags given, which may combine several
    /// biomes.
    /// </summary>
    private void Vegetation(GameObject prefab, Biome biome) =>
        zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_prefab = prefab, m_biome = biome });

    private GameObject Place(GameObject prefab, float x)
    {
        // Copies the prefab out of the inactive root and activates it at (x, 0, 0). The name is
        // reset to the prefab's because Instantiate appends (Clone), and the copy is recorded in
        // Placed.
        var go = UnityEngine.Object.Instantiate(prefab);
        go.name = prefab.name;
        go.transform.position = new Vector3(x, 0, 0);
        go.SetActive(true);
        return Placed[prefab.name] = go;
    }

    private static GameObject MakeCanvas(string name, int order)
    {
        // Sized to the screen, with its anchored position at half the screen's width and height.
        var go = new GameObject(name, typeof(RectTransform));
        go.AddComponent<Canvas>().sortingOrder = order;
        var rect = (RectTransform)go.transform;
        rect.sizeDelta = new Vector2(Screen.width, Screen.height);
        rect.anchoredPosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
        return go;
    }

    /// <summary>A rect placed from its parent's top-left corner, y downwards.</summary>
    private static GameObject UiRect(string name, Component parent, float x, float y, float width, float height) => UiRect(name, parent.transform, x, y, width, height);

    private static GameObject UiRect(string name, GameObject parent, float x, float y, float width, float height) => UiRect(name, parent.transform, x, y, width, height);

    private static GameObject UiRect(string name, Transform parent, float x, float y, float width, float height)
    {
        // All three overloads end here. PlaceRect anchors the rect top-left before its size is
        // applied.
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        PlaceRect(go, x, y);
        ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);
        return go;
    }

    private static void PlaceRect(GameObject go, float x, float y)
    {
        // Anchors and pivot sit at the parent's top-left corner, and y is negated so positive
        // values go down; (1460, 20) is 20 units below the top.
        var rect = (RectTransform)go.transform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(x, -y);
    }

    private InventoryGrid Grid(string name, float x, float y, GameObject element)
    {
        // Element spacing 64 matches the 8 by 4 cell layout, and the grid uses its own rect as
        // root.
        var grid = UiRect(name, Gui, x, y, 8 * 64, 4 * 64).AddComponent<InventoryGrid>();
        (grid.m_gridRoot, grid.m_elementPrefab, grid.m_elementSpace) = ((RectTransform)grid.transform, element, 64);
        return grid;
    }

    /// <summary>The game's hover panel: a root whose first child is the panel, with a Topic and a
    /// Text.</summary>
    private GameObject TooltipPrefab()
    {
        // Built under the inactive root, so only copies show. Both texts are TextMeshPro, which is
        // how Host's Title recognises a tooltip panel.
        var root = UiRect("InventoryTooltip", prefabs.transform, 0, 0, 0, 0);
        var panel = UiRect("Bkg", root, 0, 0, 320, 180);
        UiRect("Topic", panel, 10, 10, 300, 30).AddComponent<TextMeshProUGUI>();
        UiRect("Text", panel, 10, 40, 300, 130).AddComponent<TextMeshProUGUI>();
        return root;
    }
}
