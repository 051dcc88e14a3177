/*
 * Works out how many of an item the local player can reach and whether an entry can be made right
 * now. Reach means the player's own inventory plus nearby containers that the player may open.
 * Each public query first calls Refresh, which empties every cache once per frame and rebuilds the
 * nearby container list. Count, CanCraft and StationInRange then memoise their answers for the
 * rest of that frame. CanCraft reads counts through HasInputs, so both draw on the same per-frame
 * numbers. The full-scene container search runs at most once every two seconds, and each frame
 * filters that snapshot by distance and access. Signature stands apart from the caches.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;

namespace RecipeBrowser
{
    /// <summary>What the player is carrying and standing near. Every answer here
    /// is a live inventory scan, memoised for one frame.</summary>
    internal static class Stock
    {
        /// <summary>
        /// Lowercase fragments, each matched against every loaded plugin's GUID and against its
        /// name with spaces removed.
        /// </summary>
        static readonly string[] ContainerMods = { "craftfromcontainers", "craftyboxes", "craftfromchests", "craftfromcontainer" };
        /// <summary>
        /// Stays null until the first Auto query. After that, the plugin scan result is kept
        /// because ??= does not run the scan again, and Invalidate does not reset it.
        /// </summary>
        static bool? containerMod;

        /// <summary>Whether nearby containers count as inventory. Always counts them;
        /// Auto counts them only when a craft-from-containers mod is loaded.</summary>
        public static bool UsesContainers => DataConfig.Containers?.Value switch
        {
            ContainerMode.Always => true,
            ContainerMode.Auto => containerMod ??= Chainloader.PluginInfos.Values.Any(p =>
                ContainerMods.Any(m => p.Metadata.GUID.ToLowerInvariant().Contains(m)
                                    || p.Metadata.Name.ToLowerInvariant().Replace(" ", "").Contains(m))),
            _ => false
        };

        /// <summary>
        /// Seconds of real time between full scene searches in FindContainers.
        /// </summary>
        private const float ContainerScanInterval = 2f;
        static readonly Dictionary<string, int> counts = new Dictionary<string, int>();
        static readonly Dictionary<Entry, bool> craftable = new Dictionary<Entry, bool>();
        static readonly Dictionary<(string, int), bool> stations = new Dictionary<(string, int), bool>();
        static readonly List<CraftingStation> buffer = new List<CraftingStation>();
        static List<Container> nearby = new List<Container>();
        static Container[] allContainers = new Container[0];
        /// <summary>
        /// Starting far in the past makes the first FindContainers call search at once, since the
        /// elapsed time is over 100 seconds.
        /// </summary>
        static float scannedAt = -100f;
        /// <summary>
        /// -1 never matches Time.frameCount, so the first query of a session always refreshes.
        /// </summary>
        static int frame = -1;

        /// <summary>How many of an item the player can get to. -1 when nothing to count against.</summary>
        public static int Count(Entry entry)
        {
            Player player = Player.m_localPlayer;
            if (entry?.ItemName == null || !player)
            {
                return -1;
            }
            Refresh(player);
            if (counts.TryGetValue(entry.ItemName, out int cached))
            {
                return cached;
            }
            // An item the player does not hold counts as 0 and still gets cached, so later lookups
            // in the same frame skip the scan.
            int total = player.GetInventory().CountItems(entry.ItemName);
            foreach (Container container in nearby)
            {
                if (container && container.GetInventory() != null)
                {
                    total += container.GetInventory().CountItems(entry.ItemName);
                }
            }
            counts[entry.ItemName] = total;
            return total;
        }

        /// <summary>Every input covered and a usable station within its range.</summary>
        public static bool CanCraft(Entry entry, Catalog catalog)
        {
            Player player = Player.m_localPlayer;
            if (entry == null || catalog == null || !player)
            {
                return false;
            }
            Refresh(player);
            if (craftable.TryGetValue(entry, out bool known))
            {
                return known;
            }
            bool result = false;
            foreach (RecipeCard card in catalog.Cards(entry, View.Recipes))
            {
                // The pattern combinator binds before &&, so only non-upgrade Build or Craft cards
                // are tested. The first card that passes ends the search.
                if (card.Kind is CardKind.Build or CardKind.Craft && !card.IsUpgrade
                    && HasInputs(card) && StationInRange(card, catalog, player))
                {
                    result = true;
                    break;
                }
            }
            // The assignment both caches the answer and returns it.
            return craftable[entry] = result;
        }

        /// <summary>Digest of the player's inventory, current station and
        /// coarse position.</summary>
        public static int Signature()
        {
            Player player = Player.m_localPlayer;
            if (!player)
            {
                return 0;
            }
            // unchecked lets the running hash wrap on overflow instead of throwing.
            unchecked
            {
                int signature = 17;
                foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                {
                    // Item order and stack sizes both feed the hash, so moving or splitting a
                    // stack changes the digest.
                    signature = signature * 31 + (item.m_shared.m_name?.GetHashCode() ?? 0) * 7 + item.m_stack;
                }
                CraftingStation station = player.GetCurrentCraftingStation();
                signature = signature * 31 + (station ? station.GetInstanceID() : 0);

                // Position quantised to four-metre cells, so small movements
                // leave the digest unchanged.
                Vector3 position = player.transform.position;
                // FloorToInt rounds down, so x = 9.5 falls in cell 2 and x = -0.1 falls in cell
                // -1. The factor 7919 keeps the x and z cells from cancelling each other.
                return signature * 31 + Mathf.FloorToInt(position.x / 4f) * 7919 + Mathf.FloorToInt(position.z / 4f);
            }
        }

        public static void Invalidate()
        {
            frame = -1;
            counts.Clear();
            craftable.Clear();
            stations.Clear();
        }

        static void Refresh(Player player)
        {
            if (frame == Time.frameCount)
            {
                return;
            }
            // Invalidate sets frame back to -1, so the frame stamp has to be written after it.
            Invalidate();
            frame = Time.frameCount;
            nearby = UsesContainers ? FindContainers(player) : new List<Container>();
        }

        /// <summary>
        /// A card with no inputs always passes. OnlyOneIngredient lets any single covered input
        /// satisfy the card.
        /// </summary>
        static bool HasInputs(RecipeCard card) =>
            card.Inputs.Count == 0
                || (card.OnlyOneIngredient
                    ? card.Inputs.Any(i => Count(i.Entry) >= i.Amount)
                    : card.Inputs.All(i => Count(i.Entry) >= i.Amount));

        static bool StationInRange(RecipeCard card, Catalog catalog, Player player)
        {
            if (card.Station == null)
            {
                return true;
            }
            string name = catalog.StationName(card.Station);
            if (name == null)
            {
                return false;
            }
            // A level below 1 is treated as 1.
            int level = Mathf.Max(1, card.StationLevel);
            if (stations.TryGetValue((name, level), out bool cached))
            {
                return cached;
            }
            Vector3 position = player.transform.position;
            buffer.Clear();
            // Searches broadly within 100 m, then keeps only stations whose own build range
            // reaches the player and whose level is high enough.
            CraftingStation.FindStationsInRange(name, position, 100f, buffer);
            bool found = buffer.Any(s => s && Vector3.Distance(s.transform.position, position) <= s.GetStationBuildRange()
                && s.GetLevel(true) >= level);
            return stations[(name, level)] = found;
        }

        static List<Container> FindContainers(Player player)
        {
            if (Time.realtimeSinceStartup - scannedAt > ContainerScanInterval)
            {
                // The snapshot can outlive destroyed objects, which is why the filter below tests
                // each container for life first.
                allContainers = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
                scannedAt = Time.realtimeSinceStartup;
            }
            Vector3 position = player.transform.position;
            // Falls back to 20 m when the setting is absent.
            float range = DataConfig.ContainerRange?.Value ?? 20f;
            long id = player.GetPlayerID();
            // The same test a player applies before opening one. A private
            // guard stone stops the inventory panel opening, so whatever is in
            // that container is not useful for crafting either.
            return allContainers.Where(c => c && c.m_nview && c.m_nview.IsValid() && c.GetInventory() != null
                && !c.GetComponent<TombStone>()
                && Vector3.Distance(c.transform.position, position) <= range
                && c.CheckAccess(id)
                && (!c.m_checkGuardStone || PrivateArea.CheckAccess(c.transform.position, 0f, false, false))).ToList();
        }
    }
}
