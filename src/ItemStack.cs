using System.Collections.Generic;

namespace RecipeBrowser;

/// A stack of items.
internal readonly struct ItemStack(Entry entry, int amount)
{
    /// <summary>
    /// default(ItemStack) has a null Entry and an Amount of 0.
    /// </summary>
    public Entry Entry { get; } = entry;
    public int Amount { get; } = amount;
}

/// What made a card: building, crafting, growing, a processing station, a source in the world, or
/// a building's own production.
internal enum CardKind { Build, Craft, Grow, Conversion, Source, Production }

/// One card in the recipe window.
internal sealed class RecipeCard(
    string title, string group, bool isUpgrade, Entry station, int stationLevel,
    List<ItemStack> inputs, List<ItemStack> outputs, List<string> notes)
{
    public string Title { get; } = title;
    public string Group { get; } = group;
    public bool IsUpgrade { get; } = isUpgrade;
    public Entry Station { get; } = station;
    /// The station level the card needs.
    public int StationLevel { get; } = stationLevel;
    /// <summary>
    /// These lists are the caller's own instances, not copies. Changes made through either
    /// reference show on the card.
    /// </summary>
    public List<ItemStack> Inputs { get; } = inputs;
    public List<ItemStack> Outputs { get; } = outputs;
    public List<string> Notes { get; } = notes;
    
    public Recipe Recipe { get; set; }
    /// <summary>
    /// Starts at 1 unless it is set.
    /// </summary>
    public int Quality { get; set; } = 1;
    /// The first biome at which the result is useful.
    public int? Biome { get; set; }
    public CardKind Kind { get; set; }
    public bool OnlyOneIngredient { get; set; }

    internal int? Seed { get; set; }
    internal bool Weak { get; set; }
    internal int ToolTier { get; set; }
    internal System.Func<HitData.DamageTypes, float> ToolDamage { get; set; }
}
