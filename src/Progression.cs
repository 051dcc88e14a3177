using System;
using System.Collections.Generic;
using System.Linq;

namespace RecipeBrowser
{
    /// <summary>
    /// Stage of the game at which an item or recipe is obtainable, expressed as the index
    /// of the biome region, in the order in which the world unlocks the regions.
    /// </summary>
    internal static class Progression
    {
        /// <summary>
        /// These values index Names and TagNames and are compared as stages, so their order is the
        /// unlock order; Ocean sits between Swamp and Mountain.
        /// </summary>
        public const int Meadows = 0;
        public const int BlackForest = 1;
        public const int Swamp = 2;
        public const int Ocean = 3;
        public const int Mountain = 4;
        public const int Plains = 5;
        public const int Mistlands = 6;
        public const int AshLands = 7;
        public const int DeepNorth = 8;

        public const string UnknownName = "Unknown";
        public const string UnknownTag = "unknown";

        public static int Count => Names.Length;

        public static string Name(int rank)
        {
            // Any index outside Names, negative included, reads as UnknownName.
            return rank < 0 || rank >= Names.Length ? UnknownName : Names[rank];
        }

        public static string Name(int? rank) => rank == null ? UnknownName : Name(rank.Value);

        public static string Tag(int? rank)
        {
            return rank == null || rank.Value < 0 || rank.Value >= Names.Length
                ? UnknownTag : TagNames[rank.Value];
        }

        public static IReadOnlyList<string> Tags => TagNames;

        private static readonly string[] Names =
        {
            "Meadows", "Black Forest", "Swamp", "Ocean", "Mountains",
            "Plains", "Mistlands", "Ashlands", "Deep North",
        };

        /// <summary>Lower-case identifiers, index for index with Names.</summary>
        private static readonly string[] TagNames =
        {
            "meadows", "blackforest", "swamp", "ocean", "mountains",
            "plains", "mistlands", "ashlands", "deepnorth",
        };

        /// <summary>The index of the earliest region in the mask, or null for an empty mask.</summary>
        public static int? FromMask(Heightmap.Biome mask)
        {
            // Ordering by rank makes the result independent of the order of Bits. A mask of
            // Mountain and Meadows gives 0.
            foreach ((Heightmap.Biome bit, int rank) in Bits.OrderBy(b => b.Rank))
            {
                if ((mask & bit) != 0)
                {
                    return rank;
                }
            }
            return null;
        }

        /// <summary>Every index among the bits set in the mask, in the world's order.</summary>
        public static IEnumerable<int> RanksOf(Heightmap.Biome mask)
        {
            return Bits.Where(b => (mask & b.Bit) != 0).Select(b => b.Rank).OrderBy(r => r);
        }

        private static readonly (Heightmap.Biome Bit, int Rank)[] Bits =
        {
            (Heightmap.Biome.Meadows, Meadows),
            (Heightmap.Biome.BlackForest, BlackForest),
            (Heightmap.Biome.Swamp, Swamp),
            (Heightmap.Biome.Ocean, Ocean),
            (Heightmap.Biome.Mountain, Mountain),
            (Heightmap.Biome.Plains, Plains),
            (Heightmap.Biome.Mistlands, Mistlands),
            (Heightmap.Biome.AshLands, AshLands),
            (Heightmap.Biome.DeepNorth, DeepNorth),
        };

        /// <summary>
        /// The keys set when a boss is defeated, with the region of that boss.
        /// </summary>
        private static readonly Dictionary<string, int> BossKeys = new Dictionary<string, int>
        {
            { "defeated_eikthyr", Meadows },
            { "defeated_gdking", BlackForest },
            { "defeated_bonemass", Swamp },
            { "defeated_dragon", Mountain },
            { "defeated_goblinking", Plains },
            { "defeated_queen", Mistlands },
            { "defeated_fader", AshLands },
        };

        /// <summary>
        /// Indexed by rank up to Swamp and by rank minus one after it, since Ocean has no boss.
        /// </summary>
        private static readonly string[] BossNames =
        {
            "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader",
        };

        public static int? FromKey(string key)
        {
            // Matching ignores case. A null, empty or unrecognised key gives null.
            return !string.IsNullOrEmpty(key) && BossKeys.TryGetValue(key.ToLowerInvariant(), out int r)
                ? r : null;
        }

        /// <summary>"defeated_bonemass" becomes "after defeating Bonemass"; an unrecognised
        /// key is shown with a "key:" prefix.</summary>
        public static string KeyLabel(string key)
        {
            int? rank = FromKey(key);
            if (rank == null)
            {
                return "key: " + key;
            }
            // The ocean has no boss, so the names after it sit one place lower.
            int boss = rank.Value > Ocean ? rank.Value - 1 : rank.Value;
            return "after defeating " + BossNames[boss];
        }

        /// <summary>
        /// Combining stages takes the later one; an unknown stage yields the other one.
        /// </summary>
        public static int? Max(int? a, int? b)
        {
            // Max(null, 3) is 3, Max(2, 5) is 5, and two unknowns stay null.
            return a == null || b == null ? (a ?? b) : Math.Max(a.Value, b.Value);
        }

        /// <summary>
        /// A stage guessed from a prefab name, or null when the name gives no hint.
        /// </summary>
        public static int? GuessFromName(string name)
        {
            // Checks run in order and the first hit wins, so a name containing both meadow and
            // swamp gets Meadows. Ocean and Deep North are never guessed.
            string n = name.ToLowerInvariant();
            if (n.Contains("meadow"))
            {
                return Meadows;
            }
            if (n.Contains("blackforest") || n.Contains("forestcrypt") || n.Contains("trollcave"))
            {
                return BlackForest;
            }
            if (n.Contains("swamp") || n.Contains("sunkencrypt"))
            {
                return Swamp;
            }
            if (n.Contains("mountain") || n.Contains("frostcave"))
            {
                return Mountain;
            }
            if (n.Contains("plains") || n.Contains("heath") || n.Contains("goblin"))
            {
                return Plains;
            }
            if (n.Contains("mistland") || n.Contains("dvergr"))
            {
                return Mistlands;
            }
            if (n.Contains("ashland") || n.Contains("charred"))
            {
                return AshLands;
            }
            return null;
        }

        /// <summary>A region index, tag or name; null when none matches.</summary>
        public static int? ParseRank(string text)
        {
            // "1", "blackforest" and "Black Forest" all give 1. A number outside the regions gives
            // null rather than a clamped rank.
            text = text.Trim().ToLowerInvariant();

            if (int.TryParse(text, out int number))
            {
                return number >= 0 && number < Names.Length ? number : null;
            }

            for (int i = 0; i < Names.Length; i++)
            {
                if (TagNames[i] == text || Names[i].ToLowerInvariant() == text)
                {
                    return i;
                }
            }

            return null;
        }

        /// <summary>
        /// Fixed stages for entries that the recipe data would misplace.
        /// </summary>
        private static readonly Dictionary<string, int> VanillaOverrides = new Dictionary<string, int>
        {
            { "Chitin", Ocean }, { "SerpentMeat", Ocean }, { "SerpentScale", Ocean },
            { "TrophySerpent", Ocean },

            { "Coins", Meadows }, { "Amber", Meadows }, { "AmberPearl", BlackForest },
            { "Ruby", BlackForest }, { "YmirRemains", BlackForest },
            { "TrophyEikthyr", Meadows }, { "HardAntler", Meadows },
            { "TrophyTheElder", BlackForest }, { "CryptKey", BlackForest },
            { "TrophyBonemass", Swamp }, { "Wishbone", Swamp },
            { "DragonEgg", Mountain }, { "TrophyDragonQueen", Mountain }, { "DragonTear", Mountain },
            { "TrophyGoblinKing", Plains }, { "YagluthDrop", Plains },
            { "TrophySeekerQueen", Mistlands }, { "QueenDrop", Mistlands },
            { "TrophyFader", AshLands }, { "FaderDrop", AshLands },

            { "Wisp", Mistlands },
            { "MushroomBlue", Mountain },
            { "DvergrKeyFragment", Mistlands },
            { "WolfClaw", Mountain },
            { "FaderEmber", AshLands },

            { "ChickenMeat", Plains },
            { "TrophyGoblinBruteBrosShaman", Plains },
            { "chest_hildir3", Plains }, // Hildir's plains quests
        };

        /// <summary>
        /// The built-in overrides, followed by the user's assignments from the
        /// configuration; each fixes the stage of the entry it names.
        /// </summary>
        public static Dictionary<string, int> Overrides()
        {
            // Copied so that user entries, applied after, replace built-ins of the same key
            // without altering VanillaOverrides.
            Dictionary<string, int> result = new Dictionary<string, int>(VanillaOverrides);

            // The setting holds Key=region pairs separated by commas or semicolons. Pairs with a
            // blank key or without exactly one = are skipped silently, and keys match
            // case-sensitively.
            foreach (string pair in (DataConfig.BiomeOverrides?.Value ?? "").Split(',', ';'))
            {
                string[] parts = pair.Split('=');
                if (parts.Length != 2 || parts[0].Trim().Length == 0)
                {
                    continue;
                }
                int? rank = ParseRank(parts[1]);
                if (rank != null)
                {
                    result[parts[0].Trim()] = rank.Value;
                }
                else
                {
                    DataConfig.Log.LogWarning("Unknown biome in override: " + pair);
                }
            }

            return result;
        }

        /// <summary>
        /// Overridden entries keep their stage; every other entry takes the earliest stage
        /// among the cards producing it, and each card the later of its seed, its
        /// ingredients, its station and its tools.
        /// </summary>
        public static void Assign(ICollection<Entry> entries, IReadOnlyList<RecipeCard> cards,
            Dictionary<Entry, List<Entry>> extensions, Dictionary<string, int> overrides)
        {
            // These statics carry the state the helpers below read. Each call replaces all of it,
            // so one Assign does not leak into the next.
            Progression.extensions = extensions;
            biome = new Dictionary<Entry, int>();
            fixedEntries = new HashSet<Entry>();

            foreach (Entry e in entries)
            {
                if (overrides.TryGetValue(e.Key, out int r))
                {
                    biome[e] = r;
                    fixedEntries.Add(e);
                }
            }

            // Candidate tools for cards that require a tool tier.
            tools = entries.Where(e => e.Drop && e.Drop.m_itemData.m_shared.m_toolTier > 0).ToList();

            // Regular recipes first, without the weak ones.
            List<RecipeCard> strong = cards.Where(c => !c.IsUpgrade && !c.Weak).ToList();
            // No entry is frozen yet, so strong cards may set any entry that is not overridden.
            // Upgrade cards are left out as well.
            Propagate(strong, null);

            // Weak recipes then only fill entries that had no stage yet.
            seeded = new HashSet<Entry>(biome.Keys);
            Propagate(cards.Where(c => c.Weak && c.Outputs.Any(o => !seeded.Contains(o.Entry)))
                .Concat(strong).ToList(), seeded);

            foreach (Entry e in entries)
            {
                // Entries that no card reached and no override names are left with a null stage.
                e.Biome = biome.TryGetValue(e, out int r) ? r : null;
            }
            foreach (RecipeCard c in cards)
            {
                // Card stages are read from the final assignment, so upgrades and weak cards get
                // one too.
                c.Biome = CardValue(c);
            }
        }

        // ---- Fixpoint machinery of `Assign` ----

        /// <summary>Entries that had a stage before the weak recipes were run.</summary>
        private static HashSet<Entry> seeded;
        /// <summary>Items with a tool tier.</summary>
        private static List<Entry> tools;
        private static Dictionary<Entry, List<Entry>> extensions;
        private static HashSet<Entry> fixedEntries;
        private static Dictionary<Entry, int> biome;

        /// <summary>
        /// One-sided least fixed points: each card gets the later of its seed and its
        /// ingredients; each entry that is not fixed takes the earliest card producing it.
        /// Runs until nothing changes, so entries reached through several cards and
        /// station extensions come out with the fixpoint regardless of card order.
        /// </summary>
        private static void Propagate(List<RecipeCard> list, HashSet<Entry> frozenForWeak)
        {
            // A stage is only ever set or lowered, so the passes settle; the 100-pass cap bounds
            // the loop regardless.
            for (int pass = 0, changed = 1; changed > 0 && pass < 100; pass++)
            {
                changed = 0;
                foreach (RecipeCard card in list)
                {
                    if (card.IsUpgrade)
                    {
                        continue;
                    }

                    int? v = CardValue(card);
                    // A card whose stage is not yet known is retried in the next pass, when its
                    // inputs may have gained one.
                    if (v == null)
                    {
                        continue;
                    }
                    int value = v.Value;

                    foreach (ItemStack output in card.Outputs)
                    {
                        // Overridden entries stay fixed; weak recipes only fill entries
                        // that had no stage before them.
                        if (fixedEntries.Contains(output.Entry))
                        {
                            continue;
                        }
                        if (card.Weak && frozenForWeak != null && frozenForWeak.Contains(output.Entry))
                        {
                            continue;
                        }
                        // Keeps the earliest stage over all producing cards.
                        if (!biome.TryGetValue(output.Entry, out int current) || value < current)
                        {
                            biome[output.Entry] = value;
                            changed++;
                        }
                    }
                }
            }
        }

        private static int? ValueOf(Entry entry)
        {
            return entry != null && biome.TryGetValue(entry, out int r) ? r : null;
        }

        /// <summary>The value of a card under the current assignment; null where its
        /// stage is unknown.</summary>
        private static int? CardValue(RecipeCard card)
        {
            // Only source cards start from a seed. Other kinds start unknown and take their stage
            // from inputs, station and tool.
            int? seed = card.Kind == CardKind.Source ? card.Seed : null;

            if (card.Kind == CardKind.Source && seed == null)
            {
                return null;
            }

            List<int?> values = card.Inputs.Select(i => ValueOf(i.Entry)).ToList();

            // A card that needs only one of its ingredients takes the earliest of them.
            if (card.OnlyOneIngredient && values.Count > 0)
            {
                // LINQ's Min over nullable values skips nulls, so [null, 2, 4] gives 2. The result
                // is null only when no ingredient has a stage.
                int? single = values.Min();
                if (single == null)
                {
                    return null;
                }
                seed = Max(seed, single);
            }
            else
            {
                // Every ingredient is required, so one unknown ingredient leaves the card unknown
                // for this pass.
                if (values.Any(v => v == null))
                {
                    return null;
                }
                // A card with no ingredients keeps its seed.
                if (values.Count > 0)
                {
                    seed = Max(seed, values.Max());
                }
            }

            // A named station, and on a level of two or more also the extension that
            // level needs.
            if (card.Station != null)
            {
                int? station = StationValue(card.Station, card.StationLevel);
                if (station == null)
                {
                    // An unknown station makes the card unknown.
                    return null;
                }
                seed = Max(seed, station);
            }

            // A card needing a tool takes at least the earliest tool of sufficient tier
            // that deals the needed damage.
            if (card.ToolTier > 0 && card.ToolDamage != null)
            {
                // If no qualifying tool has a known stage, the minimum is null. Max then leaves
                // the seed unchanged rather than making the card unknown.
                seed = Max(seed, tools
                    .Where(t => t.Drop.m_itemData.m_shared.m_toolTier >= card.ToolTier
                        && card.ToolDamage(t.Drop.m_itemData.m_shared.m_damages) > 0)
                    .Select(ValueOf).Where(v => v != null).DefaultIfEmpty(null).Min());
            }

            return seed;
        }

        /// <summary>A station's own value, or at a level of at least two the later of it
        /// and the extension that level needs.</summary>
        private static int? StationValue(Entry station, int level)
        {
            int? value = ValueOf(station);
            // Below level 2, or for a station with no extensions listed, only the station itself
            // counts.
            if (value == null || level < 2 || !extensions.TryGetValue(station, out List<Entry> reach))
            {
                return value;
            }
            // Known stages of the extensions, earliest first.
            List<int> extended = reach.Select(ValueOf).Where(v => v != null).Select(v => v.Value)
                .OrderBy(r => r).ToList();
            // Level n reads the (n-2)th earliest known extension, clamped to the last. Stages [1,
            // 2, 4] give 2 at level 3 and 4 at level 6. With no known extension the station's own
            // value is kept.
            return extended.Count == 0 ? value : Max(value, extended[Math.Min(level - 2, extended.Count - 1)]);
        }
    }
}
