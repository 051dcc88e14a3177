using System;
using System.Collections.Generic;
using UnityEngine;

namespace RecipeBrowser;

/// One entry in the browser: an item or a building piece. `Kind` is which one it is,
/// `ItemName` is the name of the item, if it has one.
internal sealed class Entry
{
    public Entry(string key, string name, Sprite icon, string mod, string itemName, Func<string> details)
    {
        this.details = details;
        Key = key;
        Name = name;
        Icon = icon;
        Mod = mod;
        ItemName = itemName;
        Tags = new HashSet<string>();
        // Every entry starts with no tags and "misc" as its main tag.
        MainTag = "misc";

        // A null name or mod becomes an empty string here, while Name and Mod themselves keep the
        // null.
        CompactName = (name ?? "").Replace(" ", "");
        CompactMod = (mod ?? "").Replace(" ", "");
    }

    /// What the tooltip says. Includes the details.
    public string Tooltip => tooltip ??= $"{details()}\n\n<color=#bbbbbb>{Kind} · {Key} · {Mod} · {Progression.Name(Biome)}</color>";

    /// Identifies the entry. Is also what bookmarks store.
    public string Key { get; }
    public string Name { get; }
    public Sprite Icon { get; }
    /// Who registered it.
    public string Mod { get; }
    /// The name of the item it is, if it is an item. Everything that isn't a building is an item.
    public string ItemName { get; }
    /// <summary>
    /// A null ItemName is the only thing that makes an entry a piece.
    /// </summary>
    public string Kind => ItemName != null ? "item" : "piece";

    public HashSet<string> Tags { get; }
    /// The earliest biome you can use it.
    public int? Biome { get; set; }
    public string Subcategory { get; set; }
    /// The minimum level of the station that crafts it.
    public int StationLevel { get; set; }
    /// The one main tag it has. `Tags` has them all.
    public string MainTag { get; set; }
    /// How much it heals, how much stamina and how much time it gives when you eat it.
    public (float health, float stamina, float time)? Food { get; set; }

    /// Name and mod without spaces, for when you search "battleaxe" with no space.
    public string CompactName { get; }
    public string CompactMod { get; }

    internal ItemDrop Drop { get; set; }
    internal Piece Piece { get; set; }
    internal bool IsFeast { get; set; }
    
    private readonly Func<string> details;
    /// <summary>
    /// This is built on the first read of Tooltip and then reused. Later changes to Biome are not
    /// reflected in it.
    /// </summary>
    private string tooltip;
}
