/*
 * Tests DilapidatedManor features: an animation bool setter, two power buttons that flicker the
 * lights before cutting power for good, the Exterminator with its eyes, attacks, thumper spawners
 * and cage, a three-floor elevator, and a radio sender that reaches receivers by id. Logged events
 * append to the shared events list, which starts empty for each test because xUnit creates a new
 * class instance per test. Timed behaviour is checked by advancing Engine to just before and just
 * after each expected moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DilapidatedManor.Features;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace SelroRia.Tests;

public class DilapidatedManorTests : World
{
    /// <summary>
    /// Logged event names in firing order; the Exterminator tests match movement and type names
    /// against this list.
    /// </summary>
    readonly List<string> events = [];


    [Fact]
    public void AnimationManagerSetsItsNamedBool()
    {
        var manager = Build<AnimationManager>(m => (m.animator, m.animationString) = (Make<Animator>(), "Open"));
        manager.Changebool(true);
        Assert.True(manager.animator.GetBool("Open"));
        manager.Changebool(false);
        Assert.False(manager.animator.GetBool("Open"));
    }

    [Theory]
    [InlineData(typeof(DisablePower), "DisableFacilityPower", 3, 10.5f)]
    [InlineData(typeof(WeatherTweaksButton), "PressWeatherButton", 1, 5.5f)]
    public void LightsFlickerThenThePowerGoesOffForGood(Type type, string press, int flickers, float offAt)
    {
        Host();
        var button = new GameObject("Button").AddComponent(type);
        Engine.Frames(1);
        // The press is a private method, so it is invoked by name.
        Call(button, press);
        var round = RoundManager.Instance;
        // Just before offAt the lights have flickered flickers times and the power is still on.
        // 0.1 s later, past offAt, the power is off for good, and the radiation warning shows only
        // after a further 0.75 s.
        Engine.Run(offAt - 0.05f);
        Assert.Equal((flickers, true), (round.LightFlickers, round.PowerOn));
        Engine.Run(0.1f);
        Assert.Equal((false, true, false), (round.PowerOn, round.powerOffPermanently, HUDManager.Instance.RadiationWarningShown));
        Engine.Run(0.75f);
        Assert.True(HUDManager.Instance.RadiationWarningShown);
    }

    // ---- Exterminator: four thumper spawners, each holding the thumper's death relay ----

    UnityEvent Logged(string name)
    {
        var e = new UnityEvent();
        e.AddListener(() => events.Add(name));
        return e;
    }

    static MeshRenderer Eye()
    {
        var eye = Make<MeshRenderer>();
        // Each eye has two materials, and the eye texture is read from the second.
        eye.materials = [new Material(), new Material()];
        return eye;
    }

    Exterminator NewExterminator() => Spawn<Exterminator>(x =>
    {
        // Each animator is named after its field, and the fields are read back through Manager.
        foreach (var name in new[] { "AttackManager", "DoorManager", "MainManager" }) Set(x, name, Make<Animator>(name));
        foreach (var name in new[] { "ExterminatorEye1", "ExterminatorEye2" }) Set(x, name, Eye());
        // Three open frames, one blink frame and two final frames.
        foreach (var (name, n) in new[] { ("EyeOpenTextures", 3), ("EyeBlink", 1), ("EyeFinal", 2) }) Set(x, name, Many(n, () => new Texture2D()));
        foreach (var name in new[] { "EyeOpen", "EyePoint" }) Set(x, name, new Texture2D());
        Set(x, "EyesAudio", Make<AudioSource>());
        Set(x, "AwakeClip", new AudioClip());
        Set(x, "BlinkSounds", Many(2, () => new AudioClip()));
        Set(x, "AttackSounds", Many(5, () => new AudioClip()));
        Set(x, "AttackAudiosources", Many(5, () => Make<AudioSource>()));
        // Four spawners start inactive, each carrying SkinnedThumperDeath.
        Set(x, "Spawners", Many(4, () => { var s = Make<SkinnedThumperDeath>("Spawner").gameObject; s.SetActive(false); return s; }));
        (x.StayAttackEvent, x.MoveAttackLeftEvent, x.MoveAttackRightEvent) = (Logged("Stay"), Logged("Left"), Logged("Right"));
        (x.Type1Event, x.Type2Event, x.Type3Event, x.Type4Event, x.Type5Event) = (Logged("Type1"), Logged("Type2"), Logged("Type3"), Logged("Type4"), Logged("Type5"));
    });

    static Animator Manager(Exterminator x, string name) => Get<Animator>(x, name);
    static Texture EyeTexture(Exterminator x) => Get<MeshRenderer>(x, "ExterminatorEye1").materials[1].GetTexture("_BaseColorMap");

    static void Attack(Exterminator x)
    {
        x.HostNextAttack();
        // 1.6 s lets the attack play out before the next call.
        Engine.Run(1.6f);
    }

    static void Blink(Exterminator x)
    {
        x.EyesBlinkSequence();
        // 0.25 s covers one blink.
        Engine.Run(0.25f);
    }

    /// <summary>Each thumper spawns on a blink, dies, and the next blink is skipped; the blink after the fourth death starts the end.</summary>
    static void KillFourThumpers(Exterminator x)
    {
        var spawners = Get<List<GameObject>>(x, "Spawners");
        for (int i = 0; i < 4; i++)
        {
            Blink(x);
            // Earlier spawners stay active after their thumper dies, so the count grows by one on
            // each spawning blink.
            Assert.Equal(i + 1, spawners.Count(s => s.activeSelf));
            spawners[i].GetComponent<SkinnedThumperDeath>().ThumperKilled();
            Blink(x);
        }
    }

    [Fact]
    public void ExterminatorAttacksBlinksSpawnsThumpersAndOpensTheCageAtTheEnd()
    {
        Host();
        var x = NewExterminator();
        x.EyesOpenSequence();
        // 0.7 s lets the open sequence reach the open texture and play the awake clip once.
        Engine.Run(0.7f);
        Assert.Equal(Get<Texture2D>(x, "EyeOpen"), EyeTexture(x));
        Assert.Equal(Get<AudioClip>(x, "AwakeClip"), Get<AudioSource>(x, "EyesAudio").PlayedOneShots.Single());
        Attack(x);
        // The first attack uses one of Attack4 to Attack7 and logs one movement event, then one
        // type event from Type1 to Type4.
        Assert.Matches("^Attack[4-7]$", Manager(x, "AttackManager").Triggers.Single());
        Assert.Matches("^(Stay|Left|Right),Type[1-4]$", string.Join(",", events));
        KillFourThumpers(x);
        // Killing all four does not open the cage by itself; it opens on the next attack, which is
        // the final Attack12 with Type5.
        Assert.Empty(Manager(x, "DoorManager").Triggers);
        Attack(x);
        Assert.Equal("Attack12", Manager(x, "AttackManager").Triggers.Last());
        Assert.Equal(("Type5", true), (events.Last(), Manager(x, "MainManager").GetBool("FinalAttack")));
        Assert.Equal(["OpenCage1"], Manager(x, "DoorManager").Triggers);
    }

    [Fact]
    public void ExterminatorCageStillOpensWhenTheThumpersDieAfterTwelveAttacks()
    {
        Host();
        var x = NewExterminator();
        // Fourteen attacks go past twelve, and the last trigger stays at Attack12.
        for (int i = 0; i < 14; i++) Attack(x);
        Assert.Equal("Attack12", Manager(x, "AttackManager").Triggers.Last());
        KillFourThumpers(x);
        Attack(x);
        // Once the thumpers are dead, the next attack still opens the cage exactly once.
        Assert.Equal(["OpenCage1"], Manager(x, "DoorManager").Triggers);
    }

    [Fact]
    public void ExterminatorNeverRepeatsAnAttackTypeNorMovesPastItsEnds()
    {
        Host();
        var x = NewExterminator();
        x.SetPosition1(); // the far left position, 2
        for (int i = 0; i < 10; i++) Attack(x);
        var types = events.Where(e => e.StartsWith("Type")).ToList();
        // No two consecutive type events are the same.
        Assert.All(types.Zip(types.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
        Assert.DoesNotContain("Left", events);
        // Every trigger stays within Attack8 to Attack11, the range for position 2 in the data
        // below.
        Assert.All(Manager(x, "AttackManager").Triggers, t => Assert.Matches("^Attack(8|9|10|11)$", t));
    }

    [Theory]
    [InlineData(0, 1, "Attack1")]
    [InlineData(1, 3, "Attack7")]
    [InlineData(2, 1, "Attack9")]
    [InlineData(0, 4, "Attack12")]
    public void ExterminatorAttackTriggerIsFourTimesPositionPlusType(int position, int type, string trigger)
    {
        Host();
        var x = NewExterminator();
        // SetPosition1 puts the boss at position 2 and SetPosition2 at position 0; position 1
        // needs no call.
        if (position == 2) x.SetPosition1();
        if (position == 0) x.SetPosition2();
        // Traced from the data: position 1 with type 3 gives 4 × 1 + 3, Attack7, and position 2
        // with type 1 gives 4 × 2 + 1, Attack9.
        Call(x, "SetType" + type);
        x.ExecuteAttack();
        Assert.Equal(trigger, Manager(x, "AttackManager").Triggers.Single());
        // Exactly one of the five attack sources plays per attack.
        Assert.Single(Get<List<AudioSource>>(x, "AttackAudiosources"), a => a.isPlaying);
    }

    [Fact]
    public void ExterminatorFinalEyesEndPointingAndSpawnNothing()
    {
        Host();
        var x = NewExterminator();
        x.EyesFinalSequence();
        // After 0.5 s the eyes rest on EyePoint and no spawner is active.
        Engine.Run(0.5f);
        Assert.Equal(Get<Texture2D>(x, "EyePoint"), EyeTexture(x));
        Assert.DoesNotContain(Get<List<GameObject>>(x, "Spawners"), s => s.activeSelf);
    }

    // ---- Grand armory elevator: three floors 10 m apart, called from floor 0 ----

    static GrandArmoryElevator NewArmoryElevator() => Build<GrandArmoryElevator>(e =>
    {
        (e.ElevatorAnimator, e.Elevator) = (Make<Animator>(), new GameObject("Cage").transform);
        // The keys run from (0, 0) to (1, 1) with slope 1 at both ends, so the curve is a straight
        // line and height follows travel time evenly.
        e.ElevatorCurve = new AnimationCurve(new Keyframe(0f, 0f, 1f, 1f), new Keyframe(1f, 1f, 1f, 1f));
        (e.UpTrigger, e.DownTrigger, e.BottomTrigger) = (Make<BoxCollider>(), Make<BoxCollider>(), Make<BoxCollider>());
        // Floor i stands at y = 10i, so the floors are at 0, 10 and 20 m.
        e.ElevatorFloors = Enumerable.Range(0, 3).Select(i => { var t = new GameObject("Floor" + i).transform; t.position = new Vector3(0f, 10f * i, 0f); return t; }).ToList();
        e.FloorObjects = Enumerable.Range(0, 3).Select(i => new GameObject("FloorObjects" + i)).ToList();
    });

    static void AssertAt(GrandArmoryElevator e, int floor)
    {
        Assert.Equal(10f * floor, e.Elevator.position.y, 3);
        // Up is usable below the top floor, down above the bottom floor, and the bottom trigger
        // anywhere but floor 0; at floor 1 all three are enabled.
        Assert.Equal((floor < 2, floor > 0, floor != 0), (e.UpTrigger.enabled, e.DownTrigger.enabled, e.BottomTrigger.enabled));
        // Only the current floor's objects are active.
        Assert.Equal(Enumerable.Range(0, 3).Select(i => i == floor), e.FloorObjects.Select(o => o.activeSelf));
    }

    [Fact]
    public void GrandArmoryElevatorMovesAFloorUpAndDown()
    {
        var e = NewArmoryElevator();
        Engine.Frames(1);
        e.MoveFloorUp();
        // During the trip every trigger is switched off, along with the objects of the floor being
        // left.
        Assert.False(e.UpTrigger.enabled || e.DownTrigger.enabled || e.BottomTrigger.enabled || e.FloorObjects[0].activeSelf);
        Engine.Run(5.4f); // 0.5 s before, 3.5 s travel, 1.5 s settling
        // 5.4 s is just short of the whole trip, and 0.2 s later the cage has arrived.
        Assert.False(e.UpTrigger.enabled);
        Engine.Run(0.2f);
        AssertAt(e, 1);
        e.MoveFloorDown();
        Engine.Run(5.6f);
        AssertAt(e, 0);
        Assert.Equal(["ElevatorMoveUp", "ElevatorMoveDown"], e.ElevatorAnimator.Triggers);
    }

    [Fact]
    public void GrandArmoryElevatorIgnoresMovesDuringATripAndReturnsToTheButtonFloor()
    {
        var e = NewArmoryElevator();
        Engine.Frames(1);
        // At floor 0, moving down and returning to the button floor both do nothing, and the
        // second up during the trip is ignored.
        e.MoveFloorDown();
        e.MoveToButton();
        e.MoveFloorUp();
        e.MoveFloorUp();
        Engine.Run(5.6f);
        e.MoveFloorUp();
        Engine.Run(5.6f);
        AssertAt(e, 2);
        // From floor 2 the return goes straight to floor 0 within the same 5.6 s.
        e.MoveToButton();
        Engine.Run(5.6f);
        AssertAt(e, 0);
        // Three trips in all: two ups and one return.
        Assert.Equal(3, e.ElevatorAnimator.Triggers.Count);
    }

    // ---- Radio ----

    [Fact]
    public void RadioSenderSignalsTheReceiverWithItsId()
    {
        // Two receivers log under their own ids.
        foreach (var id in new[] { 1, 2 })
            Build<RadioReceiver>(r => { r.ReceiverId = id; Set(r, "ReceiveEvent", Logged("Receiver" + id)); });
        var sender = Build<RadioSender>(s => Set(s, "SenderId", 2));
        // FindSignal runs before sending; only the receiver whose id matches the sender's 2 is
        // signalled.
        sender.FindSignal();
        sender.SendReceiverSignal();
        Assert.Equal(["Receiver2"], events);
    }
}
