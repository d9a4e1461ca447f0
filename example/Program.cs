// The start: plays the game's part on the stand-in host, as a player would play the add-on.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

string root = AppContext.BaseDirectory;
while (!Directory.Exists(Path.Combine(root, "GameData"))) root = Path.GetDirectoryName(root);

// Loading: game data, then the add-ons' assemblies.
GameDatabase.Instance.LoadFolder(Path.Combine(root, "GameData"));
AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(MicrobiologyDatabase).Assembly));
AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Nereid.FinalFrontier.RibbonPool).Assembly));

// Main menu: each [KSPAddon(MainMenu)] class is created once.
foreach (Type type in AssemblyLoader.loadedAssemblies.SelectMany(a => a.assembly.GetTypes()))
    if (type.GetCustomAttribute<KSPAddon>()?.startup == KSPAddon.Startup.MainMenu)
        new GameObject().AddComponent(type);
Engine.Step();

// A career game loads: the scenario, R&D, the crew and the toolbar.
HighLogic.CurrentGame = new Game();
ResearchAndDevelopment.Instance = new ResearchAndDevelopment();
MicrobiologyScenario scenario = new GameObject().AddComponent<MicrobiologyScenario>();
scenario.OnLoad(new ConfigNode("SCENARIO"));
ApplicationLauncher.Instance = new ApplicationLauncher();
GameEvents.onGUIApplicationLauncherReady.Fire();
ProtoCrewMember jeb = new ProtoCrewMember("Jebediah Kerman", "Pilot", 1);
ProtoCrewMember bob = new ProtoCrewMember("Bob Kerman", "Scientist", 3);
HighLogic.CurrentGame.CrewRoster.Add(jeb);
HighLogic.CurrentGame.CrewRoster.Add(bob);

// Flight: a crewed lander on Kerbin's shore, with a Goo part and a lab.
HighLogic.LoadedScene = GameScenes.FLIGHT;
CelestialBody kerbin = new CelestialBody("Kerbin") { BiomeMap = (lat, lon) => lat > 60 ? "Ice Caps" : lat > 0 ? "Grasslands" : "Shores" };
Vessel lander = new Vessel { mainBody = kerbin, latitude = -0.1, situation = Vessel.Situations.LANDED };
lander.crew.AddRange(new[] { jeb, bob });
lander.resources["ElectricCharge"] = 500;
Part goo = lander.AddPart("MicroBioscanModule");
Part lab = lander.AddPart("MicroLabProcessor", "ModuleScienceContainer");
Engine.Step();
void PrintInfo(Vessel vessel)
{
    foreach (PartModule module in vessel.parts.SelectMany(p => p.Modules).Where(m => m.GetInfo() != ""))
        Console.WriteLine($"--- {module.GetType().Name} info ---\n{module.GetInfo()}");
}
PrintInfo(lander);

void Wait(double seconds, int frames)
{
    for (int i = 0; i < frames; i++)
    {
        Planetarium.UniversalTime += seconds / frames;
        Engine.Step((float)(seconds / frames));
    }
}

// Run Bioscan until something is found (the detection roll may fail), waiting out the cooldown.
MicroBioscanModule scanner = goo.FindModuleImplementing<MicroBioscanModule>();
for (int tries = 0; tries < 10 && MicrobiologyDatabase.Instance.DiscoveredMicrobes.Count == 0; tries++)
{
    Wait(7, 7);
    scanner.Events["RunBioscan"].Invoke();
}
// The discovery opened the codex: close it, then reopen it from the toolbar.
PopupDialog.Open.Last().Click("Close");
Engine.Step();
ApplicationLauncher.Instance.Buttons[0].Click();
Engine.Step();

// Bob goes on EVA, collects a sample, stores it in the lab and boards again.
lander.crew.Remove(bob);
Vessel eva = new Vessel { mainBody = kerbin, latitude = -0.1, situation = Vessel.Situations.LANDED, isEVA = true };
eva.crew.Add(bob);
Part kerbal = eva.AddPart("MicroSampleCollector", "ModuleScienceContainer");
Engine.Step();
PrintInfo(eva);
kerbal.FindModuleImplementing<MicroSampleCollector>().Events["CollectSample"].Invoke();
ModuleScienceContainer evaStore = kerbal.FindModuleImplementing<ModuleScienceContainer>();
foreach (ScienceData data in evaStore.GetData())
{
    lab.FindModuleImplementing<ModuleScienceContainer>().AddData(data);
    evaStore.RemoveData(data);
}
lander.crew.Add(bob);

// The lab processes the sample while time passes.
MicroLabProcessor processor = lab.FindModuleImplementing<MicroLabProcessor>();
Engine.Step();
processor.Events["StartProcessing"].Invoke();
Wait(3 * 6 * 3600 + 60, 20);
Engine.Step();
Console.WriteLine("Lab status: " + processor.processorStatus);

// Recovery, then the codex from the part menu, then the game is saved.
GameEvents.onVesselRecovered.Fire(new ProtoVessel(lander), false);
scanner.Events["OpenCodex"].Invoke();
Console.WriteLine("--- Codex ---\n" + string.Join("\n", PopupDialog.Open.Last().Texts()));
ConfigNode save = new ConfigNode("SCENARIO");
scenario.OnSave(save);
Console.WriteLine("--- Saved ---\n" + save);
