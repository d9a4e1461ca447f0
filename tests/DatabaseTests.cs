/*
 * Checks that the database add-on builds its species list from the MICROBE nodes found under the
 * game data folder given to World.Start. Fields that are missing or cannot be parsed fall back to
 * defaults. A second test checks that every shipped species loads.
 */
using System.IO;
using System.Linq;
using Xunit;

public class DatabaseTests
{
    [Fact]
    public void LoadsMicrobesWithDefaultsWhenTheGameStartsTheAddOn()
    {
        // The folder is deleted before the add-on is added, so the microbes come from what
        // World.Start loaded, not from reading the file later.
        string folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(folder, "Microbes.cfg"),
            "MICROBE\n{\n    name = Full\n    category = Algae\n    homePlanet = Eve\n    biomes = Lowlands\n" +
            "    situation = inspace\n    hazardLevel = HAZARDOUS\n    spawnChance = 0.25\n    scienceValue = 12\n" +
            "    trophicRelations = A, B,,C\n}\nMICROBE\n{\n    scienceValue = -3\n    situation = Sideways\n" +
            "    hazardLevel = Deadly\n}\nMICROBE\n{\n    hazardLevel = 7\n    situation = 9\n}\n");
        World.Start(GameScenes.MAINMENU, folder);
        Directory.Delete(folder, true);

        World.AddOn<MicrobiologyDatabase>();

        Microbe full = World.Database.AllMicrobes[0];
        Assert.Equal(3, World.Database.AllMicrobes.Count);
        Assert.Equal(("Full", "Algae", "Eve", "Lowlands"), (full.name, full.category, full.homePlanet, full.biomes));
        // The Hazardous scaling turns a science value of 12 into 36, while a Safe species keeps
        // its value, for example 25 stays 25.
        Assert.Equal((0.25f, 12f, 36f), (full.spawnChance, full.scienceValue, full.AdjustedScienceValue));
        Assert.Equal((HazardLevel.Hazardous, SituationRequirement.InSpace), (full.hazardLevel, full.situation));
        // The empty entry between commas is dropped and spaces around names are trimmed.
        Assert.Equal(new[] { "A", "B", "C" }, full.trophicRelations);
        Microbe bare = World.Database.AllMicrobes[1];
        // A negative science value becomes 25, and unknown hazard and situation words fall back to
        // Safe and Any.
        Assert.Equal(("Unknown Microbe", "Unknown", "Any", 25f), (bare.name, bare.homePlanet, bare.biomes, bare.scienceValue));
        Assert.Equal((HazardLevel.Safe, SituationRequirement.Any), (bare.hazardLevel, bare.situation));
        Assert.Empty(bare.trophicRelations);
        Microbe numbered = World.Database.AllMicrobes[2];
        // Numeric strings such as 7 and 9 are not taken as enum numbers; they fall back like any
        // unknown word.
        Assert.Equal((HazardLevel.Safe, SituationRequirement.Any, 25f), (numbered.hazardLevel, numbered.situation, numbered.AdjustedScienceValue));
    }

    [Fact]
    public void HoldsEveryShippedSpecies()
    {
        World.Start(GameScenes.MAINMENU, World.GameData);

        World.AddOn<MicrobiologyDatabase>();

        string shipped = File.ReadAllText(Path.Combine(World.GameData, "MicrobiologyExpansion", "Microbes.cfg"));
        // Counts the MICROBE node headers in the shipped file, so the test follows any species
        // added to it.
        int nodes = shipped.Split('\n').Count(line => line.Trim() == "MICROBE");
        Assert.Equal(nodes, World.Database.AllMicrobes.Count);
        Microbe crawler = World.Species("Rust Crawler");
        Assert.Equal(("Extremophile", "Duna", "Midlands, Lowlands"), (crawler.category, crawler.homePlanet, crawler.biomes));
        Assert.Equal((HazardLevel.Hazardous, SituationRequirement.Surface, 40f), (crawler.hazardLevel, crawler.situation, crawler.scienceValue));
        Assert.Equal(new[] { "Duna Frostmite" }, crawler.trophicRelations);
        Assert.Equal(1, World.Database.TotalDebrisCount);
    }
}
