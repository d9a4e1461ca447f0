/*
 * Runs the lab processor module on a landed vessel in a fresh game and stores microbe samples in
 * its science container. Game time then advances frame by frame to watch a batch start, count
 * down, finish or be refused. Durations are checked through the estimate the lab posts, its status
 * fields and the R&D science total.
 */
using MicrobiologyExpansion;
using UnityEngine;
using Xunit;

public class LabTests
{
    /// <summary>A lab on a landed vessel in flight, with the crew given.</summary>
    private static MicroLabProcessor Lab(params ProtoCrewMember[] crew)
    {
        // Each call starts a new game, so a second lab in one test sees none of the first one's
        // state.
        World.Start();
        World.AddOn<MicrobiologyDatabase>();
        World.AddOn<MicrobiologyCodexUI>();
        // The database and codex exist before the part, and the frame below runs each new
        // behaviour's Start.
        Part part = World.Vessel("Testworld", "Alpha", crew).AddPart("MicroLabProcessor", "ModuleScienceContainer");
        World.Frame();
        return part.FindModuleImplementing<MicroLabProcessor>();
    }

    /// <summary>Stores microbe samples in the lab, as a kerbal storing experiments does.</summary>
    private static void Store(MicroLabProcessor lab, params string[] microbes)
    {
        // The title carries the species name, so storing one name twice gives two samples of it.
        // The frame that follows lets the status be read after Update.
        foreach (string name in microbes)
            lab.part.FindModuleImplementing<ModuleScienceContainer>().AddData(new ScienceData(
                10f, 0f, 0f, "microbiologySample@TestworldSrfLandedAlpha", $"Microbe Sample: {name} (Alpha, Testworld)", false, 0u));
        World.Frame();
    }

    [Fact]
    public void BatchesRunToCompletionOverTime()
    {
        MicroLabProcessor lab = Lab(World.Kerbal("Bob", "Scientist", 2));
        Store(lab, "Test Hazard", "Test Hazard");
        Assert.Equal("2 unprocessed / 2 total", lab.processorStatus);
        Assert.True(lab.Events["StartProcessing"].guiActive);

        World.Click(lab, "StartProcessing");
        // Starting two samples drew 100 EC, taking the vessel from 1000 down to 900.
        Assert.Equal(900, lab.vessel.resources["ElectricCharge"]);
        // At Scientist level 2 each sample takes 108000 s, so two samples make 216000 s, which
        // reads as 1w 3d.
        Assert.Contains("Estimated time: 1w 3d (Scientist Level 2)", World.LastMessage);
        // This stops 90 s short of the end, and the countdown shows 1m. The next 100 s finish the
        // batch.
        World.Frame(2 * 108000 - 90);
        Assert.Equal(("Processing 2 sample(s)...", "1m"), (lab.processorStatus, lab.timeRemainingStr));
        Assert.True(lab.Events["CancelProcessing"].guiActive && lab.Fields["timeRemainingStr"].guiActive);
        World.Frame(100);
        // Two samples of one species count as one analysis worth 15 science, and the codex stays
        // closed.
        Assert.True(World.Database.IsMicrobeProcessed(World.Species("Test Hazard")));
        Assert.Equal(15f, ResearchAndDevelopment.Instance.Science);
        Assert.True(World.Said("Lab processing complete: 1 sample(s) analysed!"));
        Assert.False(MicrobiologyCodexUI.Instance.IsOpen);
        // The final status appears only after one more frame.
        World.Frame();
        Assert.Equal("All 2 sample(s) processed", lab.processorStatus);

        // Test Safe is registered and the codex is open, so the revealed relation shows in the
        // codex text.
        World.Database.RegisterDiscovery(World.Species("Test Safe"));
        MicrobiologyCodexUI.Instance.OpenCodex();
        Store(lab, "Test Safe", "Test Risky");
        World.Click(lab, "StartProcessing");
        World.Frame(2 * 108000 + 1);
        // The second batch adds 12.5 science, bringing the total to 27.5.
        Assert.Equal(27.5f, ResearchAndDevelopment.Instance.Science);
        Assert.Contains("2 trophic relation(s) revealed!", World.LastMessage);
        Assert.Contains("Consumes: Test Risky", World.CodexText);
    }

    [Fact]
    public void StartProcessingRefusesWithItsReasonAndCancelKeepsTheSamples()
    {
        ProtoCrewMember val = World.Kerbal("Val", "Pilot");
        // Val is a pilot, so with no scientist the start event is hidden, yet a click still posts
        // the reason.
        MicroLabProcessor lab = Lab(val);
        Assert.Equal("No microbe samples stored", lab.processorStatus);
        Store(lab, "Test Safe");
        Assert.False(lab.Events["StartProcessing"].guiActive);
        World.Click(lab, "StartProcessing");
        Assert.Contains("A Scientist crew member is required", World.LastMessage);

        // Bob defaults to a level 3 scientist. 30 EC is below the 50 EC that one sample needs, and
        // no charge is drawn.
        lab.vessel.crew.Add(World.Kerbal("Bob"));
        lab.vessel.resources["ElectricCharge"] = 30;
        World.Click(lab, "StartProcessing");
        Assert.Contains("Insufficient power. Processing requires 50 EC", World.LastMessage);
        Assert.Equal(30, lab.vessel.resources["ElectricCharge"]);

        lab.vessel.resources["ElectricCharge"] = 100;
        World.Click(lab, "StartProcessing");
        // A second click while a run is going is refused.
        World.Click(lab, "StartProcessing");
        Assert.Contains("Processing already in progress.", World.LastMessage);
        World.Click(lab, "CancelProcessing");
        Assert.False(lab.isProcessing);
        // Long after any run would have ended, the cancelled batch still leaves its sample
        // unprocessed.
        World.Frame(10 * 64800);
        Assert.Equal("1 unprocessed / 1 total", lab.processorStatus);
        Assert.True(lab.Events["StartProcessing"].guiActive);

        // Marking the species processed directly leaves no sample to work on, and destroying the
        // database gives its own message.
        World.Database.ProcessMicrobe(World.Species("Test Safe"));
        World.Click(lab, "StartProcessing");
        Assert.Contains("No unprocessed microbe samples found.", World.LastMessage);
        Object.Destroy(World.Database.gameObject);
        World.Click(lab, "StartProcessing");
        Assert.Contains("Database not loaded!", World.LastMessage);
    }

    [Fact]
    public void ProcessingTimeFollowsTheBestScientistsLevel()
    {
        // Only scientists count and the best level wins: Bob's 2 beats Ann's 1, and pilot Jeb's 5
        // is ignored. Four samples take 2w 6d, twice the two-sample time.
        MicroLabProcessor lab = Lab(World.Kerbal("Ann", "Scientist", 1), World.Kerbal("Bob", "Scientist", 2), World.Kerbal("Jeb", "Pilot", 5));
        Store(lab, "Test Safe", "Test Risky", "Test Hazard", "Test Flyer");
        World.Click(lab, "StartProcessing");
        Assert.Contains("Estimated time: 2w 6d (Scientist Level 2)", World.LastMessage);

        // At level 9 one sample takes 18000 s, shown as 5h.
        lab = Lab(World.Kerbal("Wernher", "Scientist", 9));
        Store(lab, "Test Safe");
        World.Click(lab, "StartProcessing");
        Assert.Contains("Estimated time: 5h (Scientist Level 9)", World.LastMessage);
        Assert.Equal(18000, lab.processingEndUT - lab.processingStartUT);
    }
}
