/*
 * Runs a timed analysis of microbe samples held in this part's science container, with the crew's
 * best Scientist level setting the duration. StartProcessing checks database, scientist, idle
 * state and samples, then draws 50 EC per unprocessed sample up front. It stores the queued
 * microbe names and an end time in universal time in persistent fields. OnUpdate compares that end
 * time with current universal time every flight frame, refreshes status and button visibility, and
 * calls CompleteProcessing once it has passed. CancelProcessing clears the same fields without
 * touching the samples. CompleteProcessing marks each queued microbe processed through
 * MicrobiologyDatabase, adds bonus science, and counts newly revealed trophic relations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MicrobiologyExpansion;
using UnityEngine;

/// <summary>
/// Microbiology Processing Lab — accepts stored microbe samples and analyses them over time.
///
/// Processing takes real in-game time based on the crew Scientist level:
///   Level 0: 3 weeks  |  Level 1: 1 week   |  Level 2: 5 days
///   Level 3: 3 days   |  Level 4: 1 day    |  Level 5: 5 hours
///
/// On completion, each analysed microbe reveals its trophic relationships in the Codex,
/// with a small one-time science bonus. Processing can be cancelled at any time;
/// the samples then remain unprocessed.
/// </summary>
public class MicroLabProcessor : PartModule
{
    // ── Persistent state ───────────────────────────────────────────────────
    [KSPField(isPersistant = true)]
    public bool isProcessing = false;

    /// <summary>
    /// Saved with the vessel like the other fields here; it is set at start and cleared on cancel,
    /// but the completion check reads only processingEndUT.
    /// </summary>
    [KSPField(isPersistant = true)]
    public double processingStartUT = 0;

    /// <summary>
    /// Absolute universal time, so time warp and time spent away from the vessel count toward
    /// completion; on reload a passed end time completes on the first flight update.
    /// </summary>
    [KSPField(isPersistant = true)]
    public double processingEndUT = 0;

    /// <summary>
    /// Shown in the status text while processing; it matches the queue length because only samples
    /// that resolve to a microbe are counted.
    /// </summary>
    [KSPField(isPersistant = true)]
    public int samplesBeingProcessed = 0;

    /// <summary>
    /// Microbe names joined by commas. It holds names, not sample data, so completion works from
    /// the names even if the samples change meanwhile.
    /// </summary>
    [KSPField(isPersistant = true)]
    public string processingQueueStr = "";

    // ── GUI fields ─────────────────────────────────────────────────────────
    [KSPField(isPersistant = false, guiActive = true, guiName = "Lab Status")]
    public string processorStatus = "Idle";

    /// <summary>
    /// Hidden until OnUpdate sees a run in progress.
    /// </summary>
    [KSPField(isPersistant = false, guiActive = false, guiName = "Time Remaining")]
    public string timeRemainingStr = "";

    // ── Constants ──────────────────────────────────────────────────────────
    private const string EXPERIMENT_ID = "microbiologySample";
    /// <summary>
    /// Charged once per sample when processing starts, not over time.
    /// </summary>
    private const double EC_PER_SAMPLE = 50.0; // ElectricCharge consumed per sample processed

    /// <summary>
    /// Indexed by Scientist level 0–5, in seconds with 6-hour days and 7-day weeks as FormatTime
    /// uses: 21600 is one day and 151200 one week.
    /// </summary>
    private static readonly double[] ProcessingTimePerSample = new double[]
    {
        453600, // 3 weeks
        151200, // 7 days (1 week)
        108000, // 5 days
        64800,  // 3 days
        21600,  // 1 day
        18000   // 5 hours
    };

    /// <summary>
    /// Bonus is half the microbe's adjusted science value, e.g. 20 gives 10.
    /// </summary>
    private const float PROCESSING_SCIENCE_MULTIPLIER = 0.5f;

    // ── Update ─────────────────────────────────────────────────────────────
    public override void OnUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight) return;

        if (isProcessing)
        {
            double now = Planetarium.GetUniversalTime();
            double remaining = processingEndUT - now;

            // A zero or negative remainder means the end time has passed, however long ago.
            if (remaining <= 0)
            {
                CompleteProcessing();
            }
            else
            {
                processorStatus = $"Processing {samplesBeingProcessed} sample(s)...";
                timeRemainingStr = FormatTime(remaining);

                // Button and field visibility are reset every frame, so the menu follows the state
                // even after a reload.
                Fields["timeRemainingStr"].guiActive = true;
                Events["StartProcessing"].guiActive = false;
                Events["CancelProcessing"].guiActive = true;
            }
        }
        else
        {
            Fields["timeRemainingStr"].guiActive = false;
            Events["CancelProcessing"].guiActive = false;

            // Both counts rescan the container each idle frame.
            int unprocessed = CountUnprocessedSamples();
            int total = CountMicrobeSamples();

            if (total == 0)
                processorStatus = "No microbe samples stored";
            else if (unprocessed == 0)
                processorStatus = $"All {total} sample(s) processed";
            else
                processorStatus = $"{unprocessed} unprocessed / {total} total";

            // Start is offered only with something to process and a Scientist aboard;
            // StartProcessing repeats both checks itself.
            Events["StartProcessing"].guiActive = unprocessed > 0 && HasScientist();
        }
    }

    // ── Events ─────────────────────────────────────────────────────────────
    [KSPEvent(guiActive = true, guiName = "Start Processing", active = true)]
    public void StartProcessing()
    {
        // Must come first, because GetUnprocessedSamples uses the database instance without
        // checking it.
        if (MicrobiologyDatabase.Instance == null)
        {
            ScreenMessages.PostScreenMessage(
                "[Microbiology] Database not loaded!", 4f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        if (!HasScientist())
        {
            ScreenMessages.PostScreenMessage(
                "<color=orange>A Scientist crew member is required to process microbe samples.</color>",
                4f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        if (isProcessing)
        {
            ScreenMessages.PostScreenMessage(
                "<color=yellow>Processing already in progress.</color>",
                4f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        List<ScienceData> unprocessed = GetUnprocessedSamples();
        if (unprocessed.Count == 0)
        {
            ScreenMessages.PostScreenMessage(
                "<color=yellow>No unprocessed microbe samples found.</color>",
                4f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        // Check and consume ElectricCharge for all queued samples
        double totalECRequired = EC_PER_SAMPLE * unprocessed.Count;
        // For 4 samples the draw is 200 EC and at least 198 must arrive; a short draw is pushed
        // back before returning.
        double ecAvailable = part.RequestResource("ElectricCharge", totalECRequired, ResourceFlowMode.ALL_VESSEL);
        if (ecAvailable < totalECRequired * 0.99)
        {
            // Return any partial draw
            part.RequestResource("ElectricCharge", -ecAvailable, ResourceFlowMode.ALL_VESSEL);
            ScreenMessages.PostScreenMessage(
                $"<color=orange>Insufficient power. Processing requires {totalECRequired:F0} EC " +
                $"({EC_PER_SAMPLE:F0} per sample × {unprocessed.Count} samples).</color>",
                5f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        int scientistLevel = GetBestScientistLevel();
        // Levels above 5 use the 5-hour rate, and negative values use level 0.
        int levelIndex = Mathf.Clamp(scientistLevel, 0, ProcessingTimePerSample.Length - 1);
        double secondsPerSample = ProcessingTimePerSample[levelIndex];
        // Time scales with sample count: 3 samples at level 2 give 3 × 108000 = 324000 s, which
        // FormatTime shows as "2w 1d".
        double totalSeconds = secondsPerSample * unprocessed.Count;

        List<string> queue = new List<string>();
        foreach (ScienceData data in unprocessed)
        {
            Microbe m = GetMicrobeFromScienceData(data);
            if (m != null) queue.Add(m.name);
        }
        // Duplicate samples of one microbe put its name in the queue more than once.
        processingQueueStr = string.Join(",", queue);
        samplesBeingProcessed = unprocessed.Count;
        processingStartUT = Planetarium.GetUniversalTime();
        processingEndUT = processingStartUT + totalSeconds;
        // Set after the other fields, so the next OnUpdate sees a complete state.
        isProcessing = true;

        string timeLabel = FormatTime(totalSeconds);
        ScreenMessages.PostScreenMessage(
            $"<color=#44CCFF>Processing {unprocessed.Count} sample(s) started. " +
            $"Estimated time: {timeLabel} (Scientist Level {scientistLevel}).</color>",
            7f, ScreenMessageStyle.UPPER_CENTER);
        Debug.Log($"[Microbiology Expansion] Processing started. {unprocessed.Count} samples, " +
                  $"level {scientistLevel}, duration {timeLabel}.");
    }

    [KSPEvent(guiActive = false, guiName = "Cancel Processing", active = true)]
    public void CancelProcessing()
    {
        if (!isProcessing) return;

        // Only the timer state is cleared; the samples stay in the container and count as
        // unprocessed again.
        isProcessing = false;
        processingQueueStr = "";
        samplesBeingProcessed = 0;
        processingStartUT = 0;
        processingEndUT = 0;

        ScreenMessages.PostScreenMessage(
            "<color=yellow>Processing cancelled. Samples remain unprocessed.</color>",
            5f, ScreenMessageStyle.UPPER_CENTER);
    }

    // ── Completion ─────────────────────────────────────────────────────────
    private void CompleteProcessing()
    {
        // Cleared first so OnUpdate stops calling this method even when the early return below is
        // taken.
        isProcessing = false;

        if (MicrobiologyDatabase.Instance == null)
        {
            processingQueueStr = "";
            return;
        }

        // Empty entries are dropped, so an empty queue string gives no work and the "already
        // analysed" message.
        List<string> queue = new List<string>(
            processingQueueStr.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

        int completed = 0;
        int relationsRevealed = 0;
        float scienceAwarded = 0;

        foreach (string microbeName in queue)
        {
            // Names are matched case-insensitively and trimmed; a name no longer in the database
            // is skipped.
            Microbe microbe = MicrobiologyDatabase.Instance.AllMicrobes.Find(
                delegate(Microbe m) { return m.name.Equals(microbeName.Trim(), StringComparison.OrdinalIgnoreCase); });
            if (microbe == null) continue;

            // The relation count is read before and after ProcessMicrobe, so only relations
            // revealed by this call are added.
            int relCountBefore = MicrobiologyDatabase.Instance.GetRevealedTrophicRelations(microbe).Count;

            bool processed = MicrobiologyDatabase.Instance.ProcessMicrobe(microbe);
            if (processed)
            {
                completed++;

                // Science is added only when ProcessMicrobe returns true, R&D exists and the bonus
                // is positive.
                float bonusScience = microbe.AdjustedScienceValue * PROCESSING_SCIENCE_MULTIPLIER;
                if (ResearchAndDevelopment.Instance != null && bonusScience > 0)
                {
                    ResearchAndDevelopment.Instance.AddScience(
                        bonusScience, TransactionReasons.ScienceTransmission);
                    scienceAwarded += bonusScience;
                }

                int relCountAfter = MicrobiologyDatabase.Instance.GetRevealedTrophicRelations(microbe).Count;
                relationsRevealed += (relCountAfter - relCountBefore);
            }
        }

        // Also count relations in the opposite direction, once for each species in the batch:
        foreach (string microbeName in queue.Distinct())
        {
            // Walks each species in the batch once, however many samples it had.
            Microbe microbe = MicrobiologyDatabase.Instance.AllMicrobes.Find(
                delegate(Microbe m) { return m.name.Equals(microbeName.Trim(), StringComparison.OrdinalIgnoreCase); });
            if (microbe == null) continue;

            // Counts relations from processed microbes that point at this one. Batch-mates queued
            // after it are skipped: the first loop already counted those.
            foreach (Microbe other in MicrobiologyDatabase.Instance.AllMicrobes)
            {
                // Microbes outside the batch have queue index -1, so an already-processed outside
                // microbe always passes the next check.
                if (!MicrobiologyDatabase.Instance.IsMicrobeProcessed(other)) continue;
                // For queue "A,B", a relation of B toward A is skipped when A is checked, since B
                // is queued later, while A's relation toward B is counted.
                if (queue.IndexOf(other.name) > queue.IndexOf(microbe.name)) continue;

                if (other.trophicRelations.Contains(microbe.name))
                    relationsRevealed++;
            }
        }

        // The queue is cleared whether or not anything was processed.
        processingQueueStr = "";
        samplesBeingProcessed = 0;

        if (completed > 0)
        {
            ScreenMessages.PostScreenMessage(
                $"<color=#44CCFF>Lab processing complete: {completed} sample(s) analysed!</color>",
                7f, ScreenMessageStyle.UPPER_CENTER);
            if (scienceAwarded > 0)
                ScreenMessages.PostScreenMessage(
                    $"<color=#FFAA00>+{scienceAwarded:F0} Science from lab analysis.</color>",
                    6f, ScreenMessageStyle.UPPER_CENTER);
            if (relationsRevealed > 0)
                ScreenMessages.PostScreenMessage(
                    $"<color=#FF9944>{relationsRevealed} trophic relation(s) revealed! " +
                    "Check the Codex.</color>",
                    7f, ScreenMessageStyle.UPPER_CENTER);
        }
        else
        {
            ScreenMessages.PostScreenMessage(
                "<color=yellow>Processing complete — samples were already analysed.</color>",
                5f, ScreenMessageStyle.UPPER_CENTER);
        }

        // The codex is refreshed only when it is already open; completion never opens it.
        if (MicrobiologyCodexUI.Instance != null && MicrobiologyCodexUI.Instance.IsOpen)
            MicrobiologyDatabase.Instance.ShowCodexUI();

        Debug.Log($"[Microbiology Expansion] Processing complete. {completed} processed, " +
                  $"+{scienceAwarded:F0} science, {relationsRevealed} new relations.");
    }

    // ── Helpers ────────────────────────────────────────────────────────────
    private int GetBestScientistLevel()
    {
        // Without a Scientist aboard this returns 0, the same level as a level-0 Scientist.
        int best = 0;
        if (vessel == null) return best;

        foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
        {
            // Trait is compared by exact string, so only crew whose trait reads "Scientist" count.
            if (crew.trait == "Scientist" && crew.experienceLevel > best)
                best = crew.experienceLevel;
        }
        return best;
    }

    private bool HasScientist()
    {
        // Kept apart from GetBestScientistLevel because a level-0 Scientist must still count as
        // present.
        if (vessel == null) return false;
        foreach (ProtoCrewMember crew in vessel.GetVesselCrew())
            if (crew.trait == "Scientist") return true;
        return false;
    }

    private List<ScienceData> GetMicrobeSamples()
    {
        List<ScienceData> result = new List<ScienceData>();
        // Reads only this part's own container; samples elsewhere on the vessel are not seen.
        ModuleScienceContainer container = part.FindModuleImplementing<ModuleScienceContainer>();
        if (container == null) return result;

        foreach (ScienceData data in container.GetData())
        {
            // Filters by subject ID prefix, so any subject starting with EXPERIMENT_ID counts.
            if (data.subjectID.StartsWith(EXPERIMENT_ID))
                result.Add(data);
        }
        return result;
    }

    private List<ScienceData> GetUnprocessedSamples()
    {
        List<ScienceData> result = new List<ScienceData>();
        foreach (ScienceData data in GetMicrobeSamples())
        {
            Microbe m = GetMicrobeFromScienceData(data);
            // Samples whose title yields no known microbe are counted in the total but never
            // become unprocessed.
            if (m != null && !MicrobiologyDatabase.Instance.IsMicrobeProcessed(m))
                result.Add(data);
        }
        return result;
    }

    private int CountMicrobeSamples() => GetMicrobeSamples().Count;

    /// <summary>
    /// Returns 0 without a database, which also hides the Start button.
    /// </summary>
    private int CountUnprocessedSamples() =>
        MicrobiologyDatabase.Instance != null ? GetUnprocessedSamples().Count : 0;

    private Microbe GetMicrobeFromScienceData(ScienceData data)
    {
        if (data == null || MicrobiologyDatabase.Instance == null) return null;

        string title = data.title ?? "";
        // The microbe name is read from the sample title, not from the subject ID.
        if (!title.StartsWith("Microbe Sample: ")) return null;

        string namePart = title.Substring("Microbe Sample: ".Length);
        int paren = namePart.IndexOf(" (");
        // "Microbe Sample: X (Shores)" yields "X"; a title with no " (" keeps the whole remainder.
        string microbeName = paren > 0 ? namePart.Substring(0, paren) : namePart;

        return MicrobiologyDatabase.Instance.AllMicrobes.Find(
            delegate(Microbe m) { return m.name.Equals(microbeName.Trim(), StringComparison.OrdinalIgnoreCase); });
    }

    private string FormatTime(double seconds)
    {
        // Uses 6-hour days and 7-day weeks, the same units as ProcessingTimePerSample; seconds
        // below a minute are dropped.
        int weeks   = (int)(seconds / (7 * 6 * 3600));
        seconds    -= weeks * 7 * 6 * 3600;
        int days    = (int)(seconds / (6 * 3600));
        seconds    -= days * 6 * 3600;
        int hours   = (int)(seconds / 3600);
        seconds    -= hours * 3600;
        int minutes = (int)(seconds / 60);

        var parts = new List<string>();
        if (weeks   > 0) parts.Add($"{weeks}w");
        if (days    > 0) parts.Add($"{days}d");
        if (hours   > 0) parts.Add($"{hours}h");
        if (minutes > 0) parts.Add($"{minutes}m");
        // Durations under 60 s show as "<1m" instead of an empty string.
        if (parts.Count == 0) parts.Add("<1m");
        return string.Join(" ", parts);
    }

    // ── Info ───────────────────────────────────────────────────────────────
    public override string GetInfo()
    {
        // Only the EC figure comes from a constant; the level table here is fixed text separate
        // from ProcessingTimePerSample.
        return "Microbiology Processing Lab\n" +
               "Analyses stored microbe samples over time.\n" +
               "Reveals trophic relationships in the Codex.\n" +
               "Awards bonus science on completion.\n" +
               $"Requires: {EC_PER_SAMPLE:F0} EC per sample (upfront).\n" +
               "Requires: Scientist crew member.\n\n" +
               "Processing time per sample by Scientist level:\n" +
               "  Lvl 0: 3 weeks  |  Lvl 1: 1 week\n" +
               "  Lvl 2: 5 days   |  Lvl 3: 3 days\n" +
               "  Lvl 4: 1 day    |  Lvl 5: 5 hours";
    }
}
