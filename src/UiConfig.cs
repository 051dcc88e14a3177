using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace RecipeBrowser;

/// <summary>
/// The browser's display settings, and the panel positions it keeps between sessions.
/// </summary>
internal static class UiConfig
{
  public static ConfigEntry<bool> ResetLayout { get; private set; }
  public static ConfigEntry<bool> BiomeSeparators { get; private set; }
  public static ConfigEntry<SortMode> Sort { get; private set; }
  public static ConfigEntry<bool> ResultsCollapsed { get; private set; }
  public static ConfigEntry<bool> BookmarksCollapsed { get; private set; }
  public static ConfigEntry<string> ResultsRect { get; private set; }
  public static ConfigEntry<string> BookmarksRect { get; private set; }
  public static ConfigEntry<string> WindowRect { get; private set; }

  public static void Bind(ConfigFile config)
  {
    ResetLayout = config.Bind("Display", "Reset layout", false,
      "Puts every panel back in its default place and size, then turns itself off.");
    BiomeSeparators = config.Bind("Display", "Biome separators", true,
      "Shows a heading for each biome when the results are sorted by progression.");
    Sort = config.Bind("Display", "Sort", SortMode.Progression, "Order of the results.");
    ResultsCollapsed = config.Bind("Layout", "Results collapsed", false);
    BookmarksCollapsed = config.Bind("Layout", "Bookmarks collapsed", false);
    ResultsRect = config.Bind("Layout", "Results rect", "", "Saved position and size of the results panel.");
    BookmarksRect = config.Bind("Layout", "Bookmarks rect", "", "Saved position and size of the bookmarks panel.");
    WindowRect = config.Bind("Layout", "Window rect", "", "Saved position and size of the recipe window.");
  }

  /// <summary>Stores the rect as fractions of the area, so a canvas of another size puts the panel
  /// in the same place.</summary>
  public static void Save(ConfigEntry<string> entry, Rect rect, Rect area)
  {
    float[] parts = { (rect.xMin - area.xMin) / area.width, (rect.yMin - area.yMin) / area.height,
      rect.width / area.width, rect.height / area.height };
    entry.Value = string.Join(";", parts.Select(p => p.ToString("R", CultureInfo.InvariantCulture)));
  }

  /// <summary>The saved rect in this area; the fallback when nothing is saved or it doesn't parse.</summary>
  public static Rect Load(ConfigEntry<string> entry, Rect area, Rect fallback)
  {
    string[] text = (entry?.Value ?? "").Split(';');
    float[] parts = new float[4];
    if (text.Length != 4 || !Enumerable.Range(0, 4).All(i =>
          float.TryParse(text[i], NumberStyles.Float, CultureInfo.InvariantCulture, out parts[i])))
      return fallback;
    return new Rect(area.xMin + parts[0] * area.width, area.yMin + parts[1] * area.height,
      parts[2] * area.width, parts[3] * area.height);
  }

  /// <summary>Forgets the saved rects and turns Reset layout off again.</summary>
  public static void ClearLayout()
  {
    ResultsRect.Value = BookmarksRect.Value = WindowRect.Value = "";
    ResetLayout.Value = false;
  }
}
