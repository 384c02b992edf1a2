/*
 * Tests the plug-in's start-up: the config file it writes and rereads, the Harmony patches, and
 * the lookups built from the config. They also cover the save hooks on host and client and the
 * removal of trial objects by config and level tags. Every test runs in a fresh temp folder that
 * World sets as the config and save path, with earlier patches removed and no save loaded.
 */
using System.IO;
using System.Linq;
using LethalLevelLoader;
using SelroRia.Features;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SelroRia.Tests;

public class PluginStartTests : World
{
    /// <summary>
    /// The config file the plug-in writes into the per-test Folder.
    /// </summary>
    string ConfigFile => Path.Combine(Folder, "AlraNex.SelroRia.cfg");

    [Fact]
    public void LoadingThePluginWritesEveryConfigEntryWithItsDefaultAndPatchesRoundStartSaveAndReset()
    {
        var plugin = LoadPlugin();
        Assert.Equal(ConfigFile, plugin.Config.ConfigFilePath);
        // Only lines holding " = " are entries; comment and section lines are skipped, and order
        // counts.
        Assert.Equal(
        [
            "Enable trials = true", "Only on trial moons = true",
            "Enable secondaries = true", "Disable with trials = true", "Progress sounds = true",
            "Solo reward multiplier = 1.17", "Very easy reward multiplier = 0.6", "Easy reward multiplier = 1",
            "Medium reward multiplier = 1.15", "Hard reward multiplier = 1.4",
            "Bad reward value = 160", "medium reward value = 270", "Good reward value = 420",
            "Spawn outside nutcrackers = true", "Motionsickness reducer = false",
        ], File.ReadLines(ConfigFile).Where(l => l.Contains(" = ")));
        // Sorted by name so the check does not depend on the order Harmony reports patches in.
        Assert.Equal(["GameNetworkManager.ResetSavedGameValues", "GameNetworkManager.SaveGameValues", "StartOfRound.Start"],
            SelroRiaPlugin.Harmony.GetPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).Order());
    }

    [Fact]
    public void AValueEditedInTheConfigFileIsReadOnTheNextLoad()
    {
        LoadPlugin();
        // Edits the file between loads, as a player editing the config would.
        File.WriteAllText(ConfigFile, File.ReadAllText(ConfigFile)
            .Replace("Enable trials = true", "Enable trials = false").Replace("Hard reward multiplier = 1.4", "Hard reward multiplier = 2.5"));
        LoadPlugin();
        Assert.Equal(0, SelroRiaPlugin.GetTrialValue());
        // Kind 2 is the hard difficulty.
        Assert.Equal(2.5f, SelroRiaPlugin.GetSecondaryMultiplier(2));
        // The reload keeps the edited value instead of restoring the default.
        Assert.Contains("Enable trials = false", File.ReadAllText(ConfigFile));
    }

    [Theory]
    [InlineData(true, true, 2)]
    [InlineData(true, false, 1)]
    [InlineData(false, true, 0)]
    [InlineData(false, false, 0)]
    public void TheTogglesFoldIntoTheNumbersTrialsAndSecondariesActOn(bool enabled, bool narrowed, int expected)
    {
        LoadPlugin();
        (SelroRiaPlugin.EnableTrials.Value, SelroRiaPlugin.TrialMoonsOnly.Value) = (enabled, narrowed);
        (SelroRiaPlugin.SecondaryObjectivesEnabled.Value, SelroRiaPlugin.SecondaryDisableTrials.Value) = (enabled, narrowed);
        Assert.Equal(expected, SelroRiaPlugin.GetTrialValue());
        Assert.Equal(expected, SelroRiaPlugin.GetSecondaryValue());
    }

    // The multiplier is looked up with the int of ObjectiveDifficulty (easy, normal, hard, VeryEasy),
    // the reward value with the reward tier (bad, medium, good).
    [Theory]
    [InlineData(0, 1f, 160)]
    [InlineData(1, 1.15f, 270)]
    [InlineData(2, 1.4f, 420)]
    [InlineData(3, 0.6f, 0)]
    [InlineData(-1, 0f, 0)]
    public void EachDifficultyAndRewardTierMapsToItsConfiguredValue(int kind, float multiplier, int value)
    {
        // Kind 3 has a multiplier but no reward tier, so its value is 0; -1 matches neither table
        // and gives 0 for both.
        LoadPlugin();
        Assert.Equal(multiplier, SelroRiaPlugin.GetSecondaryMultiplier(kind));
        Assert.Equal(value, SelroRiaPlugin.GetSecondaryRewardValue(kind));
    }
}

public class SaveHookTests : World
{
    [Fact]
    public void ARoundOnTheHostLoadsTheSaveAndTheGamesSaveKeepsItForTheNextSession()
    {
        // Loads the plug-in, starts the host and runs one frame, so the patched round start loads
        // the save.
        StartRound();
        var save = SelroRiaPlugin.CurrentSave;
        // A fresh save reports crash day 999.
        Assert.Equal(999, save.GetCrashDay());
        Assert.False(save.GetTicketInserted(3));
        save.SetTicketInserted(3);
        GameNetworkManager.Instance.SaveGameValues();
        Assert.False(File.Exists(save.FilePath)); // landed: the game saves only in orbit
        StartOfRound.Instance.inShipPhase = true;
        // Back in orbit, the patched game save writes the file.
        GameNetworkManager.Instance.SaveGameValues();

        // A reset world with no save loaded stands for the next session; its first frame loads the
        // file again.
        Engine.Reset();
        SelroRiaPlugin.CurrentSave = null;
        Host();
        Engine.Frame();
        // A new object carries the stored ticket and the same triangulation seed.
        Assert.NotSame(save, SelroRiaPlugin.CurrentSave);
        Assert.True(SelroRiaPlugin.CurrentSave.GetTicketInserted(3));
        Assert.Equal(save.GetTriangulationSpotSeed(), SelroRiaPlugin.CurrentSave.GetTriangulationSpotSeed());
    }

    [Fact]
    public void OnAClientTheRoundLoadsNoSaveAndTheGamesSaveWritesNone()
    {
        // Without Host the network manager is never started and no game is hosted, so this runs as
        // a client.
        LoadPlugin();
        Make<NetworkManager>();
        var game = Make<GameNetworkManager>();
        Build<StartOfRound>();
        Engine.Frame();
        Assert.Null(SelroRiaPlugin.CurrentSave);
        game.SaveGameValues();
        // No JSON save file is written to the folder.
        Assert.Empty(Directory.GetFiles(Folder, "*.json"));
    }

    [Fact]
    public void TheGamesResetRunsTheSavesResetAndWritesIt()
    {
        StartRound();
        SelroRiaPlugin.CurrentSave.SetTicketInserted(0);
        // The reset clears the ticket and writes the file.
        GameNetworkManager.Instance.ResetSavedGameValues();
        Assert.False(SelroRiaPlugin.CurrentSave.GetTicketInserted(0));
        Assert.True(File.Exists(SelroRiaPlugin.CurrentSave.FilePath));

        SelroRiaPlugin.CurrentSave = null; // the host resets before any save is loaded
        // Passes as long as the reset does not throw with no save loaded.
        GameNetworkManager.Instance.ResetSavedGameValues();
    }
}

public class TrialObjectTests : World
{
    /// <summary>A round on a level the level loader knows with the given tag ("" none, "-" not registered), trials set as given.</summary>
    void Round(string tag, bool enabled = true, bool moonsOnly = true)
    {
        StartRound();
        (SelroRiaPlugin.EnableTrials.Value, SelroRiaPlugin.TrialMoonsOnly.Value) = (enabled, moonsOnly);
        // "-" leaves the level unregistered with the level loader.
        if (tag != "-")
            PatchedContent.ExtendedLevels.Add(new ExtendedLevel
            {
                SelectableLevel = RoundManager.Instance.currentLevel,
                ContentTags = tag == "" ? [] : [new ContentTag { contentTagName = tag }],
            });
    }

    /// <summary>
    /// A trial object removed on spawn compares equal to null through Unity's overloaded equality,
    /// so false means removed.
    /// </summary>
    static bool Kept(bool inside) => Spawn<TrialObject>(t => t.IsInsideTrial = inside) != null;

    [Fact]
    public void OnAnIndoorTrialLevelTheIndoorTrialStaysAndAnOutdoorOneIsRemoved()
    {
        Round("IndoorTrials");
        Assert.True(Kept(inside: true));
        Assert.False(Kept(inside: false));
    }

    [Theory]
    [InlineData("Trials", true, true, false, true)]
    [InlineData("Trials", true, true, true, false)]
    [InlineData("", true, true, true, false)]
    [InlineData("-", true, true, true, true)]
    [InlineData("", true, false, true, true)]
    [InlineData("IndoorTrials", false, false, true, false)]
    public void ATrialObjectIsKeptOrRemovedByTheConfigAndTheLevelsTags(string tag, bool enabled, bool moonsOnly, bool inside, bool kept)
    {
        Round(tag, enabled, moonsOnly);
        Assert.Equal(kept, Kept(inside));
    }
}
