/*
 * Checks the journey save container and a set of small scene components in the World base's hosted
 * scene. SaveDataTests writes values through JourneysSaveData's setters and reads them back,
 * either from the same container or from a second one built by Fresh after Save. Persistence
 * between containers therefore goes only through the file that Load reads. FoundationTests builds
 * each component with Make, Build or Spawn, then drives it by a direct call, a trigger press or
 * Engine.Run. It asserts on the animator bools, volumes, played clips or event log the component
 * leaves, and Counting records fired UnityEvents in one list that shows both which ran and in what
 * order.
 */
using System.Collections.Generic;
using SelroRia.Features;
using SelroRia.Save;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using Xunit;
using static SelroRia.Enums.TriangulateEnums;

namespace SelroRia.Tests;

public class SaveDataTests : World
{
    /// <summary>
    /// Load runs before InitData, so InitData supplies only values the file did not hold. A second
    /// Fresh after Save therefore sees the saved values, not new defaults.
    /// </summary>
    static JourneysSaveData Fresh()
    {
        var save = new JourneysSaveData();
        save.Load();
        save.InitData();
        return save;
    }

    /// <summary>
    /// Each setter is written once before a single Save, and a second container must read each
    /// value back. The triangulation seed is captured before Save because InitData produces it, and
    /// the reloaded container must keep it rather than roll a new one.
    /// </summary>
    [Fact]
    public void SavedProgressIsReadBackFromTheFileByANewContainer()
    {
        var save = Fresh();
        save.SetTicketInserted(2);
        save.SetCrashDay(7);
        save.TryAddMoonToList("Vindict");
        save.SetShipState(2);
        save.SetShipCrashed(true);
        save.SetItemValue(3, 12);
        // The default list [1, 4] is copied into the pending list, and marking Centus must leave
        // only 4 pending.
        save.SetTriangulatedMoonsDefault([1, 4]);
        save.SetTriangulatedMoonsList();
        save.SetMoonTriangulated(TriangulateMoon.Centus);
        save.UpdateDayCounter(5);
        save.SetCacheSpawned(1);
        int seed = save.GetTriangulationSpotSeed();
        save.Save();

        var loaded = Fresh();
        Assert.True(loaded.GetTicketInserted(2));
        // Only ticket 2 was set, so ticket 0 reading false shows that tickets are kept per index.
        Assert.False(loaded.GetTicketInserted(0));
        Assert.Equal(7, loaded.GetCrashDay());
        Assert.Equal(["Vindict"], loaded.GetVisitedMoonsList());
        Assert.Equal(2, loaded.GetShipState());
        Assert.True(loaded.GetShipCrashed());
        Assert.Equal(12, loaded.GetItemValue(3));
        Assert.Equal([1, 4], loaded.GetTriangulatedMoonsDefaultList());
        Assert.Equal([4], loaded.GetTriangulatedMoonsList());
        Assert.Equal(5, loaded.GetDaysPassed());
        Assert.Equal(1, loaded.GetCacheSpawned(1));
        Assert.Equal(seed, loaded.GetTriangulationSpotSeed());
    }

    /// <summary>
    /// A fresh container must report 999 as crash day, a seed from 1000 to 1999 and zero item
    /// values. A second InitData after SetCrashDay(4) must keep 4, so InitData leaves values that
    /// are already set.
    /// </summary>
    [Fact]
    public void InitDataFillsOnlyWhatLoadLeftEmpty()
    {
        var save = Fresh();
        Assert.Equal(999, save.GetCrashDay());
        Assert.InRange(save.GetTriangulationSpotSeed(), 1000, 1999);
        Assert.Equal(0, save.GetItemValue(7));
        Assert.Equal(0, save.GetItemValue(8));
        save.SetCrashDay(4);
        save.InitData();
        Assert.Equal(4, save.GetCrashDay());
    }

    /// <summary>
    /// Once a value is set, later calls are ignored: crash day stays 3 rather than 9, and ship
    /// state stays 1 rather than 2.
    /// </summary>
    [Fact]
    public void CrashDayAndShipStateKeepTheirFirstValue()
    {
        var save = Fresh();
        save.SetCrashDay(3);
        save.SetCrashDay(9);
        save.SetShipState(1);
        save.SetShipState(2);
        Assert.Equal(3, save.GetCrashDay());
        Assert.Equal(1, save.GetShipState());
    }

    /// <summary>
    /// Traced from 0: the rise to 2 adds 2, the repeated 2 adds nothing, the drop to 0 counts as
    /// one day, and the rise to 3 adds 3, giving 2 + 0 + 1 + 3 = 6.
    /// </summary>
    [Fact]
    public void DayCounterCountsADropOfTheGameCounterAsOneDay()
    {
        var save = Fresh();
        save.UpdateDayCounter(2);
        save.UpdateDayCounter(2);
        save.UpdateDayCounter(0);
        save.UpdateDayCounter(3);
        Assert.Equal(6, save.GetDaysPassed());
    }

    /// <summary>
    /// With no default moons set, CheckIfAllTriangulated must be false rather than vacuously true.
    /// GetTriangulationState gives 1 for a marked moon, 0 for a pending one and 2 for a moon
    /// outside the defaults, here Heap.
    /// </summary>
    [Fact]
    public void TriangulationStateAndCompletion()
    {
        var save = Fresh();
        Assert.False(save.CheckIfAllTriangulated());
        save.SetTriangulatedMoonsDefault([(int)TriangulateMoon.Chasm, (int)TriangulateMoon.Dune]);
        save.SetTriangulatedMoonsList();
        save.SetMoonTriangulated(TriangulateMoon.Chasm);
        Assert.Equal(1, save.GetTriangulationState(TriangulateMoon.Chasm));
        Assert.Equal(0, save.GetTriangulationState(TriangulateMoon.Dune));
        Assert.Equal(2, save.GetTriangulationState(TriangulateMoon.Heap));
        Assert.False(save.CheckIfAllTriangulated());
        save.SetMoonTriangulated(TriangulateMoon.Dune);
        Assert.True(save.CheckIfAllTriangulated());
    }

    /// <summary>
    /// Reset is checked in two situations. While moons are still pending, it refills the pending
    /// list from the defaults and clears the tickets. Once every default moon is marked, it leaves
    /// the list empty and keeps the tickets.
    /// </summary>
    [Fact]
    public void ResetRefillsPendingMoonsAndClearsUnfinishedTickets()
    {
        var save = Fresh();
        save.SetTriangulatedMoonsDefault([1, 2]);
        save.SetTriangulatedMoonsList();
        save.SetMoonTriangulated(TriangulateMoon.Centus);
        save.SetTicketInserted(0);
        save.Reset();
        Assert.Equal([1, 2], save.GetTriangulatedMoonsList());
        Assert.False(save.GetTicketInserted(0));

        save.SetMoonTriangulated(TriangulateMoon.Centus);
        save.SetMoonTriangulated(TriangulateMoon.Chasm);
        for (int i = 0; i < 5; i++) save.SetTicketInserted(i);
        save.Reset();
        Assert.Empty(save.GetTriangulatedMoonsList());
        Assert.True(save.CheckAllTickets());
        // Nothing in this test calls Save, so a new container seeing all tickets shows that Reset
        // itself writes the completed state to the file.
        Assert.True(Fresh().CheckAllTickets());
    }
}

public class FoundationTests : World
{
    static UnityEvent Counting(List<string> log, string name)
    {
        var e = new UnityEvent();
        e.AddListener(() => log.Add(name));
        return e;
    }

    [Fact]
    public void AnimatorFeaturesAndLightDimmerSetTheirBools()
    {
        var animator = Make<Animator>();
        Build<AnimatorFeatures>(a => { a.Animator = animator; a.BoolName = "open"; }).SwitchBool(true);
        Build<LightDimmer>(l => l.Dimmer = animator).DimLights(true);
        Assert.True(animator.GetBool("open"));
        Assert.True(animator.GetBool("dimmer"));
    }

    /// <summary>
    /// Starting from 0.5, a step of 0.3 gives 0.8, compared to three decimals to allow for float
    /// rounding. A step of 0.5 is clamped at 1, and a step of -2 is clamped at 0.
    /// </summary>
    [Fact]
    public void VolumeAdjusterStepsWithinRange()
    {
        var source = Make<AudioSource>();
        source.volume = 0.5f;
        var adjuster = Build<AudioSourceVolumeAdjuster>(a => Set(a, "Audio", source));
        adjuster.AudioAdjust(0.3f);
        Assert.Equal(0.8f, source.volume, 3);
        adjuster.AudioAdjust(0.5f);
        Assert.Equal(1f, source.volume);
        adjuster.AudioAdjust(-2f);
        Assert.Equal(0f, source.volume);
    }

    /// <summary>
    /// The main source falls toward 0.1 while the inverse source rises from 0.2 toward 0.9. Ranges
    /// rather than exact values allow for per-frame steps. After the player dies, both return to
    /// where they began: main to exactly 1 and inverse to 0.2.
    /// </summary>
    [Fact]
    public void AudioDimmerFadesBothWaysAndUndimsWhenThePlayerDies()
    {
        var player = Host();
        var main = Make<AudioSource>();
        var inverse = Make<AudioSource>();
        inverse.volume = 0.2f;
        var dimmer = Build<AudioDimmer>(d => { d.AudioSource = main; d.InverseAudioSource = inverse; d.VolumeGoal = 0.1f; d.VolumeGoalInverse = 0.9f; });
        dimmer.DimAudio(true);
        Engine.Run(0.5f);
        Assert.InRange(main.volume, 0.45f, 0.55f);
        Engine.Run(1f);
        Assert.InRange(main.volume, 0.08f, 0.1f);
        Assert.InRange(inverse.volume, 0.9f, 0.92f);
        player.KillPlayer(Vector3.zero);
        Engine.Run(1.5f);
        Assert.InRange(main.volume, 1f, 1f);
        Assert.InRange(inverse.volume, 0.18f, 0.2f);
    }

    /// <summary>
    /// Index 1 selects the second entry of every list. So only clip b plays, only the second
    /// particle system runs, and extra1 fires before the separate single event.
    /// </summary>
    [Fact]
    public void AnimationAudioPlayerPlaysTheIndexedEntries()
    {
        var log = new List<string>();
        var source = Make<AudioSource>();
        AudioClip a = new(), b = new();
        var particles = Make<ParticleSystem>();
        var player = Build<AnimationAudioPlayer>(p =>
        {
            p.audioSource = source;
            p.audioClips = [a, b];
            p.particleSystems = [Make<ParticleSystem>(), particles];
            p.ExtraUnityEvents = [Counting(log, "extra0"), Counting(log, "extra1")];
            p.Event = Counting(log, "single");
        });
        player.PlayAudioInList(1);
        player.PlayParticleInList(1);
        player.InvokeExtraUnityEvent(1);
        player.InvokeEvent();
        Assert.Equal([b], source.PlayedOneShots);
        Assert.True(particles.isPlaying);
        Assert.Equal(["extra1", "single"], log);
    }

    [Fact]
    public void TriggerManipulatorSwitchesInteractable()
    {
        var trigger = Make<InteractTrigger>();
        Build<TriggerManipulator>(t => t.Trigger = trigger).SetTriggerInteractable(false);
        Assert.False(trigger.interactable);
    }

    [Fact]
    public void HostLimiterRunsItsEventOnTheHost()
    {
        Host();
        var log = new List<string>();
        var limiter = Spawn<HostLimiter>(h => h.HostEvent = Counting(log, "host"));
        Press(Trigger(limiter.TryInvokeEvent));
        Assert.Equal(["host"], log);
    }

    /// <summary>
    /// Invoking the first instance runs the events of both spawned instances. The expected log puts
    /// every client event before every server event, and each group is in spawn order.
    /// </summary>
    [Fact]
    public void GlobalNetworkEventRunsEveryInstancesEvents()
    {
        Host();
        var log = new List<string>();
        var first = Spawn<GlobalNetworkEvent>(g => { g.GlobalEventServer = Counting(log, "server1"); g.GlobalEventClient = Counting(log, "client1"); });
        Spawn<GlobalNetworkEvent>(g => { g.GlobalEventServer = Counting(log, "server2"); g.GlobalEventClient = Counting(log, "client2"); });
        first.InvokeGlobalEvents();
        Assert.Equal(["client1", "client2", "server1", "server2"], log);
    }

    /// <summary>
    /// From spawn on, the hover tip shows the interact count out of the number of entries. Each
    /// interaction fires its entry's animation trigger and event in turn, and the trigger stops
    /// being interactable only after the last entry.
    /// </summary>
    [Fact]
    public void TriggerCounterRunsEachEntryAndDisablesOnTheLast()
    {
        Host();
        var log = new List<string>();
        var trigger = Make<InteractTrigger>();
        var animator = Make<Animator>();
        var counter = Spawn<TriggerCounter>(c =>
        {
            c.Trigger = trigger;
            c.TriggerString = "Open";
            c.AttachedAnimator = animator;
            c.InteractEntries = [new InteractEntry { AnimationString = "first", EntryEvent = Counting(log, "1") }, new InteractEntry { AnimationString = "second", EntryEvent = Counting(log, "2") }];
        });
        Assert.Equal("Open (0/2) : [E]", trigger.hoverTip);
        counter.IncreaseInteracts();
        Assert.Equal("Open (1/2) : [E]", trigger.hoverTip);
        Assert.True(trigger.interactable);
        counter.IncreaseInteracts();
        Assert.Equal("Open (2/2) : [E]", trigger.hoverTip);
        Assert.False(trigger.interactable);
        Assert.Equal(["first", "second"], animator.Triggers);
        Assert.Equal(["1", "2"], log);
    }

    /// <summary>
    /// The check runs once during Build, and exactly one of Event or InverseEvent fires. Which one
    /// depends on whether the local player's numeric id matches an entry in the string list.
    /// </summary>
    [Theory]
    [InlineData(76561198000000001ul, "listed")]
    [InlineData(42ul, "other")]
    public void SteamIdEventPicksByTheLocalSteamId(ulong steamId, string expected)
    {
        Host().playerSteamId = steamId;
        var log = new List<string>();
        Build<SteamIdEvent>(s => { s.SteamIds = ["76561198000000001"]; s.Event = Counting(log, "listed"); s.InverseEvent = Counting(log, "other"); });
        Assert.Equal([expected], log);
    }

    /// <summary>
    /// At first the host's id is not 7, so the base clip plays. After the id is set to 7, the
    /// listed player's clip plays.
    /// </summary>
    [Fact]
    public void PlayerSpecificSoundPlaysTheListedPlayersClip()
    {
        var player = Host();
        var source = Make<AudioSource>();
        AudioClip own = new(), baseClip = new();
        var sound = Build<PlayerSpecificSound>(s => { s.AudioSource = source; s.BaseAudioClip = baseClip; s.Sounds = [new PlayerSound { SteamId = 7, AudioClip = own }]; });
        sound.PickAudioToPlay();
        player.playerSteamId = 7;
        sound.PickAudioToPlay();
        Assert.Equal([baseClip, own], source.PlayedOneShots);
    }

    /// <summary>
    /// Exactly one event fires during Build, picked by the current level's scene name.
    /// </summary>
    [Theory]
    [InlineData("HyxScene", "event")]
    [InlineData("Level1", "inverse")]
    public void HyxifierPicksByTheCurrentScene(string scene, string expected)
    {
        Host();
        RoundManager.Instance.currentLevel.sceneName = scene;
        var log = new List<string>();
        Build<Hyxifier>(h => { h.Event = Counting(log, "event"); h.InverseEvent = Counting(log, "inverse"); });
        Assert.Equal([expected], log);
    }

    /// <summary>
    /// The check runs as the object wakes: at (0, 0, -14) it is destroyed, and at (20, 0, -14) it
    /// stays. Unity's equality reports a destroyed object as null, which the assertion relies on.
    /// </summary>
    [Theory]
    [InlineData(0f, true)]
    [InlineData(20f, false)]
    public void DistanceDestroyerRemovesObjectsThatWakeNearby(float x, bool destroyed)
    {
        var destroyer = Build<DistanceDestroyer>(d => d.transform.position = new Vector3(x, 0, -14));
        Assert.Equal(destroyed, destroyer == null);
    }

    /// <summary>
    /// The target is spawned first so that RemoveObject has something to despawn. The null check
    /// again relies on Unity's equality for destroyed objects.
    /// </summary>
    [Fact]
    public void NetworkObjectRemoverDespawnsOnTheHost()
    {
        Host();
        var target = Make<NetworkObject>();
        target.Spawn();
        Spawn<NetworkObjectRemover>(r => r.networkObject = target).RemoveObject();
        Assert.True(target == null);
    }
}
