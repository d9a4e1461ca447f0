/*
 * Covers three add-ons that rely on the database. The scenario module saves discoveries,
 * discoverers, dates, biomes, sample counts and processed flags into a ConfigNode and restores
 * them. The ribbon add-on awards Final Frontier ribbons to first discoverers. The core add-on has
 * a debug command that discovers everything. Loading replaces what the current database holds
 * rather than merging with it.
 */
using System.Linq;
using Nereid.FinalFrontier;
using UnityEngine;
using Xunit;

public class ScenarioTests
{
    [Fact]
    public void SaveAndLoadRestoreTheDatabase()
    {
        World.Start(GameScenes.SPACECENTER);
        MicrobiologyDatabase database = World.AddOn<MicrobiologyDatabase>();
        MicrobiologyScenario scenario = World.AddOn<MicrobiologyScenario>();
        Microbe safe = World.Species("Test Safe");
        // 5000.5 seconds is 1 h 23 m 20.5 s, which is shown later as Day 1 - 1h, 23m.
        Planetarium.UniversalTime = 5000.5;
        database.DiscoverMicrobe(safe, "Alpha", "Jeb");
        // Rediscovering a known species in another biome adds that biome, keeps one entry and
        // leaves Jeb as discoverer.
        database.DiscoverMicrobe(safe, "Delta");
        database.DiscoverMicrobe(World.Species("Mun Mite"));
        database.IncrementSampleRecovery("Test Safe");
        database.IncrementSampleRecovery("Test Safe");
        database.ProcessMicrobe(safe);
        ConfigNode saved = new ConfigNode("SCENARIO");
        scenario.OnSave(saved);

        Object.Destroy(database.gameObject);
        database = World.AddOn<MicrobiologyDatabase>();
        // This discovery and recovery exist only in the new database; the load below replaces
        // them, so Test Risky's count reads 0.
        database.DiscoverMicrobe(World.Species("Test Risky"));
        database.IncrementSampleRecovery("Test Risky");
        scenario.OnLoad(saved);

        safe = World.Species("Test Safe");
        Assert.Equal(new[] { safe, World.Species("Mun Mite") }, database.DiscoveredMicrobes);
        Assert.Equal(20f, database.TotalMicrobeScienceEarned);
        Assert.Equal(("Jeb", "Year 1, Day 1 - 1h, 23m"), (database.GetDiscoverer(safe), database.GetDiscoveryDate(safe)));
        Assert.Equal(new[] { "Alpha", "Delta" }, database.GetDiscoveryBiomes(safe));
        Assert.Equal((2, 0), (database.GetSampleRecoveryCount(safe), database.GetSampleRecoveryCount(World.Species("Test Risky"))));
        Assert.True(database.IsMicrobeProcessed(safe));

        // Test Safe is loaded only once, Nessie only logs a warning, and the discovered value is
        // not applied alongside DISCOVERY nodes. The earlier processed flag is also cleared.
        scenario.OnLoad(ConfigNode.Parse("DISCOVERY\n{\n name = Test Safe\n}\nDISCOVERY\n{\n name = test safe\n}\n" +
            "DISCOVERY\n{\n name = Nessie\n}\ndiscovered = Mun Mite\n"));
        Assert.Equal(new[] { safe }, database.DiscoveredMicrobes);
        Assert.Contains("Warning: [Microbiology Expansion] Save referenced unknown microbe: Nessie", Debug.Lines);
        Assert.False(database.IsMicrobeProcessed(safe));
        // Bare discovered values are loaded in file order and carry no date, so the date reads
        // Date unknown.
        scenario.OnLoad(ConfigNode.Parse("discovered = Mun Mite\ndiscovered = Test Safe\n"));
        Assert.Equal(new[] { World.Species("Mun Mite"), safe }, database.DiscoveredMicrobes);
        Assert.Equal("Date unknown", database.GetDiscoveryDate(safe));

        // With no database, saving writes nothing and loading returns without throwing.
        Object.Destroy(database.gameObject);
        ConfigNode empty = new ConfigNode("SCENARIO");
        scenario.OnSave(empty);
        scenario.OnLoad(saved);
        Assert.Null(empty.GetValue("totalScienceEarned"));
        Assert.Empty(empty.GetNodes("DISCOVERY"));
    }

    private static bool Holds(ProtoCrewMember kerbal, int code) =>
        new ExternalInterface().IsRibbonAwardedToKerbal(RibbonPool.Instance().GetRibbonForCode("X" + code), kerbal);

    [Fact]
    public void RibbonsGoToFirstDiscoverersOnceEach()
    {
        World.Start();
        // Registers the Final Frontier assembly as loaded; without it, as the end of this test
        // shows, no ribbon is logged.
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(RibbonPool).Assembly));
        MicrobiologyDatabase database = World.AddOn<MicrobiologyDatabase>();
        World.AddOn<MicrobiologyRibbons>();
        // The add-on is added twice, yet the distinct log check below shows each ribbon is logged
        // once.
        World.AddOn<MicrobiologyRibbons>();
        ProtoCrewMember jeb = World.Kerbal("Jeb");
        ProtoCrewMember bill = World.Kerbal("Bill");

        database.DiscoverMicrobe(World.Species("Launchpad Residue"), "KSC", "Jeb");
        Assert.False(Holds(jeb, 8301));
        database.DiscoverMicrobe(World.Species("Shoreline Greenmat"), "Shores", "Jeb");
        database.DiscoverMicrobe(World.Species("Rust Crawler"), "Midlands", "Bill");
        // Jeb then discovers every non-debris species, which repeats earlier finds; ribbons
        // already won by Bill stay only his.
        foreach (Microbe microbe in database.AllMicrobes.Where(m => m.category != "Debris").ToList())
            database.DiscoverMicrobe(microbe, "Any", "Jeb");

        int[] jebs = { 8301, 8302, 8303, 8307, 8312, 8314 };
        int[] bills = { 8305, 8313 };
        Assert.All(jebs, code => Assert.True(Holds(jeb, code) && !Holds(bill, code)));
        Assert.All(bills, code => Assert.True(Holds(bill, code) && !Holds(jeb, code)));
        string[] awards = Debug.Lines.Where(line => line.Contains("Awarded ribbon")).ToArray();
        Assert.Equal(jebs.Length + bills.Length, awards.Length);
        Assert.Equal(awards.Length, awards.Distinct().Count());

        // A fresh world without the Final Frontier assembly logs no ribbon lines at all.
        World.Start();
        World.AddOn<MicrobiologyRibbons>();
        World.AddOn<MicrobiologyDatabase>().DiscoverMicrobe(World.Species("Mun Mite"), "Any", "Jeb");
        Assert.DoesNotContain(Debug.Lines, line => line.Contains("ribbon"));
    }

    [Fact]
    public void DebugDiscoverAllDiscoversEverySpeciesWithScience()
    {
        World.Start(GameScenes.SPACECENTER);
        MicrobiologyDatabase database = World.AddOn<MicrobiologyDatabase>();
        World.AddOn<MicrobiologyCore>();

        MicrobiologyCore.DebugDiscoverAllMicrobes();

        // The expected science is the sum of every species' adjusted value, paid both to R&D and
        // to the database total.
        float science = database.AllMicrobes.Sum(m => m.AdjustedScienceValue);
        Assert.Equal(database.AllMicrobes, database.DiscoveredMicrobes);
        Assert.Equal((science, science), (ResearchAndDevelopment.Instance.Science, database.TotalMicrobeScienceEarned));
    }
}
