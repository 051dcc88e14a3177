// Stand-in for the host game's own classes: plain data holders and the few behaviours the plug-in reads. Not the game.
// Written from the plug-in's call sites. Everything the plug-in reads that the game would compute is
// computed here from the stand-in's own fields; the example host fills the fields.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using SoftReferenceableAssets;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

// ---- Databases and world setup ----

public class ObjectDB : MonoBehaviour
{
    /// <summary>
    /// Imitates the game classes the plug-in touches. They are mostly public fields the host fills,
    /// plus singletons that register in Awake and clear in OnDestroy only while they are still the
    /// current instance, plus a few behaviours worked out from those fields. Station reach and
    /// level, ward access and the current crafting station are found by scanning live scene objects
    /// on every call. The inventory panel rebuilds its recipe list from the host's known recipes
    /// whenever it opens or a tab is pressed.
    /// </summary>
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();
    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>
    /// Here this is true whenever the component is alive. The game's version also needs the view's
    /// network object to exist and be valid.
    /// </summary>
    public bool IsValid() => this; // alive until destroyed
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public List<ZoneVegetation> m_vegetation = new();
    public List<ZoneLocation> m_locations = new();
    public GameObject m_zoneCtrlPrefab;
    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public class ZoneVegetation { public bool m_enable = true; public GameObject m_prefab; public Heightmap.Biome m_biome; }
    public class ZoneLocation { public bool m_enable = true; public SoftReference<GameObject> m_prefab = new(null); public Heightmap.Biome m_biome; }
}

public class DungeonDB : MonoBehaviour
{
    public static DungeonDB instance;
    public List<RoomData> m_rooms = new();
    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
    public static List<RoomData> GetRooms() => instance ? instance.m_rooms : null;

    public class RoomData { public bool m_enabled = true; public SoftReference<GameObject> m_prefab = new(null); public Room.Theme m_theme; }
}

public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class Room : MonoBehaviour
{
    [Flags]
    public enum Theme
    {
        None = 0, Crypt = 1, SunkenCrypt = 2, Cave = 4, ForestCrypt = 8, GoblinCamp = 16, MeadowsVillage = 32, MeadowsFarm = 64,
        DvergerTown = 128, DvergerBoss = 256, ForestCryptHildir = 512, CaveHildir = 1024, PlainsFortHildir = 2048,
        AshlandRuins = 4096, FortressRuins = 8192,
    }
}

public class DungeonGenerator : MonoBehaviour { public Room.Theme m_themes; }

public class HitData
{
    public struct DamageTypes { public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit; }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, Fishing }
}

// ---- Items, pieces and recipes ----

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        /// Description plus the stats that apply to this item, read from its shared data.
        public string GetTooltip()
        {
            // Covers only the description, food values, summed damage, tool tier, quality and
            // weight. The game's tooltip lists many more stats and per-quality values.
            var s = m_shared;
            var text = new StringBuilder(Localization.instance.Localize(s.m_description));
            if (s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0)
                text.Append($"\nHealth: {s.m_food:0}  Stamina: {s.m_foodStamina:0}" + (s.m_foodEitr > 0 ? $"  Eitr: {s.m_foodEitr:0}" : ""));
            var d = s.m_damages;
            var damage = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
            if (damage > 0) text.Append($"\nDamage: {damage:0}");
            if (s.m_toolTier > 0) text.Append($"\nTool tier: {s.m_toolTier}");
            if (s.m_maxQuality > 1) text.Append($"\nQuality: {m_quality}/{s.m_maxQuality}");
            text.Append($"\nWeight: {s.m_weight * Math.Max(1, m_stack):0.0}");
            return text.ToString();
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket,
        }

        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, Hammer, Feaster }

        public class SharedData
        {
            public string m_name = "", m_description = "", m_dlc = "", m_ammoType = "", m_setName = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
            public PieceTable m_buildPieces;
            public AnimationState m_animationState;
            public Skills.SkillType m_skillType;
            public int m_maxQuality = 1, m_toolTier;
            public HitData.DamageTypes m_damages;
            public float m_food, m_foodStamina, m_foodEitr, m_weight = 1f;
            public bool m_isDrink;
            public float m_timedBlockBonus = 1.5f; // between tower (<=1) and buckler (>=2)
        }
    }
}

public class Piece : MonoBehaviour
{
    public bool m_enabled = true;
    public string m_name = "", m_description = "", m_dlc = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_repairPiece, m_removePiece;
    public PieceCategory m_category;

    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, All = 100 }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        // Crafting takes m_amount; each upgrade step to a level takes (level - 1) × m_amountPerLevel.
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class PieceTable : MonoBehaviour { public List<GameObject> m_pieces = new(); }

/// <summary>
/// Derives from UnityEngine.Object in this stub, while the game's Recipe is a ScriptableObject.
/// </summary>
public class Recipe : Object
{
    public bool m_enabled = true;
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_noCraftOnlyUpgrade, m_requireOnlyOneIngredient;
    public CraftingStation m_craftingStation, m_repairStation;
    public int m_minStationLevel = 1;

    public CraftingStation GetRequiredStation(int quality) =>
        m_craftingStation ? m_craftingStation : quality > 1 ? m_repairStation : null;
    // Each quality step above 1 needs one station level more.
    public int GetRequiredStationLevel(int quality) => Math.Max(1, m_minStationLevel) + Math.Max(1, quality) - 1;
}

// ---- Stations ----

/// Live scene components; FindObjectsByType leaves out inactive prefabs.
internal static class SceneObjects
{
    public static IEnumerable<T> All<T>() where T : MonoBehaviour =>
        Object.FindObjectsByType<T>(FindObjectsSortMode.None);
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_rangeBuild = 20f;

    public static void FindStationsInRange(string name, Vector3 point, float range, List<CraftingStation> result) =>
        result.AddRange(SceneObjects.All<CraftingStation>().Where(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= range));

    public float GetStationBuildRange() => m_rangeBuild;

    // 1 plus each live extension for a station of this name that stands within its reach of this one.
    public int GetLevel(bool checkExtensions = true) => !checkExtensions ? 1 : 1 + SceneObjects.All<StationExtension>().Count(e =>
        e.m_craftingStation && e.m_craftingStation.m_name == m_name &&
        Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance);
}

public class StationExtension : MonoBehaviour { public CraftingStation m_craftingStation; public float m_maxStationDistance = 5f; }

public class Smelter : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 30f;
    public List<ItemConversion> m_conversion = new();
    public class ItemConversion { public ItemDrop m_from, m_to; }
}

public class Fermenter : MonoBehaviour
{
    public float m_fermentationDuration = 2400f;
    public List<ItemConversion> m_conversion = new();
    public class ItemConversion { public ItemDrop m_from, m_to; public int m_producedItems = 1; }
}

public class CookingStation : MonoBehaviour
{
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public List<ItemConversion> m_conversion = new();
    public class ItemConversion { public ItemDrop m_from, m_to; public float m_cookTime = 10f; }
}

public class Beehive : MonoBehaviour { public ItemDrop m_honeyItem; }
public class SapCollector : MonoBehaviour { public ItemDrop m_spawnItem; public float m_secPerUnit = 60f; }

public class Incinerator : MonoBehaviour
{
    public List<IncineratorConversion> m_conversions = new();
    public class IncineratorConversion { public List<Requirement> m_requirements = new(); public ItemDrop m_result; public int m_resultAmount = 1; }
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; }
}

// ---- World things that give items ----

public class DropTable
{
    public List<DropData> m_drops = new();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;
    public class DropData { public GameObject m_item; public int m_stackMin = 1, m_stackMax = 1; public float m_weight = 1f; }
}

public class Feast : MonoBehaviour { }
public class TombStone : MonoBehaviour { }
public class EggGrow : MonoBehaviour { public GameObject m_grownPrefab; }
public class OfferingBowl : MonoBehaviour { public GameObject m_bossPrefab; }
public class Plant : MonoBehaviour { public float m_growTime = 3000f, m_growTimeMax = 5000f; public GameObject[] m_grownPrefabs = new GameObject[0]; }
public class Pickable : MonoBehaviour { public GameObject m_itemPrefab; public int m_amount = 1; public DropTable m_extraDrops = new(); public string m_overrideName = ""; }
public class MineRock : MonoBehaviour { public string m_name = ""; public int m_minToolTier; public DropTable m_dropItems = new(); }
public class MineRock5 : MonoBehaviour { public string m_name = ""; public int m_minToolTier; public DropTable m_dropItems = new(); }
public class TreeBase : MonoBehaviour { public int m_minToolTier; public DropTable m_dropWhenDestroyed = new(); public GameObject m_logPrefab; }
public class TreeLog : MonoBehaviour { public int m_minToolTier; public DropTable m_dropWhenDestroyed = new(); public GameObject m_subLogPrefab; }
public class DropOnDestroyed : MonoBehaviour { public DropTable m_dropWhenDestroyed = new(); }
public class Destructible : MonoBehaviour { public int m_minToolTier; public GameObject m_spawnWhenDestroyed; }

public class Container : MonoBehaviour
{
    public string m_name = "";
    public int m_width = 4, m_height = 2;
    public long m_ownerID; // 0: anyone may open it
    public bool m_checkGuardStone;
    public ZNetView m_nview;
    public DropTable m_defaultItems = new();
    private Inventory m_inventory;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public Inventory GetInventory() => m_inventory ??= new Inventory(m_width, m_height);
    public bool CheckAccess(long playerID) => m_ownerID == 0 || m_ownerID == playerID;
}

/// <summary>
/// In this stub every enabled ward in reach denies access, even one the player owns or is permitted
/// on, and flash and wardCheck are ignored. In the game, the player's own and permitted wards allow
/// access, and a denied check can make the ward flash.
/// </summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public bool m_enabledWard = true;

    // Denied inside any live, enabled ward (the point's own radius widens the test).
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !SceneObjects.All<PrivateArea>().Any(a => a.m_enabledWard && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius);
}

public class Character : MonoBehaviour { public string m_name = ""; public bool m_boss; public string m_defeatSetGlobalKey = ""; }

public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new();
    public class Drop { public GameObject m_prefab; public int m_amountMin = 1, m_amountMax = 1; public float m_chance = 1f; public bool m_onePerPlayer; }
}

public class Fish : MonoBehaviour
{
    public List<BaitSetting> m_baits = new();
    public DropTable m_extraDrops = new();
    public class BaitSetting { public ItemDrop m_bait; public float m_chance = 1f; }
}

public class Trader : MonoBehaviour
{
    public string m_name = "";
    public List<TradeItem> m_items = new();
    public class TradeItem { public ItemDrop m_prefab; public int m_stack = 1, m_price; public string m_requiredGlobalKey = ""; }
}

// ---- Spawning ----

public class SpawnArea : MonoBehaviour
{
    public List<SpawnData> m_prefabs = new();
    public class SpawnData { public GameObject m_prefab; }
}

public class CreatureSpawner : MonoBehaviour { public GameObject m_creaturePrefab; }

public class SpawnSystem : MonoBehaviour
{
    public static List<SpawnSystem> m_instances = new();
    public List<SpawnSystemList> m_spawnLists = new();
    private void Awake() => m_instances.Add(this);
    private void OnDestroy() => m_instances.Remove(this);

    public class SpawnData
    {
        public bool m_enabled = true, m_devDisabled;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public string m_requiredGlobalKey = "";
    }
}

public class SpawnSystemList : MonoBehaviour { public List<SpawnSystem.SpawnData> m_spawners = new(); }

// ---- Player and inventory ----

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    /// Raised with the text of every message shown to the player.
    public static event Action<string> Messaged;
    public long m_playerID = 1;
    public float m_speed = 5f; // metres per second
    public string m_lastMessage;
    private Inventory m_inventory;

    private void Awake() => m_localPlayer = this;
    private void OnDestroy() { if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null; }

    private void Update()
    {
        if (Jotunn.Managers.GUIManager.IsInputBlocked) return;
        float x = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f);
        float z = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
        if (x == 0f && z == 0f) return;
        float step = m_speed * Time.deltaTime;
        Vector3 p = transform.position;
        transform.position = new Vector3(p.x + x * step, p.y, p.z + z * step);
    }

    public Inventory GetInventory() => m_inventory ??= new Inventory(8, 4);
    /// <summary>
    /// GetCurrentCraftingStation below treats the nearest station in build range as current. In the
    /// game, the current station is the one the player used to open crafting, and it is null when
    /// crafting was opened elsewhere.
    /// </summary>
    public long GetPlayerID() => m_playerID;

    /// The nearest live station whose build range reaches the player.
    public CraftingStation GetCurrentCraftingStation() => SceneObjects.All<CraftingStation>()
        .Select(s => (s, d: Vector3.Distance(s.transform.position, transform.position)))
        .Where(t => t.d <= t.s.GetStationBuildRange()).OrderBy(t => t.d).Select(t => t.s).FirstOrDefault();

    /// <summary>
    /// The type is ignored and nothing appears on screen in this stub. The game hands the text to
    /// MessageHud for display.
    /// </summary>
    public void Message(MessageHud.MessageType type, string text)
    {
        m_lastMessage = text;
        Messaged?.Invoke(text);
    }
}

public class MessageHud : MonoBehaviour { public enum MessageType { TopLeft = 1, Center = 2 } }

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 7919 + y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => $"({x}, {y})";
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new();
    public int m_width, m_height;
    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos == new Vector2i(x, y));

    /// For the host: adds items made from the prefab's ItemDrop. Items without qualities stack by
    /// name; items with qualities take one slot each. Returns the last stack touched, or null when full.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount, int quality = 1)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop || amount <= 0) return null;
        var shared = drop.m_itemData.m_shared;
        if (shared.m_maxQuality <= 1)
        {
            var stack = m_inventory.FirstOrDefault(i => i.m_shared.m_name == shared.m_name && i.m_quality == quality);
            if (stack != null) { stack.m_stack += amount; return stack; }
        }
        ItemDrop.ItemData last = null;
        for (int n = shared.m_maxQuality <= 1 ? 1 : amount; n > 0; n--)
        {
            var free = FreeSlot();
            if (free == null) return last;
            last = new ItemDrop.ItemData { m_shared = shared, m_stack = shared.m_maxQuality <= 1 ? amount : 1, m_quality = quality, m_dropPrefab = prefab, m_gridPos = free.Value };
            m_inventory.Add(last);
        }
        return last;
    }

    /// For the host: takes up to amount items of that name, smallest stacks first.
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }

    private Vector2i? FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }
}

public class InventoryElement { public Vector2i m_pos; public GameObject m_go; }

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public GameObject m_elementPrefab;
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new();

    /// For the host: shows the inventory, one element per cell laid out from the top-left of the root.
    public void UpdateInventory(Inventory inventory)
    {
        m_inventory = inventory;
        foreach (var e in m_elements) if (e.m_go) Destroy(e.m_go);
        m_elements.Clear();
        if (inventory == null || !m_elementPrefab || !m_gridRoot) return;
        var corner = new Vector2(0f, 1f);
        for (int y = 0; y < inventory.m_height; y++)
            for (int x = 0; x < inventory.m_width; x++)
            {
                var go = Instantiate(m_elementPrefab, m_gridRoot);
                go.SetActive(true);
                if (go.transform is RectTransform rt)
                {
                    rt.anchorMin = rt.anchorMax = rt.pivot = corner;
                    rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                }
                m_elements.Add(new InventoryElement { m_pos = new Vector2i(x, y), m_go = go });
            }
    }

    public InventoryElement GetHoveredElement() => m_elements.FirstOrDefault(e =>
        e.m_go && e.m_go.activeInHierarchy && e.m_go.transform is RectTransform rt &&
        rt.rect.Contains(rt.InverseTransformPoint(ZInput.pointerPosition)));

    public Vector2i GetElementPos(InventoryElement element) => element.m_pos;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public Button m_tabCraft, m_tabUpgrade;
    /// For the host: the recipes the player knows; the tabs list those the station allows.
    public List<Recipe> m_knownRecipes = new();
    public List<RecipeDataPair> m_availableRecipes = new();
    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 30f;
    public int m_selectedRecipe = -1;
    private bool m_visible, m_upgradeTab;

    public class RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, GameObject element) { Recipe = recipe; ItemData = itemData; InterfaceElement = element; }
        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
    }

    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    private void Update()
    {
        if (m_visible && ZInput.GetKeyDown(KeyCode.Escape)) Hide();
    }

    public static bool IsVisible() => instance && instance.m_visible;

    /// For the host: opens the panel, showing the player's inventory and the crafting tab the
    /// current station offers (upgrades only at a station).
    public void Show()
    {
        // The game's Show receives the opened container and fills the container grid from it. Here
        // no container is passed, so m_containerGrid is never filled.
        m_visible = true;
        var player = Player.m_localPlayer;
        if (player && m_playerGrid) m_playerGrid.UpdateInventory(player.GetInventory());
        bool atStation = player && player.GetCurrentCraftingStation();
        if (m_tabCraft) m_tabCraft.gameObject.SetActive(true);
        if (m_tabUpgrade) m_tabUpgrade.gameObject.SetActive(atStation);
        if (!atStation) m_upgradeTab = false;
        UpdateRecipeList();
    }

    public void Hide() => m_visible = false;

    public bool InCraftTab() => !m_upgradeTab;
    public bool InUpradeTab() => m_upgradeTab;
    public void OnTabCraftPressed() { m_upgradeTab = false; UpdateRecipeList(); }
    public void OnTabUpgradePressed() { m_upgradeTab = true; UpdateRecipeList(); }
    public void SetRecipe(int index, bool center) => m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? index : -1;

    private void UpdateRecipeList()
    {
        foreach (var pair in m_availableRecipes) if (pair.InterfaceElement) Destroy(pair.InterfaceElement);
        m_availableRecipes.Clear();
        m_selectedRecipe = -1;
        var player = Player.m_localPlayer;
        if (!player) return;
        var station = player.GetCurrentCraftingStation();
        var known = m_knownRecipes.Where(r => r && r.m_enabled && r.m_item).ToList();
        if (!m_upgradeTab)
        {
            foreach (var recipe in known.Where(r => !r.m_noCraftOnlyUpgrade && Allows(station, r, 1))) AddPair(recipe, null);
            return;
        }
        if (!station) return;
        // One entry per item held below its top quality whose next level this station can make.
        foreach (var item in player.GetInventory().GetAllItems().Where(i => i.m_quality < i.m_shared.m_maxQuality))
            foreach (var recipe in known.Where(r => r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name))
                if (recipe.GetRequiredStation(item.m_quality + 1) && Allows(station, recipe, item.m_quality + 1)) AddPair(recipe, item);
    }

    // No station needed, or the current one has the right name and a high enough level.
    private static bool Allows(CraftingStation station, Recipe recipe, int quality)
    {
        var needed = recipe.GetRequiredStation(quality);
        return !needed || station && station.m_name == needed.m_name && station.GetLevel() >= recipe.GetRequiredStationLevel(quality);
    }

    private void AddPair(Recipe recipe, ItemDrop.ItemData item)
    {
        GameObject element = null;
        if (m_recipeListRoot)
        {
            element = new GameObject("Recipe " + recipe.m_item.gameObject.name, typeof(RectTransform));
            var rt = (RectTransform)element.transform;
            rt.SetParent(m_recipeListRoot, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
            rt.sizeDelta = new Vector2(m_recipeListRoot.rect.width, m_recipeListSpace);
        }
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, element));
    }
}

public class UITooltip : MonoBehaviour { public GameObject m_tooltipPrefab; }

// ---- Services ----

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    /// Moves the rect so that, in screen coordinates, it lies inside the screen.
    public static void ClampUIToScreen(RectTransform transform)
    {
        if (!transform) return;
        Vector3 p = transform.position;
        Rect r = transform.rect;
        float dx = Shift(p.x + r.xMin, p.x + r.xMax, Screen.width), dy = Shift(p.y + r.yMin, p.y + r.yMax, Screen.height);
        if (dx != 0f || dy != 0f) transform.position = new Vector3(p.x + dx, p.y + dy, p.z);
    }

    // Brings [min, max] inside [0, size]; a span wider than the screen keeps its low edge on screen.
    private static float Shift(float min, float max, float size) => min < 0f ? -min : max > size ? Math.Max(size - max, -min) : 0f;

    /// The first descendant with that name, searched depth-first or breadth-first.
    public static Transform FindChild(Transform parent, string name, IterativeSearchType type = IterativeSearchType.DepthFirst)
    {
        bool breadth = type == IterativeSearchType.BreadthFirst;
        var work = new List<Transform>();
        Expand(parent);
        while (work.Count > 0)
        {
            int at = breadth ? 0 : work.Count - 1; // queue or stack
            Transform t = work[at];
            work.RemoveAt(at);
            if (t.gameObject.name == name) return t;
            Expand(t);
        }
        return null;

        void Expand(Transform t)
        {
            // A stack gets the children in reverse so the first child comes off first.
            for (int i = 0; i < t.childCount; i++) work.Add(t.GetChild(breadth ? i : t.childCount - 1 - i));
        }
    }
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    private static readonly Regex Token = new(@"\$([A-Za-z0-9_]+)");
    public Dictionary<string, string> m_words = new();

    /// For the host: key with or without the leading '$'.
    public void AddWord(string key, string text) => m_words[key.TrimStart('$')] = text;

    /// Replaces each $token with its text, or with [token] when there is none.
    public string Localize(string text) => text == null ? "" :
        Token.Replace(text, m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : "[" + m.Groups[1].Value + "]");
}

public static class ZInput
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => name switch
    {
        "Forward" => Input.GetKey(KeyCode.W),
        "Backward" => Input.GetKey(KeyCode.S),
        "Left" => Input.GetKey(KeyCode.A),
        "Right" => Input.GetKey(KeyCode.D),
        _ => false,
    };

    public static Vector2 pointerPosition { get { Vector3 p = Input.mousePosition; return new Vector2(p.x, p.y); } }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;
    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
    /// <summary>
    /// Returns only the flag the host sets. The game checks whether the chat input field actually
    /// has focus.
    /// </summary>
    public bool HasFocus() => m_hasFocus;
}

public static class Console { public static bool m_visible; public static bool IsVisible() => m_visible; }
public static class TextInput { public static bool m_visible; public static bool IsVisible() => m_visible; }

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public HashSet<string> m_installed = new();
    private void Awake() => instance = this;
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
    /// <summary>
    /// Reads only the host-filled set here, while the game asks the platform whether the content is
    /// owned.
    /// </summary>
    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

public static class Version
{
    public const string Current = "0.219.16";
    public static string GetVersionString(bool includeBuildInfo = false) => includeBuildInfo ? Current + " (stand-in)" : Current;
}

namespace SoftReferenceableAssets
{
    /// An asset that loads on demand: LoadAsync takes a reference and the asset is there from the
    /// next frame on; it unloads when the last reference is released.
    public class SoftReference<T> where T : Object
    {
        public static int LoadCount, ReleaseCount;
        private readonly T m_asset;
        private int m_refs, m_loadFrame;

        public SoftReference(T asset, string name = null) { m_asset = asset; Name = name ?? (Live(asset) ? asset.name : null); }

        public string Name { get; }
        public bool IsValid => Live(m_asset);
        public bool IsLoaded => m_refs > 0 && IsValid && Time.frameCount > m_loadFrame;
        public bool IsLoading => m_refs > 0 && IsValid && !IsLoaded;
        public T Asset => IsLoaded ? m_asset : null;

        public void LoadAsync()
        {
            LoadCount++;
            if (m_refs++ == 0) m_loadFrame = Time.frameCount;
        }

        public void Release()
        {
            ReleaseCount++;
            if (m_refs > 0) m_refs--;
        }

        public override string ToString() => Name;
        private static bool Live(Object o) => o;
    }
}
