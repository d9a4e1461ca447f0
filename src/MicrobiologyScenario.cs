using UnityEngine;

// Scenario is active in Flight, Space Center, Tracking Station and the editors so the
// Database is saved and loaded with the game.
[KSPScenario(
    ScenarioCreationOptions.AddToAllGames,
    new[] { GameScenes.FLIGHT, GameScenes.SPACECENTER, GameScenes.TRACKSTATION, GameScenes.EDITOR })]
public class MicrobiologyScenario : ScenarioModule
{
    // With no database instance nothing is written, leaving an empty scenario node.
    public override void OnSave(ConfigNode node)
    {
        if (MicrobiologyDatabase.Instance == null) return;

        MicrobiologyDatabase.Instance.SaveToNode(node);
        Debug.Log("[Microbiology Expansion] Scenario saved.");
    }

    public override void OnLoad(ConfigNode node)
    {
        // Loading resets database state; doing nothing here keeps whatever was held before.
        if (MicrobiologyDatabase.Instance == null) return;

        MicrobiologyDatabase.Instance.LoadFromNode(node);
        Debug.Log("[Microbiology Expansion] Scenario loaded.");
    }
}
