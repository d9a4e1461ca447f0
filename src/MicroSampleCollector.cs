/*
 * Adds an EVA-only science action to a part: a scientist kerbal rolls a microbe for the current
 * body, biome and situation, and the result is stored as non-transmittable ScienceData in the
 * part's science container. CollectSample runs a fixed chain of refusals (crew trait, situation,
 * hazard against experience level, duplicate, sample limit) before any data is created, and each
 * refusal only posts a screen message. Stored samples are recognised only by a subject-ID prefix,
 * which SampleCount, HasSampleOfMicrobe and DiscardSample share. UpdateUI sets which field and
 * events are visible and is rerun at start and after each event that completes.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Part module: Microbe Sample Collector (Scientist EVA only).
///
/// Scientist collects samples of biome-specific microbes while on EVA. Each sample
/// carries the microbe's adjusted science value but CANNOT be transmitted — only
/// physically returning the sample to KSC recovers the science.
///
/// Collection flow:
///   1. Scientist goes EVA
///   2. Scientist right-clicks collector → "Collect Microbe Sample"
///   3. Mod checks biome + situation → picks random microbe → adds Science sample
///   4. Science value capped by the remaining science of the biome subject
/// </summary>
public class MicroSampleCollector : PartModule
{
    /// <summary>
    /// Subject IDs built from this experiment begin with this string, so the helpers below tell
    /// microbe samples apart from other science in the same container by prefix.
    /// </summary>
    private const string EXPERIMENT_ID = "microbiologySample";
    /// <summary>
    /// With a limit of one, any held sample blocks the next collection; the duplicate check runs
    /// earlier, so the same microbe gets the more specific message.
    /// </summary>
    private const int MAX_SAMPLES = 1;

    /// <summary>
    /// Hidden until UpdateUI finds the vessel on EVA; not persisted, so after a reload it reads "No
    /// sample" whatever the container holds.
    /// </summary>
    [KSPField(isPersistant = false, guiActive = false, guiName = "Sample Status")]
    public string sampleStatus = "No sample";

    public override void OnStart(StartState state)
    {
        base.OnStart(state);
        // Visibility is computed only here and where events call UpdateUI; a collection that
        // returns early leaves it as it was.
        UpdateUI();
    }

    private void UpdateUI()
    {
        bool onEVA = vessel != null && vessel.isEVA;
        Fields["sampleStatus"].guiActive = onEVA;
        // Collect needs an EVA scientist and cannot be used from another focused vessel; Discard
        // appears only while a prefixed sample is stored.
        Events["CollectSample"].guiActive = onEVA && IsScientist();
        Events["CollectSample"].guiActiveUnfocused = false;
        Events["DiscardSample"].guiActive = onEVA && HasSample();
    }

    // ----------------------------------------------------------------
    // Collect Sample Event
    // ----------------------------------------------------------------

    [KSPEvent(guiActive = false, guiName = "Collect Microbe Sample", active = true)]
    public void CollectSample()
    {
        // IsScientist also returns false off EVA, so a non-EVA vessel gets this message rather
        // than the EVA one below.
        if (!IsScientist())
        {
            ScreenMessages.PostScreenMessage("<color=orange>Only a Scientist can collect microbe samples.</color>", 4f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        if (vessel == null || !vessel.isEVA)
        {
            ScreenMessages.PostScreenMessage("<color=orange>Must be on EVA to collect samples.</color>", 4f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        if (MicrobiologyDatabase.Instance == null)
        {
            ScreenMessages.PostScreenMessage("[Microbiology] Database not loaded!", 4f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        // Determine vessel situation
        SituationRequirement situation = GetEVASituation();
        // GetEVASituation returns Any for vessel situations it does not map, so Any is treated
        // here as unsupported rather than as a wildcard.
        if (situation == SituationRequirement.Any)
        {
            ScreenMessages.PostScreenMessage("<color=orange>Cannot collect samples in this situation.</color>", 4f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        string bodyName = vessel.mainBody.bodyName;
        string biomeName = ScienceUtil.GetExperimentBiome(vessel.mainBody, vessel.latitude, vessel.longitude);

        List<Microbe> candidates = MicrobiologyDatabase.Instance.GetMicrobesInBiome(bodyName, biomeName, situation);

        // The situation cannot be Any at this point, so one of the three hints below is always
        // chosen.
        if (candidates.Count == 0)
        {
            sampleStatus = "No sample";
            string hint = "";
            switch (situation)
            {
                case SituationRequirement.Surface: hint = "Try scanning from orbit."; break;
                case SituationRequirement.InFlight: hint = "Try scanning on the surface."; break;
                case SituationRequirement.InSpace: hint = "Try scanning while flying lower."; break;
            }
            ScreenMessages.PostScreenMessage($"<color=yellow>No microbial life detectable here. {hint}</color>", 5f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        // The roll happens before the hazard, duplicate and limit checks, so a refused attempt can
        // roll a different microbe when retried.
        Microbe pick = PickWeightedRandom(candidates);

        int scientistLevel = GetScientistLevel();

        // Check hazard level vs scientist skill
        if (!CanCollectHazardLevel(pick.hazardLevel, scientistLevel))
        {
            string hazardMsg;
            // Safe specimens always pass CanCollectHazardLevel, so only Risky or Hazardous picks
            // reach this message.
            if (pick.hazardLevel == HazardLevel.Hazardous)
                hazardMsg = $"<color=orange>{GetKerbalName()} doesn't feel safe collecting a sample of {pick.name}. A Level 3 Scientist is required for Hazardous specimens.</color>";
            else
                hazardMsg = $"<color=orange>{GetKerbalName()} doesn't feel safe collecting a sample of {pick.name}. A Level 2 Scientist is required for Risky specimens.</color>";
            ScreenMessages.PostScreenMessage(hazardMsg, 6f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        // Check if we already have a sample of this microbe
        if (HasSampleOfMicrobe(pick))
        {
            ScreenMessages.PostScreenMessage($"<color=orange>Already carrying a sample of {pick.name}. Transfer existing samples to a container before collecting again.</color>", 5f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        // Check sample limit
        if (SampleCount() >= MAX_SAMPLES)
        {
            ScreenMessages.PostScreenMessage($"<color=orange>Already carrying a sample. Transfer it to an Experiment Storage Unit before collecting another.</color>", 5f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        // Null when no experiment definition with this ID is loaded; the sample cannot be built
        // without it.
        ScienceExperiment experiment = ResearchAndDevelopment.GetExperiment(EXPERIMENT_ID);
        if (experiment == null)
        {
            Debug.LogError("[Microbiology Expansion] EXPERIMENT_DEFINITION '" + EXPERIMENT_ID + "' not found!");
            ScreenMessages.PostScreenMessage("[Microbiology] Experiment definition missing. Check MicrobiologyExperiment.cfg.", 5f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        ExperimentSituations sampleSituation;
        // Surface is split by the real vessel situation, so PRELAUNCH and LANDED file under
        // SrfLanded and SPLASHED under SrfSplashed; flight and space use only the Low variants.
        switch (situation)
        {
            case SituationRequirement.InFlight: sampleSituation = ExperimentSituations.FlyingLow; break;
            case SituationRequirement.InSpace: sampleSituation = ExperimentSituations.InSpaceLow; break;
            default: sampleSituation = vessel.situation == Vessel.Situations.SPLASHED ? ExperimentSituations.SrfSplashed : ExperimentSituations.SrfLanded; break;
        }

        // Cap science by what remains in the biome subject
        ScienceSubject biomeSubject = ResearchAndDevelopment.GetExperimentSubject(
            experiment, sampleSituation, vessel.mainBody, biomeName, "");
        // The subject is per situation and biome, not per microbe, so all microbes found in one
        // place draw on one cap. Example: adjusted value 30 with cap 40 and 25 already earned
        // gives min(30, 15) = 15; an exhausted subject gives zero or less, clamped to 0 below.
        float science = Mathf.Min(pick.AdjustedScienceValue, biomeSubject.scienceCap - biomeSubject.science);
        science = Mathf.Max(science, 0f);

        // Samples cannot be transmitted: transmit value and lab boost are zero
        ScienceData sample = new ScienceData(
            science, 0f, 0f,
            biomeSubject.id,
            $"Microbe Sample: {pick.name} ({biomeName}, {bodyName})",
            false, 0u);

        // The sample is kept in this part's own container so it travels with the kerbal; the
        // counting helpers only look here.
        ModuleScienceContainer container = part.FindModuleImplementing<ModuleScienceContainer>();
        if (container == null)
        {
            // No existing container — add a simple one via AddModule
            part.AddModule("ModuleScienceContainer", false);
            container = part.FindModuleImplementing<ModuleScienceContainer>();
        }
        // If no container could be obtained, nothing is stored or registered, but UpdateUI still
        // runs below.
        if (container != null)
        {
            container.AddData(sample);
            int count = SampleCount();
            // Recounted from the container so the status reflects everything stored there, not
            // just this sample.
            sampleStatus = count == 1 ? "1 sample: " + pick.name : $"{count} samples held";
            ScreenMessages.PostScreenMessage($"<color=lime>Sample collected: <b>{pick.name}</b></color>", 5f, ScreenMessageStyle.UPPER_CENTER);
            // F0 rounds to a whole number, so 12.6 science is shown as 13.
            ScreenMessages.PostScreenMessage($"<color=#FFAA00>Return to KSC to recover {science.ToString("F0")} science.</color>", 5f, ScreenMessageStyle.UPPER_CENTER);

            string kerbalName = null;
            List<ProtoCrewMember> crew = vessel.GetVesselCrew();
            // The first crew member is the EVA kerbal; with no crew the discovery is registered
            // with a null name.
            if (crew != null && crew.Count > 0) kerbalName = crew[0].name;
            MicrobiologyDatabase.Instance.RegisterDiscovery(pick, biomeName, kerbalName);
        }

        UpdateUI();
    }

    // ----------------------------------------------------------------
    // Discard Sample Event
    // ----------------------------------------------------------------

    [KSPEvent(guiActive = false, guiName = "Discard Microbe Sample", active = true)]
    public void DiscardSample()
    {
        ModuleScienceContainer container = part.FindModuleImplementing<ModuleScienceContainer>();
        if (container != null)
        {
            // Find and remove microbe samples
            List<ScienceData> toRemove = new List<ScienceData>();
            // Matches are gathered first and removed in a second loop so the container is not
            // altered while its data is being enumerated.
            foreach (ScienceData sd in container.GetData())
            {
                if (sd.subjectID.StartsWith(EXPERIMENT_ID))
                    toRemove.Add(sd);
            }
            foreach (ScienceData sd in toRemove)
                container.RemoveData(sd);
        }
        // The status reset and message happen even if there was no container or nothing matched.
        sampleStatus = "No sample";
        ScreenMessages.PostScreenMessage("<color=yellow>All microbe samples discarded.</color>", 4f, ScreenMessageStyle.UPPER_CENTER);
        UpdateUI();
    }

    // ----------------------------------------------------------------
    // Helpers
    // ----------------------------------------------------------------

    private bool IsScientist()
    {
        if (vessel == null || !vessel.isEVA) return false;
        // An EVA vessel carries its single kerbal at index 0; the trait must equal "Scientist"
        // exactly.
        ProtoCrewMember crew = vessel.GetVesselCrew().Count > 0 ? vessel.GetVesselCrew()[0] : null;
        return crew != null && crew.trait == "Scientist";
    }

    private bool HasSample()
    {
        return SampleCount() > 0;
    }

    private bool HasSampleOfMicrobe(Microbe microbe)
    {
        ModuleScienceContainer container = part.FindModuleImplementing<ModuleScienceContainer>();
        if (container == null) return false;
        foreach (ScienceData sd in container.GetData())
        {
            // Both the prefix and the microbe name in the title must match; samples from other
            // experiments are ignored.
            if (sd.subjectID.StartsWith(EXPERIMENT_ID) && sd.title.Contains(microbe.name))
                return true;
        }
        return false;
    }

    private int SampleCount()
    {
        ModuleScienceContainer container = part.FindModuleImplementing<ModuleScienceContainer>();
        if (container == null) return 0;
        int count = 0;
        foreach (ScienceData sd in container.GetData())
        {
            if (sd.subjectID.StartsWith(EXPERIMENT_ID)) count++;
        }
        return count;
    }

    private SituationRequirement GetEVASituation()
    {
        if (vessel == null) return SituationRequirement.Any;
        // SUB_ORBITAL counts as flight rather than space; DOCKED and any other value fall through
        // to Any.
        switch (vessel.situation)
        {
            case Vessel.Situations.LANDED:
            case Vessel.Situations.SPLASHED:
            case Vessel.Situations.PRELAUNCH:
                return SituationRequirement.Surface;
            case Vessel.Situations.FLYING:
            case Vessel.Situations.SUB_ORBITAL:
                return SituationRequirement.InFlight;
            case Vessel.Situations.ORBITING:
            case Vessel.Situations.ESCAPING:
                return SituationRequirement.InSpace;
        }
        return SituationRequirement.Any;
    }

    /// <summary>
    /// Get the scientist's experience level. Returns 0 if not on EVA or
    /// no crew in vessel.
    /// </summary>
    private int GetScientistLevel()
    {
        if (vessel == null || !vessel.isEVA) return 0;
        List<ProtoCrewMember> crew = vessel.GetVesselCrew();
        if (crew == null || crew.Count == 0) return 0;
        return crew[0].experienceLevel;
    }

    /// <summary>
    /// Get the scientist's kerbal name, or "This Kerbal" fallback.
    /// </summary>
    private string GetKerbalName()
    {
        if (vessel == null || !vessel.isEVA) return "This Kerbal";
        List<ProtoCrewMember> crew = vessel.GetVesselCrew();
        if (crew == null || crew.Count == 0) return "This Kerbal";
        return crew[0].name;
    }

    /// <summary>
    /// Check if the scientist can collect a microbe at the given hazard level.
    /// Safe = any level, Risky = level 2+, Hazardous = level 3+.
    /// </summary>
    private bool CanCollectHazardLevel(HazardLevel hazard, int scientistLevel)
    {
        // A level 2 scientist passes Safe and Risky but fails Hazardous; hazard values outside the
        // three cases fall through to allowed.
        switch (hazard)
        {
            case HazardLevel.Safe: return scientistLevel >= 0;
            case HazardLevel.Risky: return scientistLevel >= 2;
            case HazardLevel.Hazardous: return scientistLevel >= 3;
        }
        return true;
    }

    /// <summary>
    /// Pick a microbe at random, weighted by its spawn chance.
    /// </summary>
    private Microbe PickWeightedRandom(List<Microbe> candidates)
    {
        // Each weight is floored at 0.01 so a microbe with zero or negative spawnChance can still
        // be drawn.
        float totalWeight = 0f;
        foreach (Microbe m in candidates)
            totalWeight += Mathf.Max(m.spawnChance, 0.01f);

        // Example: weights 0.5, 0 (counted as 0.01) and 1.0 total 1.51; a roll of 0.505 passes at
        // the second cumulative step 0.51 and picks the middle microbe.
        float roll = UnityEngine.Random.Range(0f, totalWeight);
        float cumulative = 0f;
        foreach (Microbe m in candidates)
        {
            cumulative += Mathf.Max(m.spawnChance, 0.01f);
            if (roll <= cumulative) return m;
        }
        // Reached only if rounding leaves the roll above the last cumulative sum; the caller
        // passes a non-empty list.
        return candidates[candidates.Count - 1];
    }

    /// <summary>
    /// Fixed part description, independent of crew or situation.
    /// </summary>
    public override string GetInfo()
    {
        return "Microbe Sample Collector\n" +
               "Scientist EVA only.\n" +
               "Collect surface microbe samples for recovery science.\n" +
               "Samples cannot be transmitted — must be physically returned to KSC.";
    }
}
