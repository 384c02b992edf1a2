// The host's part, and no more: the mod loader loads the plug-in, the game starts a hosted round
// (the plug-in's patch loads its save) and saves (the patch writes it). Everything else is the
// plug-in's own code. Usage: dotnet run --project examples/Host [data folder, default ./host-data]
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using LethalModDataLib.Base;
using SelroRia;
using Unity.Netcode;
using UnityEngine;

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : "host-data");
BepInEx.Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
ModDataContainer.SaveFolder = Path.Combine(folder, "ModData");
ES3.SaveFolder = Path.Combine(folder, "Saves");
Console.WriteLine($"Data folder: {folder}");

// The mod loader: a manager object holding the plug-in; the engine wakes it.
var plugin = new GameObject("BepInEx_Manager").AddComponent<SelroRiaPlugin>();
Console.WriteLine($"Config file: {plugin.Config.ConfigFilePath}");
Console.WriteLine($"  trials {SelroRiaPlugin.GetTrialValue()}, secondaries {SelroRiaPlugin.GetSecondaryValue()} (0 off, 1 everywhere, 2 by level tags)");
Console.WriteLine($"  hard multiplier {SelroRiaPlugin.GetSecondaryMultiplier(2)}, solo multiplier {SelroRiaPlugin.GetSecondarySoloRewardMultiplier()}, good reward {SelroRiaPlugin.GetSecondaryRewardValue(2)}");
Console.WriteLine("Patched: " + string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name)));

// The game: its singletons on the host, then the round's first frame runs StartOfRound.Start.
var game = new GameObject("Game");
var network = game.AddComponent<GameNetworkManager>();
network.isHostingGame = true;
game.AddComponent<TimeOfDay>();
game.AddComponent<RoundManager>().currentLevel = new SelectableLevel { sceneName = "Level1" };
game.AddComponent<StartOfRound>();
new GameObject("NetworkManager").AddComponent<NetworkManager>().StartHost();
bool existed = File.Exists(new SelroRia.Save.JourneysSaveData().FilePath);
Engine.Frame();

var save = SelroRiaPlugin.CurrentSave;
Console.WriteLine($"Hosted round started; save {(existed ? "loaded" : "new")}: {save.FilePath}");
Console.WriteLine($"  triangulation seed {save.GetTriangulationSpotSeed()}, crash day {save.GetCrashDay()}, days passed {save.GetDaysPassed()}, ship state {save.GetShipState()}");
Console.WriteLine($"  tickets inserted [{string.Join(", ", Enumerable.Range(0, 5).Select(save.GetTicketInserted))}], moons visited [{string.Join(", ", save.GetVisitedMoonsList())}]");

// The round ends: the ship is back in orbit, where the game saves.
StartOfRound.Instance.inShipPhase = true;
network.SaveGameValues();
Console.WriteLine($"Game saved; mod save written at {File.GetLastWriteTime(save.FilePath):HH:mm:ss}");
