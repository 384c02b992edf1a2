/*
 * Tests the secondary objective controller: choosing one objective, counting completions from
 * props, creature deaths and mask statues, paying out a reward whose scan value depends on
 * difficulty and player count, and claiming at its trigger. Scene starts a round and spawns a
 * controller with animator, trigger, collider, audio, a reward spot and three reward tiers; props
 * and other objective parts link to it by objective name. Other tests switch plugin config values
 * or give the current level a content tag to check when the controller removes itself, its props
 * and any closed doors.
 */
using System.Collections.Generic;
using System.Linq;
using JLL.API;
using LethalLevelLoader;
using SelroRia.Features;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using Xunit;
using static SelroRia.Enums.ObjectiveDifficultyEnums;

namespace SelroRia.Tests;

public class SecondaryObjectiveTests : World
{
    /// <summary>
    /// Named so that played sounds can be compared by name.
    /// </summary>
    static AudioClip Clip(string name) => new() { name = name };

    /// <summary>
    /// Trigger texts and animation trigger names are built from the objective name, so assertions
    /// can predict them, such as "ValvesStart" or "Claim Valves".
    /// </summary>
    static OptionalObjectiveEntry Entry(string name, int required, ObjectiveDifficulty difficulty = ObjectiveDifficulty.easy, bool canChoose = true) => new()
    {
        Name = name, CompletionsRequired = required, Difficulty = difficulty, CanChoose = canChoose,
        EnabledTriggerName = "Claim " + name, DisabledTriggerName = name + " unfinished",
        ObjectiveStartAnimationTrigger = name + "Start", ObjectiveCompletionAnimationTrigger = name + "Done", AnimationTrigger = name + "Claimed",
    };

    static Item Reward(string name)
    {
        // The prefab needs a NetworkObject because the reward is spawned on the network.
        var prefab = Make<GrabbableObject>(name);
        Add<NetworkObject>(prefab);
        return new Item { name = name, spawnPrefab = prefab.gameObject };
    }

    /// <summary>A hosted round with an objective controller as an interior holds it.</summary>
    OptionalObjectiveController Scene(params OptionalObjectiveEntry[] entries)
    {
        StartRound();
        var controller = Spawn<OptionalObjectiveController>(c =>
        {
            (c.ObjectiveEntries, c.Prefabs, c.CompletionEvent) = ([.. entries], [], new UnityEvent());
            (c.EventAnimator, c.InteractTrigger, c.TriggerCollider, c.GlobalAudio) = (Add<Animator>(c), Add<InteractTrigger>(c), Add<BoxCollider>(c), Add<AudioSource>(c));
            (c.ObjectiveCompleteClip, c.ObjectiveProgressClip) = (Clip("complete"), Clip("progress"));
            c.RewardSpawnTransform = new GameObject("RewardSpot").transform;
            (c.RewardItemBad, c.RewardItemMedium, c.RewardItemGood) = (Reward("Bad"), Reward("Medium"), Reward("Good"));
        });
        // Routes the trigger's interact event to the controller, so invoking onInteract in a test
        // reaches InteractWithTrigger.
        controller.InteractTrigger.onInteract.AddListener(_ => controller.InteractWithTrigger());
        return controller;
    }

    static OptionalObjectivePrefab Prop(string objective, bool networked = true, bool enableObject = false)
    {
        var prop = Make<OptionalObjectivePrefab>(objective + "Prop");
        (prop.ObjectiveName, prop.EnableObject) = (objective, enableObject);
        // A non-networked prop stays a plain scene object.
        if (networked) Add<NetworkObject>(prop).Spawn();
        return prop;
    }

    /// <summary>
    /// The reward is looked up as a child of the reward spot.
    /// </summary>
    static GrabbableObject Spawned(OptionalObjectiveController c) => c.RewardSpawnTransform.GetComponentInChildren<GrabbableObject>();

    [Fact]
    public void TheChosenObjectiveCountsItsPropsAndRewardsTheFinish()
    {
        // Wires cannot be chosen, so Valves, needing two completions, must be picked.
        var c = Scene(Entry("Valves", 2, ObjectiveDifficulty.hard), Entry("Wires", 1, canChoose: false));
        var valve = Prop("Valves");
        var wire = Prop("Wires");
        Engine.Run(6f); // picked at 2.5 s; the props find the controller at 5 s
        // The prop of the objective that was not picked is removed.
        Assert.True(wire == null);
        Assert.Equal("ValvesStart", c.EventAnimator.Triggers[^1]);
        // The hover tip names the claim, but the trigger stays off until the objective is done.
        Assert.Equal(("Claim Valves : [E]", false), (c.InteractTrigger.hoverTip, c.InteractTrigger.interactable));

        valve.ObjectiveCompleted();
        // One of two completions spawns nothing.
        Assert.Null(Spawned(c));
        valve.ObjectiveCompleted();
        Assert.True(c.InteractTrigger.interactable);
        Assert.Equal("ValvesDone", c.EventAnimator.Triggers[^1]);
        var reward = Spawned(c);
        // Tier value x hard 1.4 x solo 1.17, each step truncated.
        int expected = new Dictionary<string, int> { ["Bad"] = 262, ["Medium"] = 442, ["Good"] = 687 }[reward.name];
        Assert.Equal(expected, JLLNetworkManager.Instance.ScanNodeValues[reward.NetworkObject]);
        Engine.Run(1.1f);
        // The progress sound plays on the first completion and the completion sound on the second.
        Assert.Equal(["progress", "complete"], c.GlobalAudio.PlayedOneShots.Select(a => a.name));
    }

    [Fact]
    public void ClaimingAtTheTriggerPlaysTheEndOnceAndGivesNoSecondReward()
    {
        var c = Scene(Entry("Valves", 1));
        var claimed = 0;
        c.CompletionEvent.AddListener(() => claimed++);
        Engine.Run(3f);
        c.ReceiveObjectiveCompletion("Valves");
        // The claim goes through the trigger's event, as a player's interaction would.
        c.InteractTrigger.onInteract.Invoke(Player);
        Engine.Run(1.1f);
        Assert.Single(c.RewardSpawnTransform.GetComponentsInChildren<GrabbableObject>());
        Assert.Equal((1, false, "ValvesClaimed"), (claimed, c.TriggerCollider.enabled, c.EventAnimator.Triggers[^1]));
        // A single completion finishes the objective, so no progress sound plays.
        Assert.Equal(["complete"], c.GlobalAudio.PlayedOneShots.Select(a => a.name));
    }

    // With every tier worth 100 the value holds for any roll of the tier.
    [Theory]
    [InlineData(ObjectiveDifficulty.hard, 1, 163)]
    [InlineData(ObjectiveDifficulty.hard, 2, 140)]
    [InlineData(ObjectiveDifficulty.VeryEasy, 2, 60)]
    [InlineData(ObjectiveDifficulty.easy, 1, 116)]
    public void TheRewardValueIsScaledByDifficultyAndBySoloPlay(ObjectiveDifficulty difficulty, int players, int value)
    {
        // With every tier at 100: hard and solo give 100 × 1.4 = 140, then × 1.17 = 163.8, cut to
        // 163; with two players the solo factor drops out, leaving 140.
        var c = Scene(Entry("Valves", 1, difficulty));
        SelroRiaPlugin.SecondaryBadRewardValue.Value = SelroRiaPlugin.SecondaryMediumRewardValue.Value = SelroRiaPlugin.SecondaryGoodRewardValue.Value = 100;
        GameNetworkManager.Instance.connectedPlayers = players;
        Engine.Run(3f);
        c.ReceiveObjectiveCompletion("Valves");
        Assert.Equal(value, JLLNetworkManager.Instance.ScanNodeValues[Spawned(c).NetworkObject]);
    }

    [Theory]
    [InlineData(false, true, "")]
    [InlineData(true, true, "IndoorTrials")]
    public void WithSecondariesOffTheControllerRemovesItselfAndItsProps(bool enabled, bool offWithTrials, string tag)
    {
        var c = Scene(Entry("Valves", 1), Entry("Wires", 1));
        (SelroRiaPlugin.SecondaryObjectivesEnabled.Value, SelroRiaPlugin.SecondaryDisableTrials.Value) = (enabled, offWithTrials);
        // Registers the current level with a content tag; the first row's empty tag leaves it a
        // non-trial level.
        PatchedContent.ExtendedLevels.Add(new ExtendedLevel { SelectableLevel = RoundManager.Instance.currentLevel, ContentTags = [new ContentTag { contentTagName = tag }] });
        var props = new[] { Prop("Valves"), Prop("Wires") };
        // Even a prop without a NetworkObject is removed.
        var local = Prop("Valves", networked: false).gameObject;
        Engine.Run(3f);
        Assert.True(c == null);
        Assert.All(props, p => Assert.True(p == null));
        Assert.True(local == null);
    }

    // Before the mend the controller went on to pick an objective and removed that objective's closed door.
    [Fact]
    public void WithSecondariesOffEveryClosedDoorIsShown()
    {
        Scene(Entry("Valves", 1), Entry("Wires", 1));
        SelroRiaPlugin.SecondaryObjectivesEnabled.Value = false;
        // Props with EnableObject set stand for closed doors and start inactive.
        var doors = new[] { Prop("Valves", enableObject: true), Prop("Wires", enableObject: true) };
        foreach (var door in doors) door.gameObject.SetActive(false);
        Engine.Run(3f);
        // Every door is present and active once secondaries are off.
        Assert.All(doors, d => Assert.True(d != null && d.gameObject.activeSelf));
    }

    [Fact]
    public void OnATrialLevelSecondariesStayWhenTheConfigKeepsThem()
    {
        var c = Scene(Entry("Valves", 1));
        SelroRiaPlugin.SecondaryDisableTrials.Value = false;
        // The trial tag alone does not remove secondaries when the config keeps them.
        PatchedContent.ExtendedLevels.Add(new ExtendedLevel { SelectableLevel = RoundManager.Instance.currentLevel, ContentTags = [new ContentTag { contentTagName = "IndoorTrials" }] });
        var valve = Prop("Valves");
        Engine.Run(3f);
        Assert.False(c == null || valve == null);
    }

    [Fact]
    public void ACreaturesDeathCountsForTheObjectiveItNames()
    {
        var c = Scene(Entry("Hunt", 2));
        var creature = Spawn<CreatureDeathObjective>(d => d.ObjectiveName = "Hunt");
        Engine.Run(3f);
        creature.CreatureDeath();
        // One death counts as one of the two completions Hunt needs.
        Assert.Equal(1, c.ObjectiveEntries[0].CompletionsAmount);
    }

    /// <summary>
    /// Facings in quarter turns: index 0 to 3 for north, east, south and west.
    /// </summary>
    static readonly string[] Images = ["NorthImg", "EastImg", "SouthImg", "WestImg"];

    [Fact]
    public void TurningAStatueToItsMasksDirectionCompletesItsObjectiveAndTurningAwayUndoesIt()
    {
        var c = Scene(Entry("Statues", 2));
        var manager = Build<MaskStatueManager>(m =>
        {
            foreach (var plate in new[] { "ComedyPlate", "TragedyPlate" })
            {
                var renderer = Make<MeshRenderer>(plate);
                renderer.material = new Material();
                // The plates and images are fields set by name through Set.
                Set(m, plate, renderer);
            }
            for (int i = 0; i < 4; i++) Set(m, Images[i], new Texture2D { name = Images[i] });
        });
        var statue = Build<MaskStatue>(s =>
        {
            var prop = Add<OptionalObjectivePrefab>(s);
            prop.ObjectiveName = "Statues";
            Set(s, "OptionalObjectivePrefab", prop);
            Set(s, "StatueSfx", Add<AudioSource>(s));
            Set(s, "StatueTurnSounds", new List<AudioClip> { Clip("grind") });
            Set(s, "StatueTurnCurve", new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1)));
            (s.PoseAnimator, s.InteractTrigger) = (Add<Animator>(s), Add<InteractTrigger>(s));
            s.MaskObjects = [new GameObject("Tragedy"), new GameObject("Comedy")];
            // Both masks start hidden; the statue shows one of them itself.
            foreach (var mask in s.MaskObjects) mask.SetActive(false);
            s.PlatformTransform = new GameObject("Platform").transform;
        });
        Engine.Run(8f); // the plates at 5 s, the statue's pose, mask and facing at 7 s
        // The statue wears one mask; its plate shows the facing to match.
        var plate = Get<MeshRenderer>(manager, statue.MaskObjects[0].activeSelf ? "TragedyPlate" : "ComedyPlate");
        // The index of the plate's texture in Images is the facing the statue must reach.
        int correct = System.Array.IndexOf(Images, plate.material.GetTexture("_BaseColorMap").name);
        // Yaw in quarter turns; for example, 270° gives 3, which the assertion compares with the
        // image index.
        int Facing() => Mathf.RoundToInt(statue.PlatformTransform.eulerAngles.y / 90f) % 4;
        var entry = c.ObjectiveEntries[0];
        // Four turns cover every facing; the loop stops as soon as the objective counts.
        for (int turn = 0; turn < 4 && entry.CompletionsAmount == 0; turn++)
        {
            statue.TurnStatue();
            // The trigger is off while the statue turns and back on once it stops.
            Assert.False(statue.InteractTrigger.interactable);
            Engine.Run(1.6f);
        }
        Assert.Equal((1, correct, true), (entry.CompletionsAmount, Facing(), statue.InteractTrigger.interactable));
        // Turning away from the matching facing takes the completion back to zero.
        statue.TurnStatue();
        Engine.Run(1.6f);
        Assert.Equal(0, entry.CompletionsAmount);
    }
}
