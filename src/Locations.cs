/*
 * Builds, once per world, two maps from prefab names to sets of progression ranks: places (every
 * networked object found inside a location or dungeon room) and creatures (characters and anything
 * spawned or summoned there). EnsureStarted first tries a cache file whose first line must match a
 * hash of the game version, loaded plugins and location layout. On a miss it starts the Scan
 * coroutine on a host MonoBehaviour, which loads location prefabs in batches through Load and
 * inspects them with ScanPrefab and Mark. It then scans dungeon rooms whose themes match the
 * generators found in those locations. Publish swaps in finished maps, sets Done and bumps
 * Version, and SaveCache then writes them out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using SoftReferenceableAssets;
using UnityEngine;

namespace RecipeBrowser;

internal static class Locations {
  /// <summary>
  /// Number of prefabs whose asynchronous loads are started together before Load waits on them as a
  /// group.
  /// </summary>
  private const int Batch = 8;
  /// <summary>
  /// Seconds of real time a batch may spend loading; prefabs still loading after that are not
  /// scanned but are still released.
  /// </summary>
  private const float LoadTimeout = 30f;

  private static Dictionary<string, SortedSet<int>> places = new();
  private static Dictionary<string, SortedSet<int>> creatures = new();
  /// <summary>
  /// The ZoneSystem the current data belongs to; a different instance means a new world, and Load
  /// and Scan check it to stop stale work.
  /// </summary>
  private static ZoneSystem scannedFor;

  /// <summary>
  /// Incremented on every Publish so readers can tell when the maps were replaced.
  /// </summary>
  public static int Version { get; private set; }
  public static bool Done { get; private set; }

  public static IReadOnlyDictionary<string, SortedSet<int>> Places => places;
  public static IReadOnlyDictionary<string, SortedSet<int>> Creatures => creatures;

  /// <summary>
  /// Returns at once while the same zone is loaded, including during a running scan, so repeated
  /// calls are cheap. The maps are cleared and Done reset before the cache attempt, so a cache hit
  /// publishes synchronously and a miss leaves them empty until Scan finishes.
  /// </summary>
  public static void EnsureStarted(MonoBehaviour host) {
    ZoneSystem zone = ZoneSystem.instance;
    if (!zone || scannedFor == zone) return;

    scannedFor = zone;
    places = new();
    creatures = new();
    Done = false;

    string key = CacheKey(zone);
    if (LoadCache(key)) return;

    host.StartCoroutine(Scan(zone, key));
  }

  private static string CachePath =>
      Path.Combine(Paths.CachePath, "DraraRix.RecipeBrowser.locations.txt");

  /// <summary>
  /// Sorting plugins and locations ordinally keeps the key independent of enumeration order; any
  /// change to game version, plugins or enabled locations yields a different SHA-1 hex string and
  /// forces a rescan.
  /// </summary>
  private static string CacheKey(ZoneSystem zone) {
    IEnumerable<string> mods = Chainloader.PluginInfos.Values
        .Select(p => $"{p.Metadata.GUID}@{p.Metadata.Version}")
        .OrderBy(p => p, StringComparer.Ordinal);
    IEnumerable<string> layout = zone.m_locations
        .Where(l => l is { m_enable: true } && l.m_prefab.IsValid)
        .Select(l => $"{l.m_prefab.Name}:{(int)l.m_biome}")
        .OrderBy(l => l, StringComparer.Ordinal);
    string input = $"{(global::Version.GetVersionString(false))}|{string.Join(",", mods)}|{string.Join(",", layout)}";
    using var sha = SHA1.Create();
    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(input))).Replace("-", "");
  }

  private static bool LoadCache(string key) {
    try {
      if (!File.Exists(CachePath)) return false;
      string[] lines = File.ReadAllLines(CachePath);
      // A missing, empty or differently keyed file counts as a miss rather than an error.
      if (lines.Length == 0 || lines[0] != "key\t" + key) return false;

      Dictionary<string, SortedSet<int>> newPlaces = new();
      Dictionary<string, SortedSet<int>> newCreatures = new();

      // Each line is a tag, a name and comma-separated ranks, for example "C\tTroll\t2,3" adds
      // Troll with {2, 3}; lines with the wrong field count or an unknown tag are skipped, while a
      // bad number or duplicate name throws and falls to the rescan below.
      foreach (string line in lines.Skip(1)) {
        string[] parts = line.Split('\t');
        if (parts.Length != 3) continue;
        Dictionary<string, SortedSet<int>> target =
            parts[0] == "P" ? newPlaces : parts[0] == "C" ? newCreatures : null;
        if (target == null) continue;
        target.Add(parts[1], new SortedSet<int>(parts[2].Split(',').Select(int.Parse)));
      }

      // Parsing finishes before anything is published, so a partly read file never replaces the
      // maps.
      Publish(newPlaces, newCreatures);
      DataConfig.Log.LogInfo($"Locations: loaded from cache, {places.Count} prefabs, {creatures.Count} creatures.");
      return true;
    } catch (Exception e) {
      DataConfig.Log.LogWarning("Location cache unreadable, rescanning: " + e.Message);
      return false;
    }
  }

  /// <summary>
  /// Writes the published maps, so it is only useful after Publish; a write failure is just logged.
  /// </summary>
  private static void SaveCache(string key) {
    try {
      List<string> lines = new() { "key\t" + key };
      lines.AddRange(places.Select(p => "P\t" + p.Key + "\t" + string.Join(",", p.Value)));
      lines.AddRange(creatures.Select(c => "C\t" + c.Key + "\t" + string.Join(",", c.Value)));
      Directory.CreateDirectory(Path.GetDirectoryName(CachePath));
      File.WriteAllLines(CachePath, lines);
    } catch (Exception e) {
      DataConfig.Log.LogWarning("Location cache not saved: " + e.Message);
    }
  }

  private static void Publish(
      Dictionary<string, SortedSet<int>> newPlaces,
      Dictionary<string, SortedSet<int>> newCreatures) {
    places = newPlaces;
    creatures = newCreatures;
    Done = true;
    Version++;
  }

  private static IEnumerator Load(
      List<(SoftReference<GameObject> prefab, List<int> ranks)> list,
      Action<GameObject, List<int>> scan) {
    // Walks the list in slices of Batch: 20 prefabs become slices 0–7, 8–15 and 16–19; the loop
    // ends early once scannedFor no longer refers to a live ZoneSystem.
    for (int i = 0; i < list.Count && scannedFor; i += Batch) {
      List<(SoftReference<GameObject> prefab, List<int> ranks)> batch = list.Skip(i).Take(Batch).ToList();
      foreach (var (prefab, _) in batch) prefab.LoadAsync();

      float deadline = Time.realtimeSinceStartup + LoadTimeout;
      while (batch.Any(b => b.prefab.IsLoading) && Time.realtimeSinceStartup < deadline) yield return null;

      foreach (var (prefab, ranks) in batch) {
        try {
          // Each prefab is scanned in its own try so one failing prefab is skipped without
          // aborting the batch, and finally releases it whether or not it loaded.
          if (prefab.IsLoaded && prefab.Asset is GameObject go) scan(go, ranks);
        } catch (Exception e) {
          DataConfig.Log.LogWarning($"Location {prefab.Name} skipped: {e.Message}");
        } finally {
          prefab.Release();
        }
      }
    }
  }

  /// <summary>
  /// Inactive children are included. Every ZNetView counts as a place, and those carrying a
  /// Character also count as creatures, as do spawner, spawn area and offering bowl boss prefabs.
  /// </summary>
  private static void ScanPrefab(GameObject go, List<int> ranks,
      Dictionary<string, SortedSet<int>> places, Dictionary<string, SortedSet<int>> creatures) {
    foreach (ZNetView view in go.GetComponentsInChildren<ZNetView>(true)) {
      Mark(places, PrefabName(view.gameObject.name), ranks);
      if (view.GetComponent<Character>()) Mark(creatures, PrefabName(view.gameObject.name), ranks);
    }

    foreach (CreatureSpawner cs in go.GetComponentsInChildren<CreatureSpawner>(true)
        .Where(s => s.m_creaturePrefab)) {
      Mark(creatures, cs.m_creaturePrefab.name, ranks);
    }

    foreach (SpawnArea spawn in go.GetComponentsInChildren<SpawnArea>(true)) {
      foreach (SpawnArea.SpawnData entry in spawn.m_prefabs.Where(p => p.m_prefab)) {
        Mark(creatures, entry.m_prefab.name, ranks);
      }
    }

    foreach (OfferingBowl bowl in go.GetComponentsInChildren<OfferingBowl>(true)
        .Where(b => b.m_bossPrefab)) {
      Mark(creatures, bowl.m_bossPrefab.name, ranks);
    }
  }

  /// <summary>
  /// Ranks accumulate, so a name found in locations of several biomes ends up with all their ranks.
  /// </summary>
  private static void Mark(Dictionary<string, SortedSet<int>> map, string name, List<int> ranks) {
    if (string.IsNullOrEmpty(name)) return;
    if (!map.TryGetValue(name, out SortedSet<int> set)) map[name] = set = new SortedSet<int>();
    set.UnionWith(ranks);
  }

  /// <summary>
  /// Strips Unity's instance suffix: "Skeleton (1)" becomes "Skeleton"; a name starting with " ("
  /// is kept whole because paren must be positive.
  /// </summary>
  private static string PrefabName(string name) {
    int paren = name.IndexOf(" (", StringComparison.Ordinal);
    return paren > 0 ? name.Substring(0, paren) : name;
  }

  /// <summary>
  /// Locations must be scanned before rooms because the room pass derives its ranks from the
  /// dungeon themes collected in the first pass.
  /// </summary>
  private static IEnumerator Scan(ZoneSystem zone, string key) {
    Stopwatch watch = Stopwatch.StartNew();
    Dictionary<string, SortedSet<int>> foundPlaces = new();
    Dictionary<string, SortedSet<int>> foundCreatures = new();
    List<(Room.Theme theme, List<int> ranks)> dungeons = new();

    Action<GameObject, List<int>> scan =
        (go, ranks) => ScanPrefab(go, ranks, foundPlaces, foundCreatures);

    Action<GameObject, List<int>> scanLocation =
        (go, ranks) => {
          ScanPrefab(go, ranks, foundPlaces, foundCreatures);
          foreach (DungeonGenerator gen in go.GetComponentsInChildren<DungeonGenerator>(true)) {
            dungeons.Add((gen.m_themes, ranks));
          }
        };

    // Locations whose biome yields no ranks are dropped before loading, so every work item carries
    // at least one rank.
    List<(SoftReference<GameObject> prefab, List<int> ranks)> zoneWork = zone.m_locations
        .Where(l => l is { m_enable: true } && l.m_prefab.IsValid)
        .Select(l => (prefab: l.m_prefab, ranks: Progression.RanksOf(l.m_biome).ToList()))
        .Where(l => l.ranks.Count > 0)
        .ToList();

    // Stepping the nested enumerator by hand forwards its yields through this coroutine.
    IEnumerator loading = Load(zoneWork, scanLocation);
    while (loading.MoveNext()) yield return loading.Current;

    int roomCount = 0;
    if (DungeonDB.instance && dungeons.Count > 0) {
      // A room's ranks are the union of ranks from every generator whose theme flags share a bit
      // with the room's theme, for example generators ranked [1] and [2] both matching give [1,
      // 2].
      List<(SoftReference<GameObject> prefab, List<int> ranks)> rooms = DungeonDB.GetRooms()
          .Where(r => r is { m_enabled: true } && r.m_prefab.IsValid)
          .Select(r => (prefab: r.m_prefab, ranks: dungeons
              .Where(d => (d.theme & r.m_theme) != 0)
              .SelectMany(d => d.ranks)
              .Distinct()
              .ToList()))
          .Where(r => r.ranks.Count > 0)
          .ToList();

      roomCount = rooms.Count;
      loading = Load(rooms, scan);
      while (loading.MoveNext()) yield return loading.Current;
    }

    // If the world was left or another world started while this coroutine ran, the results are
    // dropped so they cannot be published or cached unfinished, nor overwrite that world's data.
    if (!zone || scannedFor != zone) yield break;

    // Published before saving because SaveCache reads the published maps.
    Publish(foundPlaces, foundCreatures);
    SaveCache(key);

    // Diagnostic summary of the dungeon themes seen and how many rooms exist per theme.
    DataConfig.Log.LogInfo($"Locations: dungeon themes {string.Join(", ", dungeons.Select(d => d.theme.ToString()).Distinct())}; " +
      $"all rooms {DungeonDB.GetRooms()?.Count ?? 0}, room themes " +
      $"{string.Join(", ", (DungeonDB.GetRooms() ?? new List<DungeonDB.RoomData>()).Where(r => r != null).GroupBy(r => r.m_theme).Select(g => $"{g.Key} {g.Count()}"))}");

    DataConfig.Log.LogInfo(
        $"Locations: {zoneWork.Count} locations, {roomCount} dungeon rooms, " +
        $"{places.Count} prefabs, {creatures.Count} creatures, {watch.ElapsedMilliseconds} ms (cached for next start).");
  }
}
