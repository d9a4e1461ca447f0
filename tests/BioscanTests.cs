/*
 * Runs the bioscan part module inside a simulated game world. Each test starts a fresh World, adds
 * the database and the codex as needed, and builds a vessel on Testworld in a chosen biome. It
 * then drives the module by clicking its part events and advancing frames. The first test follows
 * a successful scan, a repeat on a known species and a hazardous find. The second walks the
 * refusals in the order the module checks them, and the third reads the editor info text.
 */
using MicrobiologyExpansion;
using UnityEngine;
using Xunit;

public class BioscanTests
{
    /// <summary>
    /// Adds a new part to the vessel on each call and returns that part's bioscan module.
    /// </summary>
    private static MicroBioscanModule Scanner(Vessel vessel) =>
        vessel.AddPart("MicroBioscanModule").FindModuleImplementing<MicroBioscanModule>();

    [Fact]
    public void RunBioscanDiscoversTheCandidateAwardsScienceAndOpensTheCodex()
    {
        World.Start();
        World.AddOn<MicrobiologyDatabase>();
        World.AddOn<MicrobiologyCodexUI>();
        ProtoCrewMember jeb = World.Kerbal("Jeb", "Pilot");
        Vessel vessel = World.Vessel("Testworld", "Alpha", jeb);
        MicroBioscanModule scanner = Scanner(vessel);
        World.Frame();
        // Joins the species name and the kerbal passed to the discovery event with a slash, so one
        // assertion checks both arguments.
        string heard = null;
        System.Action<Microbe, string> listener = (m, kerbal) => heard = m.name + "/" + kerbal;
        // The event is static, so the handler is removed in finally; a failing click would
        // otherwise leave it attached to fire in later tests.
        MicrobiologyDatabase.OnMicrobeDiscovered += listener;
        try
        {
            World.Click(scanner, "RunBioscan");
        }
        finally
        {
            MicrobiologyDatabase.OnMicrobeDiscovered -= listener;
        }

        Microbe found = World.Species("Test Safe");
        Assert.Equal("New microbe detected!", scanner.status);
        Assert.Equal(new[] { found }, World.Database.DiscoveredMicrobes);
        // The 10 points of Test Safe are counted twice: once in R&D science and once in the
        // database's own microbe total.
        Assert.Equal((10f, 10f), (ResearchAndDevelopment.Instance.Science, World.Database.TotalMicrobeScienceEarned));
        Assert.Equal(("Jeb", "Test Safe/Jeb"), (World.Database.GetDiscoverer(found), heard));
        Assert.Equal(new[] { "Alpha" }, World.Database.GetDiscoveryBiomes(found));
        Assert.Equal(new[] { "MicrobiologySafeDiscovery,Testworld" }, jeb.flightLog.Entries);
        // The vessel starts with 1000 charge and a scan costs 30, so 1000 - 30 = 970.
        Assert.Equal(970, vessel.resources["ElectricCharge"]);
        Assert.True(World.Said("NEW DISCOVERY: Test Safe") && World.Said("+10 Science"));
        Assert.True(MicrobiologyCodexUI.Instance.IsOpen);

        // Seven seconds clears the 6-second cooldown. A species already discovered gives status
        // Known microbe and no more science.
        World.Frame(7f);
        World.Click(scanner, "RunBioscan");
        Assert.Equal("Known microbe", scanner.status);
        Assert.Equal(10f, ResearchAndDevelopment.Instance.Science);

        // A second discovery, hazardous, keeps the codex open and rebuilt; so does the part event.
        vessel.mainBody.BiomeMap = (lat, lon) => "Gamma";
        World.Frame(7f);
        World.Click(scanner, "RunBioscan");
        Assert.Equal("HAZARDOUS detected!", scanner.status);
        // The total rises from 10 to 40, so the hazardous species adds 30.
        Assert.Equal(40f, ResearchAndDevelopment.Instance.Science);
        Assert.Contains("Test Hazard", World.CodexNames);
        World.Click(scanner, "OpenCodex");
        Assert.True(MicrobiologyCodexUI.Instance.IsOpen);
        // Opening the codex through the part event while it is already open still leaves exactly
        // one popup.
        Assert.Single(PopupDialog.Open);
    }

    [Fact]
    public void RunBioscanStopsAtEachGate()
    {
        World.Start();
        World.AddOn<MicrobiologyDatabase>();
        Vessel vessel = World.Vessel("Testworld", "Alpha");
        MicroBioscanModule scanner = Scanner(vessel);
        World.Frame();

        // A new vessel has no connection, so the scan stops before any charge is drawn and 1000
        // remains.
        World.Click(scanner, "RunBioscan");
        Assert.Equal("No connection", scanner.status);
        Assert.Equal(1000, vessel.resources["ElectricCharge"]);

        vessel.connection.IsConnected = true;
        // 20 is below the 30 a scan costs, so the scan is refused and nothing is drawn.
        vessel.resources["ElectricCharge"] = 20;
        World.Click(scanner, "RunBioscan");
        Assert.Equal("Insufficient power", scanner.status);
        Assert.Equal(20, vessel.resources["ElectricCharge"]);

        vessel.resources["ElectricCharge"] = 100;
        // On Deadworld the scan gets past the power check and spends the charge: 100 becomes 70,
        // yet it reports No signal.
        vessel.mainBody = new CelestialBody("Deadworld") { BiomeMap = (lat, lon) => "Alpha" };
        World.Click(scanner, "RunBioscan");
        Assert.Equal("No signal", scanner.status);
        Assert.Equal(70, vessel.resources["ElectricCharge"]);

        // The next click falls inside the cooldown, so it only reports the time left and draws no
        // charge.
        World.Click(scanner, "RunBioscan");
        Assert.Contains("(6s remaining)", World.LastMessage);
        Assert.Equal(70, vessel.resources["ElectricCharge"]);
        // 6 - 4.5 leaves 1.5 seconds, which the status shows as 2s. Two more seconds end the
        // cooldown.
        World.Frame(4.5f);
        Assert.Equal("Recharging: 2s", scanner.status);
        World.Frame(2f);
        Assert.Equal("Ready", scanner.status);

        // A body with no PLANET_BIOSCAN entry still scans and logs a warning that names the
        // fallback it used.
        vessel.mainBody = new CelestialBody("Nowhere");
        World.Click(scanner, "RunBioscan");
        Assert.Contains("Warning: [Microbiology Expansion] No PLANET_BIOSCAN entry for 'Nowhere', using fallback 0,4.", Debug.Lines);

        // Neither "Alpha" nor "Canyons" is the biome "Alph".
        vessel.mainBody = new CelestialBody("Testworld") { BiomeMap = (lat, lon) => "Alph" };
        World.Frame(7f);
        World.Click(scanner, "RunBioscan");
        // When no species matches, the hint depends on the situation: landed it suggests orbit,
        // orbiting it suggests flying lower.
        Assert.Equal("No life detected", scanner.status);
        Assert.Contains("Try scanning from orbit.", World.LastMessage);
        vessel.situation = Vessel.Situations.ORBITING;
        // The charge is refilled so that power is not what stops the orbital scan.
        vessel.resources["ElectricCharge"] = 100;
        World.Frame(7f);
        World.Click(scanner, "RunBioscan");
        Assert.Contains("Try scanning while flying lower.", World.LastMessage);

        // Once the database object is destroyed, a scan ends in Error instead of throwing.
        Object.Destroy(World.Database.gameObject);
        World.Frame(7f);
        World.Click(scanner, "RunBioscan");
        Assert.Equal("Error", scanner.status);
        Assert.Contains("Database not loaded!", World.LastMessage);
    }

    [Fact]
    public void PartInfoStatesTheCostsAndTimes()
    {
        World.Start();
        // One part carries all three modules, so each GetInfo is read from the same part.
        Part part = World.Vessel("Testworld", "Alpha").AddPart("MicroBioscanModule", "MicroSampleCollector", "MicroLabProcessor");

        string scan = part.FindModuleImplementing<MicroBioscanModule>().GetInfo();
        string collect = part.FindModuleImplementing<MicroSampleCollector>().GetInfo();
        string lab = part.FindModuleImplementing<MicroLabProcessor>().GetInfo();

        Assert.Contains("Cooldown: 6 seconds.\nRequires: 30 ElectricCharge per scan.", scan);
        Assert.Contains("Scientist EVA only.", collect);
        Assert.Contains("Requires: 50 EC per sample (upfront).", lab);
        // Lab times are listed in two columns by scientist level, from 0 to 5.
        Assert.Contains("Lvl 0: 3 weeks  |  Lvl 1: 1 week\n  Lvl 2: 5 days   |  Lvl 3: 3 days\n  Lvl 4: 1 day    |  Lvl 5: 5 hours", lab);
    }
}
