/*
 * Spends ElectricCharge to roll for one microbe discovery in the vessel's current body, biome and
 * situation. RunBioscan runs its checks in order: cooldown, database, crew or CommNet link, power,
 * and then a per-body detection roll. The chance for that roll comes from a static table loaded
 * once from PLANET_BIOSCAN nodes. A passing roll asks MicrobiologyDatabase for candidates matching
 * body, biome and situation class, picks one weighted by spawnChance, and hands it to
 * DiscoverMicrobe, whose result chooses between discovery messages and a known-microbe notice.
 * OnUpdate shares lastRunTime and status with RunBioscan and turns them into a countdown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Handheld Microbiology Bioscan Part.
///
/// Scans the current biome and randomly selects ONE microbe to discover per use.
/// Microbes have different spawnChance values (0–1) controlling how likely each
/// one is to be selected.
///
/// Detection chance is configurable per planet via PLANET_BIOSCAN config nodes in a .cfg file.
/// </summary>
public class MicroBioscanModule : PartModule
{
    /// <summary>
    /// Part-menu text written by both RunBioscan and OnUpdate; it is not persistent, so a reloaded
    /// vessel starts at "Ready".
    /// </summary>
    [KSPField(isPersistant = false, guiActive = true, guiName = "Bioscan Status")]
    public string status = "Ready";

    /// <summary>
    /// Time.time of the last scan that got past the power check. It is not persistent and starts at
    /// 0, so cooldown math against it restarts after a reload.
    /// </summary>
    private float lastRunTime = 0f;
    private const float COOLDOWN = 6f;
    private const double EC_COST = 30.0; // ElectricCharge required per scan

    // Per-planet detection chance — loaded from PLANET_BIOSCAN config nodes.
    // Falls back to FALLBACK_CHANCE if no entry is found for a planet.
    private static Dictionary<string, float> planetDetectionChances;
    /// <summary>
    /// Used when no entry exists for a body; entries that failed to parse end up here too.
    /// </summary>
    private const float FALLBACK_CHANCE = 0.4f;

    /// <summary>
    /// Lazily loads PLANET_BIOSCAN config nodes from any .cfg file in GameData.
    /// Runs once; cached in a static dictionary for the session.
    /// </summary>
    private static void EnsureDetectionChancesLoaded()
    {
        // The table is static, so the first call from any part instance fills it for every
        // instance, and later edits to config nodes are not reread.
        if (planetDetectionChances != null) return;

        // Case-insensitive keys let a node written as "kerbin" match the body name "Kerbin". A
        // later node for the same body overwrites an earlier one.
        planetDetectionChances = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        ConfigNode[] nodes = GameDatabase.Instance.GetConfigNodes("PLANET_BIOSCAN");
        foreach (ConfigNode node in nodes)
        {
            string planet = node.GetValue("planet");
            string chanceStr = node.GetValue("detectionChance");

            // A node missing either value is skipped without a log line.
            if (string.IsNullOrEmpty(planet) || string.IsNullOrEmpty(chanceStr))
            {
                continue;
            }

            float chance;
            // Config files write a dot, so the parse ignores the player's locale. Unparseable values
            // are dropped without a log line, so the body gets the fallback.
            if (float.TryParse(chanceStr, NumberStyles.Float, CultureInfo.InvariantCulture, out chance))
            {
                // Stored values are kept in 0–1, so 1.5 is stored as 1 and -0.2 as 0.
                planetDetectionChances[planet] = Mathf.Clamp01(chance);
                Debug.Log($"[Microbiology Expansion] Loaded detection chance for {planet}: {chance}");
            }
        }

        Debug.Log($"[Microbiology Expansion] Loaded {planetDetectionChances.Count} PLANET_BIOSCAN entries.");
    }

    /// <summary>
    /// Maps the game's vessel situation onto the three classes the database filters by; any
    /// situation not listed falls to Any.
    /// </summary>
    private SituationRequirement GetSituationRequirement(Vessel.Situations vesselSituation)
    {
        switch (vesselSituation)
        {
            case Vessel.Situations.LANDED:
            case Vessel.Situations.SPLASHED:
            case Vessel.Situations.PRELAUNCH:
                return SituationRequirement.Surface;

            case Vessel.Situations.ORBITING:
            case Vessel.Situations.ESCAPING:
            case Vessel.Situations.DOCKED:
                return SituationRequirement.InSpace;

            case Vessel.Situations.SUB_ORBITAL:
            case Vessel.Situations.FLYING:
                return SituationRequirement.InFlight;

            default:
                return SituationRequirement.Any;
        }
    }

    /// <summary>
    /// Looks up the loaded table and logs a warning on every miss, so an unlisted body warns once
    /// per scan.
    /// </summary>
    private float GetDetectionChance(string bodyName)
    {
        EnsureDetectionChancesLoaded();

        float chance;
        if (planetDetectionChances.TryGetValue(bodyName, out chance))
            return chance;

        Debug.LogWarning($"[Microbiology Expansion] No PLANET_BIOSCAN entry for '{bodyName}', using fallback {FALLBACK_CHANCE}.");
        return FALLBACK_CHANCE;
    }

    /// <summary>
    /// Only drives the displayed countdown; RunBioscan repeats the same cooldown test itself before
    /// scanning.
    /// </summary>
    public override void OnUpdate()
    {
        if (!HighLogic.LoadedSceneIsFlight) return;

        float timeSinceLast = Time.time - lastRunTime;

        if (timeSinceLast < COOLDOWN)
        {
            // Rounds up so the display never shows 0s while still cooling down, e.g. 5.2 s elapsed
            // leaves 0.8 s, shown as 1s.
            int secondsLeft = Mathf.CeilToInt(COOLDOWN - timeSinceLast);
            status = $"Recharging: {secondsLeft}s";
        }
        else if (status.StartsWith("Recharging"))
        {
            // Only countdown text is reset. A result set after a completed scan is replaced by the
            // countdown on the next update. Error, No connection and Insufficient power return
            // before lastRunTime is set, so they stay until another scan.
            status = "Ready";
        }
    }

    /// <summary>
    /// The attribute also offers this action from the menu of an unfocused vessel within 2 m.
    /// </summary>
    [KSPEvent(guiActive = true, guiActiveUnfocused = true, guiName = "Run Bioscan",
              active = true, externalToEVAOnly = false, unfocusedRange = 2f)]
    public void RunBioscan()
    {
        float timeSinceLast = Time.time - lastRunTime;
        if (timeSinceLast < COOLDOWN)
        {
            int secondsLeft = Mathf.CeilToInt(COOLDOWN - timeSinceLast);
            ScreenMessages.PostScreenMessage(
                $"Bioscan recharging... ({secondsLeft}s remaining)", 2f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        // Checked before the link and power steps, so a missing database costs no charge and
        // starts no cooldown.
        if (vessel == null || MicrobiologyDatabase.Instance == null)
        {
            status = "Error";
            ScreenMessages.PostScreenMessage(
                "[Microbiology] Database not loaded!", 5f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        // Checks: must have a CommNet connection OR a crewed vessel
        bool hasCrew = vessel.GetCrewCount() > 0;
        // Either crew aboard or a live CommNet link is enough; an uncrewed vessel needs the link.
        bool hasConnection = vessel.connection != null && vessel.connection.IsConnected;

        if (!hasCrew && !hasConnection)
        {
            status = "No connection";
            ScreenMessages.PostScreenMessage(
                "<color=orange>Bioscan requires a CommNet connection or a Kerbal on board.</color>",
                5f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        // Check and consume ElectricCharge
        double ecAvailable = part.RequestResource("ElectricCharge", EC_COST, ResourceFlowMode.ALL_VESSEL);
        // Accepts a draw within 1% of the cost, so 29.7 of 30 EC passes. A short draw is pushed
        // back by a negative request before returning.
        if (ecAvailable < EC_COST * 0.99)
        {
            // Return any partial draw
            part.RequestResource("ElectricCharge", -ecAvailable, ResourceFlowMode.ALL_VESSEL);
            status = "Insufficient power";
            ScreenMessages.PostScreenMessage(
                $"<color=orange>Bioscan requires {EC_COST} ElectricCharge. Not enough power.</color>",
                5f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        // The cooldown starts only once power is paid, so a failed detection roll or an empty
        // candidate list still costs 30 EC and 6 s.
        lastRunTime = Time.time;
        status = "Scanning...";

        string bodyName = vessel.mainBody.bodyName;
        string biome = ScienceUtil.GetExperimentBiome(
            vessel.mainBody, vessel.latitude, vessel.longitude);

        SituationRequirement currentSituation = GetSituationRequirement(vessel.situation);
        // With chance 0.4, a roll of 0.7 ends the scan as No signal while 0.3 goes on. A chance of
        // 1 never fails, since Random.value tops out at 1.
        float detectionChance = GetDetectionChance(bodyName);

        // Detection chance check
        if (UnityEngine.Random.value > detectionChance)
        {
            status = "No signal";
            ScreenMessages.PostScreenMessage(
                "<color=yellow>Bioscan inconclusive — no biosignatures detected this attempt.</color>",
                6f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        // Gather all candidates and pick one weighted by spawnChance
        List<Microbe> candidates = MicrobiologyDatabase.Instance.GetMicrobesInBiome(
            bodyName, biome, currentSituation);

        // PickWeightedRandom needs a non-empty list, and this return guarantees it.
        if (candidates.Count == 0)
        {
            status = "No life detected";
            // Advice text for the case where this situation has no microbes: it suggests another
            // situation. Any gets no hint.
            string hint = currentSituation == SituationRequirement.Surface
                ? "Try scanning from orbit."
                : currentSituation == SituationRequirement.InFlight
                    ? "Try landing or splashing down."
                    : currentSituation == SituationRequirement.InSpace
                        ? "Try scanning while flying lower."
                        : "";
            ScreenMessages.PostScreenMessage(
                $"<color=yellow>No microbial activity detected for this situation. {hint}</color>",
                6f, ScreenMessageStyle.UPPER_CENTER);
            return;
        }

        // Weighted random selection using spawnChance as the weight
        Microbe discovered = PickWeightedRandom(candidates);

        // The first listed crew member is credited. crewName stays null for an uncrewed scan made
        // over CommNet.
        string crewName = null;
        List<ProtoCrewMember> crew = vessel.GetVesselCrew();
        if (crew != null && crew.Count > 0) crewName = crew[0].name;

        // The branch below follows this return value: true shows discovery messages and science,
        // false shows the already-catalogued notice.
        bool awardScience = MicrobiologyDatabase.Instance.DiscoverMicrobe(
            discovered, biome, crewName);

        if (awardScience)
        {
            // Hazard level sets only the colour, wording and duration of the messages; the science
            // line after the switch is the same for all three.
            switch (discovered.hazardLevel)
            {
                case HazardLevel.Hazardous:
                    status = "HAZARDOUS detected!";
                    ScreenMessages.PostScreenMessage(
                        $"<color=#FF4444><b>☣ BIOHAZARD DETECTED: {discovered.Name}</b></color>", 8f, ScreenMessageStyle.UPPER_CENTER);
                    ScreenMessages.PostScreenMessage(
                        $"<color=#FF4444>WARNING: Hazardous biosignature confirmed. Extreme caution advised.</color>", 7f, ScreenMessageStyle.UPPER_CENTER);
                    break;
                case HazardLevel.Risky:
                    status = "Risky microbe detected!";
                    ScreenMessages.PostScreenMessage(
                        $"<color=#FFAA00><b>⚠ CAUTION — NEW DISCOVERY: {discovered.Name}</b></color>", 6f, ScreenMessageStyle.UPPER_CENTER);
                    ScreenMessages.PostScreenMessage(
                        $"<color=#FFAA00>Positive biosignature confirmed. Exercise caution.</color>", 5f, ScreenMessageStyle.UPPER_CENTER);
                    break;
                default:
                    status = "New microbe detected!";
                    ScreenMessages.PostScreenMessage(
                        $"<color=lime><b>NEW DISCOVERY: {discovered.Name}</b></color>", 6f, ScreenMessageStyle.UPPER_CENTER);
                    ScreenMessages.PostScreenMessage(
                        $"<color=#FFAA00>Positive biosignature confirmed!</color>", 5f, ScreenMessageStyle.UPPER_CENTER);
                    break;
            }
            ScreenMessages.PostScreenMessage(
                $"<color=#FFAA00>+{discovered.AdjustedScienceValue} Science</color>",
                5f, ScreenMessageStyle.UPPER_CENTER);
            // Opens the codex after each scan that returns true, so the new entry is visible at
            // once.
            MicrobiologyDatabase.Instance.ShowCodexUI();
        }
        else
        {
            status = "Known microbe";
            ScreenMessages.PostScreenMessage(
                $"<color=#AAAAAA>Detected: {discovered.Name} (already catalogued — no science awarded)</color>",
                5f, ScreenMessageStyle.UPPER_CENTER);
        }
    }

    /// <summary>
    /// Picks one microbe from the candidate list, weighted by spawnChance.
    /// </summary>
    private Microbe PickWeightedRandom(List<Microbe> candidates)
    {
        // Sum all weights
        float totalWeight = 0f;
        // Each weight has a floor of 0.01, so a microbe with spawnChance 0 can still be picked.
        // For weights 0.5, 0.1 and 0 the total is 0.61.
        foreach (Microbe m in candidates)
            totalWeight += Mathf.Max(m.spawnChance, 0.01f);

        // Continuing the example, a roll of 0.55 passes the first cumulative 0.5 and stops at 0.6,
        // selecting the second microbe.
        float roll = UnityEngine.Random.Range(0f, totalWeight);

        float cumulative = 0f;
        foreach (Microbe m in candidates)
        {
            cumulative += Mathf.Max(m.spawnChance, 0.01f);
            // Using <= means a roll equal to the total still matches the last candidate.
            if (roll <= cumulative)
                return m;
        }

        // Fallback (floating point edge case)
        return candidates[candidates.Count - 1];
    }

    [KSPEvent(guiActive = true, guiActiveUnfocused = true, guiName = "Open Microbiology Codex",
              active = true, externalToEVAOnly = false, unfocusedRange = 2f)]
    public void OpenCodex()
    {
        // Works without a scan, power or crew; only the database instance is needed.
        if (MicrobiologyDatabase.Instance != null)
            MicrobiologyDatabase.Instance.ShowCodexUI();
        else
            ScreenMessages.PostScreenMessage(
                "[Microbiology] Codex unavailable!", 4f, ScreenMessageStyle.UPPER_CENTER);
    }

    public override string GetInfo()
    {
        // Cooldown and EC figures come from the constants, while the other lines are fixed text.
        return "Biosphere Scanner\n" +
               "Detects one microbe per use in the current biome.\n" +
               $"Cooldown: {COOLDOWN} seconds.\n" +
               $"Requires: {EC_COST} ElectricCharge per scan.\n" +
               "Requires: CommNet connection OR crewed vessel.\n" +
               "Awards science on first discovery only.\n" +
               "Rarer microbes are harder to find.\n" +
               "Detection chance varies by planet — see mission briefing.\n" +
               "<color=#FF4444>Hazardous microbes award bonus science but may pose risks.</color>";
    }
}
