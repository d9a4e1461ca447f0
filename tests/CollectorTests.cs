/*
 * Exercises the EVA sample collector. A kerbal on EVA collects a sample that is stored as
 * ScienceData in the part's science container. The species is recorded as discovered, with that
 * kerbal as discoverer, but no science is paid until recovery. Discarding removes only microbe
 * samples, and recovering the vessel raises the database's sample count. Each refusal is checked
 * through its on-screen message.
 */
using System.Linq;
using MicrobiologyExpansion;
using UnityEngine;
using Xunit;

public class CollectorTests
{
    /// <summary>A kerbal on EVA on Testworld, flight started, its part with a science container.</summary>
    private static MicroSampleCollector OnEva(string biome, ProtoCrewMember kerbal, bool container = true)
    {
        Vessel eva = World.Vessel("Testworld", biome, kerbal);
        eva.isEVA = true;
        // Leaving out the container lets one test check that the collector supplies its own.
        Part part = container ? eva.AddPart("MicroSampleCollector", "ModuleScienceContainer") : eva.AddPart("MicroSampleCollector");
        World.Frame();
        return part.FindModuleImplementing<MicroSampleCollector>();
    }

    private static ScienceData[] Samples(MicroSampleCollector collector) =>
        collector.part.FindModuleImplementing<ModuleScienceContainer>()?.GetData() ?? new ScienceData[0];

    private static void Start()
    {
        // The database and codex add-ons are both present, so a collect can record a discovery.
        World.Start();
        World.AddOn<MicrobiologyDatabase>();
        World.AddOn<MicrobiologyCodexUI>();
    }

    [Fact]
    public void CollectStoresASampleCappedByTheSubjectAndRegistersTheDiscovery()
    {
        Start();
        ProtoCrewMember bob = World.Kerbal("Bob");
        MicroSampleCollector collector = OnEva("Alpha", bob);
        ScienceExperiment experiment = ResearchAndDevelopment.GetExperiment("microbiologySample");
        ScienceSubject subject = ResearchAndDevelopment.GetExperimentSubject(
            experiment, ExperimentSituations.SrfLanded, collector.vessel.mainBody, "Alpha", "");
        // With 54 of this subject already earned, the sample holds 6, less than the 10 a fresh
        // subject gives.
        subject.science = 54f;

        World.Click(collector, "CollectSample");

        ScienceData sample = Assert.Single(Samples(collector));
        // The subject ID is the experiment ID, then "@", then body, situation and biome run
        // together.
        Assert.Equal(("microbiologySample@TestworldSrfLandedAlpha", 6f), (sample.subjectID, sample.dataAmount));
        Assert.Equal("Microbe Sample: Test Safe (Alpha, Testworld)", sample.title);
        Assert.Equal("1 sample: Test Safe", collector.sampleStatus);
        Assert.True(World.Said("Return to KSC to recover 6 science."));
        Microbe safe = World.Species("Test Safe");
        Assert.Contains(safe, World.Database.DiscoveredMicrobes);
        Assert.Equal(("Bob", "Alpha"), (World.Database.GetDiscoverer(safe), World.Database.GetDiscoveryBiomes(safe).Single()));
        // Unlike a bioscan, collecting pays no science at once; R&D stays at 0.
        Assert.Equal(0f, ResearchAndDevelopment.Instance.Science);
        // The discard event becomes visible only while a sample is carried.
        Assert.True(collector.Events["DiscardSample"].guiActive);

        // A subject already past its cap gives a sample of no science, never less.
        World.Click(collector, "DiscardSample");
        // 70 is already past what this subject can yield, so the new sample carries 0.
        subject.science = 70f;
        World.Click(collector, "CollectSample");
        Assert.Equal(0f, Assert.Single(Samples(collector)).dataAmount);
    }

    [Fact]
    public void CollectRefusesWithItsReason()
    {
        Start();
        MicroSampleCollector pilot = OnEva("Alpha", World.Kerbal("Val", "Pilot"));
        // A pilot sees the status field but not the collect event; a click anyway still gives the
        // reason.
        Assert.True(pilot.Fields["sampleStatus"].guiActive);
        Assert.False(pilot.Events["CollectSample"].guiActive);
        World.Click(pilot, "CollectSample");
        Assert.Contains("Only a Scientist can collect microbe samples.", World.LastMessage);

        MicroSampleCollector aboard = OnEva("Alpha", World.Kerbal("Bill"));
        // Out of EVA, the collector stores nothing.
        aboard.vessel.isEVA = false;
        World.Click(aboard, "CollectSample");
        Assert.Empty(Samples(aboard));

        // A level 1 scientist sees the collect event, but the Risky species in Beta needs level 2.
        MicroSampleCollector novice = OnEva("Beta", World.Kerbal("Nova", "Scientist", 1));
        Assert.True(novice.Events["CollectSample"].guiActive);
        Assert.False(novice.Events["DiscardSample"].guiActive);
        World.Click(novice, "CollectSample");
        Assert.Contains("A Level 2 Scientist is required for Risky specimens.", World.LastMessage);
        MicroSampleCollector adept = OnEva("Gamma", World.Kerbal("Ada", "Scientist", 2));
        World.Click(adept, "CollectSample");
        // The hazardous refusal names both the kerbal and the species, and asks for level 3.
        Assert.Contains("Ada doesn't feel safe collecting a sample of Test Hazard. A Level 3 Scientist", World.LastMessage);

        MicroSampleCollector bob = OnEva("Alpha", World.Kerbal("Bob"));
        World.Click(bob, "CollectSample");
        World.Click(bob, "CollectSample");
        // A second collect in the same biome names the species already carried. In another biome
        // it only says to transfer the sample.
        Assert.Contains("Already carrying a sample of Test Safe.", World.LastMessage);
        bob.vessel.mainBody.BiomeMap = (lat, lon) => "Beta";
        World.Click(bob, "CollectSample");
        Assert.Contains("Already carrying a sample. Transfer it", World.LastMessage);

        bob.vessel.situation = Vessel.Situations.DOCKED;
        World.Click(bob, "CollectSample");
        Assert.Contains("Cannot collect samples in this situation.", World.LastMessage);
        bob.vessel.situation = Vessel.Situations.ORBITING;
        World.Click(bob, "CollectSample");
        // Orbiting gives a no-life message with the lower-flight hint, and the single sample is
        // still the only one.
        Assert.Contains("No microbial life detectable here. Try scanning while flying lower.", World.LastMessage);
        Assert.Single(Samples(bob));

        Object.Destroy(World.Database.gameObject);
        World.Click(bob, "CollectSample");
        Assert.Contains("Database not loaded!", World.LastMessage);

        // A world started from World.TestData refuses with the missing-experiment message, and
        // records no discovery before refusing.
        World.Start(GameScenes.FLIGHT, World.TestData);
        World.AddOn<MicrobiologyDatabase>();
        MicroSampleCollector noExperiment = OnEva("Alpha", World.Kerbal("Bob"));
        World.Click(noExperiment, "CollectSample");
        Assert.Contains("Experiment definition missing.", World.LastMessage);
        Assert.Empty(World.Database.DiscoveredMicrobes);
    }

    [Fact]
    public void DiscardRemovesMicrobeSamplesAndKeepsOtherScience()
    {
        Start();
        MicroSampleCollector collector = OnEva("Alpha", World.Kerbal("Bob"));
        ModuleScienceContainer container = collector.part.FindModuleImplementing<ModuleScienceContainer>();
        // Another experiment's data is placed in the container first, to show that discard leaves
        // it.
        container.AddData(new ScienceData(5f, 1f, 0f, "crewReport@TestworldSrfLandedAlpha", "Crew Report", false, 0u));
        World.Click(collector, "CollectSample");

        World.Click(collector, "DiscardSample");

        Assert.Equal("Crew Report", Assert.Single(container.GetData()).title);
        // After discarding, the status resets and the discard event hides again.
        Assert.Equal("No sample", collector.sampleStatus);
        Assert.False(collector.Events["DiscardSample"].guiActive);
    }

    [Fact]
    public void RecoveringAVesselCountsItsSamples()
    {
        Start();
        MicroSampleCollector collector = OnEva("Alpha", World.Kerbal("Bob"));
        World.Click(collector, "CollectSample");

        // Firing the game's recovery event with the vessel's ProtoVessel makes the database count
        // each carried sample by species.
        GameEvents.onVesselRecovered.Fire(new ProtoVessel(collector.vessel), false);

        Assert.Equal(1, World.Database.GetSampleRecoveryCount(World.Species("Test Safe")));
        MicrobiologyCodexUI.Instance.OpenCodex();
        Assert.Contains("Samples recovered: 1", World.CodexText);
    }

    [Fact]
    public void CollectWithoutAContainerAddsOneAndRegistersTheDiscovery()
    {
        Start();
        MicroSampleCollector collector = OnEva("Alpha", World.Kerbal("Bob"), container: false);

        World.Click(collector, "CollectSample");

        Assert.Single(Samples(collector));
        Assert.Contains(World.Species("Test Safe"), World.Database.DiscoveredMicrobes);
        // When the collector adds its own container, a fresh subject gives the full 10 science.
        Assert.True(World.Said("Return to KSC to recover 10 science."));
    }
}
