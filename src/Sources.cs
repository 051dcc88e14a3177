using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RecipeBrowser
{
    /// <summary>Where items come from besides recipes: harvesting, mining, chopping and breaking things, chests, what creatures
    /// drop, fishing, merchants, items lying in locations, and buildings that produce or convert things. Read from the game's own tables.</summary>
    internal sealed class Sources
    {
        /// <summary>Where pieces of the world give things: picking, hitting a rock or a tree, and breaking things.</summary>
        private const string Pickup = "Pickup", Mining = "Mining", Chopping = "Chopping", Breaking = "Breaking";

        /// <summary>Things found inside chests and other containers.</summary>
        private const string Chest = "Chest";

        /// <summary>What creatures leave behind when they are killed.</summary>
        private const string Drop = "Drop";

        /// <summary>What can be caught in the water.</summary>
        private const string Fishing = "Fishing";

        /// <summary>What merchants sell, and what they take for it, in coins.</summary>
        private const string Trade = "Trader";

        /// <summary>Things that simply lie in the world.</summary>
        private const string Found = "Found";

        private const float SignatureInterval = 2f;

        private readonly ZNetScene scene;
        /// <summary>
        /// Returns null for names it doesn't know. Every lookup here checks that.
        /// </summary>
        private readonly System.Func<string, Entry> find;
        private readonly System.Action<RecipeCard> add;

        /// <summary>The biome ranks each vegetation prefab is placed in.</summary>
        private readonly Dictionary<string, SortedSet<int>> vegetation = new Dictionary<string, SortedSet<int>>();

        /// <summary>The lowest rank at which each creature is found.</summary>
        private readonly Dictionary<string, int> creatures = new Dictionary<string, int>();

        public Sources(ZNetScene scene, System.Func<string, Entry> find, System.Action<RecipeCard> add)
        {
            this.scene = scene;
            this.find = find;
            this.add = add;
        }

        public int VegetationCount => vegetation.Count;
        public int CreatureCount => creatures.Count;

        public void Collect()
        {
            var zones = ZoneSystem.instance;
            if (zones)
            {
                // This local shadows the field, so the field is reached through this.
                foreach (var vegetation in zones.m_vegetation.Where(v => v.m_enable && v.m_prefab))
                {
                    if (!this.vegetation.TryGetValue(vegetation.m_prefab.name, out var ranks))
                    {
                        ranks = this.vegetation[vegetation.m_prefab.name] = new SortedSet<int>();
                    }
                    foreach (var rank in Progression.RanksOf(vegetation.m_biome))
                    {
                        ranks.Add(rank);
                    }

                    // Every rank goes into the set above. Creatures inside the prefab are lowered
                    // only when the mask resolves to a single rank.
                    var biome = Progression.FromMask(vegetation.m_biome);
                    if (biome.HasValue)
                    {
                        foreach (var area in vegetation.m_prefab.GetComponentsInChildren<SpawnArea>(true))
                        {
                            foreach (var spawn in area.m_prefabs.Where(p => p.m_prefab))
                            {
                                Lower(spawn.m_prefab.name, biome.Value);
                            }
                        }
                        foreach (var spawner in vegetation.m_prefab.GetComponentsInChildren<CreatureSpawner>(true).Where(s => s.m_creaturePrefab))
                        {
                            Lower(spawner.m_creaturePrefab.name, biome.Value);
                        }
                    }
                }
            }
            else
            {
                DataConfig.Log.LogWarning("ZoneSystem does not exist, biomes from vegetation and spawns are missing");
            }

            foreach (var spawn in SpawnLists().SelectMany(l => l.m_spawners)
                                              .Where(s => s != null && s.m_enabled && !s.m_devDisabled && s.m_prefab))
            {
                // A spawn counts at the later of its biome's rank and its required key's rank.
                // Spawns whose rank can't be worked out are skipped.
                var where = Progression.Max(Progression.FromMask(spawn.m_biome), Progression.FromKey(spawn.m_requiredGlobalKey));
                if (where.HasValue)
                {
                    Lower(spawn.m_prefab.name, where.Value);
                }
            }

            // Creatures placed by locations count too, at the lowest rank they are seen at.
            foreach (var creature in Locations.Creatures)
            {
                Lower(creature.Key, creature.Value.Min);
            }

            var prefabs = scene.m_prefabs.Where(p => p).ToList();

            // What an egg lying in a location grows into is found at the lowest rank where the egg
            // lies. This comes before the drop cards, whose seeds use it.
            foreach (var prefab in prefabs)
            {
                if (prefab.GetComponent<ItemDrop>() && prefab.GetComponent<EggGrow>() is {} egg && egg.m_grownPrefab is {} grown &&
                    Locations.Places.TryGetValue(prefab.name, out var biomes) && biomes.Count > 0)
                {
                    Lower(grown.name, biomes.Min);
                }
            }

            // Everything that exists to be dropped rather than chosen: the log cut out in the middle of a tree and the broken pieces of
            // anything that can be destroyed.
            var fromOthers = new HashSet<GameObject>();
            // Every log, sub-log and remains must be gathered before the second pass. Otherwise
            // they would get cards of their own, besides being folded into the card of whatever
            // they come from.
            foreach (var prefab in prefabs)
            {
                if (prefab.GetComponent<TreeBase>() is {} tree && tree.m_logPrefab is {} treeLog)
                {
                    fromOthers.Add(treeLog);
                }
                if (prefab.GetComponent<TreeLog>() is {} log && log.m_subLogPrefab is {} subLog)
                {
                    fromOthers.Add(subLog);
                }
                if (prefab.GetComponent<Destructible>() is {} destructible && destructible.m_spawnWhenDestroyed is {} remains)
                {
                    fromOthers.Add(remains);
                }
            }

            foreach (var prefab in prefabs)
            {
                if (prefab.GetComponent<Trader>() is {} merchant)
                {
                    AddTrader(prefab, merchant);
                }
                if (prefab.GetComponent<Fish>() is {} fish)
                {
                    AddFish(prefab, fish);
                }
                AddProduction(prefab);

                if (prefab.GetComponent<Character>() is {} character)
                {
                    // A defeat key only sets the rank when spawns, vegetation and locations gave
                    // none. Those were all read above.
                    if (!string.IsNullOrEmpty(character.m_defeatSetGlobalKey) &&
                        Progression.FromKey(character.m_defeatSetGlobalKey) is {} where &&
                        !creatures.ContainsKey(prefab.name))
                    {
                        creatures[prefab.name] = where;
                    }
                    // This comes after the key is recorded so the drop card's seed can use it.
                    AddCreature(prefab, character);
                }
                else if (!fromOthers.Contains(prefab) && !prefab.GetComponent<ItemDrop>() &&
                         // Anything no entry names, or that grows, stands in a location or can be picked.
                         (find(prefab.name) is null || vegetation.ContainsKey(prefab.name) || Locations.Places.ContainsKey(prefab.name) ||
                          prefab.GetComponent<Pickable>()))
                {
                    AddHarvest(prefab);
                }
            }

            AddLooseItems(prefabs);
        }

        /// <summary>Items that lie in locations to be picked up, rather than dropped.</summary>
        private void AddLooseItems(List<GameObject> prefabs)
        {
            foreach (var prefab in prefabs)
            {
                // Only items placed in at least one location count.
                if (!prefab.GetComponent<ItemDrop>() || !Locations.Places.TryGetValue(prefab.name, out var biomes) || biomes.Count == 0)
                {
                    continue;
                }

                if (find(prefab.name) is {} entry)
                {
                    add(new RecipeCard($"{Found} · {entry.Name}", Found, false, null, 0, new List<ItemStack>(),
                        new List<ItemStack> { new ItemStack(entry, 1) },
                        new List<string> { "Lying in locations", "Biome: " + string.Join(", ", biomes.Select(Progression.Name)) })
                    { Kind = CardKind.Source, Seed = biomes.Min });
                }
            }
        }

        /// <summary>
        /// Keeps the lowest rank seen. The first sighting is always stored.
        /// </summary>
        private void Lower(string creature, int rank)
        {
            if (!creatures.TryGetValue(creature, out var current) || rank < current)
            {
                creatures[creature] = rank;
            }
        }

        /// <summary>A number that changes when the number of spawners in the spawn lists changes. It is read again at most once
        /// every <see cref="SignatureInterval"/> seconds.</summary>
        private static float signatureAt = float.MinValue;
        private static int signature;

        /// <param name="fresh">Ignore the last result and read everything again right now.</param>
        public static int SpawnSignature(bool fresh = false)
        {
            // Because signatureAt starts at float.MinValue, the first call always reads.
            if (!fresh && Time.realtimeSinceStartup - signatureAt < SignatureInterval)
            {
                return signature;
            }
            // The time is stamped before reading, so the next read is at least two seconds later
            // unless forced.
            signatureAt = Time.realtimeSinceStartup;
            var value = 0;
            foreach (var list in SpawnLists())
            {
                // The +1 makes even an empty list change the value. Lists of 3 and 5 spawners give
                // 0×31+1+3 = 4, then 4×31+1+5 = 130. Overflow wraps, as C# arithmetic is unchecked
                // by default.
                value = value * 31 + 1 + list.m_spawners.Count;
            }
            return signature = value;
        }

        /// <summary>Every spawn list that is loaded, used by a spawn system, or held by the zone control prefab.</summary>
        private static IEnumerable<SpawnSystemList> SpawnLists()
        {
            // The set merges lists reached more than one way, so none is counted twice.
            var lists = new HashSet<SpawnSystemList>(Resources.FindObjectsOfTypeAll<SpawnSystemList>());
            foreach (var system in SpawnSystem.m_instances.Where(s => s))
            {
                lists.UnionWith(system.m_spawnLists.Where(l => l));
            }
            if (ZoneSystem.instance && ZoneSystem.instance.m_zoneCtrlPrefab &&
                ZoneSystem.instance.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() is {} control)
            {
                lists.UnionWith(control.m_spawnLists.Where(l => l));
            }
            return lists;
        }

        private void AddCreature(GameObject prefab, Character character)
        {
            if (prefab.GetComponent<CharacterDrop>() is not {} drops)
            {
                return;
            }

            var outputs = new List<ItemStack>();
            var notes = new List<string>();
            foreach (var drop in drops.m_drops.Where(d => d.m_prefab && d.m_chance > 0))
            {
                if (find(drop.m_prefab.name) is {} entry)
                {
                    // The card shows the most that can drop, at least 1. The note gives the range.
                    outputs.Add(new ItemStack(entry, Mathf.Max(1, drop.m_amountMax)));
                    notes.Add($"{entry.Name} {Amount(drop.m_amountMin, drop.m_amountMax)} {Percent(drop.m_chance)}{(drop.m_onePerPlayer ? " per player" : "")}");
                }
            }
            // A creature with no known drops gets no card.
            if (outputs.Count == 0)
            {
                return;
            }

            if (character.m_boss)
            {
                notes.Insert(0, "Boss");
            }
            var name = Filter.DisplayName(character.m_name, prefab.name);
            add(new RecipeCard($"{Drop} · {name}", Drop, false, null, 0, new List<ItemStack>(), outputs, notes)
            { Kind = CardKind.Source, Seed = creatures.TryGetValue(prefab.name, out var where) ? where : null });
        }

        /// <summary>Each thing a merchant sells, recorded as something that can be found, paid for with coins.</summary>
        private void AddTrader(GameObject prefab, Trader trader)
        {
            // The merchant's place comes from the location table, or failing that from its name.
            var name = prefab.name.ToLowerInvariant();
            Locations.Places.TryGetValue(prefab.name, out var biomes);
            // The location table wins. The name checks run in this order, so a name matching more
            // than one takes the first.
            var place = biomes != null && biomes.Count > 0 ? biomes.Min :
                name.Contains("haldor") ? Progression.BlackForest :
                name.Contains("hildir") ? Progression.Meadows :
                name.Contains("bogwitch") ? Progression.Swamp : (int?)null;
            var traderName = Filter.DisplayName(trader.m_name, prefab.name);
            // When Coins is unknown, trade cards have no input.
            var coins = find("Coins");
            foreach (var item in trader.m_items.Where(i => i.m_prefab))
            {
                if (find(item.m_prefab.name) is not {} entry)
                {
                    continue;
                }
                var notes = new List<string> { $"Price: {item.m_price} coins" };
                if (!string.IsNullOrEmpty(item.m_requiredGlobalKey))
                {
                    notes.Add("Requires: " + Progression.KeyLabel(item.m_requiredGlobalKey));
                }
                // A trade's seed is the later of the merchant's place and the item's required key.
                add(new RecipeCard($"{Trade} · {traderName}", Trade, false, null, 0,
                    coins == null ? new List<ItemStack>() : new List<ItemStack> { new ItemStack(coins, item.m_price) },
                    new List<ItemStack> { new ItemStack(entry, Mathf.Max(1, item.m_stack)) },
                    notes)
                { Kind = CardKind.Source, Weak = true, Seed = Progression.Max(place, Progression.FromKey(item.m_requiredGlobalKey)) });
            }
        }

        /// <summary>What can be caught, with one card for each bait that works on it.</summary>
        private void AddFish(GameObject prefab, Fish fish)
        {
            if (find(prefab.name) is not {} entry)
            {
                return;
            }
            var seed = creatures.TryGetValue(prefab.name, out var where) ? where : default(int?);
            var outputs = new List<ItemStack> { new ItemStack(entry, 1) };
            var notes = new List<string>();
            AddTable(fish.m_extraDrops, outputs, notes);
            // With no usable bait, one null stands in, giving a single card with no input and no
            // bite chance.
            var baits = fish.m_baits.Where(b => b.m_bait && find(b.m_bait.name) != null).ToList();
            if (baits.Count == 0)
            {
                baits.Add(null);
            }
            foreach (var bait in baits)
            {
                // Every bait card shares the same outputs and base notes. Prepend builds a new
                // list, so the shared notes stay unchanged.
                add(new RecipeCard($"{Fishing} · {entry.Name}", Fishing, false, null, 0,
                    bait != null ? new List<ItemStack> { new ItemStack(find(bait.m_bait.name), 1) } : new List<ItemStack>(),
                    outputs,
                    bait == null ? notes : notes.Prepend("Bite chance: " + Percent(bait.m_chance)).ToList())
                { Kind = CardKind.Source, Seed = seed });
            }
        }

        /// <summary>What a building gives off or produces, such as honey from a beehive or sap from a collector, and what an
        /// incinerator turns its ingredients into.</summary>
        private void AddProduction(GameObject prefab)
        {
            // Only buildings that are entries themselves give production cards.
            if (find(prefab.name) is not {} here)
            {
                return;
            }
            if (prefab.GetComponent<Beehive>() is {} hive && hive.m_honeyItem is {} honey && find(honey.name) is {} sweet)
            {
                add(new RecipeCard("Production", here.Name, false, here, 0, new List<ItemStack>(), new List<ItemStack> { new ItemStack(sweet, 1) }, new List<string> { "Fills up over time" })
                { Kind = CardKind.Production });
            }
            if (prefab.GetComponent<SapCollector>() is {} collector && collector.m_spawnItem is {} sap && find(sap.name) is {} juice)
            {
                add(new RecipeCard("Production", here.Name, false, here, 0, new List<ItemStack>(), new List<ItemStack> { new ItemStack(juice, 1) }, new List<string> { $"{collector.m_secPerUnit:0} s each" })
                { Kind = CardKind.Production });
            }
            // An incinerator turns any one of its ingredients into the result.
            if (prefab.GetComponent<Incinerator>() is {} incinerator && incinerator.m_conversions != null)
            {
                foreach (var conversion in incinerator.m_conversions.Where(c => c.m_result && find(c.m_result.name) != null))
                {
                    var takes = conversion.m_requirements.Where(q => q.m_resItem && find(q.m_resItem.name) != null)
                                          .Select(q => new ItemStack(find(q.m_resItem.name), q.m_amount)).ToList();
                    // A conversion with no known ingredient is dropped.
                    if (takes.Count == 0)
                    {
                        continue;
                    }
                    add(new RecipeCard("Processing", here.Name, false, here, 0, takes, new List<ItemStack> { new ItemStack(find(conversion.m_result.name), conversion.m_resultAmount) },
                        new List<string> { "Any one ingredient" }) { Kind = CardKind.Conversion, OnlyOneIngredient = true });
                }
            }
        }

        /// <summary>
        /// Pickables, resource nodes, destructibles and containers that give things back when taken, broken or opened, with one card
        /// for each way of getting them. The biome is the one the thing grows in or is seen in, or failing that one guessed from its name.
        /// </summary>
        private void AddHarvest(GameObject root)
        {
            var found = new Dictionary<string, (List<ItemStack> outputs, List<string> notes, int tier)>();
            string named = null;

            void Collect(GameObject go, int depth)
            {
                // The depth limit stops long or looping chains such as tree to log to sub-log.
                if (!go || depth > 4)
                {
                    return;
                }

                if (go.GetComponent<Pickable>() is {} pickable)
                {
                    // The first name found wins. The override name is tried before the picked
                    // item's name.
                    named ??= Named(pickable.m_overrideName);
                    if (pickable.m_itemPrefab && find(pickable.m_itemPrefab.name) is {} picked)
                    {
                        Gather(Pickup, 0).outputs.Add(new ItemStack(picked, Mathf.Max(1, pickable.m_amount)));
                        named ??= picked.Name;
                    }
                    // This entry can stay empty when the item is unknown. Empty kinds are skipped
                    // when the cards are made.
                    var entry = Gather(Pickup, 0);
                    AddTable(pickable.m_extraDrops, entry.outputs, entry.notes);
                }
                if (go.GetComponent<MineRock>() is {} rock)
                {
                    named ??= Named(rock.m_name);
                    var entry = Gather(Mining, rock.m_minToolTier);
                    AddTable(rock.m_dropItems, entry.outputs, entry.notes);
                }
                if (go.GetComponent<MineRock5>() is {} rock5)
                {
                    named ??= Named(rock5.m_name);
                    var entry = Gather(Mining, rock5.m_minToolTier);
                    AddTable(rock5.m_dropItems, entry.outputs, entry.notes);
                }
                if (go.GetComponent<TreeBase>() is {} tree)
                {
                    var entry = Gather(Chopping, tree.m_minToolTier);
                    AddTable(tree.m_dropWhenDestroyed, entry.outputs, entry.notes);
                    Collect(tree.m_logPrefab, depth + 1);
                }
                if (go.GetComponent<TreeLog>() is {} log)
                {
                    var entry = Gather(Chopping, log.m_minToolTier);
                    AddTable(log.m_dropWhenDestroyed, entry.outputs, entry.notes);
                    Collect(log.m_subLogPrefab, depth + 1);
                }
                if (go.GetComponent<DropOnDestroyed>() is {} dropAfter)
                {
                    // DropOnDestroyed is sorted by what the chain has already met. After a tree or
                    // log it counts as chopping. After a rock, or on a destructible that needs a
                    // tool tier, it counts as mining. Otherwise it counts as breaking. This relies
                    // on the tree and rock checks above running first.
                    var chopped = found.ContainsKey(Chopping);
                    var rockLike = found.ContainsKey(Mining) || go.GetComponent<Destructible>() is {} breaking && breaking.m_minToolTier > 0;
                    var entry = Gather(chopped ? Chopping : rockLike ? Mining : Breaking, go.GetComponent<Destructible>()?.m_minToolTier ?? 0);
                    AddTable(dropAfter.m_dropWhenDestroyed, entry.outputs, entry.notes);
                }
                // A container with an empty default table gives no chest card.
                if (go.GetComponent<Container>() is {} chest && chest.m_defaultItems is {} loot && loot.m_drops.Count > 0)
                {
                    named ??= Named(chest.m_name);
                    var entry = Gather(Chest, 0);
                    AddTable(loot, entry.outputs, entry.notes);
                }
                if (go.GetComponent<Destructible>() is {} destructible)
                {
                    if (destructible.m_spawnWhenDestroyed is {} after)
                    {
                        // This adds no outputs. It only raises the mining tier, so the rock the
                        // thing breaks into carries the tier needed to break it.
                        if (destructible.m_minToolTier > 0 && after.GetComponent<MineRock5>())
                        {
                            Gather(Mining, destructible.m_minToolTier);
                        }
                        Collect(after, depth + 1);
                    }
                }
            }

            (List<ItemStack> outputs, List<string> notes, int tier) Gather(string kind, int tier)
            {
                if (!found.TryGetValue(kind, out var entry))
                {
                    entry = (new List<ItemStack>(), new List<string>(), 0);
                }
                // The tuple is a value, so it has to be written back for the raised tier to stick.
                // The lists inside are shared and fill in place. Across every piece of the chain,
                // a kind keeps the highest tier it met.
                return found[kind] = (entry.outputs, entry.notes, Mathf.Max(entry.tier, tier));
            }

            Collect(root, 0);
            if (found.Count == 0)
            {
                return;
            }

            var places = new SortedSet<int>();
            if (vegetation.TryGetValue(root.name, out var grown))
            {
                places.UnionWith(grown);
            }
            if (Locations.Places.TryGetValue(root.name, out var seen))
            {
                places.UnionWith(seen);
            }
            var known = places.Count > 0;
            // Without a known place, the rank is guessed from the name and the card is marked
            // weak.
            int? home = known ? places.Min : Progression.GuessFromName(root.name);
            var place = known ? "Biome: " + string.Join(", ", places.Select(Progression.Name)) : null;

            named ??= Filter.CleanName(root.name);
            foreach (var pair in found)
            {
                var kind = pair.Key;
                var (outputs, notes, tier) = pair.Value;
                if (outputs.Count == 0)
                {
                    continue;
                }
                // Only Mining and Chopping ever get a tier above zero, so anything that isn't
                // chopping needs a pickaxe.
                if (tier > 0)
                {
                    notes.Insert(0, kind == Chopping ? $"Axe tier {tier}+" : $"Pickaxe tier {tier}+");
                }
                if (place != null)
                {
                    notes.Add(place);
                }
                // Tool tier and tool damage are set only for mining and chopping. The damage
                // function reads chop or pickaxe damage to match.
                add(new RecipeCard($"{kind} · {named}", kind, false, null, 0, new List<ItemStack>(), outputs, notes)
                { Kind = CardKind.Source, Seed = home, Weak = !known,
                  ToolTier = kind == Mining || kind == Chopping ? tier : 0,
                  ToolDamage = kind == Chopping ? d => d.m_chop :
                               kind == Mining ? d => d.m_pickaxe : null });
            }
        }

        /// <summary>The localized text of a name token, or null when the token is empty or has no translation.</summary>
        private static string Named(string token)
            => string.IsNullOrEmpty(token) || Filter.Missing(token) ? null : Localization.instance.Localize(token);

        /// <summary>A drop table as outputs and notes, in the table's own terms: how many rolls there are, and whether each one can
        /// give the same thing twice, which changes the chance of getting it at least once between them.</summary>
        private void AddTable(DropTable table, List<ItemStack> outputs, List<string> notes)
        {
            // A null or empty table adds nothing.
            if (table?.m_drops == null || table.m_drops.Count == 0)
            {
                return;
            }
            // The total includes entries whose item is missing, so their weight still lowers the
            // chance of the items that are shown.
            var total = table.m_drops.Sum(d => d.m_weight);
            foreach (var drop in table.m_drops.Where(d => d.m_item))
            {
                // Only the first appearance of an item is kept. This covers an item already added
                // by the caller, such as a pickable's main item, and an item repeated in the same
                // table.
                if (find(drop.m_item.name) is not {} entry || outputs.Any(o => o.Entry == entry))
                {
                    continue;
                }
                // Without one-of-each, every roll picks by weight, so the chance of at least one
                // copy is one minus the chance of missing it on every roll, scaled by the table's
                // drop chance. With weight 1 of 4, two rolls and a drop chance of 0.5, this gives
                // 0.5 × (1 − 0.75²) ≈ 21.9%. A total weight of zero falls back to the plain drop
                // chance, so it never divides by zero.
                var chance = table.m_oneOfEach || total <= 0f
                    ? table.m_dropChance
                    : table.m_dropChance * (1f - Mathf.Pow(1f - drop.m_weight / total, Mathf.Max(1, table.m_dropMax)));
                outputs.Add(new ItemStack(entry, Mathf.Max(1, drop.m_stackMax)));
                notes.Add(entry.Name + " " + Amount(drop.m_stackMin, drop.m_stackMax) + " " + Percent(chance));
            }
        }

        /// <summary>
        /// Both values are shown as given. A range shows only when min is below max, otherwise the
        /// max is shown, at least 1: (2, 5) gives "2–5×", (2, 2) gives "2×", (0, 0) gives "1×".
        /// </summary>
        private static string Amount(int min, int max) => min < max ? $"{min}–{max}×" : $"{Mathf.Max(1, max)}×";
        /// <summary>
        /// From 0.995 up the text is always "100%". Below 0.1 one decimal is kept, so 0.012 reads
        /// "1.2%". Otherwise whole percents are shown, so 0.25 reads "25%".
        /// </summary>
        private static string Percent(float chance) => chance >= 0.995f ? "100%" : chance >= 0.1f ? $"{chance * 100f:0}%" : $"{chance * 100f:0.#}%";
    }
}
