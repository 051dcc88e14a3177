/*
 * Gives each Entry a main category, an optional subcategory and a set of tags, all read from the
 * game's item or piece data. It also supplies readable labels and sort positions for those tags.
 * OfItem and OfPiece both end in Finish, which records the main and sub values and adds the main
 * category to the tag set. The Known table drives both the labels and the subcategory sort order,
 * so its order is the display order. Sanitize turns free text such as set names, ammo types and
 * station keys into tag keys. Describe falls back to Progression's biome tags for any tag Known
 * does not contain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RecipeBrowser
{
    /// <summary>Facets in source terms, read from the game's own item and piece
    /// data. Categories are a genuine partition; subcategories are an ordered
    /// vocabulary, since "1h" belongs under weapons and under damage alike and
    /// one key could serve one tree only.</summary>
    internal static class Tags
    {
        /// <summary>
        /// Position in this array is the sort order CategoryIndex returns.
        /// </summary>
        public static readonly string[] Categories =
        {
            "materials", "food", "potions", "weapons", "armor", "ammo",
            "tools", "pieces", "trophies", "fish", "misc"
        };

        /// <summary>
        /// Craftable and Bookmarked depend on live state rather than item data. The two prefixes
        /// mark the open-ended set and station tags.
        /// </summary>
        public const string Craftable = "craftable";
        public const string Bookmarked = "bookmarked";
        public const string SetPrefix = "set:";
        public const string StationPrefix = "station:";

        /// <summary>What a query is given to match, in the order it is offered.</summary>
        public static readonly (string Key, string Label)[] Chips =
        {
            ("weapons", "Weapons"), ("armor", "Armor"), ("food", "Food"),
            ("potions", "Potions"), ("materials", "Materials"), ("ammo", "Ammo"),
            ("tools", "Tools"), ("pieces", "Pieces"), ("trophies", "Trophies"),
            ("fish", "Fish"), ("misc", "Misc"), (Craftable, "Craftable"),
            (Bookmarked, "Bookmarked")
        };

        public static readonly string[] Dynamic = { Craftable, Bookmarked };

        /// <summary>
        /// Keys must be unique, or building the two dictionaries below throws during type
        /// initialisation. The index of each key becomes its subcategory sort position.
        /// </summary>
        static readonly (string Key, string Label)[] Known =
        {
            ("materials", "Materials"), ("food", "Food"), ("potions", "Potions and meads"),
            ("weapons", "Weapons"), ("armor", "Armor"), ("ammo", "Ammo and baits"),
            ("tools", "Tools"), ("pieces", "Pieces"), ("trophies", "Trophies"),
            ("fish", "Fish"), ("misc", "Misc"),

            // Base-game skill kinds (Skills.SkillType), the finest division the game offers.
            ("swords", "Swords"), ("axes", "Axes"), ("battleaxes", "Battleaxes"),
            ("clubs", "Clubs"), ("sledges", "Sledges"), ("spears", "Spears"),
            ("polearms", "Atgeirs"), ("knives", "Knives"), ("fists", "Fists"),
            ("bows", "Bows"), ("crossbows", "Crossbows"), ("staffs", "Staffs"), ("pickaxes", "Pickaxes"),
            ("shields", "Shields"), ("tower", "Tower shields (no parry)"), ("buckler", "Bucklers"),
            ("1h", "One-handed"), ("2h", "Two-handed"),
            ("helmet", "Helmets"), ("chest", "Chest armor"), ("legs", "Leg armor"),
            ("cape", "Capes"), ("gloves", "Gloves"), ("utility", "Utility (belt, ring)"), ("trinket", "Trinkets"),
            ("health", "Food: mostly health"), ("stamina", "Food: mostly stamina"),
            ("eitr", "Food: mostly eitr"), ("balanced", "Food: balanced"),
            ("meads", "Meads"),
            ("drinks", "Drinks"),
            ("feasts", "Feasts"),
            ("seeds", "Seeds and saplings"),  // plant pieces; the category stays "pieces"
            ("crafting", "Pieces: crafting and stations"), ("building", "Pieces: wood"),
            ("stone", "Pieces: stone"), ("furniture", "Pieces: furniture"),

            (Craftable, "Craftable now (inventory and stations in range)"),
            (Bookmarked, "Bookmarked"),
            ("unknown", "Biome unknown")
        };

        static readonly Dictionary<string, string> Descriptions = Known.ToDictionary(k => k.Key, k => k.Label);
        static readonly Dictionary<string, int> Order = Known.Select((k, i) => (k.Key, i)).ToDictionary(k => k.Key, k => k.i);

        public static string Describe(string tag)
        {
            if (Descriptions.TryGetValue(tag, out string label))
            {
                return label;
            }
            // A biome tag is looked up by its position in Progression.Tags, and that same index
            // names the biome. An unmatched tag yields null.
            int index = Progression.Tags.ToList().IndexOf(tag);
            return index < 0 ? null : "Biome: " + Progression.Name(index);
        }

        /// <summary>Main categories in their documented order; anything outside
        /// them after every one of them.</summary>
        public static int CategoryIndex(string tag)
        {
            int index = Array.IndexOf(Categories, tag);
            // For example, "misc" gives 10, while any tag outside the list gives 11 and so sorts
            // after all of them.
            return index < 0 ? Categories.Length : index;
        }

        /// <summary>Subcategories in their vocabulary order. Set names, stations,
        /// biome phrases and biome-seen markers are open-ended and keep their
        /// own alphabetical order.</summary>
        public static int SubcategoryIndex(string tag) =>
            tag != null && Order.TryGetValue(tag, out int index) ? index : int.MaxValue;

        /// <summary>
        /// Lowercases the text, turns spaces into underscores, then strips every other character
        /// outside a-z, 0-9 and underscore. "Iron Set!" becomes "iron_set", and null becomes an
        /// empty string.
        /// </summary>
        public static string Sanitize(string text) => Regex.Replace((text ?? "").ToLowerInvariant().Replace(' ', '_'), @"[^a-z0-9_]", "");

        public static string StationTag(Entry station)
        {
            // Removes a leading "piece_" in any letter case (six characters), so "piece_workbench"
            // becomes "station:workbench".
            string key = station.Key.StartsWith("piece_", StringComparison.OrdinalIgnoreCase) ? station.Key.Substring(6) : station.Key;
            return StationPrefix + Sanitize(key);
        }

        /// <summary>Main category decides grid ownership; subcategory is granular detail only.</summary>
        public static void OfItem(Entry entry, ItemDrop.ItemData.SharedData s, bool isFeast)
        {
            // Tags are added straight into the entry's own set, which keeps whatever it already
            // held.
            HashSet<string> tags = entry.Tags;
            string main;
            string sub = null;

            // Food values belong to the item itself, vanilla mushrooms included.
            if (s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0)
            {
                // Food values are recorded for any item type that has them, not only for
                // consumables.
                entry.Food = (s.m_food, s.m_foodStamina, s.m_foodEitr);
            }

            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Consumable:
                    // The feast test comes first, so a feast never gets a health, stamina or eitr
                    // subcategory even when it has food values.
                    if (isFeast)
                    {
                        main = "food"; sub = "feasts"; tags.Add("feasts");
                    }
                    else if (s.m_food > 0 || s.m_foodStamina > 0 || s.m_foodEitr > 0)
                    {
                        main = "food";
                        sub = FoodKind(s);
                        tags.Add(sub);
                        if (s.m_isDrink)
                        {
                            tags.Add("drinks");
                        }
                    }
                    else
                    {
                        // A consumable with no food values is a potion. Only drinks among them get
                        // the meads subcategory.
                        main = "potions";
                        if (s.m_isDrink)
                        {
                            tags.Add(sub = "meads");
                        }
                    }
                    break;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    // WeaponClass can return null. MainOf still gives "weapons" in that case, and
                    // no subcategory tag is added.
                    sub = WeaponClass(s);
                    main = MainOf(sub);
                    if (sub != null)
                    {
                        tags.Add(sub);
                    }
                    // Bows and both two-handed kinds are all tagged "2h".
                    tags.Add(s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ? "1h" : "2h");
                    // Pickaxes are always tools. Axes and battleaxes count as tools only when they
                    // deal chop damage.
                    if (sub == "pickaxes" || (s.m_damages.m_chop > 0 && (sub == "axes" || sub == "battleaxes")))
                    {
                        tags.Add("tools");
                    }
                    break;
                case ItemDrop.ItemData.ItemType.Shield:
                    main = "weapons";
                    sub = "shields";
                    tags.Add(sub);
                    // A bonus of 1 or less marks a tower shield, and 2 or more marks a buckler.
                    // Values in between get neither tag.
                    if (s.m_timedBlockBonus <= 1f)
                    {
                        tags.Add("tower");
                    }
                    else if (s.m_timedBlockBonus >= 2f)
                    {
                        tags.Add("buckler");
                    }
                    break;
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    main = "armor";
                    sub = s.m_itemType switch
                    {
                        ItemDrop.ItemData.ItemType.Helmet => "helmet",
                        ItemDrop.ItemData.ItemType.Chest => "chest",
                        ItemDrop.ItemData.ItemType.Legs => "legs",
                        ItemDrop.ItemData.ItemType.Shoulder => "cape",
                        ItemDrop.ItemData.ItemType.Hands => "gloves",
                        ItemDrop.ItemData.ItemType.Utility => "utility",
                        _ => "trinket"
                    };
                    tags.Add(sub);
                    break;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    main = "ammo";
                    // The ammo subcategory is set but not added to the tag set. A type that
                    // sanitises to empty leaves no subcategory.
                    string ammo = Sanitize(s.m_ammoType);
                    sub = ammo.Length > 0 ? ammo : null;
                    break;
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    main = "tools";
                    break;
                case ItemDrop.ItemData.ItemType.Trophy:
                    main = "trophies";
                    break;
                case ItemDrop.ItemData.ItemType.Fish:
                    main = "fish";
                    break;
                case ItemDrop.ItemData.ItemType.Material:
                    main = "materials";
                    break;
                default:
                    // Item types not handled above are tools when they can build pieces, otherwise
                    // misc.
                    main = s.m_buildPieces ? "tools" : "misc";
                    break;
            }

            // Any builder outside the tools category still gets the tools tag, except feasts.
            if (s.m_buildPieces && !isFeast && main != "tools")
            {
                tags.Add("tools");
            }
            if (!string.IsNullOrEmpty(s.m_setName))
            {
                tags.Add(SetPrefix + Sanitize(s.m_setName));
            }
            Finish(entry, main, sub);
        }

        /// <summary>Pieces: the piece's own build category, where it has one; plant pieces
        /// step their subcategory aside so seeds read apart from ordinary crafting.</summary>
        public static void OfPiece(Entry entry, Piece piece, bool isSeed)
        {
            // A null piece, or a category not listed here, gives no tag.
            string tag = piece == null ? null : piece.m_category switch
            {
                Piece.PieceCategory.Crafting => "crafting",
                Piece.PieceCategory.BuildingWorkbench => "building",
                Piece.PieceCategory.BuildingStonecutter => "stone",
                Piece.PieceCategory.Furniture => "furniture",
                Piece.PieceCategory.Feasts or Piece.PieceCategory.Food or Piece.PieceCategory.Meads => "feasts",
                _ => null
            };
            // Seeds replace the build category as the subcategory, while the main category stays
            // "pieces".
            string sub = isSeed ? "seeds" : tag;
            if (sub != null)
            {
                entry.Tags.Add(sub);
            }
            Finish(entry, "pieces", sub);
        }

        static void Finish(Entry entry, string main, string sub)
        {
            entry.MainTag = main;
            entry.Subcategory = sub;
            // The main category is added last, after any specific tags.
            entry.Tags.Add(main);
        }

        static string FoodKind(ItemDrop.ItemData.SharedData s)
        {
            float health = s.m_food, stamina = s.m_foodStamina, eitr = s.m_foodEitr;
            // Worked example: health 20, stamina 60, eitr 30 gives eitr, because 30 ≥ 0.5 × 60.
            // Health 50, stamina 30 gives health, because 50 ≥ 45. Health 40, stamina 30 gives
            // balanced, since neither side reaches 1.5 times the other.
            if (eitr > 0 && eitr >= 0.5f * Math.Max(health, stamina))
            {
                return "eitr";
            }
            return health >= 1.5f * stamina ? "health" : stamina >= 1.5f * health ? "stamina" : "balanced";
        }

        static string WeaponClass(ItemDrop.ItemData.SharedData s)
        {
            switch (s.m_skillType)
            {
                case Skills.SkillType.Swords: return "swords";
                case Skills.SkillType.Axes:
                    // The animation tells a battleaxe from a one-handed axe.
                    return s.m_animationState == ItemDrop.ItemData.AnimationState.TwoHandedAxe ? "battleaxes" : "axes";
                case Skills.SkillType.Clubs:
                    // A club counts as a sledge when its item type is two-handed or it uses the
                    // two-handed club animation.
                    return s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || s.m_animationState == ItemDrop.ItemData.AnimationState.TwoHandedClub ? "sledges" : "clubs";
                case Skills.SkillType.Spears: return "spears";
                case Skills.SkillType.Polearms: return "polearms";
                case Skills.SkillType.Knives: return "knives";
                case Skills.SkillType.Unarmed: return "fists";
                case Skills.SkillType.Bows: return "bows";
                case Skills.SkillType.Crossbows: return "crossbows";
                case Skills.SkillType.ElementalMagic:
                // Both magic skills map to the same staffs subcategory.
                case Skills.SkillType.BloodMagic: return "staffs";
                case Skills.SkillType.Pickaxes: return "pickaxes";
                default:
                    // A bow with an unusual skill type still shoots.
                    return s.m_itemType == ItemDrop.ItemData.ItemType.Bow ? "bows" : null;
            }
        }

        /// <summary>Pickaxes go under tools; every other class goes under weapons.</summary>
        static string MainOf(string sub) => sub == "pickaxes" ? "tools" : "weapons";
    }
}
