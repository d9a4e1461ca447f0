// Stand-in for the game (Kerbal Space Program), not the game itself: scenes, the current game and
// its crew, events, time, screen messages and the loaded assemblies, only as far as the add-on
// uses them. Setters and Fire are the host's handles.
using System;
using System.Collections.Generic;
using System.Reflection;

public class UISkinDef
{
}

public static class HighLogic
{
    public static GameScenes LoadedScene { get; set; } = GameScenes.MAINMENU;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static Game CurrentGame { get; set; }
    public static UISkinDef UISkin { get; } = new UISkinDef();
}

public class Game
{
    public KerbalRoster CrewRoster = new KerbalRoster();
}

public class KerbalRoster
{
    private readonly Dictionary<string, ProtoCrewMember> crew = new Dictionary<string, ProtoCrewMember>();

    /// <summary>Null for a name not on the roster.</summary>
    public ProtoCrewMember this[string name] => crew.TryGetValue(name, out ProtoCrewMember kerbal) ? kerbal : null;

    public void Add(ProtoCrewMember kerbal) => crew[kerbal.name] = kerbal;
}

public class ProtoCrewMember
{
    public string name;
    public string trait;
    public int experienceLevel;
    public FlightLog flightLog = new FlightLog();

    public ProtoCrewMember(string name, string trait, int experienceLevel)
    {
        this.name = name;
        this.trait = trait;
        this.experienceLevel = experienceLevel;
    }

    /// <summary>The stand-in keeps the level it was given.</summary>
    public void UpdateExperience()
    {
    }
}

public class FlightLog
{
    public readonly List<string> Entries = new List<string>();

    public void AddEntry(string type, string target) => Entries.Add(type + "," + target);
}

public class EventVoid
{
    private readonly List<Callback> handlers = new List<Callback>();

    public void Add(Callback evt) => handlers.Add(evt);
    public void Remove(Callback evt) => handlers.Remove(evt);

    public void Fire()
    {
        foreach (Callback evt in handlers.ToArray()) evt();
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) => handlers.Add(evt);
    public void Remove(OnEvent evt) => handlers.Remove(evt);

    public void Fire(T data)
    {
        foreach (OnEvent evt in handlers.ToArray()) evt(data);
    }
}

public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 data0, T2 data1);
    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) => handlers.Add(evt);
    public void Remove(OnEvent evt) => handlers.Remove(evt);

    public void Fire(T1 data0, T2 data1)
    {
        foreach (OnEvent evt in handlers.ToArray()) evt(data0, data1);
    }
}

public static class GameEvents
{
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static EventVoid onGUIApplicationLauncherDestroyed = new EventVoid();
    public static EventData<ProtoVessel, bool> onVesselRecovered = new EventData<ProtoVessel, bool>();
    public static EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
}

public static class Planetarium
{
    /// <summary>Host side: the universal time in seconds.</summary>
    public static double UniversalTime { get; set; }

    public static double GetUniversalTime() => UniversalTime;
}

public static class KSPUtil
{
    /// <summary>Kerbin calendar: 6-hour days, 426-day years, year and day counted from 1.</summary>
    public static string PrintDate(double ut, bool includeTime, bool includeSeconds)
    {
        long seconds = (long)Math.Floor(ut);
        long year = seconds / (426L * 6 * 3600) + 1;
        long day = seconds % (426L * 6 * 3600) / (6 * 3600) + 1;
        string date = $"Year {year}, Day {day}";
        if (includeTime) date += $" - {seconds % (6 * 3600) / 3600}h, {seconds % 3600 / 60:00}m";
        if (includeTime && includeSeconds) date += $", {seconds % 60:00}s";
        return date;
    }
}

public enum ScreenMessageStyle
{
    UPPER_CENTER,
}

public static class ScreenMessages
{
    /// <summary>Host side: every message posted so far.</summary>
    public static readonly List<string> Posted = new List<string>();

    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Posted.Add(message);
        Console.WriteLine("[screen] " + message);
    }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;

        public LoadedAssembly(Assembly assembly)
        {
            this.assembly = assembly;
        }
    }

    public static List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();

    /// <summary>Finds a type by name in the game's own assembly or the loaded ones.</summary>
    internal static Type FindType(string name)
    {
        Type type = typeof(AssemblyLoader).Assembly.GetType(name);
        foreach (LoadedAssembly loaded in loadedAssemblies)
            type = type ?? loaded.assembly.GetType(name);
        return type;
    }
}
