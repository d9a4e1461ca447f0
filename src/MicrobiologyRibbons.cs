/*
 * Runs once from the main menu and stays alive across scenes as a single instance. On startup it
 * looks for the FinalFrontier assembly and binds its ribbon API by reflection; only if every
 * lookup succeeds does it subscribe to microbe discovery events. Each discovery re-derives the
 * award criteria from the database's discovered list, ignoring debris. Ribbons are fetched by code
 * and awarded through the bound methods, skipping any the kerbal already holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

// Hooks Microbiology Expansion into Final Frontier's ribbon system.
// No-op without Final Frontier.
[KSPAddon(KSPAddon.Startup.MainMenu, true)]
public class MicrobiologyRibbons : MonoBehaviour
{
    private static MicrobiologyRibbons Instance;

    private void Awake()
    {
        // A second copy destroys itself before subscribing, so the discovery handler is attached
        // at most once.
        if (Instance != null)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);

        // The subscription depends on the reflection fields being set, so Award never runs with
        // null methods.
        if (FindFinalFrontier())
        {
            MicrobiologyDatabase.OnMicrobeDiscovered += OnMicrobeDiscovered;
            Debug.Log("[Microbiology Expansion] Final Frontier found, ribbons will be awarded on discovery.");
        }
    }

    private void OnDestroy()
    {
        // Runs even when Awake never subscribed; removing an absent handler from a C# event does
        // nothing.
        MicrobiologyDatabase.OnMicrobeDiscovered -= OnMicrobeDiscovered;
        if (Instance == this) Instance = null;
    }

    // Ribbon codes are "X" followed by RIBBON_BASE plus the ribbon's id.
    private const int RIBBON_BASE = 8300;

    // 8301 - First life discovered.
    private const int FIRST_LIFE = 1;
    // 8312 - Enough species discovered by one kerbal.
    private const int MICROBIOLOGIST = 12;
    // 8313 - First non-Kerbin microbe discovered.
    private const int EXOBIOLOGIST = 13;
    // 8314 - One kerbal discovered microbes on enough different worlds.
    private const int ASTROBIOLOGIST = 14;

    // Thresholds for the per-kerbal ribbons.
    private const int MICROBIOLOGIST_SPECIES = 10;
    private const int ASTROBIOLOGIST_WORLDS = 5;

    // Ribbon for the first microbe discovered on a given planet.
    private static readonly Dictionary<string, int> FirstOnWorld = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
    {
        { "Kerbin", 2 },  { "Mun", 3 },     { "Minmus", 4 },   { "Duna", 5 },
        { "Eve", 6 },     { "Laythe", 7 },  { "Dres", 8 },     { "Jool", 9 },
        { "Eeloo", 10 },  { "Tylo", 11 },
    };

    // All of Final Frontier's API is called by reflection, so this works (or doesn't)
    // no matter how it's loaded relative to MicrobiologyExpansion.
    private object externalInterface;
    /// <summary>
    /// These fields are set only by FindFinalFrontier and read only by Award.
    /// </summary>
    private MethodInfo awardRibbon;
    private MethodInfo isRibbonAwarded;
    private object ribbonPool;
    private MethodInfo getRibbonForCode;

    private bool FindFinalFrontier()
    {
        AssemblyLoader.LoadedAssembly ff = AssemblyLoader.loadedAssemblies
            .FirstOrDefault(a => a.assembly.GetName().Name == "FinalFrontier");
        if (ff == null) return false;

        try
        {
            Type externalType = ff.assembly.GetType("Nereid.FinalFrontier.ExternalInterface");
            Type poolType = ff.assembly.GetType("Nereid.FinalFrontier.RibbonPool");
            if (externalType == null || poolType == null) return false;

            // Both ribbon methods are matched by an (object, ProtoCrewMember) parameter list; a
            // different overload yields null and disables ribbons.
            Type[] sig = { typeof(object), typeof(ProtoCrewMember) };
            awardRibbon = externalType.GetMethod("AwardRibbonToKerbal", sig);
            isRibbonAwarded = externalType.GetMethod("IsRibbonAwardedToKerbal", sig);
            getRibbonForCode = poolType.GetMethod("GetRibbonForCode", new[] { typeof(string) });
            // Instance is bound as a public static method and invoked with no target to get the
            // pool object.
            MethodInfo instance = poolType.GetMethod("Instance", BindingFlags.Public | BindingFlags.Static);

            if (awardRibbon == null || isRibbonAwarded == null || getRibbonForCode == null || instance == null)
            {
                Debug.LogWarning("[Microbiology Expansion] Final Frontier found, but not the expected API; no ribbons.");
                return false;
            }

            // Needs a public parameterless constructor; any exception here falls into the catch
            // and disables ribbons.
            externalInterface = Activator.CreateInstance(externalType);
            ribbonPool = instance.Invoke(null, null);
            return ribbonPool != null;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[Microbiology Expansion] Couldn't hook into Final Frontier: " + e.Message);
            return false;
        }
    }

    // Award criteria are checked against the discovery history each time a microbe
    // is discovered, so nothing needs to be saved.
    private void OnMicrobeDiscovered(Microbe microbe, string kerbalName)
    {
        try
        {
            if (microbe == null || IsDebris(microbe)) return;
            if (string.IsNullOrEmpty(kerbalName) || HighLogic.CurrentGame == null) return;

            ProtoCrewMember kerbal = HighLogic.CurrentGame.CrewRoster[kerbalName];
            if (kerbal == null) return;

            MicrobiologyDatabase db = MicrobiologyDatabase.Instance;
            // A count of exactly one means this is the only non-debris microbe in the list, so
            // FIRST_LIFE goes to this kerbal.
            List<Microbe> known = db.DiscoveredMicrobes.FindAll(m => !IsDebris(m));

            if (known.Count == 1) Award(FIRST_LIFE, kerbal);

            int worldRibbon;
            // A Duna microbe that is the only Duna entry in the list gives id 5, code "X8305";
            // planets missing from FirstOnWorld earn no world ribbon.
            if (FirstOnWorld.TryGetValue(microbe.homePlanet, out worldRibbon)
                && known.Count(m => m.homePlanet.Equals(microbe.homePlanet, StringComparison.OrdinalIgnoreCase)) == 1)
                Award(worldRibbon, kerbal);

            if (!microbe.homePlanet.Equals("Kerbin", StringComparison.OrdinalIgnoreCase)
                && known.Count(m => !m.homePlanet.Equals("Kerbin", StringComparison.OrdinalIgnoreCase)) == 1)
                Award(EXOBIOLOGIST, kerbal);

            // The discoverer name is matched case-sensitively, unlike the planet names.
            List<Microbe> byKerbal = known.FindAll(m => db.GetDiscoverer(m) == kerbalName);

            // The test is "at least", so it passes on every later discovery too; Award's
            // already-awarded check stops repeats.
            if (byKerbal.Count >= MICROBIOLOGIST_SPECIES) Award(MICROBIOLOGIST, kerbal);

            // Ten species from Kerbin, Mun, Minmus, Duna and Eve give five distinct worlds and
            // earn both per-kerbal ribbons.
            if (byKerbal.Select(m => m.homePlanet)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count() >= ASTROBIOLOGIST_WORLDS)
                Award(ASTROBIOLOGIST, kerbal);
        }
        catch (Exception e)
        {
            // Errors from reflection or the database are logged here and never reach the event's
            // invoker.
            Debug.LogWarning("[Microbiology Expansion] Ribbon award failed: " + e.Message);
        }
    }

    private void Award(int id, ProtoCrewMember kerbal)
    {
        // Id 12 becomes "X8312"; a code the pool does not know returns null and nothing is
        // awarded.
        object ribbon = getRibbonForCode.Invoke(ribbonPool, new object[] { "X" + (RIBBON_BASE + id) });
        if (ribbon == null) return;

        // Stops a ribbon from being awarded twice.
        if ((bool)isRibbonAwarded.Invoke(externalInterface, new object[] { ribbon, kerbal })) return;

        awardRibbon.Invoke(externalInterface, new object[] { ribbon, kerbal });
        Debug.Log("[Microbiology Expansion] Awarded ribbon X" + (RIBBON_BASE + id) + " to " + kerbal.name + ".");
    }

    private static bool IsDebris(Microbe microbe)
    {
        // Case-insensitive, so "debris" and "DEBRIS" are also left out of every count.
        return microbe.category.Equals("Debris", StringComparison.OrdinalIgnoreCase);
    }
}
