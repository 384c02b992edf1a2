/*
 * Tests the mod's save-backed progress features with xUnit on top of World's scripted engine. Each
 * test calls StartRound, creates components with Spawn, Make or Build, and fills their empty
 * public fields through Parts so that their UnityEvents write their names into Fired. It then
 * drives them by pressing triggers, setting the day fraction or running the engine, and asserts on
 * animator triggers, texts, sounds and the values held in Save. SaveAndLoad divides a test into
 * rounds, so most tests check both the effect inside one round and what a later round restores
 * from the save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using JLL.Components;
using SelroRia.Features;
using SelroRia.Items;
using SelroRia.Save;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using static SelroRia.Enums.TriangulateEnums;

namespace SelroRia.Tests;

/// <summary>Progress kept in the mod's save: each job starts on a round whose start loaded the save.</summary>
public class ProgressTests : World
{
    /// <summary>
    /// Event names in the order they fired. Tests compare the whole list, so both the order and any
    /// repeats are part of every expectation.
    /// </summary>
    readonly List<string> Fired = new();
    /// <summary>
    /// CurrentSave is read on every access, so after SaveAndLoad this returns the newly loaded
    /// object, not the one from before.
    /// </summary>
    static JourneysSaveData Save => SelroRiaPlugin.CurrentSave;
    /// <summary>
    /// Compared by value with a light's color in the mass replacer test.
    /// </summary>
    static readonly Color Red = new(1f, 0f, 0f, 1f);
    /// <summary>
    /// Parts adds these types as a component on a new GameObject named after the field.
    /// </summary>
    static readonly Type[] PartTypes = [typeof(Animator), typeof(AudioSource), typeof(MeshRenderer), typeof(BoxCollider), typeof(Canvas), typeof(InteractTrigger), typeof(JMessageLogger)];

    /// <summary>Back in orbit the game saves (or resets it for a new game); a later round's StartOfRound starts on the host and its patched load reads the save afresh.</summary>
    void SaveAndLoad(bool newGame = false)
    {
        StartOfRound.Instance.inShipPhase = true;
        if (newGame) GameNetworkManager.Instance.ResetSavedGameValues();
        else GameNetworkManager.Instance.SaveGameValues();
        // CurrentSave is cleared before the new StartOfRound is built, so any value read
        // afterwards must come from the load that this start runs, not from the old in-memory
        // object.
        SelroRiaPlugin.CurrentSave = null;
        // The new round lists only the test's Player among its player scripts.
        Build<StartOfRound>(s => s.allPlayerScripts = [Player]);
        // A single frame lets the new round's start and its load finish before the test continues.
        Engine.Frame();
    }

    /// <summary>
    /// The returned event has one listener, which appends name to Fired. Tests therefore see both
    /// which event fired and how many times.
    /// </summary>
    UnityEvent Event(string name)
    {
        var e = new UnityEvent();
        e.AddListener(() => Fired.Add(name));
        return e;
    }

    /// <summary>Wires a component's unset parts as its prefab holds them; its events log their field's name in Fired.</summary>
    T Parts<T>(T c) where T : Component
    {
        // Only public instance fields of T are visited, and T is the static type the caller
        // passes.
        foreach (var f in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            // Fields already set, such as triggers assigned in a Spawn lambda before Parts runs,
            // are kept as they are.
            if (f.GetValue(c) != null) continue;
            var t = f.FieldType;
            // The part is chosen by exact field type, and any other type stays null and is
            // skipped. A UnityEvent field named CrashEvent logs "CrashEvent", which is where names
            // such as "ShipExplodedEvent" in the assertions come from.
            object part = t == typeof(TMP_Text) ? Make<TextMeshPro>(f.Name)
                : PartTypes.Contains(t) ? new GameObject(f.Name).AddComponent(t)
                : t == typeof(GameObject) ? new GameObject(f.Name)
                : t == typeof(AudioClip) ? new AudioClip()
                : t == typeof(Material) ? new Material()
                : t == typeof(UnityEvent) ? Event(f.Name) : null;
            if (part != null) f.SetValue(c, part);
        }
        // Returns c so that a setter can be chained, as in Parts(d).IsTrite = trite.
        return c;
    }


    static void Day(float fraction)
    {
        // For example, 0.51 sets the time to 51% of totalTime. The frame that follows lets
        // components see the new time before the test asserts.
        TimeOfDay.Instance.currentDayTime = fraction * TimeOfDay.Instance.totalTime;
        Engine.Frame();
    }

    // ---- Failsafe ----

    FailsafeFloppyDisc UseDisc(ExtendedLevelLocker locker)
    {
        // The locker is assigned before use, and the disc is used by a direct call rather than
        // through a trigger.
        var disc = Spawn<FailsafeFloppyDisc>(d => d.LevelLocker = locker);
        disc.FailsafeDiscUsed();
        return disc;
    }

    /// <summary>
    /// Adding the same moon twice records it once. After a reload, the disc writes that moon as
    /// false into both LevelHidden and LevelLocked.
    /// </summary>
    [Fact]
    public void FailsafeDiscUnlocksTheMoonsTheSaveRecordedAsVisited()
    {
        StartRound();
        var failsafe = Spawn<FailSafe>(f => f.MoonScene = "Level2");
        failsafe.AddMoonToFailsafe();
        failsafe.AddMoonToFailsafe();
        Assert.Equal(["Level2"], Save.GetVisitedMoonsList());
        SaveAndLoad();
        var locker = Make<ExtendedLevelLocker>();
        UseDisc(locker);
        Assert.Equal(new Dictionary<string, bool> { ["Level2"] = false }, locker.LevelHidden);
        Assert.Equal(new Dictionary<string, bool> { ["Level2"] = false }, locker.LevelLocked);
    }

    /// <summary>
    /// In every row ResearcherScene is recorded as visited, so only the ship state decides whether
    /// the locker gets an entry for it. Level2 is unlocked in all three rows.
    /// </summary>
    [Theory]
    [InlineData(0, false)]
    [InlineData(1, false)]
    [InlineData(ResearchShipState.Broken, true)]
    public void FailsafeOpensTheResearcherSceneOnlyOnceTheShipIsBroken(int shipState, bool opened)
    {
        StartRound();
        Save.TryAddMoonToList("ResearcherScene");
        Save.TryAddMoonToList("Level2");
        Save.SetShipState(shipState);
        var locker = Make<ExtendedLevelLocker>();
        UseDisc(locker);
        Assert.Equal(opened, locker.LevelLocked.ContainsKey("ResearcherScene"));
        Assert.False(locker.LevelLocked["Level2"]);
    }

    // ---- Fabrication door ----

    FabricationDoor NewDoor() => Spawn<FabricationDoor>(d =>
    {
        // Assigned before Parts, so Parts keeps this trigger.
        d.Trigger = Trigger(d.UnlockDoor);
        Parts(d);
    });

    [Fact]
    public void FabricationDoorOpensOnItsKeyAndStaysOpenOnLaterLoads()
    {
        StartRound();
        var door = NewDoor();
        // Nothing happens before the press on a fresh save, even after running 1.1.
        Engine.Run(1.1f);
        Assert.Empty(door.DoorAnimator.Triggers);
        // The press plays the key sound and then the door sound, in that order, triggers "open"
        // and disables the trigger.
        Press(door.Trigger);
        Assert.Equal(["open"], door.DoorAnimator.Triggers);
        Assert.Equal([door.KeyUseSfx, door.DoorOpenSfx], door.DoorSfx.PlayedOneShots);
        Assert.False(door.Trigger.interactable);
        // A second direct call once the door is open adds no second "open" trigger.
        door.UnlockDoor();
        Assert.Single(door.DoorAnimator.Triggers);
        SaveAndLoad();
        var later = NewDoor();
        // After the reload the door opens without a press. It is still interactable at 0.9 but
        // open by 1.1, so the saved state is applied between those times.
        Engine.Run(0.9f);
        Assert.True(later.Trigger.interactable);
        Engine.Run(0.2f);
        Assert.Equal(["open"], later.DoorAnimator.Triggers);
        Assert.False(later.Trigger.interactable);
    }

    // ---- Crafting station (on Gratar: 17 recipes, Adrenaline stim is page 4 and needs 1 plastic stock, 1 chemicals) ----

    FactoryCraftingStation NewStation()
    {
        var station = Spawn<FactoryCraftingStation>(s =>
        {
            s.ConfirmTrigger = Trigger(s.TryFabricate);
            Parts(s);
            // There are 18 wireframe textures, 17 made events (one per recipe) and 8 stock
            // displays.
            s.Wireframe = Enumerable.Range(0, 18).Select(_ => new Texture2D()).ToList();
            s.ItemMadeEvent = Enumerable.Range(0, 17).Select(i => Event("made" + i)).ToList();
            s.ItemAmountDisplays = Enumerable.Range(0, 8).Select(i => (TMP_Text)Make<TextMeshPro>()).ToList();
            s.WireframeRenderer.material = new Material();
        });
        // Runs past the same 1.1 mark as the door test before any of the station's texts are read.
        Engine.Run(1.1f);
        return station;
    }

    /// <summary>
    /// Reads the eight stock displays in index order.
    /// </summary>
    static string[] Stock(FactoryCraftingStation s) => s.ItemAmountDisplays.Select(t => t.text).ToArray();

    [Fact]
    public void CraftingStationSpendsTheSavedStockOnARecipe()
    {
        StartRound();
        var station = NewStation();
        Assert.Equal(["0", "0", "0", "0", "0", "0", "0", "0"], Stock(station));
        station.OpenHatch();
        // Going by the asserted numbers, the small increase adds 7 to display 0 and the big
        // increase adds 12 to display 7.
        station.IncreaseItemValue(0);
        station.IncreaseItemValueBig(7);
        Assert.Equal(["7", "0", "0", "0", "0", "0", "0", "12"], Stock(station));
        // Four steps forward from page 0 land on page 4. Selection marks that page with 'o' at
        // index 4 of its 17 characters.
        for (int i = 0; i < 4; i++) station.NextPage(1);
        Assert.Equal("> Adrenaline stim 2x", station.ItemName.text);
        // Each needed stock shows as held/needed, and "O" marks that there is enough.
        Assert.Equal(("Plastic stock\nChemicals\n", "7/1 - O\n12/1 - O\n"), (station.ItemListInfo.text, station.ItemAmountInfo.text));
        Assert.Equal(("> Fabricate item y/n?", "....o............"), (station.Confirmation.text, station.Selection.text));
        // The current page's wireframe is set as the material's _BaseColorMap texture.
        Assert.Same(station.Wireframe[4], station.WireframeRenderer.material.GetTexture("_BaseColorMap"));
        // Fabricating fires made4 and takes one of each needed stock, so 7 becomes 6 and 12
        // becomes 11.
        Press(station.ConfirmTrigger);
        Assert.Equal(["made4"], Fired);
        Assert.Equal(["6", "0", "0", "0", "0", "0", "0", "11"], Stock(station));
        // The ship is leaving with players alive, so despawning stores the stock, and the station
        // built after the reload shows 6 and 11.
        StartOfRound.Instance.shipIsLeaving = true;
        station.NetworkObject.Despawn();
        SaveAndLoad();
        Assert.Equal(["6", "0", "0", "0", "0", "0", "0", "11"], Stock(NewStation()));
    }

    [Fact]
    public void CraftingStationRefusesARecipeWithoutEnoughStockAndWrapsItsPages()
    {
        StartRound();
        var station = NewStation();
        // Page 0 on a fresh save needs six stocks (24, 4, 4, 6, 8, 9) and none are held. Every
        // line shows X, the confirmation refuses and the trigger is disabled.
        Assert.Equal(("Not enough resources", "0/24 - X\n0/4 - X\n0/4 - X\n0/6 - X\n0/8 - X\n0/9 - X\n"), (station.Confirmation.text, station.ItemAmountInfo.text));
        Assert.False(station.ConfirmTrigger.interactable);
        // Calling this directly with too little stock fires nothing, as the empty Fired at the end
        // confirms.
        station.TryFabricate();
        // Stepping back from page 0 wraps to page 16, the last 'o' position. Stepping forward from
        // there wraps back to page 0.
        station.NextPage(-1);
        Assert.Equal(("> Single-barrel shotgun 1x", "................o"), (station.ItemName.text, station.Selection.text));
        station.NextPage(1);
        Assert.Equal("> Operating panel 1x", station.ItemName.text);
        // Each button's animator gets one "press", the previous button first.
        Assert.Equal(["press", "press"], station.ButtonAnimatorPrevious.Triggers.Concat(station.ButtonAnimatorNext.Triggers));
        Assert.Empty(Fired);
    }

    [Fact]
    public void CraftingStationClosesItsHatchAndLocksItsKeyboardForThreeSeconds()
    {
        StartRound();
        var station = NewStation();
        station.OpenHatch();
        // The hatch opens at 0 and stock is added at 2. It is still open at 4.9 and closed by 5.1,
        // so the close counts from the last input, not from the opening.
        Engine.Run(2f);
        station.IncreaseItemValueBig(0);
        Engine.Run(2.9f);
        Assert.True(station.HatchAnimator.GetBool("open"));
        Engine.Run(0.2f);
        Assert.False(station.HatchAnimator.GetBool("open"));
        // Jumps straight to page 11. The first fabrication fires made11 and disables the collider,
        // and the second call, made at once, is ignored.
        station.NextPage(11);
        station.TryFabricate();
        station.TryFabricate();
        Assert.False(station.ConfirmTriggerCollider.enabled);
        // After 3.1 the collider is enabled again, so the third call fabricates once more.
        Engine.Run(3.1f);
        Assert.True(station.ConfirmTriggerCollider.enabled);
        station.TryFabricate();
        Assert.Equal(["made11", "made11"], Fired);
        // Two fabrications took stock 0 from 12 to 6, so page 11 costs 3 of it.
        Assert.Equal("6", station.ItemAmountDisplays[0].text);
    }

    [Theory]
    [InlineData(false, false)]
    [InlineData(true, true)]
    public void CraftingStockIsSavedOnlyWhenTheShipLeavesWithSomeoneAlive(bool leaving, bool allDead)
    {
        // In both rows, either not leaving or leaving with everyone dead, the saved stock stays 0
        // even though 7 was added in this round.
        StartRound();
        var station = NewStation();
        station.IncreaseItemValue(0);
        (StartOfRound.Instance.shipIsLeaving, StartOfRound.Instance.allPlayersDead) = (leaving, allDead);
        station.NetworkObject.Despawn();
        Assert.Equal(0, Save.GetItemValue(0));
    }

    // ---- Cache spawner ----

    CacheSpawner Cache(int id) => Spawn<CacheSpawner>(c => (c.CacheId, c.SpawnEvent) = (id, Event("cache" + id)));

    [Fact]
    public void CacheSpawnsUntilTheSaveRecordsIt()
    {
        StartRound();
        // Fired ends up with a single cache2. Cache 2 fires in the first round but not after the
        // reload, while cache 3, which was never recorded, adds its own entry.
        Cache(2).SetCacheSpawned();
        Assert.Equal(["cache2"], Fired);
        SaveAndLoad();
        Cache(2);
        Cache(3);
        Assert.Equal(["cache2", "cache3"], Fired);
    }

    // ---- Day counter ----

    void DaysSpent(int days) => File.WriteAllText(Path.Combine(Folder, GameNetworkManager.Instance.currentSaveFileName), $"{{\"Stats_DaysSpent\": {days}}}");

    /// <summary>
    /// Writes the game's save with Stats_DaysSpent before the counter spawns, and also creates a
    /// camera named UICamera first.
    /// </summary>
    DayCounterEvent NewCounter(int daysSpent, bool trite = false)
    {
        DaysSpent(daysSpent);
        Make<Camera>("UICamera");
        return Spawn<DayCounterEvent>(d => Parts(d).IsTrite = trite);
    }

    [Fact]
    public void DayCounterWarnsOfTheShipOnItsDayAndSavesTheApproach()
    {
        StartRound();
        var counter = NewCounter(16);
        // The displays show the days left until the saved crash day. With crash day 80, for
        // example, left is 64 and the texts read "64 DAYS" and "64 HELP".
        int left = Save.GetCrashDay() - 16;
        Assert.InRange(Save.GetCrashDay(), 72, 93);
        Assert.Equal(["Level1"], Save.GetVisitedMoonsList());
        // No warning at 5% of the day. The phase-0 warning has appeared by 51%.
        Day(0.05f);
        Assert.Empty(counter.WarningSignAnimator.Triggers);
        Day(0.51f);
        Assert.Equal(["warning0"], counter.WarningSignAnimator.Triggers);
        Assert.Equal((left + " DAYS", left + " HELP"), (counter.DaysText.text, counter.DaysText2.text));
        SaveAndLoad();
        // After the reload the save holds approach phase 1 and 16 days. With 17 days, phase 1 does
        // not warn, because the theory below shows it waits for day 35.
        Assert.Equal((1, 16), (Save.GetShipApproachState(), Save.GetDaysPassed()));
        var next = NewCounter(17);
        Day(0.51f);
        Assert.Empty(next.WarningSignAnimator.Triggers);
    }

    /// <summary>
    /// Rows are phase, days spent, ship state, trite and expected trigger. Phase 1 warns from day
    /// 35 but not at 34. Phase 4 warns only when trite. Ship state 1 stops phase 0 from warning at
    /// day 20.
    /// </summary>
    [Theory]
    [InlineData(0, 14, 0, false, null)]
    [InlineData(1, 34, 0, false, null)]
    [InlineData(1, 35, 0, false, "warning1")]
    [InlineData(2, 60, 0, false, "warning2")]
    [InlineData(3, 93, 0, false, "warning3")]
    [InlineData(4, 99, 2, false, null)]
    [InlineData(4, 99, 2, true, "warning4")]
    [InlineData(0, 20, 1, false, null)]
    public void DayCounterWarnsOncePerPhaseOnceItsDaysHavePassed(int phase, int days, int shipState, bool trite, string warning)
    {
        StartRound();
        Save.SetShipApproachState(phase);
        Save.SetShipState(shipState);
        var counter = NewCounter(days, trite);
        // Setting the time twice checks that a phase warns only once in a round. A warning moves
        // the saved phase up by one.
        Day(0.51f);
        Day(0.6f);
        Assert.Equal(warning == null ? [] : [warning], counter.WarningSignAnimator.Triggers);
        Assert.Equal(warning == null ? phase : phase + 1, Save.GetShipApproachState());
        // Only a phase-3 warning changes the ship state, setting it to Broken.
        Assert.Equal(phase == 3 ? ResearchShipState.Broken : shipState, Save.GetShipState());
    }

    [Fact]
    public void DayCounterAddsTheGameDaysAcrossLoadsAndAResetCountsOne()
    {
        // Days passed start at 10. Next the count falls to 4, which counts as a reset and adds 1
        // (11). Then it rises to 6, which adds the difference of 2 (13). The crash day stays the
        // same throughout.
        StartRound();
        NewCounter(10);
        int crashDay = Save.GetCrashDay();
        foreach (int days in new[] { 4, 6 })
        {
            SaveAndLoad();
            NewCounter(days);
        }
        Assert.Equal((13, crashDay), (Save.GetDaysPassed(), Save.GetCrashDay()));
    }

    // ---- Crash points and the research ship ----

    CrashPoint NewCrashPoint(bool ship, int id = 0) => Spawn<CrashPoint>(p => (Parts(p).IsResearchShip, p.IsResearchScrap, p.CrashShipId) = (ship, !ship, id));
    /// <summary>
    /// Parts fills the ship's UnityEvent fields, so they log their names into Fired.
    /// </summary>
    ResearchShipController NewResearchShip() => Spawn<ResearchShipController>(s => Parts(s));

    [Fact]
    public void ResearchShipCrashesOnItsDayAndItsRemainsShowOnLaterLoads()
    {
        StartRound();
        // Phase 3 at day 93 makes the counter warn and set the ship to Broken before the crash
        // point runs.
        Save.SetShipApproachState(3);
        NewCounter(93);
        var point = NewCrashPoint(ship: true);
        Engine.Run(1.1f);
        // The crash fires between 54% and 56% of the day and is recorded as crashed, while
        // DisableObject stays inactive in this round.
        Day(0.54f);
        Assert.DoesNotContain("CrashEvent", Fired);
        Day(0.56f);
        Assert.Equal(["CrashEvent"], Fired);
        Assert.True(Save.GetShipCrashed());
        Assert.False(point.DisableObject.activeSelf);
        SaveAndLoad();
        // On the later load the point fires PreCrashEventShip instead of crashing again, and
        // DisableObject is shown.
        var remains = NewCrashPoint(ship: true);
        Engine.Run(1.1f);
        Assert.Equal(["CrashEvent", "PreCrashEventShip"], Fired);
        Assert.True(remains.DisableObject.activeSelf);
    }

    [Fact]
    public void ScrapCrashesAfterTheShipExplodedAndShowsOnLaterLoads()
    {
        StartRound();
        // The ship exploded first. Seeding Unity's Random makes the outcome fixed: one CrashEvent,
        // with scrap 5 recorded as crashed.
        NewResearchShip().SetShipExploded();
        NewCrashPoint(ship: false, id: 5);
        NewCrashPoint(ship: true);
        UnityEngine.Random.InitState(3);
        Engine.Run(1.1f);
        Day(0.51f);
        Assert.Equal(["CrashEvent"], Fired);
        Assert.True(Save.GetScrapCrashedState(5));
        // The time is reset to the start of the day before saving.
        Day(0f);
        SaveAndLoad();
        var remains = NewCrashPoint(ship: false, id: 5);
        // After the reload only scrap 5, which was recorded, fires PreCrashEventScrap and shows
        // its remains. Scrap 6 adds nothing.
        NewCrashPoint(ship: false, id: 6);
        Engine.Run(1.1f);
        Assert.Equal(["CrashEvent", "PreCrashEventScrap"], Fired);
        Assert.True(remains.DisableObject.activeSelf);
    }

    [Fact]
    public void CrashPointRestoresAfterTwelveSecondsWhenAPlayerNeverReports()
    {
        StartRound();
        Save.SetShipState(ResearchShipState.Broken);
        Save.SetShipCrashed(true);
        // With a crashed ship saved and two players connected, the point waits. With no report it
        // fires PreCrashEventShip between 11.9 and 12.1.
        GameNetworkManager.Instance.connectedPlayers = 2;
        NewCrashPoint(ship: true);
        Engine.Run(11.9f);
        Assert.Empty(Fired);
        Engine.Run(0.2f);
        Assert.Equal(["PreCrashEventShip"], Fired);
    }

    [Fact]
    public void ResearchShipShowsItsSavedExplosionOnLaterLoads()
    {
        StartRound();
        // The explosion fires nothing in its own round. A ship spawned after the reload fires
        // ShipExplodedEvent.
        NewResearchShip().SetShipExploded();
        Assert.Empty(Fired);
        SaveAndLoad();
        NewResearchShip();
        Assert.Equal(["ShipExplodedEvent"], Fired);
    }

    [Fact]
    public void ResearchShipVanishedOnceBrokenAndAnExplosionNoLongerCounts()
    {
        StartRound();
        // When the ship is already Broken, exploding fires ShipVanishedEvent instead and the state
        // stays Broken.
        Save.SetShipState(ResearchShipState.Broken);
        NewResearchShip().SetShipExploded();
        Assert.Equal(["ShipVanishedEvent"], Fired);
        Assert.Equal(ResearchShipState.Broken, Save.GetShipState());
    }

    // ---- Trial tickets ----

    TicketInsertTool Slot(int id, bool machine = false) => Spawn<TicketInsertTool>(t =>
    {
        (t.TicketID, t.IsMachine, t.OffDelay1, t.OffDelay2) = (id, machine, 4f, 6f);
        (t.InteractTrigger, t.TvTrigger) = (Trigger(t.InsertTicket), Trigger(t.TurnTvOn));
        (t.Button2, t.Ticket) = (new GameObject("Button2"), new GameObject("Ticket"));
        // Both objects start inactive, so Shown can tell when an insert turns them on.
        t.Button2.SetActive(false);
        t.Ticket.SetActive(false);
        Parts(t);
    });

    /// <summary>
    /// An inserted ticket means the trigger is off, Button1 is hidden, Button2 and the ticket are
    /// shown and the insert sound is playing.
    /// </summary>
    static bool Shown(TicketInsertTool t) => !t.InteractTrigger.interactable && !t.Button1.activeSelf && t.Button2.activeSelf && t.Ticket.activeSelf && t.TicketInsertSfx.isPlaying;

    [Fact]
    public void InsertedTicketIsShownAgainOnLaterLoads()
    {
        StartRound();
        var slot = Slot(2);
        // After the reload, slot 2 shows as inserted without a press, while slot 3 is still open.
        Press(slot.InteractTrigger);
        Assert.True(Shown(slot));
        SaveAndLoad();
        Assert.True(Shown(Slot(2)));
        Assert.True(Slot(3).InteractTrigger.interactable);
    }

    [Theory]
    [InlineData(5, "TvEvent1", 4f)]
    [InlineData(4, "TvEvent2", 6f)]
    public void TicketMachineTvPlaysTheFirstOutcomeOnlyWithAllFiveTickets(int tickets, string outcome, float delay)
    {
        StartRound();
        // Tickets 0 to tickets-1 are inserted, and the machine reuses id 0. With all five, the
        // first voice plays and TvEvent1 fires after OffDelay1 (4). Otherwise the second voice
        // plays and TvEvent2 fires after OffDelay2 (6).
        for (int i = 0; i < tickets; i++) Slot(i).InsertTicket();
        var machine = Slot(0, machine: true);
        Press(machine.TvTrigger);
        Assert.False(machine.TvTrigger.interactable);
        Assert.Equal((tickets == 5, tickets < 5), (machine.Voice1Sfx.isPlaying, machine.Voice2Sfx.isPlaying));
        Engine.Run(delay - 0.1f);
        // "start" is triggered at once and "break" at the delay, along with the outcome event.
        Assert.Equal(["start"], machine.TvAnimator.Triggers);
        Engine.Run(0.2f);
        Assert.Equal(["start", "break"], machine.TvAnimator.Triggers);
        Assert.Equal([outcome], Fired);
    }

    [Theory]
    [InlineData(5, true)]
    [InlineData(4, false)]
    public void ANewGameKeepsOnlyAFinishedTicketSet(int tickets, bool kept)
    {
        StartRound();
        for (int i = 0; i < tickets; i++) Slot(i).InsertTicket();
        // The new-game reset keeps ticket 0 only when the whole set of five was inserted.
        SaveAndLoad(newGame: true);
        Assert.Equal(kept, Save.GetTicketInserted(0));
    }

    // ---- Triangulation ----

    TriangulationSpot Spot(int moon) => Spawn<TriangulationSpot>(s =>
    {
        // Assigned before Parts, so Parts keeps this trigger.
        s.Trigger = Trigger(s.PlaceTriangulationDevice);
        // The int is cast to the TriangulateMoon enum.
        Parts(s).MoonToTriangulate = (TriangulateMoon)moon;
    });

    [Fact]
    public void PlacingTheDeviceRecordsTheMoonAndTipsTheNextOnes()
    {
        StartRound();
        var vindict = Spot(0);
        var pending = Save.GetTriangulatedMoonsList().ToList();
        // A fresh save lists seven pending moons in this order, starting with moon 0.
        Assert.Equal([0, 2, 7, 1, 9, 3, 5], pending);
        Engine.Run(0.6f);
        Assert.False(vindict.IsOccupied);
        Press(vindict.Trigger);
        Assert.True(vindict.IsOccupied);
        Assert.Equal(["place"], vindict.Animator.Triggers);
        // The tip after the placement names the next moons.
        Engine.Run(9.1f);
        Assert.Equal("397 Chasm, 733 Spine", vindict.Logger.LastTip);
        SaveAndLoad();
        // After the reload, spot 0 is occupied and locked, spot 9 is still open, and the spot for
        // moon 4, which is not in the list, compares equal to null.
        var (placed, open, gone) = (Spot(0), Spot(9), Spot(4));
        Engine.Run(0.6f);
        Assert.True(placed.IsOccupied && !placed.Trigger.interactable);
        Assert.True(open.Trigger.interactable && !open.IsOccupied);
        Assert.True(gone == null);
        Engine.Run(9.1f);
        // A spot that was already placed logs no new tip.
        Assert.Null(placed.Logger.LastTip);
    }

    [Theory]
    [InlineData(0, null)]
    [InlineData(1, "  ")]
    [InlineData(ResearchShipState.Broken, "Nothing to triangulate")]
    public void TriangulatingTheLastMoonFindsTheShipWhileItIsUntouched(int shipState, string tip)
    {
        StartRound();
        Save.SetShipState(shipState);
        // Places the devices in the pending order, so spots[^1] (moon 5) is the last one.
        var spots = new[] { 0, 2, 7, 1, 9, 3, 5 }.Select(Spot).ToList();
        Engine.Run(0.6f);
        spots.ForEach(s => s.PlaceTriangulationDevice());
        Assert.True(Save.CheckIfAllTriangulated());
        // Only ship state 0 adds SpecialPlaceScene to the visited moons. In that case the last
        // spot logs no tip, plays DiscoverShipClip and fires its UnityEvent 7.3 later.
        Assert.Equal(tip == null, Save.GetVisitedMoonsList().Contains("SpecialPlaceScene"));
        var last = spots[^1];
        Engine.Run(9.1f);
        Assert.Equal((tip, tip == null), (last.Logger.LastTip, last.TriangulateSfx.PlayedOneShots.Contains(last.DiscoverShipClip)));
        Engine.Run(7.3f);
        Assert.Equal(tip == null, Fired.Contains("UnityEvent"));
    }

    [Fact]
    public void RandomiserKeepsTheSameSpotBySeedAcrossLoads()
    {
        StartRound();
        // Eight spots for the same moon. After two frames the randomiser has kept exactly one, and
        // this returns its index.
        int Kept()
        {
            var spots = Enumerable.Range(0, 8).Select(_ => Spot(0)).ToList();
            Spawn<TriangulationSpotRandomiser>(r => r.TriangulationSpots = spots);
            Engine.Frames(2);
            Assert.Single(spots, s => s != null);
            return spots.FindIndex(s => s != null);
        }
        int first = Kept();
        // The kept index equals Next(0, 8) from System.Random seeded with the saved seed. Checking
        // that it isn't 0 rules out a pass by the first index alone.
        Assert.Equal(new System.Random(Save.GetTriangulationSpotSeed()).Next(0, 8), first);
        Assert.NotEqual(0, first);
        SaveAndLoad();
        // Reseeding Unity's Random before the second run shows that the choice follows the saved
        // seed.
        UnityEngine.Random.InitState(99);
        Assert.Equal(first, Kept());
    }

    [Fact]
    public void HeldDeviceBeepsFasterNearItsSpotAndStopsOnceItIsOccupied()
    {
        StartRound();
        var spot = Spot(0);
        var device = Spawn<TriangulationDeviceItem>(d => Parts(d));
        Engine.Run(0.6f);
        // Moves the device along x and counts the one-shot sounds played over four time units.
        int Beeps(float distance)
        {
            device.transform.position = new Vector3(distance, 0f, 0f);
            int before = device.TriangulationSfx.PlayedOneShots.Count;
            Engine.Run(4f);
            return device.TriangulationSfx.PlayedOneShots.Count - before;
        }
        // No beeps before the device is grabbed. Once grabbed it beeps 3 to 4 times at distance 20
        // and 17 to 20 times at distance 4, and it beeps no more after its spot is occupied.
        Assert.Equal(0, Beeps(4f));
        device.GrabItem();
        Assert.InRange(Beeps(20f), 3, 4);
        Assert.InRange(Beeps(4f), 17, 20);
        Assert.Same(device.LedMaterialOff, device.LampRenderer.material);
        spot.PlaceTriangulationDevice();
        Assert.Equal(0, Beeps(4f));
    }

    // ---- Mass material replacer and the Calist stars ----

    [Fact]
    public void MassReplacerSwapsMaterialsAndLightsOfItsReplacersAfterItsDelay()
    {
        StartRound();
        var (old, replacement, other) = (new Material(), new Material(), new Material());
        MaterialReplacer Replacer(int id)
        {
            var r = Build<MaterialReplacer>(r =>
            {
                (r.Id, r.Light, r.LightData, r.InvokeEvent, r.ReplaceEvent) = (id, Make<Light>(), Make<HDAdditionalLightData>(), true, Event("replaced" + id));
                (r.Temperature, r.Range, r.Intensity, r.Color) = (3000f, 7f, 2f, Red);
            });
            // Each replacer renders old and other, so the check can show that only the matching
            // material is swapped.
            Add<MeshRenderer>(r).sharedMaterials = [old, other];
            return r;
        }
        // Only replacer 1 matches the mass replacer's Id of 1.
        var (hit, miss) = (Replacer(1), Replacer(2));
        var mass = Build<MassMaterialReplacer>(m => (m.Id, m.OriginalMaterials, m.ReplaceMaterials) = (1, [old], [replacement]));
        mass.Replace();
        // The swap fires between 5.9 and 6.1 after Replace. The hit gets the set light values and
        // LightData intensity 2, while the miss keeps its materials and a light intensity of 1.
        Engine.Run(5.9f);
        Assert.Empty(Fired);
        Engine.Run(0.2f);
        Assert.Equal(["replaced1"], Fired);
        Assert.Equal([replacement, other], hit.GetComponent<MeshRenderer>().sharedMaterials);
        Assert.Equal([old, other], miss.GetComponent<MeshRenderer>().sharedMaterials);
        Assert.Equal((3000f, 7f, 2f, Red, 2f), (hit.Light.colorTemperature, hit.Light.range, hit.Light.intensity, hit.Light.color, hit.LightData.intensity));
        Assert.Equal(1f, miss.Light.intensity);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CalistStarsDimWithTheMotionSicknessOption(bool on)
    {
        // The config is written before StartRound and before the dimmer is built. With the option
        // on, the renderer's material becomes DimStarsMaterial; otherwise it stays as stars.
        File.WriteAllText(Path.Combine(Folder, "AlraNex.SelroRia.cfg"), $"[Calist]\nMotionsickness reducer = {on}\n");
        StartRound();
        var stars = new Material();
        var dimmer = Build<CalistStarsDimmer>(d => Parts(d).Renderer.material = stars);
        Assert.Same(on ? dimmer.DimStarsMaterial : stars, dimmer.Renderer.material);
    }
}
