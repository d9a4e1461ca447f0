using System;
using System.Globalization;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plays the game's part for the tests: a fresh game, add-ons, vessels and frames.</summary>
internal static class World
{
    public static readonly string Root = FindRoot();
    public static readonly string GameData = Path.Combine(Root, "GameData");
    public static readonly string TestData = Path.Combine(Root, "tests", "data");

    private static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "GameData"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    /// <summary>A new game in the scene given, with the shipped and test data loaded, and R&D. It runs
    /// under a locale with a decimal comma, while configs and saves write a dot.</summary>
    public static void Start(GameScenes scene = GameScenes.FLIGHT, params string[] folders)
    {
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        Engine.Reset();
        GameDatabase.Instance.Clear();
        ResearchAndDevelopment.Reset();
        ScreenMessages.Posted.Clear();
        AssemblyLoader.loadedAssemblies.Clear();
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Microbe).Assembly));
        ApplicationLauncher.Instance = new ApplicationLauncher();
        ResearchAndDevelopment.Instance = new ResearchAndDevelopment();
        HighLogic.CurrentGame = new Game();
        HighLogic.LoadedScene = scene;
        Planetarium.UniversalTime = 0;
        Time.time = 60f;
        foreach (string folder in folders.Length > 0 ? folders : new[] { GameData, TestData })
            GameDatabase.Instance.LoadFolder(folder);
    }

    public static T AddOn<T>() where T : MonoBehaviour => new GameObject().AddComponent<T>();

    public static MicrobiologyDatabase Database => MicrobiologyDatabase.Instance;

    public static Microbe Species(string name) => Database.AllMicrobes.Single(m => m.name == name);

    /// <summary>A crew member in the current game's roster; one made before any game starts is in none.</summary>
    public static ProtoCrewMember Kerbal(string name, string trait = "Scientist", int level = 3)
    {
        ProtoCrewMember kerbal = new ProtoCrewMember(name, trait, level);
        HighLogic.CurrentGame?.CrewRoster.Add(kerbal);
        return kerbal;
    }

    /// <summary>A vessel on the body in the biome, with 1000 ElectricCharge and the crew given.</summary>
    public static Vessel Vessel(string body, string biome, params ProtoCrewMember[] crew)
    {
        Vessel vessel = new Vessel { mainBody = new CelestialBody(body) { BiomeMap = (lat, lon) => biome } };
        vessel.crew.AddRange(crew);
        vessel.resources["ElectricCharge"] = 1000;
        return vessel;
    }

    /// <summary>A frame, seconds of game time later.</summary>
    public static void Frame(float seconds = 0.02f)
    {
        Planetarium.UniversalTime += seconds;
        Engine.Step(seconds);
    }

    public static string LastMessage => ScreenMessages.Posted.LastOrDefault() ?? "";

    public static bool Said(string words) => ScreenMessages.Posted.Any(m => m.Contains(words));

    public static PopupDialog Codex => PopupDialog.Open.SingleOrDefault();

    public static string CodexText => string.Join("\n", Codex.Texts());

    /// <summary>The codex entries' names, in the order shown.</summary>
    public static string[] CodexNames => Codex.Texts().Where(t => t.StartsWith("<b>") && !t.StartsWith("<b><"))
        .Select(t => t.Substring(3, t.IndexOf("</b>") - 3)).ToArray();

    public static void Click(PartModule module, string eventName) => module.Events[eventName].Invoke();
}
