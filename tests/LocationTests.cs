/*
 * Covers the location scan, which loads soft-referenced location and dungeon-room prefabs in
 * batches, releases each one, publishes which prefabs and creatures lie inside them, and caches
 * the result for the next start. The cache is read only while its key, which changes with the
 * installed plugins and the location layout, still matches and its lines parse. Refs.LoadCount and
 * ReleaseCount keep running totals, so each case compares differences taken before and after.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RecipeBrowser;
using UnityEngine;
using Xunit;
using Refs = SoftReferenceableAssets.SoftReference<UnityEngine.GameObject>;

namespace Tests;

public sealed class LocationTests : HostTest
{
    private string CacheFile => Path.Combine(Folder, "cache", "DraraRix.RecipeBrowser.locations.txt");

    private bool Logged(string text) => Host.Lines.Any(l => l.Contains(text));

    /// <summary>Starts again with the scan off and nine more ruins in the Meadows; returns the ruin.</summary>
    private GameObject StartWithNineMoreRuins()
    {
        // Turning the scan off before Start keeps it from running at once, so the added ruins are
        // seen when it is turned back on.
        Run("set Biomes \"Scan locations\" false");
        Start();
        var ruin = Host.World.Prefabs["Meadows_Ruin"];
        for (int i = 0; i < 9; i++)
            ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefab = new Refs(ruin), m_biome = Heightmap.Biome.Meadows });
        return ruin;
    }

    [Fact]
    public void FirstStartScansAndCachesTheLocationsAndTheNextStartReadsTheCache()
    {
        (int loads, int releases) = (Refs.LoadCount, Refs.ReleaseCount);
        Start();
        string screen = Run("open", "wait 1", "hover slot Amber", "key R", "show");

        // Two locations and one room make three loads, each released again.
        Assert.True(Logged("Locations: 2 locations, 1 dungeon rooms, 4 prefabs, 1 creatures"));
        Assert.Equal(3, Refs.LoadCount - loads);
        Assert.Equal(3, Refs.ReleaseCount - releases);
        Assert.Contains("Locations: 4 prefabs.", Host.Lines.Last(l => l.Contains("Catalog: ")));
        Assert.Contains("Found · Amber  · Black Forest", screen);
        // Bone fragments are listed under the Black Forest heading.
        Assert.True(screen.IndexOf("[Bone fragments]") > screen.IndexOf("— Black Forest —"));
        Assert.True(File.Exists(CacheFile));

        // The second start reads the cache and makes no further loads.
        Start();
        screen = Run("open", "wait 1", "hover slot Amber", "key R", "show");

        Assert.True(Logged("Locations: loaded from cache, 4 prefabs, 1 creatures."));
        Assert.False(Logged("cached for next start"));
        Assert.Equal(3, Refs.LoadCount - loads);
        Assert.Contains("Found · Amber  · Black Forest", screen);
    }

    [Theory]
    [InlineData("none", true)]
    [InlineData("plugin", false)]
    [InlineData("layout", false)]
    [InlineData("bad number", false)]
    [InlineData("unknown kind", true)]
    [InlineData("short line", true)]
    public void TheCacheIsReadOnlyForTheSameKeyAndParsedLines(string change, bool fromCache)
    {
        // The first wait lets the scan already running finish and write its cache; with the scan
        // off after Start, nothing is logged.
        Run("wait 1", "set Biomes \"Scan locations\" false");
        Start();
        Run("wait 1");
        Assert.False(Logged("Locations:"));

        switch (change)
        {
            case "plugin":
                Chainloader.PluginInfos["example.Other"] = new PluginInfo { Metadata = new BepInPlugin("example.Other", "Other", "1.0.0") };
                break;
            case "layout": ZoneSystem.instance.m_locations[0].m_biome = Heightmap.Biome.Plains; break;
            // A P line with a non-numeric count spoils the whole cache, while an unknown kind or a
            // line missing its count is skipped and the rest still loads.
            case "bad number": File.AppendAllText(CacheFile, "P\tStone\tx\n"); break;
            case "unknown kind": File.AppendAllText(CacheFile, "Q\tStone\t1\n"); break;
            case "short line": File.AppendAllText(CacheFile, "P\tStone\n"); break;
        }
        Run("set Biomes \"Scan locations\" true", "wait 1");

        Assert.Equal(fromCache, Logged("Locations: loaded from cache, 4 prefabs, 1 creatures."));
        Assert.Equal(!fromCache, Logged("(cached for next start)"));
    }

    [Fact]
    public void EnabledLocationsLoadEightAtATimeAndRoomsOnlyForTheirGeneratorsThemes()
    {
        var ruin = StartWithNineMoreRuins();
        // The disabled location and the one without a biome are not scanned, and the cave-themed
        // room is not loaded, so eleven locations and one room remain.
        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefab = new Refs(ruin), m_enable = false, m_biome = Heightmap.Biome.Meadows });
        ZoneSystem.instance.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefab = new Refs(ruin) });
        DungeonDB.instance.m_rooms.Add(new DungeonDB.RoomData { m_prefab = new Refs(Host.World.Prefabs["forestcrypt_room"]), m_theme = Room.Theme.Cave });
        (int loads, int releases) = (Refs.LoadCount, Refs.ReleaseCount);

        Run("set Biomes \"Scan locations\" true");
        // Only eight loads start on the first step.
        Assert.Equal(8, Refs.LoadCount - loads);

        Run("wait 1");
        Assert.True(Logged("Locations: 11 locations, 1 dungeon rooms"));
        // Eleven locations plus one room are each loaded and released once.
        Assert.Equal(12, Refs.LoadCount - loads);
        Assert.Equal(12, Refs.ReleaseCount - releases);
    }

    [Fact]
    public void LeavingTheWorldMidScanPublishesAndCachesNothing()
    {
        StartWithNineMoreRuins();
        Run("set Biomes \"Scan locations\" true");

        // Destroying the zone system mid-scan ends it with nothing marked done or written.
        Object.Destroy(ZoneSystem.instance);
        Run("wait 1");

        Assert.False(Locations.Done);
        Assert.False(Logged("cached for next start"));
        Assert.False(File.Exists(CacheFile));
    }

    /// <summary>
    /// A name made only of the clone suffix keeps its text instead of becoming empty.
    /// </summary>
    [Theory]
    [InlineData("Skeleton (2)", "Skeleton")]
    [InlineData("Amber", "Amber")]
    [InlineData(" (1)", " (1)")]
    public void PrefabNameDropsTheCloneNumber(string name, string expected)
    {
        // PrefabName is private and static, so it is reached by reflection.
        MethodInfo prefabName = typeof(Locations).GetMethod("PrefabName", BindingFlags.NonPublic | BindingFlags.Static);
        Assert.Equal(expected, prefabName!.Invoke(null, new object[] { name }));
    }
}
