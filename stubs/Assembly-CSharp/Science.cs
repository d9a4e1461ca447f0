// Stand-in for the game (Kerbal Space Program), not the game itself: research and development,
// experiments, subjects, science data and the science container, only as far as the add-on uses
// them. Instance's setter, Science and Reset are the host's handles.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public enum TransactionReasons
{
    ScienceTransmission,
}

public enum ExperimentSituations
{
    SrfLanded = 1,
    SrfSplashed = 2,
    FlyingLow = 4,
    InSpaceLow = 16,
}

public class ScienceExperiment
{
    public string id;
    public float scienceCap;
}

public class ScienceSubject
{
    public string id;
    public float scienceCap;
    public float science;
}

public class ResearchAndDevelopment
{
    private static readonly Dictionary<string, ScienceSubject> subjects = new Dictionary<string, ScienceSubject>();

    /// <summary>Null until the host sets it, as outside a career or science game.</summary>
    public static ResearchAndDevelopment Instance { get; set; }

    /// <summary>Host side: the science banked.</summary>
    public float Science { get; private set; }

    public void AddScience(float value, TransactionReasons reason) => Science += value;

    /// <summary>Reads the EXPERIMENT_DEFINITION node with that id; null when there is none.</summary>
    public static ScienceExperiment GetExperiment(string experimentID)
    {
        ConfigNode node = GameDatabase.Instance.GetConfigNodes("EXPERIMENT_DEFINITION")
            .FirstOrDefault(n => n.GetValue("id") == experimentID);
        if (node == null) return null;
        float.TryParse(node.GetValue("scienceCap"), NumberStyles.Float, CultureInfo.InvariantCulture, out float cap);
        return new ScienceExperiment { id = experimentID, scienceCap = cap };
    }

    /// <summary>The same arguments give the same subject, "id@BodySituationBiome".</summary>
    public static ScienceSubject GetExperimentSubject(ScienceExperiment experiment, ExperimentSituations situation,
        CelestialBody body, string biome, string displayBiome)
    {
        string id = $"{experiment.id}@{body.bodyName}{situation}{biome.Replace(" ", "")}";
        if (!subjects.TryGetValue(id, out ScienceSubject subject))
            subjects[id] = subject = new ScienceSubject { id = id, scienceCap = experiment.scienceCap };
        return subject;
    }

    /// <summary>Host side: forgets every subject, as a new game.</summary>
    public static void Reset() => subjects.Clear();
}

public class ScienceData
{
    public float dataAmount;
    public string subjectID;
    public string title;

    public ScienceData(float amount, float xmitValue, float labValue, string subjectID, string title,
        bool triggered, uint container)
    {
        dataAmount = amount;
        this.subjectID = subjectID;
        this.title = title;
    }
}

public class ModuleScienceContainer : PartModule
{
    private readonly List<ScienceData> data = new List<ScienceData>();

    public bool AddData(ScienceData scienceData)
    {
        data.Add(scienceData);
        return true;
    }

    public ScienceData[] GetData() => data.ToArray();

    public void RemoveData(ScienceData scienceData) => data.Remove(scienceData);

    internal override void Snapshot(ConfigNode node)
    {
        foreach (ScienceData scienceData in data)
        {
            ConfigNode dataNode = node.AddNode("ScienceData");
            dataNode.AddValue("subjectID", scienceData.subjectID);
            dataNode.AddValue("title", scienceData.title);
            dataNode.AddValue("data", scienceData.dataAmount);
        }
    }
}
