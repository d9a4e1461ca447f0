// Stand-in for the game (Kerbal Space Program), not the game itself: the attributes and enums that
// the add-on uses, only as far as it uses them.
using System;

public delegate void Callback();

public enum GameScenes
{
    MAINMENU,
    SPACECENTER,
    EDITOR,
    FLIGHT,
    TRACKSTATION,
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    /// <summary>
    /// Only MainMenu here, while the game's Startup enum has more values, such as Instantly,
    /// EveryScene and Flight.
    /// </summary>
    public enum Startup
    {
        MainMenu,
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public enum ScenarioCreationOptions
{
    AddToAllGames,
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;

    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes)
    {
        this.createOptions = createOptions;
        this.tgtScenes = tgtScenes;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public bool guiActiveUnfocused;
    public string guiName;
    public bool active = true;
    public bool externalToEVAOnly = true;
    public float unfocusedRange = 2f;
}
