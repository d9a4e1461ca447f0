/*
 * Drives the codex add-on through a fresh game as the game would. The first test follows the
 * toolbar button through launcher events and clicks. The second fills the database with
 * discoveries, then reads the dialog's text and entry order after each sort and filter button.
 * World.Codex is the single open PopupDialog, or null when none is open, so checking it shows
 * whether the codex is up.
 */
using KSP.UI.Screens;
using MicrobiologyExpansion;
using UnityEngine;
using Xunit;

public class CodexTests
{
    [Fact]
    public void ToolbarButtonOpensAndClosesTheCodex()
    {
        World.Start(GameScenes.SPACECENTER);
        MicrobiologyDatabase database = World.AddOn<MicrobiologyDatabase>();
        World.AddOn<MicrobiologyCodexUI>();
        // A second core and a second database are added here, yet the asserts below expect one
        // button and the first database to stay the instance.
        World.AddOn<MicrobiologyCore>();
        World.AddOn<MicrobiologyCore>();
        World.AddOn<MicrobiologyDatabase>();
        // The new behaviours' Start runs in this frame, before the launcher events fire.
        World.Frame();

        // The ready event fires twice, and still exactly one button must exist.
        GameEvents.onGUIApplicationLauncherReady.Fire();
        GameEvents.onGUIApplicationLauncherReady.Fire();
        ApplicationLauncherButton button = Assert.Single(ApplicationLauncher.Instance.Buttons);
        Assert.Same(database, MicrobiologyDatabase.Instance);
        Assert.NotNull(button.texture);

        button.Click();
        Assert.True(MicrobiologyCodexUI.Instance.IsOpen);
        Assert.NotNull(World.Codex);
        button.Click();
        Assert.False(MicrobiologyCodexUI.Instance.IsOpen);
        Assert.Null(World.Codex);

        // The codex is opened through the method rather than the button, and the button's state is
        // read after a frame, once Update has run.
        MicrobiologyCodexUI.Instance.OpenCodex();
        World.Frame();
        Assert.True(button.IsOn);
        World.Codex.Click("Close");
        World.Frame();
        Assert.False(button.IsOn);

        // Destroying the launcher clears its buttons, and a new ready event brings exactly one
        // back.
        GameEvents.onGUIApplicationLauncherDestroyed.Fire();
        Assert.Empty(ApplicationLauncher.Instance.Buttons);
        GameEvents.onGUIApplicationLauncherReady.Fire();
        Assert.Single(ApplicationLauncher.Instance.Buttons);
    }

    [Fact]
    public void CodexShowsTheCatalogueAndEachButtonWorks()
    {
        World.Start(GameScenes.MAINMENU);
        MicrobiologyDatabase database = World.AddOn<MicrobiologyDatabase>();
        MicrobiologyCodexUI codex = World.AddOn<MicrobiologyCodexUI>();
        // In the main menu the codex stays shut, while the track station lets it open.
        codex.OpenCodex();
        Assert.False(codex.IsOpen);
        HighLogic.LoadedScene = GameScenes.TRACKSTATION;
        codex.OpenCodex();
        // Hide ??? is a toggle, so it is clicked twice to leave the filter off for the catalogue
        // checks below.
        World.Codex.Click("Hide ???");
        Assert.Contains("No microbes discovered yet.", World.CodexText);
        World.Codex.Click("Hide ???");
        codex.CloseCodex();

        // A day is 21600 s here, so UT 8*21600+100 falls in day index 8 and shows as Year 1, Day
        // 9, and the next time gives Day 10.
        Planetarium.UniversalTime = 8 * 21600 + 100;
        database.DiscoverMicrobe(World.Species("Test Risky"), "Beta", "Jeb");
        Planetarium.UniversalTime = 9 * 21600 + 100;
        database.DiscoverMicrobe(World.Species("Test Safe"), "Alpha");
        database.DiscoverMicrobe(World.Species("Mun Mite"));
        database.DiscoverMicrobe(World.Species("Launchpad Residue"), "KSC");
        database.IncrementSampleRecovery("Test Risky");
        codex.OpenCodex();

        string text = World.CodexText;
        // Four species are discovered, but Launchpad Residue counts under Debris, so life
        // catalogued reads 3/12.
        Assert.Contains("Life Catalogued:</color> <color=#88FF88>3/12</color>", text);
        Assert.Contains("Debris: 1/1", text);
        Assert.Contains("Science:</color> <color=#FFAA00>40</color>", text);
        Assert.Contains("<color=#888888>Debris 1/1</color>", text);
        Assert.Contains("<color=#FFCC44>Bacteria 3/4</color>", text);
        Assert.Contains("<b>Test Risky</b>   <size=11><color=#88FF88>Bacteria — Testworld</color></size>   <color=#FFAA00>+15 Science</color>", text);
        Assert.Contains("⚠ Risky", text);
        Assert.Contains("Discovered by Jeb on Year 1, Day 9", text);
        Assert.Contains("Discovered: Year 1, Day 10", text);
        Assert.Contains("Found in: Beta", text);
        Assert.Contains("Samples recovered: 1", text);
        Assert.Contains("Lab processing required to reveal trophic data", text);
        Assert.Contains("<b>???</b>", text);

        World.Codex.Click("Discovery");
        // Test Risky was found a day before the other three, so it comes after them, and
        // undiscovered ??? entries follow.
        Assert.Equal(new[] { "Launchpad Residue", "Mun Mite", "Test Safe", "Test Risky", "???" }, World.CodexNames[..5]);
        World.Codex.Click("Hide ???");
        Assert.DoesNotContain("???", World.CodexNames);
        World.Codex.Click("Planet");
        Assert.Equal(new[] { "Launchpad Residue", "Mun Mite" }, World.CodexNames[..2]);
        World.Codex.Click("Biome");
        Assert.Equal("Test Safe", World.CodexNames[0]);
        World.Codex.Click("Category");
        Assert.Equal("Launchpad Residue", World.CodexNames[3]);
        World.Codex.Click("Rarity");
        Assert.Equal("Launchpad Residue", World.CodexNames[3]);
        World.Codex.Click("Hazard");
        Assert.Equal("Test Risky", World.CodexNames[0]);
        Assert.Contains("[Hazard]", World.CodexText);

        // Mun leaves its one species, Testworld plus Risky narrow the list to Test Risky, and
        // Hazardous then matches nothing.
        World.Codex.Click("Mun");
        Assert.Equal(new[] { "Mun Mite" }, World.CodexNames);
        World.Codex.Click("Testworld");
        World.Codex.Click("Risky");
        Assert.Equal(new[] { "Test Risky" }, World.CodexNames);
        World.Codex.Click("Hazardous");
        Assert.Contains("No microbes match the current filter.", World.CodexText);
        World.Codex.Click("Close");
        Assert.False(codex.IsOpen);

        codex.OpenCodex();
        // A scene-load request closes the open codex, and once the database is destroyed the codex
        // will not open.
        GameEvents.onGameSceneLoadRequested.Fire(GameScenes.MAINMENU);
        Assert.False(codex.IsOpen);
        Object.Destroy(database.gameObject);
        codex.OpenCodex();
        Assert.False(codex.IsOpen);
    }
}
