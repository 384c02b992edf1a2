/*
 * Tests the elevator, the Empra finale puzzle, the compactor and the breaking ice as a scene would
 * run them on the host. Each helper builds its component with every field wired before Awake and
 * spawns it through World. Each test then drives it by pressing triggers or calling its methods,
 * and advances simulated time with Engine.Run. The assertions read the recorded animator triggers
 * and bools, the played one-shots, particle and audio state, and which triggers are interactable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using SelroRia.Features;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace SelroRia.Tests;

public class SetPieceTests : World
{
    /// <summary>
    /// Puts each of n components on its own GameObject, named by type and index ("Animator0",
    /// "Animator1", ...), so that list entries stay distinct objects.
    /// </summary>
    static List<T> Many<T>(int n) where T : Component => Enumerable.Range(0, n).Select(i => Make<T>(typeof(T).Name + i)).ToList();
    /// <summary>
    /// Both keys have tangent 1, so the curve maps t to t; the cage position then follows the
    /// fraction of travel time without easing.
    /// </summary>
    static AnimationCurve Linear => new(new Keyframe(0f, 0f, 1f, 1f), new Keyframe(1f, 1f, 1f, 1f));


    /// <summary>
    /// Tags the player and calls the zone's private OnTriggerEnter through reflection with the
    /// player's BoxCollider, adding one when the player has none.
    /// </summary>
    static void Enter(Component zone, PlayerControllerB player)
    {
        player.tag = "Player";
        Call(zone, "OnTriggerEnter", player.GetComponent<BoxCollider>() ?? Add<BoxCollider>(player));
    }

    // ---- Elevator: three floors, 10 m apart, the cord anchored at 30 m ----

    static Elevator NewElevator() => Spawn<Elevator>(e =>
    {
        // Floor i sits at y = 10·i, so the floors are at 0, 10 and 20.
        e.ElevatorFloors = Enumerable.Range(0, 3).Select(i => { var t = new GameObject("Floor" + i).transform; t.position = new Vector3(0f, 10f * i, 0f); return t; }).ToList();
        e.FloorObjects = Enumerable.Range(0, 3).Select(i => new GameObject("FloorObjects" + i)).ToList();
        (e.FloorDoorAnimators, e.FloorButtonAnimators, e.PanelButtonAnimators) = (Many<Animator>(3), Many<Animator>(3), Many<Animator>(3));
        (e.ElevatorAnimator, e.ElevatorCurve, e.ElevatorTransform) = (Make<Animator>(), Linear, new GameObject("Cage").transform);
        (e.ElevatorBuzzSfx, e.ButtonPanelSfx, e.FloorButtonsSfx) = (Make<AudioSource>(), Make<AudioSource>(), Many<AudioSource>(3));
        (e.ButtonSfx, e.ElevatorBuzz, e.ElevatorMoveEvent) = (new AudioClip(), new AudioClip(), new UnityEvent());
        (e.UpTrigger, e.DownTrigger) = (Trigger(e.MoveFloorUp), Trigger(e.MoveFloorDown));
        // Each lambda captures its own Select index, so trigger i asks for floor i.
        e.ButtonTriggers = Enumerable.Range(0, 3).Select(i => Trigger(() => e.MoveToButton(i))).ToList();
        e.PanelButtonTriggers = Enumerable.Range(0, 3).Select(i => Trigger(() => e.MoveToPanelButton(i))).ToList();
        (e.CordContainer, e.CordTopPostion) = (e.ElevatorTransform, new GameObject("CordTop").transform);
        // With the top at 30 m, AssertAt expects a cord scale of 30 minus the cage height, e.g. 20
        // at floor 1.
        e.CordTopPostion.position = new Vector3(0f, 30f, 0f);
    });

    /// <summary>
    /// Checks the whole resting state for a floor, e.g. floor 1: cage at 10, cord 20, only door 1
    /// open and floor objects 1 active, buttons for floors 0 and 2 usable, and both Up and Down
    /// enabled.
    /// </summary>
    static void AssertAt(Elevator e, int floor)
    {
        var here = Enumerable.Range(0, 3).Select(i => i == floor).ToList();
        Assert.Equal(10f * floor, e.ElevatorTransform.position.y, 3);
        Assert.Equal(30f - 10f * floor, e.CordContainer.localScale.y, 3);
        Assert.Equal(here, e.FloorDoorAnimators.Select(a => a.GetBool("open")));
        Assert.Equal(here, e.FloorObjects.Select(o => o.activeSelf));
        Assert.Equal(here.Select(h => !h), e.ButtonTriggers.Select(t => t.interactable));
        Assert.Equal(here.Select(h => !h), e.PanelButtonTriggers.Select(t => t.interactable));
        Assert.Equal((floor > 0, floor < 2), (e.DownTrigger.interactable, e.UpTrigger.interactable));
    }

    [Fact]
    public void ElevatorButtonsMoveTheCageToTheAskedFloor()
    {
        Host();
        var e = NewElevator();
        // One frame lets the elevator start, so its floor-0 state is in place before the first
        // press.
        Engine.Frames(1);
        Assert.Equal((false, true), (e.DownTrigger.interactable, e.UpTrigger.interactable));
        Press(e.UpTrigger);
        Assert.False(e.UpTrigger.interactable || e.FloorDoorAnimators[0].GetBool("open") || e.FloorObjects[0].activeSelf);
        // 6.4 s is just short of the 6.5 s trip, so the doors are still closed; 0.2 s more lands
        // past it.
        Engine.Run(6.4f); // 0.5 s before, 3.5 s travel, 2.5 s settling
        Assert.False(e.FloorDoorAnimators[1].GetBool("open"));
        Engine.Run(0.2f);
        AssertAt(e, 1);
        Press(e.ButtonTriggers[2]);
        // The call button's pressed bool is set at once and cleared on arrival, as checked after
        // the trip.
        Assert.True(e.FloorButtonAnimators[2].GetBool("pressed"));
        Engine.Run(6.6f);
        AssertAt(e, 2);
        Assert.False(e.FloorButtonAnimators[2].GetBool("pressed"));
        Press(e.PanelButtonTriggers[0]);
        Engine.Run(6.6f);
        AssertAt(e, 0);
        // Three trips give three panel sounds and three buzzes, and only floor button 2 was
        // pressed, once.
        Assert.Equal((3, 3, 1), (e.ButtonPanelSfx.PlayedOneShots.Count, e.ElevatorBuzzSfx.PlayedOneShots.Count, e.FloorButtonsSfx[2].PlayedOneShots.Count));
    }

    [Fact]
    public void ElevatorCallAndPanelButtonsPlayTheAnimationOfTheirDirection()
    {
        Host();
        var e = NewElevator();
        Engine.Frames(1);
        Press(e.ButtonTriggers[2]);
        Engine.Run(6.6f);
        Press(e.PanelButtonTriggers[1]);
        // A call from floor 0 to 2 goes up, then a panel press from 2 to 1 goes down; the triggers
        // are recorded in that order.
        Assert.Equal(["ElevatorMoveUp", "ElevatorMoveDown"], e.ElevatorAnimator.Triggers);
    }

    [Fact]
    public void ElevatorIgnoresRequestsDuringATripAndOutsideItsFloors()
    {
        Host();
        var e = NewElevator();
        Engine.Frames(1);
        // At floor 0 a move down is ignored, and floor indexes 3 and -1 lie outside the three
        // floors; none of these plays a sound.
        e.MoveFloorDown();
        e.MoveToButton(3);
        e.MoveToPanelButton(-1);
        Assert.Empty(e.ButtonPanelSfx.PlayedOneShots);
        Press(e.UpTrigger);
        // Asked while the cage is already travelling to floor 1, so it is dropped and the cage
        // stops at 1 with a single panel sound.
        e.MoveToButton(2);
        Engine.Run(6.6f);
        AssertAt(e, 1);
        Assert.Single(e.ButtonPanelSfx.PlayedOneShots);
    }

    // ---- Empra finale: the scene wires the crane and mortar triggers to the puzzle ----

    static EmpraPuzzle NewEmpra() => Spawn<EmpraPuzzle>(p =>
    {
        (p.CraneHorizontalTrigger, p.CraneVerticalTrigger) = (Trigger(() => p.MoveCrane(0)), Trigger(() => p.MoveCrane(1)));
        (p.MortarPushTrigger, p.MortarTrigger) = (Trigger(p.SetMortarReady), Trigger(p.FireMortar));
        (p.CraneAnimator, p.CartAnimator, p.ApparatusAnimator, p.BombAnimator) = (Make<Animator>(), Make<Animator>(), Make<Animator>(), Make<Animator>());
        (p.MortarCrankAnimator, p.MortarAnimator, p.OverseerAnimator, p.SeedAnimator) = (Make<Animator>(), Make<Animator>(), Make<Animator>(), Make<Animator>());
        // Seven tentacle animators, indexes 0 to 6, which wake as Awake1 to Awake7.
        p.TentacleAnimators = Many<Animator>(7);
    });

    /// <summary>
    /// Returns what the player would see: the hover tip when usable, else the disabled tip.
    /// </summary>
    static (bool, string) Prompt(InteractTrigger t) => (t.interactable, t.interactable ? t.hoverTip : t.disabledHoverTip);

    [Fact]
    public void EmpraFinaleRunsStepByStep()
    {
        Host();
        var p = NewEmpra();
        var hook = p.CraneVerticalTrigger;
        Assert.Equal((false, "Crane not in position"), Prompt(hook));
        Press(p.CraneHorizontalTrigger);
        Assert.Equal((false, "Crane moving"), Prompt(hook));
        // 8.6 s lets the crane finish its move before the hook is pressed.
        Engine.Run(8.6f);
        Press(hook);
        Engine.Run(8.6f);
        Assert.Equal((false, "No apparatus in the cart"), Prompt(hook));
        p.PlaceThing(0);
        Assert.Equal((false, "No atomic bomb in the cart"), Prompt(hook));
        p.PlaceThing(1);
        Assert.Equal((false, "Seed not destroyed"), Prompt(hook));
        // The mortar refuses to fire until it has been pushed into place.
        Assert.Equal((false, "Mortar not in position"), Prompt(p.MortarTrigger));
        Press(p.MortarPushTrigger);
        Press(p.MortarTrigger);
        Assert.Equal((false, "Mortar fired"), Prompt(p.MortarTrigger));
        // Firing already counts as destroying the seed, so the hook is usable at once, before the
        // explosion animation.
        Assert.Equal((true, "Raise crane hook : [E]"), Prompt(hook));
        // 18.6 s is past the last tentacle wake-up at 18.55 s.
        Engine.Run(18.6f);
        Assert.Equal(["SeedExplode"], p.SeedAnimator.Triggers);
        Assert.All(p.TentacleAnimators, a => Assert.Single(a.Triggers));
        Press(hook);
        // Move1 comes from the horizontal trigger, and Move2 and Move3 come from the two hook
        // presses.
        Assert.Equal(["Move1", "Move2", "Move3"], p.CraneAnimator.Triggers);
        // SelectMany joins the triggers animator by animator in array order, so the mortar
        // contributes MortarDrop then MortarFire.
        Assert.Equal(["CraneRoll", "place", "place", "MortarDrop", "MortarFire", "Eye"],
            new[] { p.CartAnimator, p.ApparatusAnimator, p.BombAnimator, p.MortarAnimator, p.OverseerAnimator }.SelectMany(a => a.Triggers));
        // After the final raise the hook is disabled with an empty tip.
        Assert.Equal((false, ""), Prompt(hook));
    }

    [Fact]
    public void EmpraSeedExplodesAndTentaclesWakeOnTheirTimetable()
    {
        Host();
        var p = NewEmpra();
        // Called directly, without pushing the mortar, to time only the explosion sequence.
        p.FireMortar();
        var steps = new (Animator animator, string trigger, float at)[]
        {
            (p.SeedAnimator, "SeedExplode", 5.75f), (p.TentacleAnimators[4], "Awake5", 10.35f), (p.TentacleAnimators[1], "Awake2", 11.55f),
            (p.TentacleAnimators[2], "Awake3", 13.15f), (p.TentacleAnimators[5], "Awake6", 15.35f), (p.TentacleAnimators[3], "Awake4", 16.15f),
            (p.TentacleAnimators[6], "Awake7", 17.55f), (p.TentacleAnimators[0], "Awake1", 18.55f),
        };
        foreach (var (animator, trigger, at) in steps)
        {
            // Runs to 0.05 s before each step; e.g. from Now 0 it runs 5.70 s to check the seed,
            // then 0.1 s takes it to 5.80. From there the next run is 10.35 - 0.05 - 5.80 = 4.50
            // s.
            Engine.Run(at - 0.05f - (float)Engine.Now);
            Assert.Empty(animator.Triggers);
            Engine.Run(0.1f);
            // Each animator holds exactly its own trigger, so none fires early or twice.
            Assert.Equal([trigger], animator.Triggers);
        }
    }

    [Fact]
    public void EmpraHookPromptNamesTheFirstMissingStepWhateverTheOrder()
    {
        Host();
        var p = NewEmpra();
        // The bomb is placed and the mortar fired ahead of the usual order.
        p.PlaceThing(1);
        p.FireMortar();
        Assert.Equal((false, "Crane not in position"), Prompt(p.CraneVerticalTrigger));
        Press(p.CraneHorizontalTrigger);
        Engine.Run(8.6f);
        Press(p.CraneVerticalTrigger);
        Engine.Run(8.6f);
        // With the crane in place, the first unmet step is the apparatus, even though later steps
        // are done.
        Assert.Equal((false, "No apparatus in the cart"), Prompt(p.CraneVerticalTrigger));
        p.PlaceThing(0);
        Assert.Equal((true, "Raise crane hook : [E]"), Prompt(p.CraneVerticalTrigger));
    }

    // ---- Compactor ----

    static Compactor NewCompactor() => Spawn<Compactor>(c =>
    {
        (c.CompactorAnimator, c.CompactorEmergencyDoors, c.SheetRenderer) = (Make<Animator>(), Make<Animator>(), Make<MeshRenderer>());
        (c.CompactorParticles, c.SheetBreakParticles, c.GearsStuckParticles) = (Make<ParticleSystem>(), Make<ParticleSystem>(), Make<ParticleSystem>());
        (c.CompactorMovingSfx, c.CompactorSfx, c.SheetSfx, c.EmergencyDoors) = (Make<AudioSource>(), Make<AudioSource>(), Make<AudioSource>(), Make<AudioSource>());
        (c.CompactorStartClip, c.CompactorJamClip, c.CompactorUnJamClip, c.CompactorFinishClip, c.SheetJamCompactorClip) = (new(), new(), new(), new(), new());
        // Two destroy clips; the test counts how many one-shots were either of them.
        c.SheetDestroyClips = [new(), new()];
        (c.JamTrigger, c.StartTrigger) = (Trigger(c.JamCompactorServerRpc), Trigger(c.StartCompactor));
    });

    [Fact]
    public void CompactorRunsJamsFinishesAndItsDoorsOpen()
    {
        Host();
        var c = NewCompactor();
        Enter(c, Player);
        Enter(c, NewPlayer(1));
        Press(c.StartTrigger);
        // Starting closes the compactor, shows the stuck gears and disables the start trigger.
        Assert.Equal(["close"], c.CompactorAnimator.Triggers);
        Assert.Equal((true, false), (c.GearsStuckParticles.isPlaying, c.StartTrigger.interactable));
        // Past the 14 s jam, the jam trigger becomes usable, the sheet is hidden and the compactor
        // particles play.
        Engine.Run(14.1f);
        Assert.Equal((true, false, true), (c.JamTrigger.interactable, c.SheetRenderer.enabled, c.CompactorParticles.isPlaying));
        Press(c.JamTrigger);
        Assert.Equal((false, true, false), (c.JamTrigger.interactable, c.SheetRenderer.enabled, c.CompactorParticles.isPlaying));
        // With two players the speed is 1.08, so 24 units of progress take about 22.2 s.
        Engine.Run(24f / 1.08f + 0.1f);
        Assert.True(c.JamTrigger.interactable);
        Assert.Equal(2, c.SheetSfx.PlayedOneShots.Count(c.SheetDestroyClips.Contains));
        // The remaining 30 units at 1.08 plus 2.5 s of margin; by then the finish clip has played
        // and progress reads 1.
        Engine.Run(30f / 1.08f + 2.5f);
        Assert.Equal(c.CompactorFinishClip, c.CompactorSfx.PlayedOneShots.Last());
        Assert.Equal((false, false), (c.CompactorMovingSfx.isPlaying, c.JamTrigger.interactable));
        Assert.Equal(1f, c.CompactorAnimator.GetFloat("compactorProgress"), 2);
        // Three completion steps leave the emergency doors shut; after five, the test expects them
        // to open with sound.
        for (int i = 0; i < 3; i++) c.IncreaseSequenceCompletion();
        Assert.Empty(c.CompactorEmergencyDoors.Triggers);
        c.IncreaseSequenceCompletion();
        c.IncreaseSequenceCompletion();
        Assert.Equal(["open"], c.CompactorEmergencyDoors.Triggers);
        Assert.True(c.EmergencyDoors.isPlaying);
    }

    [Theory]
    [InlineData(1, 15f + 30f)] // 14 s jammed, 2 s speeding up that make 1 s of progress, the rest at full speed
    [InlineData(2, 15f + 30f / 1.08f)]
    [InlineData(3, 15f + 30f / 2.16f)]
    public void CompactorRunShortensWithThePlayersInside(int players, float finishesAt)
    {
        Host();
        var c = NewCompactor();
        // The local player comes first, then new players with ids 1 and 2.
        for (int i = 0; i < players; i++) Enter(c, i == 0 ? Player : NewPlayer((ulong)i));
        Press(c.StartTrigger);
        // 0.3 s before the expected finish the compactor still sounds, and 0.3 s after it is
        // silent.
        Engine.Run(finishesAt - 0.3f);
        Assert.True(c.CompactorMovingSfx.isPlaying);
        Engine.Run(0.6f);
        Assert.False(c.CompactorMovingSfx.isPlaying);
    }

    // ---- Breaking ice: a fixed threshold of 0.15 and a 2 s break time ----

    static BreakingIce NewIce() => Spawn<BreakingIce>(i =>
    {
        // The ice needs a collider of its own to receive the players' trigger entries.
        Add<BoxCollider>(i);
        (i.WeightThresholdMin, i.WeightThresholdMax, i.BreakTimeMin, i.BreakTimeMax) = (0.15f, 0.15f, 2f, 2f);
        (i.HoleAnimator, i.WormAnimator, i.WormAnimStrings) = (Make<Animator>(), Make<Animator>(), ["Lunge"]);
        (i.IceObject, i.InitialCheckTrigger, i.DecalProjector) = (new GameObject("Ice"), Make<InteractTrigger>(), Make<DecalProjector>());
        (i.PhysicsCollider, i.WeightCollider, i.BreakParticles, i.Audio) = (Make<BoxCollider>(), Make<BoxCollider>(), Make<ParticleSystem>(), Make<AudioSource>());
        (i.IceCrack, i.IceBreak) = ([new AudioClip()], new AudioClip());
        // Starts disabled so the test can see the crack switch it on.
        i.DecalProjector.enabled = false;
    });

    /// <summary>
    /// Broken means the ice object is inactive, all three colliders are off, the particles play and
    /// the break clip was heard; with broken false, each of these must hold the other way.
    /// </summary>
    static void AssertBroken(BreakingIce ice, bool broken = true)
    {
        Assert.Equal(!broken, ice.IceObject.activeSelf);
        Assert.Equal(!broken, ice.PhysicsCollider.enabled || ice.IcePhysicsCollider.enabled || ice.WeightCollider.enabled);
        Assert.Equal(broken, ice.BreakParticles.isPlaying);
        Assert.Equal(broken, ice.Audio.PlayedOneShots.Contains(ice.IceBreak));
    }

    [Fact]
    public void PlayersWeightCracksThenBreaksTheIce()
    {
        Host();
        var ice = NewIce();
        Enter(ice, Player);
        Enter(ice, NewPlayer(1)); // 0.1 each, empty-handed
        // Crack at 3 s, so 2.9 s is just before it and 3.2 s after.
        Engine.Run(2.9f); // weighed after 1 s, cracks after 2 s over the threshold
        Assert.Empty(ice.HoleAnimator.Triggers);
        Engine.Run(0.3f);
        Assert.Equal(["crack"], ice.HoleAnimator.Triggers);
        Assert.True(ice.DecalProjector.enabled);
        AssertBroken(ice, false);
        // Four more seconds put the break at 7 s; 6.9 s is just before it and 7.3 s after.
        Engine.Run(3.7f); // breaks after twice the break time more
        AssertBroken(ice, false);
        Engine.Run(0.4f);
        AssertBroken(ice);
        Assert.False(ice.DecalProjector.enabled);
    }

    [Theory]
    [InlineData(1f, false)]
    [InlineData(1.1f, true)]
    public void IceCracksOnlyUnderWeightOverItsThreshold(float carryWeight, bool cracks)
    {
        Host();
        var ice = NewIce();
        // An empty-handed weight of 1 leaves a lone player below the threshold, while 1.1 crosses
        // it.
        Player.carryWeight = carryWeight;
        Enter(ice, Player);
        // The hard limit of 20 s breaks the ice whatever the weight, as the last step checks.
        ice.AutoBreakTime = 20f;
        Engine.Run(19.9f);
        Assert.Equal(cracks, ice.HoleAnimator.Triggers.Count > 0);
        AssertBroken(ice, cracks);
        Engine.Run(0.2f); // the hard limit breaks it anyway
        AssertBroken(ice);
    }

    [Fact]
    public void ApproachBreakBreaksTheIceAtOnce()
    {
        Host();
        var ice = NewIce();
        // A guaranteed approach break skips the weighing, triggers the worm's only animation and
        // disables the check trigger.
        ice.ApproachBreak(true);
        AssertBroken(ice);
        Assert.Equal(["Lunge"], ice.WormAnimator.Triggers);
        Assert.False(ice.InitialCheckTrigger.interactable);
    }

    [Theory]
    [InlineData(0, false)]
    [InlineData(1, true)]
    public void UnguaranteedApproachBreaksOneTimeInFour(int seed, bool breaks)
    {
        Host();
        var ice = NewIce();
        // Seeding Unity's generator fixes the one-in-four roll: seed 0 does not break the ice and
        // seed 1 does.
        UnityEngine.Random.InitState(seed);
        ice.ApproachBreak();
        AssertBroken(ice, breaks);
        Assert.False(ice.InitialCheckTrigger.interactable);
    }
}
