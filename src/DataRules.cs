/*
 * Holds the data-side config entries and turns them into filtering rules. Bind registers the
 * entries, and the ones wrapped by Rebuilds increment Version on any change so the data layer can
 * tell its cache is stale. Filter snapshots the ignore list when constructed; RejectItem and
 * RejectPiece return a reason to drop a prefab, or null to keep it. Hide tallies those reasons
 * under grouped keys for Summary, and DisplayName falls back from the localized token to a
 * spaced-out prefab name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace RecipeBrowser;

/// <summary>Whether nearby chests count as held: Auto only with a craft-from-containers mod.</summary>
internal enum ContainerMode { Auto, Always, Never }

/// <summary>
/// Filtering rules for the catalog, plus everything else that only the data layer
/// needs from the config.
/// </summary>
internal static class DataConfig
{
  public static ManualLogSource Log { get; } = BepInEx.Logging.Logger.CreateLogSource("RecipeBrowser.Data");

  /// <summary>
  /// These stay null until Bind runs, which is why Ignored and Hide read them through
  /// null-conditional access.
  /// </summary>
  public static ConfigEntry<bool> HideUnobtainable { get; private set; }
  public static ConfigEntry<string> IgnoreList { get; private set; }
  public static ConfigEntry<bool> LogFilter { get; private set; }

  public static ConfigEntry<string> BiomeOverrides { get; private set; }
  public static ConfigEntry<ContainerMode> Containers { get; private set; }
  public static ConfigEntry<float> ContainerRange { get; private set; }
  public static ConfigEntry<bool> ScanLocations { get; private set; }

  /// <summary>Bumped whenever a filtering or biome setting changes, which makes
  /// the data layer throw away its cache.</summary>
  public static int Version { get; private set; }

  public static void Bind(ConfigFile config)
  {
    HideUnobtainable = Rebuilds(config.Bind("Catalog", "Hide unobtainable", true,
      "Hides items with no source and no use (no recipe, processing, drop, pickup, trader or ingredient use)."));
    IgnoreList = Rebuilds(config.Bind("Catalog", "Ignore list", "",
      "Prefabs that are never shown. Comma separated: exact name, '*suffix' or 'prefix*' (e.g. 'SwordCheat, *_nochest, NPC_*')."));
    // Log filter, Scan locations and both Counts entries are not wrapped in Rebuilds, so changing
    // them leaves Version alone.
    LogFilter = config.Bind("Catalog", "Log filter", false,
      "Logs every hidden entry and the reason (debugging).");

    BiomeOverrides = Rebuilds(config.Bind("Biomes", "Biome overrides", "",
      "Manual biome for entries, takes precedence over the computed one. Format 'Prefab=biome', comma separated, biome as a tag (meadows, blackforest, swamp, ocean, mountains, plains, mistlands, ashlands, deepnorth)."));
    ScanLocations = config.Bind("Biomes", "Scan locations", true,
      "After entering a world, gradually loads location and dungeon prefabs (chests, altars, creatures) for more accurate biomes and Sources. Turn off if it makes the game stutter after entering a world.");

    Containers = config.Bind("Counts", "Nearby chests", ContainerMode.Auto,
      "Include nearby chests in the \"have\" counts. Auto = only when CraftFromContainers or a similar mod is running, Always = always, Never = inventory only.");
    ContainerRange = config.Bind("Counts", "Chest range", 20f,
      new ConfigDescription("Chest range in meters.", new AcceptableValueRange<float>(2f, 100f)));
  }

  /// <summary>
  /// Returns the same entry so it can wrap config.Bind inline.
  /// </summary>
  private static ConfigEntry<T> Rebuilds<T>(ConfigEntry<T> entry)
  {
    entry.SettingChanged += (_, _) => Version++;
    return entry;
  }

  /// <summary>Returns a predicate built from the ignore list.</summary>
  public static Func<string, bool> Ignored()
  {
    // Splits on commas or semicolons, trims and drops empties; 'SwordCheat, *_nochest, NPC_*'
    // gives exact SwordCheat, suffix _nochest and prefix NPC_, all matched ignoring case. The
    // predicate keeps this parse, so later edits need a new call.
    List<string> patterns = (IgnoreList?.Value ?? "").Split(new[] { ',', ';' }).Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
    HashSet<string> exact = new(patterns.Where(p => !p.Contains('*')), StringComparer.OrdinalIgnoreCase);
    List<string> suffixes = patterns.Where(p => p.StartsWith("*")).Select(p => p.Substring(1)).ToList();
    // A pattern starting with '*' counts only as a suffix, even if it also ends with '*'; a lone
    // '*' becomes an empty suffix, which every name ends with.
    List<string> prefixes = patterns.Where(p => p.EndsWith("*") && !p.StartsWith("*")).Select(p => p.Substring(0, p.Length - 1)).ToList();
    return name => exact.Contains(name) ||
                    suffixes.Any(s => name.EndsWith(s, StringComparison.OrdinalIgnoreCase)) ||
                    prefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));
  }
}

/// <summary>
/// Decides which prefabs belong in the catalog and keeps track of why nothing else
/// ended up there.
/// </summary>
internal sealed class Filter
{
  /// <summary>
  /// Read once, so a Filter reflects the ignore list as it was when the Filter was created.
  /// </summary>
  private readonly Func<string, bool> ignored = DataConfig.Ignored();
  private readonly Dictionary<string, int> counts = new();

  // "Cheat" or "Test" not followed by a lowercase letter, so SwordCheat and TestArrow
  // match, but Contest does not.
  private static readonly Regex CheatOrTest = new(@"(Cheat|Test)(?![a-z])");

  /// <summary>
  /// Checks run in order and the first reason wins: item type, name rules, DLC, then the
  /// translation and unreleased checks, which apply only to vanilla items.
  /// </summary>
  public string RejectItem(string prefab, ItemDrop.ItemData.SharedData shared, bool vanilla)
  {
    if (shared.m_itemType is ItemDrop.ItemData.ItemType.Customization or ItemDrop.ItemData.ItemType.Attach_Atgeir)
      return "type " + shared.m_itemType;
    return RejectName(prefab)
        ?? Dlc(shared.m_dlc)
        ?? (vanilla && Missing(shared.m_name) ? "missing translation " + shared.m_name : null)
        ?? (vanilla && Unreleased(prefab) ? "unreleased or unused vanilla" : null);
  }

  private static readonly HashSet<string> UnreleasedNames = new()
  {
    "OrbFrostFire", "OrbThunderBlood", "HelmetCrownofValheim", "CrownJewel", "FrozenKingDrop", "Shovel",
    "StaffOrbofAhri", "StaffOrbofAhriUncooked", "StaffThunderBlood", "StaffThunderbloodUncooked",
    "KnifeVoid", "TrophyBlob_Frost", "TrophyForestTroll", "TrophyDraugrFem",
  };

  private static bool Unreleased(string prefab)
    => UnreleasedNames.Contains(prefab) || prefab.EndsWith("_FrostFire") || prefab.EndsWith("_BloodLightning");

  /// <summary>
  /// A piece must have a resource with an item and a positive amount, or a Plant component, before
  /// the name, DLC and vanilla translation checks run.
  /// </summary>
  public string RejectPiece(Piece piece, bool vanilla)
  {
    // Feasts are treated as food, and repair and remove tools are not things to build.
    if (piece.m_repairPiece || piece.m_removePiece) return "repair/remove tool";
    if (piece.GetComponent<Feast>()) return "feast (treated as food)";
    // Plants are kept even without resources.
    bool grown = piece.m_resources.Any(r => r.m_resItem && r.m_amount > 0) || piece.GetComponent<Plant>();
    return grown
      ? RejectName(piece.name) ?? Dlc(piece.m_dlc) ?? (vanilla && Missing(piece.m_name) ? "missing translation " + piece.m_name : null)
      : "no resources";
  }

  private string RejectName(string name)
  {
    // The SP_/FW_ check is case-sensitive, the suffix checks ignore case, and the ignore list is
    // consulted last.
    if (name.StartsWith("SP_") || name.StartsWith("FW_")) return "prefab SP_/FW_";
    string lower = name.ToLowerInvariant();
    if (lower.EndsWith("_attach") || lower.EndsWith("_nochest") || lower.EndsWith("_ragdoll")) return "technical variant";
    if (CheatOrTest.IsMatch(name) || lower.Contains("_test")) return "cheat/test";
    return ignored(name) ? "ignore list" : null;
  }

  /// <summary>
  /// Hides only when a DLC is named, the DLC manager exists and reports it not installed; with no
  /// manager instance nothing is hidden for DLC.
  /// </summary>
  private static string Dlc(string dlc)
    => !string.IsNullOrEmpty(dlc) && DLCMan.instance && !DLCMan.instance.IsDLCInstalled(dlc) ? "DLC " + dlc : null;

  /// <summary>A token that does not resolve (missing translation). Used for items, pieces and crafting stations.</summary>
  public static bool Missing(string token)
    => !string.IsNullOrEmpty(token) && token[0] == '$' && Localization.instance.Localize(token) == "[" + token.Substring(1) + "]";

  public static string DisplayName(string token, string prefab)
    => !string.IsNullOrEmpty(token) && !Missing(token) ? Localization.instance.Localize(token) : CleanName(prefab);

  /// <summary>
  /// Underscores become spaces, a space goes between a lowercase letter and a following capital or
  /// digit, then spaces collapse: TrophyBlob_Frost gives 'Trophy Blob Frost', while NPC_Guard gives
  /// 'NPC Guard'.
  /// </summary>
  public static string CleanName(string prefab)
    => Regex.Replace(Regex.Replace(prefab.Replace('_', ' '), "(?<=[a-z])(?=[A-Z0-9])", " "), @"\s+", " ").Trim();

  public void Hide(string prefab, string name, string reason)
  {
    // Reasons carrying a name, like 'missing translation $x' or 'DLC y', share one key each;
    // others, including 'type ...', keep their own.
    string key = reason.IndexOf(' ') > 0 && reason.StartsWith("missing") ? "missing translation" : reason.StartsWith("DLC") ? "DLC" : reason;
    counts[key] = counts.TryGetValue(key, out int n) ? n + 1 : 1;
    if (DataConfig.LogFilter?.Value ?? false) DataConfig.Log.LogInfo("Hidden " + prefab + " (" + name + "): " + reason);
  }

  /// <summary>
  /// 'reason count' pairs, most frequent first; empty when nothing was hidden.
  /// </summary>
  public string Summary()
    => string.Join(", ", counts.OrderByDescending(c => c.Value).Select(c => $"{c.Key} {c.Value}"));
}
