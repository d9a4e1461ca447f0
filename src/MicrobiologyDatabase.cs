using System;
using System.Collections.Generic;
using System.Globalization;
using MicrobiologyExpansion;
using UnityEngine;

[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public class MicrobiologyDatabase : MonoBehaviour
{
    public static MicrobiologyDatabase Instance { get; private set; }

    public static event Action<Microbe, string> OnMicrobeDiscovered;

    public List<Microbe> AllMicrobes { get; private set; } = new List<Microbe>();
    public List<Microbe> DiscoveredMicrobes { get; private set; } = new List<Microbe>();

    /// <summary>
    /// Tracks cumulative science earned from all microbe discoveries.
    /// Serialized to scenario saves via OnSave/OnLoad.
    /// </summary>
    public float TotalMicrobeScienceEarned { get; private set; } = 0f;

    // Timestamps of discovery — microbe name → Planetarium game time (seconds)
    private Dictionary<string, double> discoveryTimestamps = new Dictionary<string, double>();

    // Biomes in which each microbe was collected — microbe name → set of biome names
    private Dictionary<string, HashSet<string>> discoveryBiomes = new Dictionary<string, HashSet<string>>();

    // Kerbal name that made each discovery — microbe name → Kerbal name
    private Dictionary<string, string> discoveryKerbals = new Dictionary<string, string>();

    // Recovery counts — microbe name → number of times recovered from vessels
    private Dictionary<string, int> sampleRecoveryCounts = new Dictionary<string, int>();

    private const string SAVE_NODE_NAME = "MicrobiologyExpansion";
    private HashSet<string> processedMicrobes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private void Awake()
    {
        // Same single-instance rule as the core: a copy made by a later main menu load destroys
        // itself before loading config or subscribing.
        if (Instance != null) { Destroy(gameObject); return; }
        Instance = this;
        DontDestroyOnLoad(gameObject);
        LoadMicrobesFromConfig();

        // Watch for vessel recoveries so we can track sample recoveries
        GameEvents.onVesselRecovered.Add(OnVesselRecovered);
    }

    private void OnDestroy()
    {
        GameEvents.onVesselRecovered.Remove(OnVesselRecovered);
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// Called when a vessel is recovered. Check if it contains ModuleScienceContainer
    /// with microbiology data. If so, increment recovery count
    /// </summary>
    private void OnVesselRecovered(ProtoVessel vessel, bool quick)
    {
        // Every recovered vessel is scanned, but only science containers holding microbiology
        // samples add to the counts.
        foreach (var protoPart in vessel.protoPartSnapshots)
        {
            foreach (var module in protoPart.modules)
            {
                if (module.moduleName != "ModuleScienceContainer") continue;

                foreach (ConfigNode dataNode in module.moduleValues.GetNodes("ScienceData"))
                {
                    string subjectID = dataNode.GetValue("subjectID") ?? "";
                    if (!subjectID.StartsWith("microbiologySample")) continue;

                    // Extract microbe name from the data title
                    string title = dataNode.GetValue("title") ?? "";
                    if (title.StartsWith("Microbe Sample: "))
                    {
                        // A title such as "Microbe Sample: Foo (Shores)" yields "Foo"; without "
                        // (" the whole remainder is used as the name.
                        string microbeAndBiome = title.Substring("Microbe Sample: ".Length);
                        // Parenthesized biome format is " (...)" so extract microbe name before that
                        int parenIndex = microbeAndBiome.IndexOf(" (");
                        // An index of 0 would give an empty name, so that case keeps the whole
                        // remainder instead.
                        string microbeName = parenIndex > 0 ? microbeAndBiome.Substring(0, parenIndex) : microbeAndBiome;

                        // Counts are keyed by the parsed text, not checked against loaded species,
                        // so unknown names are counted as well.
                        IncrementSampleRecovery(microbeName.Trim());
                    }
                }
            }
        }
    }

    // -----------------------------------------------------------------
    // Asset loading
    // -----------------------------------------------------------------
    private void LoadMicrobesFromConfig()
    {
        AllMicrobes.Clear();
        // Each MICROBE node becomes one species; nodes whose Load returns false are dropped.
        ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("MICROBE");
        foreach (ConfigNode node in nodes)
        {
            Microbe microbe = new Microbe();
            if (microbe.Load(node))
                AllMicrobes.Add(microbe);
        }
        Debug.Log($"[Microbiology Expansion] Loaded {AllMicrobes.Count} microbes from config.");
    }

    // -----------------------------------------------------------------
    // Save / Load
    // -----------------------------------------------------------------

    public void SaveToNode(ConfigNode node)
    {
        // Written as node values and child DISCOVERY nodes; LoadFromNode reads the same keys back.
        node.AddValue("totalScienceEarned", TotalMicrobeScienceEarned);

        foreach (Microbe microbe in DiscoveredMicrobes)
        {
            ConfigNode entry = node.AddNode("DISCOVERY");
            entry.AddValue("name", microbe.name);

            // A missing timestamp is saved as 0, which GetDiscoveryDate reports as "Date unknown".
            double ts = discoveryTimestamps.ContainsKey(microbe.name) ? discoveryTimestamps[microbe.name] : 0.0;
            entry.AddValue("timestamp", ts);

            // Save biome discoveries (multiple biomes possible per microbe)
            if (discoveryBiomes.ContainsKey(microbe.name))
            {
                foreach (string biome in discoveryBiomes[microbe.name])
                    entry.AddValue("biome", biome);
            }

            if (discoveryKerbals.ContainsKey(microbe.name))
                entry.AddValue("discoveredBy", discoveryKerbals[microbe.name]);

            // Save sample recovery count
            if (sampleRecoveryCounts.ContainsKey(microbe.name))
                entry.AddValue("samplesRecovered", sampleRecoveryCounts[microbe.name]);
        }

        // Processed names are saved on their own, separate from discoveries.
        foreach (string name in processedMicrobes)
            node.AddValue("processed", name);

        Debug.Log($"[Microbiology Expansion] Saved {DiscoveredMicrobes.Count} discovered microbes.");
    }

    public void LoadFromNode(ConfigNode node)
    {
        // All state is reset first so loading one save after another does not carry discoveries
        // across games.
        DiscoveredMicrobes.Clear();
        discoveryTimestamps.Clear();
        discoveryBiomes.Clear();
        discoveryKerbals.Clear();
        sampleRecoveryCounts.Clear();
        processedMicrobes.Clear();
        TotalMicrobeScienceEarned = 0f;

        // A missing or unreadable total parses to 0. Saves write a dot, whatever the player's locale.
        float.TryParse(node.GetValue("totalScienceEarned"), NumberStyles.Float, CultureInfo.InvariantCulture, out float savedTotalScience);
        TotalMicrobeScienceEarned = savedTotalScience;

        foreach (ConfigNode entry in node.GetNodes("DISCOVERY"))
        {
            string microbeName = entry.GetValue("name");
            double.TryParse(entry.GetValue("timestamp"), NumberStyles.Float, CultureInfo.InvariantCulture, out double savedTimestamp);

            // Names match case-insensitively, and duplicate entries for one species are skipped.
            Microbe found = AllMicrobes.Find(m => m.name.Equals(microbeName, StringComparison.OrdinalIgnoreCase));
            if (found != null && !DiscoveredMicrobes.Contains(found))
            {
                DiscoveredMicrobes.Add(found);
                discoveryTimestamps[found.name] = savedTimestamp;

                // --- Migration: old saves stored one "biome" line per microbe ---
                // New format also stores multiple biome lines per microbe.
                // Reading all "biome" values handles both cases simultaneously.
                string[] savedBiomes = entry.GetValues("biome");
                if (savedBiomes.Length > 0)
                {
                    discoveryBiomes[found.name] = new HashSet<string>(savedBiomes, StringComparer.OrdinalIgnoreCase);
                }

                // Restore the discoverer's Kerbal name
                string savedKerbal = entry.GetValue("discoveredBy");
                if (!string.IsNullOrEmpty(savedKerbal))
                    discoveryKerbals[found.name] = savedKerbal;

                // Restore sample recovery count
                string savedSamples = entry.GetValue("samplesRecovered");
                // Only positive, parseable counts are kept; anything else is treated as no
                // recoveries.
                if (!string.IsNullOrEmpty(savedSamples) && int.TryParse(savedSamples, out int recoveryCount) && recoveryCount > 0)
                    sampleRecoveryCounts[found.name] = recoveryCount;
            }
            else if (found == null)
            {
                Debug.LogWarning($"[Microbiology Expansion] Save referenced unknown microbe: {microbeName}");
            }
        }

        // --- Backward compatibility: load old "discovered" flat lines ---
        // Very old saves (if any) stored discoveries as "discovered = Name" lines.
        // Convert them to full Microbe entries at load time.
        if (DiscoveredMicrobes.Count == 0)
        {
            string[] oldDiscoveries = node.GetValues("discovered");
            foreach (string microbeName in oldDiscoveries)
            {
                Microbe found = AllMicrobes.Find(m => m.name.Equals(microbeName, StringComparison.OrdinalIgnoreCase));
                if (found != null && !DiscoveredMicrobes.Contains(found))
                {
                    DiscoveredMicrobes.Add(found);
                    discoveryTimestamps[found.name] = 0.0; // Unknown date for legacy saves
                }
            }
        }

        foreach (string name in node.GetValues("processed"))
            if (!string.IsNullOrEmpty(name)) processedMicrobes.Add(name);

        Debug.Log($"[Microbiology Expansion] Loaded {DiscoveredMicrobes.Count} discovered microbes from save.");
    }

    // -----------------------------------------------------------------
    // Discovery logic
    // -----------------------------------------------------------------

    /// <summary>
    /// Marks a microbe as discovered and awards science ONCE.
    /// Science is ONLY awarded on first discovery per save game.
    /// Additional locations are tracked in the biomes list.
    /// Also awards Kerbal experience when science is awarded.
    /// </summary>
    public bool DiscoverMicrobe(Microbe microbe, string biomeName = null, string kerbalName = null)
    {
        if (microbe == null) return false;

        // Science, experience and the timestamp are given only on the first discovery; later calls
        // just add biomes.
        bool wasNewDiscovery = !DiscoveredMicrobes.Contains(microbe);

        // Award science and record timestamp only on absolute first discovery
        if (wasNewDiscovery)
        {
            DiscoveredMicrobes.Add(microbe);
            discoveryTimestamps[microbe.name] = Planetarium.GetUniversalTime();
            if (!string.IsNullOrEmpty(kerbalName)) discoveryKerbals[microbe.name] = kerbalName;
            // AwardScience also raises OnMicrobeDiscovered, so the event fires once per species
            // per save.
            AwardScience(microbe, kerbalName);
            AwardExperience(microbe, kerbalName);
        }

        // Track multiple discovery locations
        if (!string.IsNullOrEmpty(biomeName))
        {
            // Biome sets ignore case, so "Shores" and "shores" count as one location.
            if (!discoveryBiomes.ContainsKey(microbe.name))
                discoveryBiomes[microbe.name] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            discoveryBiomes[microbe.name].Add(biomeName);
        }

        return wasNewDiscovery;
    }

    private void AwardScience(Microbe microbe, string kerbalName = null)
    {
        float science = microbe.AdjustedScienceValue;
        if (ResearchAndDevelopment.Instance != null)
        {
            ResearchAndDevelopment.Instance.AddScience(science, TransactionReasons.ScienceTransmission);
            // The running total grows even when R&D is missing, so it may exceed what the game
            // banked.
            TotalMicrobeScienceEarned += science;

            Debug.Log($"[Microbiology Expansion] Awarded {science} science for {microbe.name}.");
        }
        else
        {
            // Sandbox mode — only the running total is updated
            TotalMicrobeScienceEarned += science;
            Debug.LogWarning("[Microbiology Expansion] R&D unavailable — sandbox mode.");
        }
        // Fire discovery event only on ABSOLUTE FIRST discovery (once per save, ever)
        OnMicrobeDiscovered?.Invoke(microbe, kerbalName);
    }

    private void AwardExperience(Microbe microbe, string kerbalName)
    {
        if (string.IsNullOrEmpty(kerbalName)) return;
        if (HighLogic.CurrentGame == null) return;

        // An unknown name gives no crew member and no log entry.
        ProtoCrewMember crew = HighLogic.CurrentGame.CrewRoster[kerbalName];
        if (crew == null) return;

        // Award experience based on hazard level
        float xpAward;
        string entryType;

        switch (microbe.hazardLevel)
        {
            case HazardLevel.Hazardous:
                xpAward = 10f;
                entryType = "MicrobiologyHazardousDiscovery";
                break;
            case HazardLevel.Risky:
                xpAward = 5f;
                entryType = "MicrobiologyRiskyDiscovery";
                break;
            case HazardLevel.Safe:
            default:
                xpAward = 1f;
                entryType = "MicrobiologySafeDiscovery";
                break;
        }

        // Add to Flight Log
        crew.flightLog.AddEntry(entryType, microbe.homePlanet);
        // UpdateExperience recalculates experience level from total XP
        crew.UpdateExperience();

        Debug.Log($"[Microbiology Expansion] Awarded {xpAward} XP to {kerbalName} " +
                  $"for discovering {microbe.name} ({microbe.hazardLevel}).");
    }

    /// <summary>
    /// Records a microbe discovery without triggering science awards or experience.
    /// </summary>
    public bool RegisterDiscovery(Microbe microbe, string biomeName = null, string kerbalName = null)
    {
        if (microbe == null) return false;
        bool wasNewDiscovery = !DiscoveredMicrobes.Contains(microbe);
        if (wasNewDiscovery)
        {
            DiscoveredMicrobes.Add(microbe);
            discoveryTimestamps[microbe.name] = Planetarium.GetUniversalTime();
            // Restore the Kerbal name if the caller provides one
            if (!string.IsNullOrEmpty(kerbalName)) discoveryKerbals[microbe.name] = kerbalName;
        }

        // Track multiple discovery locations by biome
        if (!string.IsNullOrEmpty(biomeName))
        {
            if (!discoveryBiomes.ContainsKey(microbe.name))
                discoveryBiomes[microbe.name] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            discoveryBiomes[microbe.name].Add(biomeName);
        }

        return wasNewDiscovery;
    }

    /// <summary>
    /// Get microbes that can exist in a specific planet/biome.
    /// </summary>
    public List<Microbe> GetMicrobesInBiome(string planetName, string biomeName, SituationRequirement situation = SituationRequirement.Any)
    {
        // An empty biome name matches nothing rather than every species.
        if (string.IsNullOrEmpty(biomeName)) return new List<Microbe>();

        return AllMicrobes.FindAll(m =>
            (string.IsNullOrEmpty(planetName) || m.homePlanet.Equals(planetName, StringComparison.OrdinalIgnoreCase))
            && Array.Exists(m.biomes.Split(','), b => b.Trim().Equals(biomeName, StringComparison.OrdinalIgnoreCase)
                || b.Trim().Equals("Any", StringComparison.OrdinalIgnoreCase))
            && (m.situation == SituationRequirement.Any || m.situation == situation));
    }

    /// <summary>
    /// Returns the formatted in-game date of discovery, or null if unknown
    /// </summary>
    public string GetDiscoveryDate(Microbe microbe)
    {
        if (!discoveryTimestamps.ContainsKey(microbe.name)) return null;
        double ut = discoveryTimestamps[microbe.name];
        // Timestamps of 0 or less come from legacy entries or saves without a timestamp.
        if (ut <= 0) return "Date unknown";       // Legacy save — no timestamp
        return KSPUtil.PrintDate(ut, true, false);
    }

    /// <summary>
    /// Returns the sorted list of biomes where this microbe was discovered
    /// </summary>
    public List<string> GetDiscoveryBiomes(Microbe microbe)
    {
        if (!discoveryBiomes.ContainsKey(microbe.name)) return new List<string>();
        List<string> biomes = new List<string>(discoveryBiomes[microbe.name]);
        // Returns a sorted copy, so callers cannot change the stored set.
        biomes.Sort(StringComparer.OrdinalIgnoreCase);
        return biomes;
    }

    /// <summary>
    /// Returns the name of the Kerbal who discovered this microbe, or null if unknown
    /// (e.g. discovered before this feature was added to a save)
    /// </summary>
    public string GetDiscoverer(Microbe microbe)
    {
        if (!discoveryKerbals.ContainsKey(microbe.name)) return null;
        return discoveryKerbals[microbe.name];
    }

    /// <summary>
    /// Mark a microbe as "processed" (identified in a lab). Only processed microbes reveal trophic relations.
    /// </summary>
    public bool ProcessMicrobe(Microbe microbe)
    {
        if (microbe == null) return false;
        // Returns false on a repeat so callers can tell a first processing from a duplicate.
        if (processedMicrobes.Contains(microbe.name)) return false; // Already processed

        processedMicrobes.Add(microbe.name);
        Debug.Log($"[Microbiology Expansion] {microbe.name} processed in lab.");
        return true;
    }

    /// <summary>
    /// Check if a microbe has been processed (identified in lab).
    /// </summary>
    public bool IsMicrobeProcessed(Microbe microbe)
    {
        return microbe != null && processedMicrobes.Contains(microbe.name);
    }

    /// <summary>
    /// Get trophic relations that are REVEALED (both predator and prey species processed).
    /// </summary>
    public List<string> GetRevealedTrophicRelations(Microbe microbe)
    {
        var revealed = new List<string>();
        // Nothing is revealed until the predator itself has been processed.
        if (microbe == null || !IsMicrobeProcessed(microbe)) return revealed;

        // A relation shows only when the prey species is also processed; names with no loaded
        // species never show.
        foreach (string preyName in microbe.trophicRelations)
        {
            Microbe prey = AllMicrobes.Find(m => m.name.Equals(preyName, StringComparison.OrdinalIgnoreCase));
            if (prey != null && IsMicrobeProcessed(prey))
            {
                revealed.Add(prey.name);
            }
        }

        return revealed;
    }

    /// <summary>
    /// Check if a microbe has any hidden trophic relations.
    /// </summary>
    public bool HasHiddenTrophicRelations(Microbe microbe)
    {
        if (microbe == null || microbe.trophicRelations.Count == 0) return false;
        // An unprocessed predator hides all its relations.
        if (!IsMicrobeProcessed(microbe)) return microbe.trophicRelations.Count > 0;
        // Relation names with no loaded species are never revealed, so they stay counted as
        // hidden.
        return GetRevealedTrophicRelations(microbe).Count < microbe.trophicRelations.Count;
    }

    /// <summary>
    /// Records that a microbe sample was recovered. Increments recovery count.
    /// Called when ScienceContainer is detected in a vessel being recovered.
    /// </summary>
    public void IncrementSampleRecovery(string microbeName)
    {
        if (string.IsNullOrEmpty(microbeName)) return;

        if (!sampleRecoveryCounts.ContainsKey(microbeName))
            sampleRecoveryCounts[microbeName] = 0;

        sampleRecoveryCounts[microbeName]++;
        Debug.Log($"[Microbiology Expansion] Sample recovery recorded for {microbeName}. Total: {sampleRecoveryCounts[microbeName]}");
    }

    /// <summary>
    /// Returns the count of recoveries for a microbe, or 0 if none
    /// </summary>
    public int GetSampleRecoveryCount(Microbe microbe)
    {
        if (microbe == null) return 0;
        return sampleRecoveryCounts.ContainsKey(microbe.name) ? sampleRecoveryCounts[microbe.name] : 0;
    }

    // Debug / Utility methods
    /// <summary>
    /// Count discovered organisms that are actual "Life" (not categorized as "Debris")
    /// </summary>
    public int DiscoveredLifeCount => DiscoveredMicrobes.FindAll(m => !m.category.Equals("Debris", StringComparison.OrdinalIgnoreCase)).Count;

    /// <summary>
    /// Count discovered organisms categorized as "Debris"
    /// </summary>
    public int DiscoveredDebrisCount => DiscoveredMicrobes.FindAll(m => m.category.Equals("Debris", StringComparison.OrdinalIgnoreCase)).Count;

    /// <summary>
    /// Count total possible organisms that are actual "Life" (not categorized as "Debris")
    /// </summary>
    public int TotalLifeCount => AllMicrobes.FindAll(m => !m.category.Equals("Debris", StringComparison.OrdinalIgnoreCase)).Count;

    /// <summary>
    /// Count total possible organisms categorized as "Debris"
    /// </summary>
    public int TotalDebrisCount => AllMicrobes.FindAll(m => m.category.Equals("Debris", StringComparison.OrdinalIgnoreCase)).Count;

    public void ShowCodexUI()
    {
        // Opens the codex; closing an open one first rebuilds it with the latest data.
        if (MicrobiologyCodexUI.Instance != null)
        {
            MicrobiologyCodexUI.Instance.CloseCodex();
            MicrobiologyCodexUI.Instance.OpenCodex();
        }
    }

    public void DebugDiscoverAllMicrobes()
    {
        foreach (Microbe microbe in AllMicrobes)
            DiscoverMicrobe(microbe);
    }
}
