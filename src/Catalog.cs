/*
 * Builds an index of the game's items and pieces from the object database and the prefab scene,
 * and links each entry to the cards (builds, crafting and upgrades, plant growth, processing
 * conversions and world sources) that make it, use it or upgrade it. The constructor runs in a
 * fixed order: items first, then piece-table pieces, crafting recipes, processor conversions and
 * world sources, so that each later step can Find entries added by earlier ones. Stations nothing
 * builds, duplicate item names and, when configured, unused entries are then pruned. Only after
 * that are cards registered into the lookup maps, tags assigned and biomes computed. Callers read
 * the result through All, Sorted, Cards and Find, and compare IsStale against the counts and
 * versions captured at build time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Utils;
using UnityEngine;

namespace RecipeBrowser;

/// <summary>Everything the game can produce, plus every place each item is used and every route that makes it. Built once and kept until IsStale reports a change.</summary>
internal sealed class Catalog
{
    /// <summary>
    /// Mod name given to every prefab absent from mods; the All ordering puts these entries before
    /// any plugin's.
    /// </summary>
    private const string Vanilla = "Valheim";
    /// <summary>Prefab name to the name of the plugin that adds it. Vanilla prefabs are the ones missing here.</summary>
    private readonly Dictionary<string, string> mods;
    /// <summary>
    /// Entries keyed by prefab name; Add returns an existing entry for a repeated key, so the first
    /// caller's name, icon and details stay.
    /// </summary>
    private readonly Dictionary<string, Entry> entries = new();
    /// <summary>
    /// Non-upgrade, non-Source cards keyed by each output's Key, filled only by Register after
    /// pruning.
    /// </summary>
    private readonly Dictionary<string, List<RecipeCard>> producing = new();
    /// <summary>
    /// Cards keyed by each input and by the station, so a station counts as being used by
    /// everything made at it.
    /// </summary>
    private readonly Dictionary<string, List<RecipeCard>> uses = new();
    /// <summary>
    /// Upgrade cards listed under every entry they involve: inputs, station and outputs.
    /// </summary>
    private readonly Dictionary<string, List<RecipeCard>> upgrades = new();
    /// <summary>
    /// Source cards keyed by output; the constructor reorders each list by biome after
    /// registration.
    /// </summary>
    private readonly Dictionary<string, List<RecipeCard>> sources = new();
    /// <summary>
    /// Every card collected during the build, including those Sources adds through its callback;
    /// pruned before Register reads it.
    /// </summary>
    private readonly List<RecipeCard> cards = new();
    /// <summary>
    /// Raw station names per station entry; its keys also decide which stations RemoveUnobtainable
    /// checks against buildable.
    /// </summary>
    private readonly Dictionary<Entry, string> stationNames = new();
    /// <summary>
    /// Lazy cache for Sorted; nothing here clears it, so each mode's list is computed at most once
    /// per Catalog.
    /// </summary>
    private readonly Dictionary<SortMode, IReadOnlyList<Entry>> sorted = new();
    private readonly Dictionary<string, string> tagDescriptions = new();
    private readonly Filter filter = new();
    /// <summary>
    /// Plant pieces and the items they cost, filled by AddPieceRecipe and read by AssignTags for
    /// the seeds tag.
    /// </summary>
    private readonly HashSet<string> seeds = new();
    /// <summary>
    /// Names of every enabled piece in any piece table, including ones the filter hides, so a
    /// hidden piece still keeps its station alive.
    /// </summary>
    private readonly HashSet<string> buildable = new();

    public Catalog(ObjectDB db, ZNetScene scene)
    {
        // These counts and versions are what IsStale compares later, so they are captured before
        // any building starts.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        SourceRecipeCount = db.m_recipes.Count;
        SourceItemCount = db.m_items.Count;
        ConfigVersion = DataConfig.Version;
        SpawnSignature = Sources.SpawnSignature(true);
        LocationVersion = Locations.Version;
        // Must be filled before the first Add, because Add stamps each entry's Mod through ModOf.
        mods = ModsByPrefab();

        // Every item that has an icon and a name: weapons, tools, crafting materials, food, trophies and the rest.
        foreach (var prefab in db.m_items)
        {
            // Unity's overloaded bool conversion also skips destroyed objects, not only null
            // references.
            if (!prefab) continue;
            var drop = prefab.GetComponent<ItemDrop>();
            var shared = drop ? drop.m_itemData.m_shared : null;
            // Items without an ItemDrop or without any icon are skipped, which keeps m_icons[0]
            // below in range.
            if (shared is not { m_icons.Length: > 0 }) continue;
            var mod = ModOf(prefab.name);
            var reject = filter.RejectItem(prefab.name, shared, mod == Vanilla);
            // Rejected items are recorded through Hide so the summary log can report them.
            if (reject is not null) { filter.Hide(prefab.name, shared.m_name, reject); continue; }
            // The tooltip is evaluated only when a card is shown.
            Add(prefab.name, Filter.DisplayName(shared.m_name, prefab.name), shared.m_icons[0], () => drop.m_itemData.GetTooltip(), shared.m_name).Drop = drop;
        }

        // Pairs of extension piece and extended station, resolved only after pruning because
        // either entry may have been removed by then.
        var stationOfPiece = new List<(string Piece, string Station)>();
        // Anything with a piece table: fire pits, kilns, presses, processors, and the fences and paths built from the hammer.
        foreach (var drop in db.m_items
                     .Where(prefab => prefab)
                     .Select(prefab => prefab.GetComponent<ItemDrop>())
                     .Where(drop => drop && drop.m_itemData.m_shared.m_buildPieces))
        {
            // Null and disabled pieces are dropped before any piece is registered.
            var pieces = drop.m_itemData.m_shared.m_buildPieces.m_pieces
                .Where(prefab => prefab)
                .Select(prefab => prefab.GetComponent<Piece>())
                .Where(piece => piece && piece.m_enabled).ToList();
            // Find works here because every item entry already exists; a tool counts as a feast if
            // any piece has a Feast component or it uses the Feaster animation.
            var entry = Find(drop.name);
            if (entry is not null && (pieces.Any(p => p.GetComponent<Feast>()) ||
                                      drop.m_itemData.m_shared.m_animationState == ItemDrop.ItemData.AnimationState.Feaster))
                entry.IsFeast = true;
            foreach (var piece in pieces)
            {
                // Added before filtering, so RemoveUnobtainable keeps stations whose piece the
                // filter rejected.
                buildable.Add(piece.name);
                // The trailing check applies Unity's destroyed-object test to the station
                // reference.
                if (piece.GetComponent<StationExtension>() is { m_craftingStation: { } extendedStation } && extendedStation)
                    stationOfPiece.Add((piece.name, extendedStation.name));
                var reject = filter.RejectPiece(piece, ModOf(piece.name) == Vanilla);
                if (reject is null) { AddPieceRecipe(piece, drop); continue; }
                filter.Hide(piece.name, piece.m_name, reject);
            }
        }

        // Crafting at a station: weapons and armour, workbench, cooking station and the rest.
        foreach (var recipe in db.m_recipes.Where(r => r && r.m_enabled && r.m_item))
            AddCraftingRecipes(recipe);

        // Fermenter, smelter, kiln and cooking station conversions are not crafting recipes; they live on the prefabs.
        var skippedProcessors = 0;
        // AddConversions returns false only for a processor no piece table builds, which this
        // counter reports in the log.
        foreach (var prefab in scene.m_prefabs.Where(p => p))
            if (!AddConversions(prefab)) skippedProcessors++;

        // What the world gives for free: pickable pickups and destructibles, the vegetation the terrain and forest paint, and the fish and animals that spawn by biome.
        var worldSources = new Sources(scene, Find, cards.Add);
        worldSources.Collect();
        // Pruning has to come before Register so the lookup maps never hold removed entries.
        RemoveUnobtainable();
        foreach (var card in cards) Register(card);

        // AssignTags reads Cards, so it depends on Register having run first.
        AssignTags();
        // Station extensions, grouped by the station they extend.
        var extensions = new Dictionary<Entry, List<Entry>>();
        foreach (var (pieceKey, stationKey) in stationOfPiece)
        {
            var piece = Find(pieceKey);
            // Either side may have been pruned; such pairs are dropped silently.
            if (piece is null) continue;
            var station = Find(stationKey);
            if (station is null) continue;
            if (!extensions.TryGetValue(station, out var list)) list = extensions[station] = new List<Entry>();
            list.Add(piece);
        }
        // Biome tags go on afterwards so the map can be filtered by where things can be found.
        Progression.Assign(entries.Values, cards, extensions, Progression.Overrides());
        // Relies on Progression.Assign having set each entry's Biome.
        foreach (var entry in entries.Values) entry.Tags.Add(Progression.Tag(entry.Biome));

        // Where things grow, drop or appear first.
        foreach (var key in sources.Keys.ToList())
            sources[key] = sources[key].OrderBy(c => c.Biome ?? int.MaxValue).ToList();

        // Vanilla entries come first because false sorts before true, then plugins grouped by
        // name, then display name; Sorted(Mod) returns this same list.
        All = entries.Values.OrderBy(e => e.Mod != Vanilla).ThenBy(e => e.Mod).ThenBy(e => e.Name).ToList();
        var tags = new Dictionary<string, int>();
        // Counts how many entries carry each tag; a tag repeated on one entry would count twice.
        foreach (var tag in All.SelectMany(e => e.Tags)) tags[tag] = tags.TryGetValue(tag, out var n) ? n + 1 : 1;
        TagCounts = tags;
        ModCounts = All.GroupBy(e => e.Mod).ToDictionary(g => g.Key, g => g.Count());
        BuildMilliseconds = stopwatch.ElapsedMilliseconds;
        DataConfig.Log.LogInfo(
            $"Catalog: {All.Count} entries, {cards.Count} cards, {BuildMilliseconds} ms. " +
            $"Vegetation {worldSources.VegetationCount}, creatures with biome {worldSources.CreatureCount}, " +
            $"unknown biome for {All.Count(e => e.Biome is null)}. " +
            $"Skipped {skippedProcessors} processing prefabs not in any piece table. " +
            (Locations.Done ? $"Locations: {Locations.Places.Count} prefabs." : "Locations are still loading (chests only by name for now)."));
        DataConfig.Log.LogInfo("Hidden: " + filter.Summary());
        // Per-entry biome diagnostics are logged only once Locations are loaded.
        if (Locations.Done)
            foreach (var entry in All.Where(e => e.Biome is null))
                DataConfig.Log.LogInfo($"Unknown biome: {entry.Key} ({entry.Name}, {entry.Mod}) · {Diagnose(entry)}");
    }

    /// <summary>Why an entry has no biome: its source cards, and which inputs of its recipes have no biome either.</summary>
    private string Diagnose(Entry entry)
    {
        var parts = new List<string>();
        // Lists each source card, with "-" when its Seed is null.
        foreach (var card in Cards(entry, View.Sources))
            parts.Add($"source '{card.Title}' seed={card.Seed?.ToString() ?? "-"}{(card.Weak ? " weak" : "")}");
        foreach (var card in Cards(entry, View.Recipes))
        {
            // Collects inputs and the station whose Biome is null; the pattern also excludes a
            // null station. For inputs A with a biome and B without, the card reads "needs B".
            var missing = card.Inputs.Select(i => i.Entry).Append(card.Station).Where(i => i is { Biome: null }).Select(i => i.Key).Distinct().ToList();
            parts.Add($"{card.Kind} '{card.Title}'" + (missing.Count > 0 ? " needs " + string.Join("+", missing) : card.Inputs.Count == 0 ? " no inputs" : ""));
        }
        // Yields "no cards" when the entry has neither source nor recipe cards.
        return parts.Count > 0 ? string.Join("; ", parts) : "no cards";
    }

    /// <summary>
    /// Computed once per mode and cached. The default mode orders by biome (unknown last), then
    /// category, subcategory index and name, station level and display name.
    /// </summary>
    public IReadOnlyList<Entry> Sorted(SortMode mode) => sorted.TryGetValue(mode, out var list) ? list : sorted[mode] = mode switch
    {
        SortMode.Name => All.OrderBy(e => e.Name).ThenBy(e => e.Key).ToList(),
        SortMode.Mod => All,
        _ => All.OrderBy(e => e.Biome ?? int.MaxValue).ThenBy(e => Tags.CategoryIndex(e.MainTag))
            .ThenBy(e => Tags.SubcategoryIndex(e.Subcategory)).ThenBy(e => e.Subcategory)
            .ThenBy(e => e.StationLevel).ThenBy(e => e.Name).ToList(),
    };
    public IReadOnlyDictionary<string, int> TagCounts { get; }
    public IReadOnlyDictionary<string, int> ModCounts { get; }
    public string TagDescription(string tag)
        => tagDescriptions.TryGetValue(tag, out var text) ? text : Tags.Describe(tag);
    /// <summary>
    /// Returns null for a null entry or one that was never registered as a station.
    /// </summary>
    public string StationName(Entry station) => station is not null && stationNames.TryGetValue(station, out var name) ? name : null;

    public int SourceRecipeCount { get; }
    public int SourceItemCount { get; }
    public int ConfigVersion { get; }
    public long BuildMilliseconds { get; }
    /// <summary>
    /// A null or destroyed database counts as stale, as does any change in recipe or item count,
    /// config version, spawn signature or location version.
    /// </summary>
    public bool IsStale(ObjectDB db) =>
        !db || db.m_recipes.Count != SourceRecipeCount ||
        db.m_items.Count != SourceItemCount ||
        DataConfig.Version != ConfigVersion || Sources.SpawnSignature(false) != SpawnSignature || Locations.Version != LocationVersion;
    public int SpawnSignature { get; }
    public int LocationVersion { get; }

    public IReadOnlyList<Entry> All { get; }
    /// <summary>
    /// A null key returns null rather than throwing.
    /// </summary>
    public Entry Find(string key) => key is not null && entries.TryGetValue(key, out var entry) ? entry : null;
    /// <summary>
    /// Any view other than Recipes, Upgrades and Sources reads the uses map; a missing key returns
    /// the shared Empty list.
    /// </summary>
    public IReadOnlyList<RecipeCard> Cards(Entry entry, View view) =>
        (view == View.Recipes ? producing : view == View.Upgrades ? upgrades : view == View.Sources ? sources : uses)
            .TryGetValue(entry.Key, out var list) ? list : Empty;
    private static readonly List<RecipeCard> Empty = new();

    /// <summary>Prefab name to the folder its plugin was installed in, or the plugin's name when it sits directly in the plugins folder.</summary>
    private static Dictionary<string, string> ModsByPrefab()
    {
        // Maps each plugin GUID to the name of the folder containing its assembly.
        var folders = Chainloader.PluginInfos.Values.ToDictionary(p => p.Metadata.GUID,
            p => Path.GetFileName(Path.GetDirectoryName(p.Location)));
        var mods = new Dictionary<string, string>();
        foreach (var prefab in ModQuery.GetPrefabs())
        {
            if (!prefab.Prefab || prefab.SourceMod is null) continue;
            // A plugin in its own subfolder is named by that folder; one sitting directly in
            // "plugins" falls back to the plugin's Name.
            var folder = folders.TryGetValue(prefab.SourceMod.GUID, out var name) && name != "plugins" ? name : null;
            mods[prefab.Prefab.name] = folder ?? prefab.SourceMod.Name;
        }
        return mods;
    }

    private string ModOf(string prefab) => mods.TryGetValue(prefab, out var mod) ? mod : Vanilla;

    private Entry Add(string key, string name, Sprite icon, System.Func<string> details, string itemName = null)
    {
        // First registration wins; later calls for the same key only return the existing entry.
        if (entries.TryGetValue(key, out var existing)) return existing;
        return entries[key] = new Entry(key, name, icon, ModOf(key), itemName, details);
    }

    private Entry PieceEntry(Piece piece)
    {
        if (!piece) return null;
        // When the key already exists as an item, that entry is reused and only Piece is set on
        // it.
        var entry = Add(piece.name, Filter.DisplayName(piece.m_name, piece.name), piece.m_icon, () => Localization.instance.Localize(piece.m_description));
        entry.Piece = piece;
        // Pieces with a CraftingStation are recorded as stations, which makes them subject to the
        // buildable check.
        if (piece.GetComponent<CraftingStation>() is { } station && station) stationNames[entry] = station.m_name;
        return entry;
    }

    private Entry StationEntry(CraftingStation station)
    {
        if (!station) return null;
        // Find first so a piece entry already made by PieceEntry is reused; the empty-details
        // fallback applies only to stations not seen before.
        var entry = Find(station.name) ?? Add(station.name, Filter.DisplayName(station.m_name, station.name), station.m_icon, () => "");
        entry.Piece ??= station.GetComponent<Piece>();
        stationNames[entry] = station.m_name;
        return entry;
    }

    private void AddPieceRecipe(Piece piece, ItemDrop tool)
    {
        var result = PieceEntry(piece);
        // Resources whose item has no entry are dropped, so a piece can end up with fewer cost
        // lines than it has in the game.
        var cost = piece.m_resources
            .Where(r => r.m_resItem && r.m_amount > 0)
            .Select(r => new ItemStack(Find(r.m_resItem.name), r.m_amount))
            .Where(s => s.Entry is not null).ToList();

        // Pieces that cost nothing are skipped unless they are plants.
        if (cost.Count == 0 && !piece.GetComponent<Plant>()) return;

        var toolName = Localization.instance.Localize(tool.m_itemData.m_shared.m_name);
        // A piece without a crafting station gets a null station here, because StationEntry
        // returns null for it.
        cards.Add(new RecipeCard("Build", "Build · " + toolName, false, StationEntry(piece.m_craftingStation), 0, cost,
            new List<ItemStack> { new(result, 1) },
            new List<string> { "Tool: " + toolName }) { Kind = CardKind.Build });

        // A plant marks the piece and its cost as seeds and gets a card from the cost to the harvest.
        if (piece.GetComponent<Plant>() is not { } plant || !plant) return;
        seeds.Add(piece.name);
        foreach (var stack in cost) seeds.Add(stack.Entry.Key);
        var harvest = new List<ItemStack>();
        // Grow times are in seconds and shown as whole minutes: 3000 and 5000 give "50–83 min".
        var details = new List<string> { "Plant: " + result.Name, $"Grows in {plant.m_growTime / 60f:0}–{plant.m_growTimeMax / 60f:0} min" };
        foreach (var grown in plant.m_grownPrefabs
                     .Where(g => g)
                     .Select(g => g.GetComponent<Pickable>()).Where(p => p))
        {
            if (grown.m_itemPrefab)
            {
                var crop = Find(grown.m_itemPrefab.name);
                // Each crop appears once, with an amount of at least 1.
                if (crop is not null && harvest.All(c => c.Entry != crop)) harvest.Add(new ItemStack(crop, Mathf.Max(1, grown.m_amount)));
            }
            foreach (var extra in grown.m_extraDrops.m_drops.Where(d => d.m_item && Find(d.m_item.name) is not null))
                if (harvest.All(c => c.Entry.Key != extra.m_item.name)) harvest.Add(new ItemStack(Find(extra.m_item.name), Mathf.Max(1, extra.m_stackMax)));
        }
        // A plant with no cost or no known harvest gets a Build card but no Growing card.
        if (harvest.Count > 0 && cost.Count > 0)
            cards.Add(new RecipeCard("Growing", "Growing", false, null, 0, cost, harvest, details) { Kind = CardKind.Grow });
    }

    private void AddCraftingRecipes(Recipe recipe)
    {
        var result = Find(recipe.m_item.name);
        if (result is null) return;
        // With maxQuality 4, a normal recipe yields four cards: crafting at quality 1 and upgrades
        // to 2, 3 and 4.
        var maxQuality = Mathf.Max(1, recipe.m_item.m_itemData.m_shared.m_maxQuality);
        // Upgrade-only recipes start at quality 2.
        for (var quality = recipe.m_noCraftOnlyUpgrade ? 2 : 1; quality <= maxQuality; quality++)
        {
            var inputs = new List<ItemStack>();
            // Each upgrade consumes the item itself at the previous level, alongside the materials
            // for that quality.
            if (quality > 1) inputs.Add(new ItemStack(result, 1));
            inputs.AddRange(recipe.m_resources
                .Where(r => r.m_resItem && r.GetAmount(quality) > 0)
                .Select(r => new ItemStack(Find(r.m_resItem.name), r.GetAmount(quality))).Where(s => s.Entry is not null));
            var notes = new List<string>();
            if (quality > 1) notes.Add($"Input item must be level {quality - 1}");
            if (recipe.m_requireOnlyOneIngredient) notes.Add("Any one ingredient");
            var station = recipe.GetRequiredStation(quality);
            var kind = quality == 1 ? "Crafting" : $"Upgrade to level {quality}";
            // StationEntry runs twice, but the second call finds the entry the first one created;
            // only quality 1 outputs the recipe's m_amount.
            cards.Add(new RecipeCard(kind, StationEntry(station)?.Name ?? "Hand crafting", quality > 1, StationEntry(station),
                station ? recipe.GetRequiredStationLevel(quality) : 0, inputs,
                new List<ItemStack> { new(result, quality == 1 ? recipe.m_amount : 1) }, notes)
            { Kind = CardKind.Craft, Recipe = recipe, Quality = quality, OnlyOneIngredient = recipe.m_requireOnlyOneIngredient });
        }
    }

    private bool AddConversions(GameObject prefab)
    {
        var smelter = prefab.GetComponent<Smelter>();
        var fermenter = prefab.GetComponent<Fermenter>();
        var cooking = prefab.GetComponent<CookingStation>();
        // Prefabs that are not processors count as handled.
        if (!smelter && !fermenter && !cooking) return true;
        var station = Find(prefab.name);
        if (station is null)
        {
            // Processing prefabs that no piece table builds are skipped.
            if (DataConfig.LogFilter?.Value == true) DataConfig.Log.LogInfo($"Processing {prefab.name} skipped: not in any piece table");
            return false;
        }

        if (smelter)
        {
            // The fuel note names the item and how many are burned per product.
            var fuel = smelter.m_fuelItem ? $"Fuel: {smelter.m_fuelPerProduct}× {Find(smelter.m_fuelItem.name)?.Name}" : null;
            foreach (var c in smelter.m_conversion)
                AddConversion(station, c.m_from, 1, c.m_to, 1, fuel, $"{smelter.m_secPerProduct:0} s each");
        }
        if (fermenter)
        {
            foreach (var c in fermenter.m_conversion)
                AddConversion(station, c.m_from, 1, c.m_to, c.m_producedItems, null, $"{fermenter.m_fermentationDuration / 60f:0} min");
        }
        if (cooking)
        {
            var fuel = cooking.m_useFuel && cooking.m_fuelItem ? "Fuel: " + Find(cooking.m_fuelItem.name)?.Name : null;
            foreach (var c in cooking.m_conversion)
                AddConversion(station, c.m_from, 1, c.m_to, 1, fuel, $"{c.m_cookTime:0} s");
        }
        return true;
    }

    private void AddConversion(Entry station, ItemDrop from, int fromAmount, ItemDrop to, int toAmount,
        string fuel, string time)
    {
        var input = from ? Find(from.name) : null;
        var output = to ? Find(to.name) : null;
        // Conversions whose input or output has no entry are skipped.
        if (input is null || output is null) return;
        var notes = new List<string> { time };
        if (fuel is not null) notes.Add(fuel);
        cards.Add(new RecipeCard("Processing", station.Name, false, station, 0,
            new List<ItemStack> { new(input, fromAmount) },
            new List<ItemStack> { new(output, toAmount) }, notes) { Kind = CardKind.Conversion });
    }

    /// <summary>Stations that no piece table builds are removed with their cards; so are duplicate items sharing a name and, when configured, entries with no source and no use.</summary>
    private void RemoveUnobtainable()
    {
        var removed = new HashSet<Entry>();
        // A station entry whose name never appeared in a piece table is removed.
        foreach (var station in stationNames.Keys.Where(s => !buildable.Contains(s.Key)))
        {
            removed.Add(station);
            filter.Hide(station.Key, station.Name, "station not in any piece table");
        }
        // These cards go first so they cannot keep their inputs or outputs counted as produced or
        // used below.
        cards.RemoveAll(c => removed.Contains(c.Station));
        // Upgrade outputs do not count as produced, because an upgrade needs the item already.
        var produced = new HashSet<Entry>(cards.Where(c => !c.IsUpgrade).SelectMany(c => c.Outputs).Select(o => o.Entry));
        var consumed = new HashSet<Entry>(cards.SelectMany(c => c.Inputs.Select(i => i.Entry).Append(c.Station)).Where(e => e is not null));
        // Anything shown on any remaining card, as input, station or output.
        var used = new HashSet<Entry>(consumed.Concat(cards.SelectMany(c => c.Outputs.Select(o => o.Entry))));

        // Items sharing a name: the ones that cards produce or consume are kept, else the ones that any card shows.
        var overrides = Progression.Overrides();
        foreach (var group in entries.Values
                     .Where(e => e.Drop && !removed.Contains(e)).GroupBy(e => e.Drop.m_itemData.m_shared.m_name))
        {
            // Only item entries are grouped; names held by a single entry are left alone.
            if (group.Count() <= 1) continue;
            var keep = group.Where(e => produced.Contains(e) || consumed.Contains(e)).ToList();
            if (keep.Count == 0) keep = group.Where(used.Contains).ToList();
            // When no item of the group appears on any card, all of them are kept.
            if (keep.Count == 0) continue;
            foreach (var e in group.Except(keep)) { removed.Add(e); filter.Hide(e.Key, e.Name, "duplicate"); }
        }
        // Entries no card shows, except overridden ones and tools with a piece table.
        if (DataConfig.HideUnobtainable?.Value ?? true)
            foreach (var e in entries.Values.Where(e =>
                         !removed.Contains(e) && !used.Contains(e) && !overrides.ContainsKey(e.Key) &&
                         (!e.Drop || !e.Drop.m_itemData.m_shared.m_buildPieces)))
            {
                removed.Add(e);
                filter.Hide(e.Key, e.Name, "no source or use");
            }
        if (removed.Count == 0) return;
        foreach (var entry in removed) entries.Remove(entry.Key);
        // A Source card that loses every output is no longer a route.
        foreach (var card in cards.Where(c => c.Kind == CardKind.Source))
            card.Outputs.RemoveAll(o => removed.Contains(o.Entry));
        // Every other card touching a removed entry is dropped as a whole.
        cards.RemoveAll(card => card.Outputs.Count == 0
                                || card.Outputs.Any(o => removed.Contains(o.Entry))
                                || card.Inputs.Any(i => removed.Contains(i.Entry))
                                || removed.Contains(card.Station));
    }

    private void AssignTags()
    {
        foreach (var entry in entries.Values)
        {
            // Items and pieces are tagged by different rules; a piece entry is told whether it is
            // a plant.
            if (entry.Drop) Tags.OfItem(entry, entry.Drop.m_itemData.m_shared, entry.IsFeast);
            else Tags.OfPiece(entry, entry.Piece, seeds.Contains(entry.Key));
            if (entry.Drop && seeds.Contains(entry.Key)) entry.Tags.Add("seeds");
            // Station level: the lowest at which the entry is built or crafted; conversions do not count.
            var crafted = Cards(entry, View.Recipes).Where(c => c.Kind is CardKind.Build or CardKind.Craft).ToList();
            // Hand crafting counts as level 0 and stationed recipes as at least 1, so an entry
            // craftable both at a level-2 workbench and by hand gets 0.
            entry.StationLevel = crafted.Count == 0 ? 0
                : crafted.Min(c => c.Station is null ? 0 : Mathf.Max(1, c.StationLevel));
            // Each station among the entry's recipes becomes a tag.
            foreach (var station in Cards(entry, View.Recipes).Select(c => c.Station).Where(s => s is not null).Distinct())
            {
                var tag = Tags.StationTag(station);
                entry.Tags.Add(tag);
                // Every entry made at the same station rewrites this description with that
                // station's name.
                tagDescriptions[tag] = "Crafted at: " + station.Name;
            }
            // An armour-set tag is described by the first entry found with it; later entries do
            // not overwrite it.
            foreach (var tag in entry.Tags.Where(t => t.StartsWith("set:"))) if (!tagDescriptions.ContainsKey(tag)) tagDescriptions[tag] = "Armor set: " + entry.Name;
        }
    }

    /// <summary>Cards that upgrade an existing item are kept apart so the plan can show them as a branch off the item, not as an alternative way to obtain it.</summary>
    private void Register(RecipeCard card)
    {
        var involved = card.Inputs.Select(s => s.Entry).Append(card.Station).Where(e => e is not null);
        // Upgrades never enter producing, sources or uses.
        if (card.IsUpgrade)
        {
            // An upgrade is listed under every entry it involves.
            foreach (var item in involved.Concat(card.Outputs.Select(s => s.Entry)).Distinct())
                ListFor(upgrades, item).Add(card);
            return;
        }
        // Distinct keeps a card from being listed twice for an entry that appears in more than one
        // output.
        foreach (var item in card.Outputs.Select(o => o.Entry).Distinct())
            ListFor(card.Kind == CardKind.Source ? sources : producing, item).Add(card);
        // Stations are included, so Cards(station, Uses) lists everything made at it.
        foreach (var item in involved.Distinct()) ListFor(uses, item).Add(card);
    }

    /// <summary>
    /// Creates a list on first use of a key, so every list in the maps holds at least one card.
    /// </summary>
    private static List<RecipeCard> ListFor(Dictionary<string, List<RecipeCard>> map, Entry entry) =>
        map.TryGetValue(entry.Key, out var list) ? list : map[entry.Key] = new List<RecipeCard>();
}
