// Stand-in for the game (Kerbal Space Program), not the game itself: scenarios, parts, part modules,
// vessels, bodies and vessel snapshots, only as far as the add-on uses them. Vessel.AddPart, the
// crew and resource stores, BaseEvent.Invoke and the biome map are the host's handles.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class ScenarioModule : MonoBehaviour
{
    public virtual void OnSave(ConfigNode node)
    {
    }

    public virtual void OnLoad(ConfigNode node)
    {
    }
}

public class BaseField
{
    public string name;
    public string guiName;
    public bool guiActive;
}

public class BaseEvent
{
    public string name;
    public string guiName;
    public bool guiActive;
    public bool guiActiveUnfocused;
    internal Action invoke;

    /// <summary>Host side: the player clicks the part menu entry.</summary>
    public void Invoke() => invoke();
}

public class BaseFieldList
{
    internal readonly List<BaseField> fields = new List<BaseField>();

    /// <summary>Null for an unknown name.</summary>
    public BaseField this[string name] => fields.FirstOrDefault(f => f.name == name);
}

public class BaseEventList
{
    internal readonly List<BaseEvent> events = new List<BaseEvent>();

    /// <summary>Null for an unknown name.</summary>
    public BaseEvent this[string name] => events.FirstOrDefault(e => e.name == name);
}

public class PartModule : MonoBehaviour
{
    public enum StartState
    {
        None,
        Editor,
        Flying,
    }

    public Part part;
    public BaseFieldList Fields = new BaseFieldList();
    public BaseEventList Events = new BaseEventList();

    public Vessel vessel => part != null ? part.vessel : null;

    public PartModule()
    {
        const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        foreach (FieldInfo field in GetType().GetFields(members))
        {
            KSPField attribute = field.GetCustomAttribute<KSPField>();
            if (attribute != null)
                Fields.fields.Add(new BaseField { name = field.Name, guiName = attribute.guiName, guiActive = attribute.guiActive });
        }
        foreach (MethodInfo method in GetType().GetMethods(members))
        {
            KSPEvent attribute = method.GetCustomAttribute<KSPEvent>();
            if (attribute != null)
                Events.events.Add(new BaseEvent
                {
                    name = method.Name, guiName = attribute.guiName, guiActive = attribute.guiActive,
                    guiActiveUnfocused = attribute.guiActiveUnfocused, invoke = () => method.Invoke(this, null),
                });
        }
    }

    public virtual void OnStart(StartState state)
    {
    }

    public virtual void OnUpdate()
    {
    }

    public virtual string GetInfo() => "";

    /// <summary>What the module writes into a vessel snapshot.</summary>
    internal virtual void Snapshot(ConfigNode node)
    {
    }
}

public enum ResourceFlowMode
{
    ALL_VESSEL,
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public List<PartModule> Modules = new List<PartModule>();

    /// <summary>Finds the module type in the game or the loaded assemblies and attaches it.</summary>
    public PartModule AddModule(string moduleName, bool forceAwake)
    {
        Type type = AssemblyLoader.FindType(moduleName);
        if (type == null) return null;
        PartModule module = (PartModule)gameObject.AddComponent(type);
        module.part = this;
        Modules.Add(module);
        return module;
    }

    public T FindModuleImplementing<T>() where T : class => Modules.OfType<T>().FirstOrDefault();

    /// <summary>Draws up to the amount asked from the vessel's store; a negative amount puts it back.</summary>
    public double RequestResource(string resourceName, double demand, ResourceFlowMode flowMode)
    {
        vessel.resources.TryGetValue(resourceName, out double stored);
        double drawn = Math.Min(demand, stored);
        vessel.resources[resourceName] = stored - drawn;
        return drawn;
    }

    private void Start()
    {
        foreach (PartModule module in Modules.ToArray()) module.OnStart(PartModule.StartState.Flying);
    }

    private void Update()
    {
        if (!HighLogic.LoadedSceneIsFlight) return;
        foreach (PartModule module in Modules.ToArray()) module.OnUpdate();
    }
}

public class CommNetVessel
{
    public bool IsConnected { get; set; }
}

public class CelestialBody
{
    public string bodyName;

    /// <summary>Host side: the body's biome map, latitude and longitude to biome name.</summary>
    public Func<double, double, string> BiomeMap = (lat, lon) => "";

    public CelestialBody(string bodyName)
    {
        this.bodyName = bodyName;
    }
}

public static class ScienceUtil
{
    public static string GetExperimentBiome(CelestialBody body, double lat, double lon) => body.BiomeMap(lat, lon);
}

public class Vessel
{
    public enum Situations
    {
        LANDED,
        SPLASHED,
        PRELAUNCH,
        FLYING,
        SUB_ORBITAL,
        ORBITING,
        ESCAPING,
        DOCKED,
    }

    public Situations situation = Situations.LANDED;
    public bool isEVA;
    public CelestialBody mainBody;
    public double latitude;
    public double longitude;
    public CommNetVessel connection = new CommNetVessel();
    public readonly List<Part> parts = new List<Part>();
    public readonly List<ProtoCrewMember> crew = new List<ProtoCrewMember>();
    public readonly Dictionary<string, double> resources = new Dictionary<string, double>();

    public int GetCrewCount() => crew.Count;

    public List<ProtoCrewMember> GetVesselCrew() => crew;

    /// <summary>Host side: a new part on this vessel with the named modules.</summary>
    public Part AddPart(params string[] moduleNames)
    {
        Part part = new GameObject().AddComponent<Part>();
        part.vessel = this;
        parts.Add(part);
        foreach (string moduleName in moduleNames) part.AddModule(moduleName, true);
        return part;
    }
}

public class ProtoPartModuleSnapshot
{
    public string moduleName;
    public ConfigNode moduleValues = new ConfigNode("MODULE");
}

public class ProtoPartSnapshot
{
    public List<ProtoPartModuleSnapshot> modules = new List<ProtoPartModuleSnapshot>();
}

public class ProtoVessel
{
    public List<ProtoPartSnapshot> protoPartSnapshots = new List<ProtoPartSnapshot>();

    /// <summary>Snapshots each part's modules, as the game does before a recovery.</summary>
    public ProtoVessel(Vessel vessel)
    {
        foreach (Part part in vessel.parts)
        {
            ProtoPartSnapshot snapshot = new ProtoPartSnapshot();
            foreach (PartModule module in part.Modules)
            {
                ProtoPartModuleSnapshot moduleSnapshot = new ProtoPartModuleSnapshot { moduleName = module.GetType().Name };
                module.Snapshot(moduleSnapshot.moduleValues);
                snapshot.modules.Add(moduleSnapshot);
            }
            protoPartSnapshots.Add(snapshot);
        }
    }
}
