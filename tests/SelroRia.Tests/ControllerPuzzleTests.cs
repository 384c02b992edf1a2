/*
 * Tests the game's networked puzzle controllers by building each controller and its parts the way
 * a scene would. Every test calls Host first, then plays the puzzle only through the interact
 * triggers a player would use and the simulated clock in Engine. The helpers at the bottom create
 * components through Part and Parts, which let Fill give every empty engine field a fresh object
 * and then link the parts and their controller to each other. Use refuses a trigger that is no
 * longer interactable, so a locked part fails the test. Counter turns a UnityEvent into a running
 * call count, and private state is read by field name through Get.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SelroRia.Features;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace SelroRia.Tests;

/// <summary>Puzzles with a controller and parts, wired as a scene holds them and played through the parts' triggers.</summary>
public class ControllerPuzzleTests : World
{
    // Cross buttons

    [Fact]
    public void CrossGridSolvedByPressingCompletesOnceAndLocks()
    {
        Host();
        var (grid, b) = CrossGrid();
        var done = Counter(grid.UnityEvent);
        // Gives the grid time to set up its starting pattern. The assertion after this needs that
        // pattern to have exactly one pressed button out of three.
        Engine.Run(5.1f);
        Assert.Single(b, x => x.ButtonAnimator.GetBool("pressed"));
        // In a row of three, pressing each unpressed end presses all.
        foreach (var end in new[] { b[0], b[2] }.Where(x => !x.ButtonAnimator.GetBool("pressed")).ToList()) Use(end.InteractTrigger);
        // Half a second lets the flips from both presses settle before every button is checked.
        Engine.Run(0.5f);
        Assert.All(b, x => Assert.True(x.ButtonAnimator.GetBool("pressed") && !x.InteractTrigger.interactable));
        Assert.Equal(1, done());
        Assert.Contains(grid.CompletionClip, grid.AudioSource.PlayedOneShots);
        Assert.True(grid.ParticleSystem.isPlaying);
    }

    [Fact]
    public void AltCompletionFinishesTheGridOnce()
    {
        Host();
        var (grid, b) = CrossGrid();
        var done = Counter(grid.UnityEvent);
        // Called twice on purpose: the second call must not raise the completion event again, and
        // it must not unpress or unlock any button.
        grid.AltPuzzleCompletion();
        grid.AltPuzzleCompletion();
        Assert.Equal(1, done());
        Assert.All(b, x => Assert.True(x.Pressed && !x.InteractTrigger.interactable));
    }

    // Pressure valves

    [Fact]
    public void ValvesTurnedOntoTheTargetCompleteOnceAndLock()
    {
        Host();
        var (ctrl, valves) = Valves(2);
        var done = Counter(ctrl.CompleteEvent);
        // Thirty seconds lets the controller roll its target and the valve values and write them
        // into the texts that are parsed below.
        Engine.Run(30);
        // need is the distance the display still has to move. For example, target 12 with display
        // 10 gives need 2.
        int need = int.Parse(ctrl.TargetText.text) - int.Parse(ctrl.DisplayText.text);
        // Each valve's step size is read from its LeftText label, the same number a player would
        // see.
        var v = valves.Select(x => int.Parse(x.LeftText.text)).ToArray();
        int[] steps = [-1, 0, 1];
        // Tries every mix of -1, 0 or +1 turns for the two valves and takes the first that closes
        // the gap. With v = [3, 5] and need -2, a = 1 and c = -1 works, since 3 - 5 = -2. First
        // throws if no mix fits, which would mean the roll could not be solved with at most one
        // turn per valve.
        var turns = (from a in steps from c in steps where a * v[0] + c * v[1] == need select new[] { a, c }).First();
        for (int i = 0; i < 2; i++)
            if (turns[i] != 0) Use(turns[i] > 0 ? valves[i].LeftTrigger : valves[i].RightTrigger);
        Engine.Run(10);
        Assert.Equal(1, done());
        Assert.Contains(ctrl.AudioClip, ctrl.AudioSource.PlayedOneShots);
        Assert.Equal(ctrl.TargetText.text, ctrl.DisplayText.text);
        Assert.All(valves, x => Assert.False(x.LeftTrigger.interactable || x.RightTrigger.interactable));
    }

    [Fact]
    public void TargetIsShiftedOnceByEveryValvesUniqueValue()
    {
        Host();
        var (ctrl, valves) = Valves(4);
        // Five seconds lets the four valves roll their values before they are read.
        Engine.Run(5.1f);
        var v = valves.Select(x => x.ValveValue).ToList();
        Assert.Equal(4, v.Distinct().Count());
        // Folds the values into every signed sum, starting from {0}. Each value doubles the set
        // with +x and -x, so four valves give 16 sums. With values [1, 2, 3, 4], 1 - 2 + 3 - 4 =
        // -2 is one of them.
        var sums = v.Aggregate(new[] { 0 }.AsEnumerable(), (s, x) => s.SelectMany(y => new[] { y + x, y - x }));
        // The gap between target and current value must match one of those sums, so each valve
        // moved the target by its own value exactly once.
        Assert.Contains(Get<int>(ctrl, "TargetValue") - Get<int>(ctrl, "CurrentValue"), sums);
    }

    // Pressure machines

    [Fact]
    public void MachinesKeptStableCompleteAndSteamInTurn()
    {
        Host();
        // A goal of one second is short enough that ten presses per machine can hold pressure that
        // long.
        var (ctrl, machines) = Machines(1f);
        var done = Counter(ctrl.CompletedEvent);
        foreach (var m in machines) for (int i = 0; i < 10; i++) Use(m.Trigger);
        // Steps frame by frame, up to 200 frames, and stops on the first completion. This lets the
        // particle timing below be measured from that moment.
        for (int i = 0; i < 200 && done() == 0; i++) Engine.Frame();
        Assert.Equal(1, done());
        Assert.Contains(ctrl.PressureClip, ctrl.PressureAudiosource.PlayedOneShots);
        // At completion the first particle system has not started yet. The two systems start 0.1
        // seconds apart, first then second.
        Assert.False(ctrl.Particles[0].isPlaying);
        Engine.Run(0.1f);
        Assert.True(ctrl.Particles[0].isPlaying && !ctrl.Particles[1].isPlaying);
        Engine.Run(0.1f);
        Assert.True(ctrl.Particles[1].isPlaying);
        // Completion locks every machine and leaves its pressure meter scaled to 0.7 in height.
        Assert.All(machines, m => Assert.True(!m.Trigger.interactable && m.PressureMeterTransform.localScale.y == 0.7f));
    }

    [Fact]
    public void DrainingPressureLosesStabilityAndHoldsTheController()
    {
        Host();
        // A five-second goal outlasts the pressure that ten presses build, so the machines drain
        // before the goal is reached.
        var (ctrl, machines) = Machines(5f);
        var done = Counter(ctrl.CompletedEvent);
        foreach (var m in machines) for (int i = 0; i < 10; i++) Use(m.Trigger);
        // After one second the machines are still stable, and only the increase sound has played
        // on the controller's second source.
        Engine.Run(1);
        Assert.All(machines, m => Assert.True(m.IsStable));
        Assert.Equal([ctrl.IncreaseSound], ctrl.PressureAudiosource2.PlayedOneShots);
        // By three seconds each machine has played its unstable sound, and the controller has
        // added its stop sound after the increase sound.
        Engine.Run(2);
        Assert.All(machines, m => Assert.Contains(m.UnstableSound, m.PressureAudio.PlayedOneShots));
        Assert.Equal([ctrl.IncreaseSound, ctrl.StopSound], ctrl.PressureAudiosource2.PlayedOneShots);
        // Ten more seconds with no completion show that the controller stays held once pressure is
        // lost.
        Engine.Run(10);
        Assert.Equal(0, done());
    }

    // Water pumps

    [Fact]
    public void PumpsSetToTheRiddlesLevelsComplete()
    {
        Host();
        var (ctrl, pumps) = Pumps(2);
        var won = Counter(ctrl.VictoryEvent);
        Engine.Run(5.1f);
        for (int i = 0; i < 2; i++)
        {
            // The goal is the numeral's value plus the riddle's shift. For example, "IV" read with
            // "remove I" gives 4 - 1 = 3.
            int goal = Roman.IndexOf(ctrl.numeralTexts[i].text) + Shift(ctrl.ModifierText.text);
            int fill = i == 0 ? 10 : goal; // the first pump is filled to the top and drained back
            // TriggerA raises the level one step per press. For the first pump it goes up to 10
            // and TriggerB then drains it back to the goal, which also tests draining.
            for (int k = 0; k < fill; k++) Use(pumps[i].TriggerA);
            for (int k = goal; k < fill; k++) Use(pumps[i].TriggerB);
            // Each pump gets 1.1 seconds to animate before its level is read.
            Engine.Run(1.1f);
            // Levels are tenths of a full pump, so a goal of 3 must show a waterAmount of 0.3,
            // compared to four decimal places.
            Assert.Equal(goal / 10f, pumps[i].animator.GetFloat("waterAmount"), 4);
        }
        Assert.Equal(1, won());
        Assert.Contains("open", ctrl.animator.Triggers);
        Assert.Contains(ctrl.audioClip, ctrl.audioSource.PlayedOneShots);
        Assert.All(pumps, p => Assert.False(p.TriggerA.interactable || p.TriggerB.interactable));
    }

    [Fact]
    public void EveryRiddleShiftsTheGoalsAsItReads()
    {
        Host();
        // Thirty one-pump controllers are rolled at once, so a single run sees many riddles.
        var rolls = Enumerable.Range(0, 30).Select(_ => Pumps(1)).ToList();
        Engine.Run(5.1f);
        foreach (var (c, p) in rolls)
            Assert.Equal(Roman.IndexOf(c.numeralTexts[0].text) + Shift(c.ModifierText.text), p[0].WaterHeightStateGoal);
        // Across the thirty rolls, exactly five different riddle texts must appear.
        Assert.Equal(5, rolls.Select(r => r.Item1.ModifierText.text).Distinct().Count());
    }

    // Lights

    [Fact]
    public void SwitchesMatchingTheirLightsCompleteOnceAndLock()
    {
        Host();
        // Three switches, each flicked through its own trigger.
        var switches = Parts<LampSwitch>(3, (s, _) => On(s.Trigger, s.FlickSwitch));
        // Each light gets one hidden cord renderer per switch. The puzzle is expected to enable
        // exactly one cord, which shows the switch that drives that light.
        var lights = switches.Select(_ => new SmallLight { Renderer = Make<MeshRenderer>(), CordRenderers = switches.Select(_ => Hidden()).ToList() }).ToList();
        var puzzle = Part<LightsPuzzle>(p => { p.Lights = lights; p.LampSwitches = switches; });
        var done = Counter(puzzle.PuzzleCompleteEvent);
        Engine.Run(5.1f);
        foreach (var light in lights)
        {
            // The index of the enabled cord picks the switch tied to this light.
            var s = switches[light.CordRenderers.FindIndex(r => r.enabled)];
            // A switch is flicked only when its flicked flag and its lamp's LedOn state disagree,
            // so switches already in place are left alone.
            if ((light.Renderer.material == puzzle.LedOn) != s.Animator.GetBool("flicked")) Use(s.Trigger);
        }
        Assert.Equal(1, done());
        Assert.All(switches, s => Assert.False(s.Trigger.interactable));
        Assert.Contains(puzzle.FinishAudioClip, puzzle.AudioSource.PlayedOneShots);
        Assert.True(puzzle.FinishParticles.isPlaying);
    }

    // Safety panel

    [Fact]
    public void CuttingTheThreeLitWiresFinishesTheSafetyPanel()
    {
        Host();
        var (panel, wires) = SafetyPanel();
        var done = Counter(panel.FinishEventHost);
        Engine.Run(5.1f);
        // LED i stands for wire i, so the lit indexes are also the indexes of the wires that are
        // safe to cut.
        var lit = Enumerable.Range(0, 8).Where(i => panel.LedRenderers[i].material == panel.LedOn).ToList();
        Assert.Equal(3, lit.Count);
        foreach (var i in lit) Use(wires[i].InteractTrigger);
        Assert.Equal(1, done());
        Assert.Contains(panel.FinishPuzzleClip, panel.WirePanelSfx.PlayedOneShots);
        // Cutting only safe wires must leave the player's health untouched at 100.
        Assert.Equal(100, Player.health);
        Assert.All(lit, i => Assert.True(wires[i].CutWireRenderer.enabled && !wires[i].WireRenderer.enabled));
    }

    [Fact]
    public void CuttingAnUnlitWireElectrocutesTheCutter()
    {
        Host();
        var (panel, wires) = SafetyPanel();
        var done = Counter(panel.FinishEventHost);
        Engine.Run(5.1f);
        // Any wire that is not a safety wire works here. One cut has to kill the player without
        // finishing the panel.
        var wire = wires.First(w => !w.IsSafety);
        Use(wire.InteractTrigger);
        Assert.True(Player.isPlayerDead);
        Assert.Equal(CauseOfDeath.Electrocution, Player.causeOfDeath);
        Assert.Contains(wire.ElectrocutePlayerClip, wire.AudioSource.PlayedOneShots);
        Assert.Equal(0, done());
    }

    // Wire panel

    [Fact]
    public void CuttingAHazardsWireDisablesItAndOtherWiresHurt()
    {
        Host();
        // Four wires and two hazards, so at least two wires have no hazard.
        var (_, wires, hazards) = WirePanel(4, 2);
        var off = hazards.Select(h => Counter(h.DisableEvent)).ToList();
        Engine.Run(5.1f);
        // The wire and hazard are paired by their shared label text, and the line below checks
        // that they also share one material instance.
        var linked = wires.Single(w => w.Label.text == hazards[0].Label.text);
        Assert.Same(hazards[0].WireRenderer.material, linked.WireRenderer.material);
        Use(linked.InteractTrigger);
        // Only the first hazard's disable event fires. The second hazard keeps its count at zero.
        Assert.Equal([1, 0], off.Select(o => o()));
        Assert.Equal(100, Player.health);
        // A wire whose label matches no hazard hurts the player, taking health from 100 to 10. It
        // disables nothing.
        Use(wires.First(w => hazards.All(h => h.Label.text != w.Label.text)).InteractTrigger);
        Assert.Equal(10, Player.health);
        Assert.Equal([1, 0], off.Select(o => o()));
    }

    [Fact]
    public void EveryWireCanCarryAHazardAndNoWireTakesTheFirstLabel()
    {
        Host();
        // Twelve two-wire panels with one hazard each, all given the labels "No", "A" and "B".
        var panels = Enumerable.Range(0, 12).Select(_ => WirePanel(2, 1, ["No", "A", "B"])).ToList();
        Engine.Run(5.1f);
        // Across the panels, the wire with HasWire is sometimes at index 0 and sometimes at index
        // 1, so either wire can carry the hazard.
        Assert.Equal(2, panels.Select(p => p.wires.FindIndex(w => w.HasWire)).Distinct().Count());
        // Each panel uses "A" and "B" once each and never the first label.
        Assert.All(panels, p => Assert.Equal(["A", "B"], p.wires.Select(w => w.Label.text).Order()));
    }

    // Switchboard and the Roach King

    [Fact]
    public void SwitchboardFlipsLinkedButtonsAndCompletes()
    {
        Host();
        // Three buttons: 0 and 1 are partners, and 2 is the middle button.
        var board = Board(3);
        var done = Counter(board.CompleteEvent);
        Engine.Run(5.1f);
        // The middle button's partner flips itself, its scene link and the middle button.
        Use(board.middleButtons[0].OtherWeirdButton.InteractTrigger);
        // The board gets 0.2 seconds to register that every button is pressed.
        Engine.Run(0.2f);
        Assert.Equal(1, done());
        Assert.All(board.buttons, b => Assert.True(b.Pressed && !b.InteractTrigger.interactable));
        Assert.Contains(board.BoardCompleteAudioClip, board.BoardAudioSource.PlayedOneShots);
        Assert.Contains(board.SecondaryAudioClip, board.SecondaryAudioSource.PlayedOneShots);
        Assert.Contains("play", board.Animator.Triggers);
        Assert.True(board.ParticleSystem.isPlaying);
    }

    [Fact]
    public void RoachKingDiesUnderTheSpraysOfCompletedBoards()
    {
        Host();
        var (king, boards) = KingArena();
        // Each completed board turns on one spray on the king, as a scene link from board to king
        // would.
        boards.ForEach(b => b.CompleteEvent.AddListener(() => king.SprayEnabled(1)));
        Engine.Run(5.1f);
        Use(king.StartTrigger);
        int presses = 0;
        // Loops for up to 300 simulated seconds and stops as soon as the king's animator gets
        // "finish".
        for (int t = 0; t < 300 && !king.RoachKingAnimator.Triggers.Contains("finish"); t++)
        {
            // Each second the single button of every board that is not completed is pressed again.
            // A board reset by a hose is therefore solved again.
            foreach (var b in boards.Where(b => !b.Completed)) { presses++; Use(b.buttons[0].InteractTrigger); }
            Engine.Run(1);
        }
        Assert.Contains(king.RoachDeathAudioclip, king.RoachAudiosource.PlayedOneShots);
        Assert.Contains(king.RoachKingAnimator.Triggers, t => t.StartsWith("attackHose"));
        Assert.True(presses > 4); // hoses reset boards that the player completed again
        Assert.All(boards, b => Assert.True(b.Completed && b.buttons[0].Pressed && !b.buttons[0].InteractTrigger.interactable && !b.SprayParticles.isPlaying));
    }

    [Fact]
    public void RoachKingAttacksOnItsTimerAndHosesAfterFivePlainAttacks()
    {
        Host();
        var (king, _) = KingArena();
        king.StartEvent();
        var attacks = king.RoachKingAnimator.Triggers;
        // In the first 17.9 seconds only "start" fires, so the first attack comes after about 18
        // seconds.
        Engine.Run(17.9f);
        Assert.Equal(["start"], attacks);
        // 52.3 more seconds covers four more 13-second periods. That makes six triggers in all:
        // "start" and five plain attacks, around seconds 18, 31, 44, 57 and 70.
        Engine.Run(13 * 4 + 0.3f);
        Assert.Equal(6, attacks.Count);
        // Checks that no two plain attacks in a row use the same trigger.
        Assert.All(attacks.Skip(1).Zip(attacks.Skip(2)), p => Assert.NotEqual(p.First, p.Second));
        // One more period brings the sixth attack, and that attack is a hose.
        Engine.Run(13);
        Assert.StartsWith("attackHose", attacks[6]);
        // 4.1 seconds after the hose, an eighth trigger has been recorded.
        Engine.Run(4.1f);
        Assert.Equal(8, attacks.Count);
    }

    // Before the mend a hose on an unlit board counted a spray off, and the king healed.
    [Fact]
    public void RoachKingsHoseOnAnUnlitBoardLeavesTheSprayCountAlone()
    {
        Host();
        var (king, _) = KingArena();
        king.StartEvent();
        // 86 seconds is past the first hose at about 83 seconds, and no board has been completed.
        Engine.Run(18 + 13 * 5 + 3);
        Assert.Equal(0, Get<int>(king, "SpraysActive"));
        Assert.Equal(100f, Get<float>(king, "Health"));
    }

    // Sequence levers and the Citadel

    [Fact]
    public void LeversPulledInTheHiddenOrderCompleteAndLock()
    {
        Host();
        var (ctrl, levers) = Levers(3);
        var done = Counter(ctrl.SequenceCompleted);
        // Sequence entries are used as one-based lever numbers, so id 1 is levers[0].
        foreach (var id in Get<int[]>(ctrl, "Sequence")) Use(levers[id - 1].InteractTrigger);
        Engine.Run(2);
        Assert.Equal(1, done());
        Assert.All(levers, l => Assert.True(!l.InteractTrigger.interactable && l.Animator.GetBool("pulled") && l.Animator.Triggers.Contains("complete")));
    }

    [Fact]
    public void WrongPullResetsEveryLeverAfterTheDelay()
    {
        Host();
        var (ctrl, levers) = Levers(3);
        var done = Counter(ctrl.SequenceCompleted);
        var order = Get<int[]>(ctrl, "Sequence");
        // Pulls the first lever of the order, then skips to the third, which makes the second pull
        // wrong.
        Use(levers[order[0] - 1].InteractTrigger);
        Use(levers[order[2] - 1].InteractTrigger);
        // For 1.4 seconds after the wrong pull every lever is locked. By 1.6 seconds all are reset
        // and free again.
        Engine.Run(1.4f);
        Assert.All(levers, l => Assert.False(l.InteractTrigger.interactable));
        Engine.Run(0.2f);
        Assert.All(levers, l => Assert.True(l.InteractTrigger.interactable && !l.Animator.GetBool("pulled")));
        // Only the two levers that were pulled play their lowering clip.
        Assert.Equal(2, levers.Count(l => l.AudioSource.PlayedOneShots.Contains(l.LeverLowerClip)));
        // Playing the full order after the reset completes at once, with no wait needed.
        foreach (var id in order) Use(levers[id - 1].InteractTrigger);
        Assert.Equal(1, done());
    }

    [Fact]
    public void LeversAdvanceTheCitadelStagesAfterTheSecondFourthAndSixthPull()
    {
        Host();
        var citadel = Citadel();
        var (ctrl, levers) = Levers(6, citadel);
        citadel.StartEvent();
        // Pulls every lever in order and records the citadel stage after each pull. Only the
        // second, fourth and sixth pulls raise it.
        var stages = Get<int[]>(ctrl, "Sequence").Select(id => { Use(levers[id - 1].InteractTrigger); return Get<int>(citadel, "EventStage"); }).ToList();
        Assert.Equal([1, 2, 2, 3, 3, 4], stages);
    }

    [Fact]
    public void CitadelEventAttacksThroughItsStagesUntilTheChamberOpens()
    {
        Host();
        var c = Citadel();
        // Local counters of pillar triggers and small-eye triggers, read at each checkpoint.
        int Pillar() => c.PillarAnimator.Triggers.Count;
        int Searches() => c.SmallEyeHazards.Sum(e => e.Triggers.Count);
        c.StartEvent();
        // StartEvent fires the pillar's "startattack" at once.
        Assert.Equal(["startattack"], c.PillarAnimator.Triggers);
        // By 42.1 seconds in stage one the pillar has fired once more, and no small eye has
        // searched.
        Engine.Run(42.1f);
        Assert.Equal((2, 0), (Pillar(), Searches()));
        // Entering stage two fires one small-eye search at once.
        c.SetEventStageServer(2);
        Assert.Equal(1, Searches());
        // Twenty more seconds add a second search but no pillar trigger.
        Engine.Run(20.1f);
        Assert.Equal((2, 2), (Pillar(), Searches()));
        // Entering stage three makes the big eye attack at once.
        c.SetEventStageServer(3);
        Assert.Equal(["attack"], c.BigEyeAnimator.Triggers);
        // Ending the event opens the chamber, marks the pillar finished and sends the big eye
        // "end".
        c.EndEvent();
        Assert.Contains("open", c.CitadelChamberAnimator.Triggers);
        Assert.True(c.PillarAnimator.GetBool("finished"));
        Assert.Equal(["attack", "end"], c.BigEyeAnimator.Triggers);
        // Two more minutes add no triggers, so the attack timers stop with the event.
        Engine.Run(120);
        Assert.Equal((2, 2, 2), (Pillar(), Searches(), c.BigEyeAnimator.Triggers.Count));
    }

    [Fact]
    public void CitadelStageThreeHoldsThePillarsNinetySecondsAndStagesNeverGoBack()
    {
        Host();
        var c = Citadel();
        c.StartEvent();
        c.SetEventStageServer(3);
        // Stage three runs for just under 90 seconds. Small-eye searches at seconds 0, 8, … 80
        // make the 11 counted below.
        Engine.Run(89.9f);
        Assert.Single(c.PillarAnimator.Triggers);
        Assert.Equal(2, c.BigEyeAnimator.Triggers.Count); // at once and after 50 seconds
        Assert.Equal(11, c.SmallEyeHazards.Sum(e => e.Triggers.Count)); // every 8 seconds
        // Just past 90 seconds the pillar fires its first trigger since "startattack".
        Engine.Run(0.2f);
        Assert.Equal(2, c.PillarAnimator.Triggers.Count);
        // Setting stage two after stage three starts no new search, so the stage stays at three.
        c.SetEventStageServer(2);
        Assert.Equal(11, c.SmallEyeHazards.Sum(e => e.Triggers.Count));
    }

    // Flow levers

    [Fact]
    public void FlowLeversMovedOntoTheirGoalsComplete()
    {
        Host();
        // Two levers, each moved up or down by its own trigger.
        var levers = Parts<FlowMachineLever>(2, (l, _) => { On(l.LeverTriggerUp, l.MoveLeverUp); On(l.LeverTriggerDown, l.MoveLeverDown); });
        var ctrl = Part<FlowMachineController>(c => c.Levers = levers);
        // Each lever reports back to the controller built from it.
        levers.ForEach(l => l.LeverController = ctrl);
        var (first, second) = (Counter(ctrl.Finish1Event), Counter(ctrl.Finish2Event));
        var entered = levers.Select(l => Counter(l.LeverTriggerEnter)).ToList();
        // 5.7 seconds lets the controller show each lever's goal in its NumberDisplay.
        Engine.Run(5.7f);
        foreach (var l in levers)
        {
            int goal = int.Parse(l.NumberDisplay.text);
            // The goal never starts where the lever already stands.
            Assert.NotEqual(goal, Pos(l));
            // Moves one step toward the goal, waiting 0.7 seconds after each move for the lever to
            // settle.
            while (Pos(l) != goal) { Use(Pos(l) < goal ? l.LeverTriggerUp : l.LeverTriggerDown); Engine.Run(0.7f); }
        }
        Assert.Equal(1, second());
        Assert.All(levers, l => Assert.True(l.Completed && !l.LeverTriggerUp.interactable && !l.LeverTriggerDown.interactable));
        // Each lever's enter event fires once, on the move that reaches its goal.
        Assert.Equal([1, 1], entered.Select(e => e()));
        // The first objective is not raised by the levers and must be finished by hand.
        ctrl.FinishFirstObjective();
        Assert.Equal(1, first());
    }

    // The scene: parts wired with fresh engine parts, controllers holding their parts, triggers routed to the parts.

    static int Pos(FlowMachineLever l) => Mathf.RoundToInt(l.LeverAnimator.GetFloat("leverstate") * l.MaxLeverStates);

    static readonly List<string> Roman = ["-", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X"];

    /// <summary>The player's reading of a riddle: "II less" and "remove I" take away, "II extra" and "add I" add.</summary>
    static int Shift(string riddle)
    {
        var w = riddle.Split(' ');
        int shift = 0;
        for (int i = 1; i < w.Length - 1; i++)
            if (Roman.IndexOf(w[i]) > 0) shift += (w[i + 1] == "less" || w[i - 1] == "remove" ? -1 : 1) * Roman.IndexOf(w[i]);
        return shift;
    }

    (CrossButtonPuzzleController, List<CrossButton>) CrossGrid()
    {
        var b = Parts<CrossButton>(3, (x, _) => On(x.InteractTrigger, () => x.FlipButton(true)));
        var grid = Part<CrossButtonPuzzleController>(c => c.CrossButtons = b);
        // Neighbours are the buttons one index away: b0 gets [b1], b1 gets [b0, b2] and b2 gets
        // [b1].
        for (int i = 0; i < 3; i++) (b[i].Controller, b[i].SurroundingButtons) = (grid, b.Where((_, j) => Math.Abs(i - j) == 1).ToList());
        return (grid, b);
    }

    (PressureValvePuzzleController, List<PressureValve>) Valves(int n)
    {
        var valves = Parts<PressureValve>(n, (x, _) => { On(x.LeftTrigger, x.TurnLeft); On(x.RightTrigger, x.TurnRight); });
        var ctrl = Part<PressureValvePuzzleController>(c => c.PressureValves = valves);
        valves.ForEach(x => x.Controller = ctrl);
        return (ctrl, valves);
    }

    (PressureMachineController, List<PressureMachine>) Machines(float goal)
    {
        var machines = Parts<PressureMachine>(2, (m, _) => On(m.Trigger, m.PressButton));
        // The two particle systems are given explicitly because Fill does not create lists.
        return (Part<PressureMachineController>(c => { c.pressureMachines = machines; c.PressureTimeGoal = goal; c.Particles = [Make<ParticleSystem>(), Make<ParticleSystem>()]; }), machines);
    }

    (WaterPumpDevicesController, List<WaterPumpDevice>) Pumps(int n)
    {
        var pumps = Parts<WaterPumpDevice>(n, (p, _) =>
        {
            (p.PourWaterClip, p.DrainWaterClip) = ([new AudioClip()], [new AudioClip()]);
            On(p.TriggerA, () => p.ButtonPressed(true));
            On(p.TriggerB, () => p.ButtonPressed(false));
        });
        // One numeral text per pump, read by the tests as that pump's base level.
        var ctrl = Part<WaterPumpDevicesController>(c => { c.WaterPumpDevices = pumps; c.numeralTexts = pumps.Select(_ => Make<TMP_Text>()).ToList(); });
        pumps.ForEach(p => p.WaterPumpDevicesController = ctrl);
        return (ctrl, pumps);
    }

    (SafetyPanelPuzzle, List<SafetyWire>) SafetyPanel()
    {
        // CutWire is added directly, not through On, so it receives the player who cut the wire.
        var wires = Parts<SafetyWire>(8, (w, _) => w.InteractTrigger.onInteract.AddListener(w.CutWire));
        return (Part<SafetyPanelPuzzle>(p => { p.SafetyWires = wires; p.LedRenderers = wires.Select(_ => Make<MeshRenderer>()).ToList(); }), wires);
    }

    (WirePuzzleController panel, List<CuttableWire> wires, List<WireHazard> hazards) WirePanel(int wireCount, int hazardCount, List<string> labels = null)
    {
        var wires = Parts<CuttableWire>(wireCount, (w, _) => w.InteractTrigger.onInteract.AddListener(w.CutWire));
        // Hazards are built and filled but not spawned through Part.
        var hazards = Enumerable.Range(0, hazardCount).Select(_ => Build<WireHazard>(Fill)).ToList();
        var panel = Part<WirePuzzleController>(p =>
        {
            (p.Wires, p.Hazards, p.WireMaterials) = (wires, hazards, [new Material(), new Material(), new Material()]);
            // Without an argument, the controller keeps its own labels.
            if (labels != null) p.Labels = labels;
        });
        wires.ForEach(w => w.WirePuzzleController = panel);
        return (panel, wires, hazards);
    }

    /// <summary>A switchboard; with three buttons, 0 and 1 are linked in the scene and offered to the middle button 2.</summary>
    WeirdPuzzleSwitchBoard Board(int count)
    {
        var b = Parts<WeirdPuzzleSwitchButton>(count, (x, _) => On(x.InteractTrigger, () => x.FlipButton(true)));
        // Partners are only set for the three-button layout. The single-button boards used by the
        // king have none.
        if (count == 3) (b[0].OtherWeirdButton, b[1].OtherWeirdButton) = (b[1], b[0]);
        // The first two buttons are offered as available buttons, and the rest are middle buttons.
        var board = Part<WeirdPuzzleSwitchBoard>(s => (s.buttons, s.availableButtons, s.middleButtons) = (b, b.Take(2).ToList(), b.Skip(2).ToList()));
        b.ForEach(x => x.Controller = board);
        return board;
    }

    (RoachKing, List<WeirdPuzzleSwitchBoard>) KingArena()
    {
        // Four single-button boards, so one press completes each board.
        var boards = Enumerable.Range(0, 4).Select(_ => Board(1)).ToList();
        return (Part<RoachKing>(k => { k.Puzzles = boards; On(k.StartTrigger, k.StartEvent); }), boards);
    }

    (SequenceLeversController, List<SequenceLever>) Levers(int n, CitadelEventController citadel = null)
    {
        // SequenceId is the lever's zero-based index.
        var levers = Parts<SequenceLever>(n, (l, i) => { l.SequenceId = i; On(l.InteractTrigger, l.FlipSequenceLever); });
        // The private lever list and citadel link are set by field name, and the citadel may be
        // null. StartEnabled lets the levers take pulls from the start.
        var ctrl = Part<SequenceLeversController>(c => { Set(c, "SequenceLevers", levers); Set(c, "CitadelEventController", citadel); c.StartEnabled = true; });
        levers.ForEach(l => l.SequenceLeversController = ctrl);
        Engine.Frames(1); // Start hides the order
        return (ctrl, levers);
    }

    /// <summary>
    /// Three small-eye animators, whose triggers are summed as searches.
    /// </summary>
    CitadelEventController Citadel() => Part<CitadelEventController>(c => c.SmallEyeHazards = [Make<Animator>(), Make<Animator>(), Make<Animator>()]);

    static MeshRenderer Hidden()
    {
        // Starts hidden, so any cord found enabled later was switched on by the lights puzzle.
        var r = Make<MeshRenderer>();
        r.enabled = false;
        return r;
    }

    static List<T> Parts<T>(int n, Action<T, int> wire) where T : NetworkBehaviour
        => Enumerable.Range(0, n).Select(i => Part<T>(c => wire(c, i))).ToList();

    /// <summary>
    /// Fill runs before wire, so the wire callback can use filled triggers. Values set by wire
    /// replace Fill's defaults.
    /// </summary>
    static T Part<T>(Action<T> wire = null) where T : NetworkBehaviour => Spawn<T>(c => { Fill(c); wire?.Invoke(c); });

    /// <summary>Wires a project component's empty engine parts (animators, audio, clips, triggers, texts, renderers, materials, particles, events, curves) to fresh ones.</summary>
    static void Fill(Component c)
    {
        // Walks from the component's own type up its bases while they stay in the project
        // assembly, stopping at engine base types.
        for (var t = c.GetType(); t.Assembly == typeof(LampSwitch).Assembly; t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var type = f.FieldType;
                // Fields that already have a value are left as they are.
                if (f.GetValue(c) != null) continue;
                // Events, clips and materials come from their parameterless constructors.
                if (type == typeof(UnityEvent) || type == typeof(AudioClip) || type == typeof(Material)) f.SetValue(c, Activator.CreateInstance(type));
                else if (type == typeof(AnimationCurve)) f.SetValue(c, new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1)));
                else if (type == typeof(Transform)) f.SetValue(c, new GameObject(f.Name).transform);
                else if (typeof(Component).IsAssignableFrom(type) && type.Assembly != t.Assembly) f.SetValue(c, new GameObject(f.Name).AddComponent(type));
            }
    }

    void Use(InteractTrigger trigger)
    {
        // A locked trigger fails the test instead of being pressed.
        Assert.True(trigger.interactable);
        // The test player is passed as the one who interacts.
        trigger.onInteract.Invoke(Player);
    }

    /// <summary>
    /// Drops the interacting player for handlers that take no argument.
    /// </summary>
    static void On(InteractTrigger trigger, Action call) => trigger.onInteract.AddListener(_ => call());

    static Func<int> Counter(UnityEvent e)
    {
        int n = 0;
        // The listener and the returned function share n, so each call of the function gives the
        // count so far.
        e.AddListener(() => n++);
        return () => n;
    }
}
