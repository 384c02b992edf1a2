/*
 * Checks how the pesticide sprinkler and the weed weakener shrink cadaver plants and mold weeds,
 * and how the assimilated growth's infection is raised, treated and burst. Plants live in a
 * GrassInstancer as a batch of transform matrices with a matching list of positions; the helpers
 * build both, and Scales reads each plant's size back. The sprinkler follows the game's own path:
 * it is grabbed, dropped, then switched through its trigger's onInteract. Timing then runs through
 * Engine.Run or Engine.Frames.
 */
using System;
using System.Linq;
using SelroRia.EnemyAiChanges;
using SelroRia.Features;
using SelroRia.Items;
using UnityEngine;
using Xunit;

namespace SelroRia.Tests;

/// <summary>The sprayers against the cadaver growth and the mold weeds, and the assimilated infection.</summary>
public class GrowthTests : ItemWorld
{
    /// <summary>
    /// The diagonal m00, m11 and m22 carry a uniform scale and the last column carries the
    /// position, so m00 alone gives the plant's size.
    /// </summary>
    static Matrix4x4 Plant(Vector3 at, float scale)
    {
        var m = Matrix4x4.identity;
        (m.m00, m.m11, m.m22, m.m03, m.m13, m.m23) = (scale, scale, scale, at.x, at.y, at.z);
        return m;
    }

    /// <summary>A batcher holding one batch of plants of one scale at the given places.</summary>
    static GrassInstancer Batcher(float scale, params Vector3[] at)
    {
        var b = Make<GrassInstancer>();
        // Matrices and positions are added in the same order, so index i of both lists is one
        // plant. A test that grows a plant later must also add to both.
        b.Batches.Add(at.Select(p => Plant(p, scale)).ToList());
        b.batchedPositions.AddRange(at);
        return b;
    }

    /// <summary>
    /// Only the first batch is read, rounded to three places so that products such as 3.1 × 0.96 =
    /// 2.976 compare exactly.
    /// </summary>
    static float[] Scales(GrassInstancer b) => b.Batches[0].Select(m => MathF.Round(m.m00, 3)).ToArray();

    /// <summary>The assimilated growth with its plants; the local player carries an infection of the given meter.</summary>
    static AssimilatedGrowth Growth(GrassInstancer plants, float meter = 0.2f, float burst = 0f)
    {
        var growth = Spawn<AssimilatedGrowth>(g => g.plantBatchers = [plants]);
        (growth.playerInfections[0].infected, growth.playerInfections[0].infectionMeter, growth.playerInfections[0].burstMeter) = (true, meter, burst);
        return growth;
    }

    static PesticideSprinklerItem NewSprinkler(Action<PesticideSprinklerItem> wire = null) => Spawn<PesticideSprinklerItem>(s =>
    {
        s.Trigger = Make<InteractTrigger>();
        // Invoking the trigger with a player is how these tests switch the sprinkler. wire runs
        // after the defaults, so values it sets, such as Fuel or isInFactory, win.
        s.Trigger.onInteract.AddListener(_ => s.SwitchSprinkler());
        (s.TriggerCollider, s.SprinklerAnimator, s.EnableClip, s.DisableClip) = (Add<BoxCollider>(s), Add<Animator>(s), Clip("on"), Clip("off"));
        (s.SprinklerParticlesFull, s.SprinklerParticlesEmpty) = (Make<ParticleSystem>(), Make<ParticleSystem>());
        (s.SprinklerLoopSfx, s.SprinklerLoopEmptySfx, s.SprinklerSfx) = (Add<AudioSource>(s), Add<AudioSource>(s), Add<AudioSource>(s));
        wire?.Invoke(s);
    });

    /// <summary>Carried in, set down at the origin and switched on through its trigger.</summary>
    PesticideSprinklerItem SetDownAndSwitchOn(Action<PesticideSprinklerItem> wire = null)
    {
        var s = Grab(NewSprinkler(wire));
        // While held, the trigger must not be interactable. Dropping it enables both trigger and
        // collider, which is the precondition for switching it on.
        Assert.False(s.Trigger.interactable);
        Player.DiscardHeldObject();
        Assert.True(s.Trigger.interactable && s.TriggerCollider.enabled);
        s.Trigger.onInteract.Invoke(Player);
        return s;
    }

    /// <summary>
    /// 3.1 × 0.96 = 2.976 shows one 4 % pulse on the plant at x = 3 within 2.3 s. That pulse also
    /// costs the infected player at x = 2 eight health and drops the meter from 0.2 to 0.1. The
    /// next pulse removes the plant and clears the infection for another 8 health, and the plant at
    /// x = 40 is never touched.
    /// </summary>
    [Fact]
    public void SprinklerShrinksTheNearestCadaverPlantAwayAndTreatsTheInfectedPlayerNearIt()
    {
        Round();
        var plants = Batcher(3.1f, new Vector3(3f, 0f, 0f), new Vector3(40f, 0f, 0f));
        var growth = Growth(plants);
        Player.transform.position = new Vector3(2f, 0f, 0f);
        var s = SetDownAndSwitchOn();
        Assert.True(s.SprinklerParticlesFull.isPlaying && s.SprinklerLoopSfx.isPlaying && s.SprinklerAnimator.GetBool("enabled"));
        Engine.Run(2.3f); // 2 s, then a pulse every 0.22 s
        Assert.Equal(new[] { 2.976f, 3.1f }, Scales(plants));
        Assert.Equal((92, 0.1f), (Player.health, growth.playerInfections[0].infectionMeter));
        Engine.Run(0.22f);
        Assert.Equal(new[] { new Vector3(40f, 0f, 0f) }, plants.batchedPositions);
        Assert.Equal((84, false), (Player.health, growth.playerInfections[0].infected));
        Engine.Run(4f);
        Assert.Equal(new[] { 3.1f }, Scales(plants)); // out of reach
        Assert.Equal(84, Player.health);
        s.Trigger.onInteract.Invoke(Player);
        Assert.False(s.Spraying || s.SprinklerParticlesFull.isPlaying || s.SprinklerLoopSfx.isPlaying);
        Assert.Equal("off", s.SprinklerSfx.PlayedOneShots[^1].name);
    }

    /// <summary>
    /// Taking the sprinkler up stops the spray and its loop, and disables the trigger and collider
    /// so it cannot be switched in hand.
    /// </summary>
    [Fact]
    public void SprinklerTakenUpSwitchesOffAndCannotBeSwitchedInHand()
    {
        Round();
        var s = SetDownAndSwitchOn();
        Grab(s);
        Assert.False(s.Spraying || s.SprinklerLoopSfx.isPlaying || s.Trigger.interactable || s.TriggerCollider.enabled);
    }

    [Fact]
    public void SprinklerRunningDrySwapsToItsEmptyEffectsAndStopsPulsing()
    {
        Round();
        var plants = Batcher(9f, new Vector3(3f, 0f, 0f));
        Growth(plants);
        // Fuel 2 with FuelDecrease 1 is expected to allow exactly two pulses before OutOfFuel.
        var s = SetDownAndSwitchOn(s => (s.Fuel, s.FuelDecrease) = (2f, 1f));
        Engine.Run(10f);
        Assert.Equal(new[] { 8.294f }, Scales(plants)); // 9 * 0.96 * 0.96: two pulses
        Assert.True(s.OutOfFuel && s.SprinklerParticlesEmpty.isPlaying && s.SprinklerLoopEmptySfx.isPlaying);
        Assert.False(s.SprinklerParticlesFull.isPlaying || s.SprinklerLoopSfx.isPlaying);
    }

    /// <summary>
    /// The first pulse takes the plant from 9 to 8.64. The plant is then destroyed by the growth
    /// itself, and the sprinkler must go on without it for 4 s. Scales then holds only the new
    /// plant at x = -3, and 8.64 = 9 × 0.96 shows that one pulse reached it.
    /// </summary>
    [Fact]
    public void SprinklerDropsATargetRemovedElsewhereInsteadOfFailing()
    {
        Round();
        var plants = Batcher(9f, new Vector3(3f, 0f, 0f));
        var growth = Growth(plants);
        SetDownAndSwitchOn();
        Engine.Run(2.3f);
        growth.DestroyPlantAtPosition(new Vector3(3f, 0f, 0f));
        Engine.Run(4f);
        // The growth spreads a new plant in reach, and the sprinkler goes on to it.
        plants.Batches[0].Add(Plant(new Vector3(-3f, 0f, 0f), 9f));
        plants.batchedPositions.Add(new Vector3(-3f, 0f, 0f));
        Engine.Run(0.3f);
        Assert.Equal(new[] { 8.64f }, Scales(plants));
    }

    /// <summary>
    /// 3.05 × 0.99 ≈ 3.02 after the impulse of KillWeeds itself, which already costs the player at
    /// x = 1 eight health. Two more frames remove the plant and cure the infection, and 60 further
    /// frames take no more health.
    /// </summary>
    [Fact]
    public void WeedWeakenerEventShrinksTheNearestPlantAwayAndTreatsTheInfectedPlayerNearIt()
    {
        Round();
        var plants = Batcher(3.05f, new Vector3(2f, 0f, 0f));
        var growth = Growth(plants);
        Player.transform.position = new Vector3(1f, 0f, 0f);
        var w = Spawn<WeedWeakener>();
        w.KillWeeds(); // the scene's event
        Assert.Equal(new[] { 3.02f }, Scales(plants)); // one impulse a frame
        Assert.Equal(92, Player.health);
        Engine.Frames(2);
        Assert.Empty(plants.batchedPositions);
        Assert.Equal((84, false), (Player.health, growth.playerInfections[0].infected));
        Engine.Frames(60);
        Assert.Equal(84, Player.health);
    }

    [Theory]
    [InlineData(false, 2)] // the sprinkler set down outdoors: pulses shrink by 4 %
    [InlineData(true, 5)] // the weakener from 100 m up: frames shrink by 1 %
    public void SprayersOutdoorsShrinkTheNearestMoldWeedUntilRemoved(bool weakener, int sprays)
    {
        Round();
        var here = new Vector3(0f, weakener ? 100f : 0f, 0f);
        var mold = Make<MoldSpreadManager>();
        mold.grassInstancer = Batcher(0.52f, here + new Vector3(1f, 0f, 0f), here + new Vector3(30f, 0f, 0f));
        Action spray;
        if (weakener)
        {
            var w = Spawn<WeedWeakener>();
            w.transform.position = here;
            // KillWeeds gives the first impulse, so sprays - 1 frames bring the total to sprays
            // impulses.
            spray = () => { w.KillWeeds(); Engine.Frames(sprays - 1); };
        }
        else
        {
            var s = SetDownAndSwitchOn(s => s.isInFactory = false);
            // 2.05 s covers the start delay and 0.22 s is added per pulse, so two pulses fall
            // inside the run.
            spray = () => Engine.Run(2.05f + 0.22f * sprays);
        }
        spray();
        Assert.Equal(new[] { here + new Vector3(30f, 0f, 0f) }, mold.grassInstancer.batchedPositions);
        Assert.Equal(new[] { 0.52f }, Scales(mold.grassInstancer));
    }

    /// <summary>
    /// The batch has no plants, so only the pending burst is acted on. Burst 0 is recorded, while
    /// health stays 100 and the meter stays 0.2.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SprayersBurstAPendingBurstInsteadOfHealing(bool weakener)
    {
        Round();
        var growth = Growth(Batcher(9f), burst: 0.5f);
        if (weakener) Spawn<WeedWeakener>().KillWeeds();
        else
        {
            SetDownAndSwitchOn();
            Engine.Run(2.3f);
        }
        Assert.Equal(new[] { 0 }, growth.Bursts);
        Assert.Equal((100, 0.2f), (Player.health, growth.playerInfections[0].infectionMeter));
    }

    [Fact]
    public void InfectingThroughTheAssimilatedGrowthRaisesTheMeterAndTheWarnings()
    {
        Round();
        var growth = Spawn<AssimilatedGrowth>();
        var manager = Make<AssimilatedInfectionManager>();
        // Select is lazy, so the seven IncreasePlayerInfection calls run while Assert.Equal
        // enumerates warnings. That assertion must come before the meter checks, and enumerating
        // twice would infect fourteen times. Each element is the first word of the HUD's last
        // status line.
        var warnings = Enumerable.Range(0, 7).Select(_ =>
        {
            manager.IncreasePlayerInfection(Player);
            return Hud.LastStatusEffect.Split('\n')[^1].Split(' ')[0];
        });
        Assert.Equal(new[] { "Foreign", "Foreign", "Foreign", "Growth", "Growth", "Growth", "Self" }, warnings);
        Assert.True(growth.playerInfections[0].infected);
        // 0.7 after seven calls is 0.1 per call.
        Assert.Equal(0.7f, growth.playerInfections[0].infectionMeter, 4);
        Assert.True(growth.playerInfections[0].bloomOnDeath); // a 40 % roll per call
    }

    /// <summary>
    /// In both cases the call must show no status and infect no one, and g being null is read as
    /// not infected.
    /// </summary>
    [Theory]
    [InlineData(true, true)] // a dead local player
    [InlineData(false, false)] // no growth in the level
    public void InfectionNeedsALivingLocalPlayerAndTheGrowth(bool dead, bool growth)
    {
        Round();
        Player.isPlayerDead = dead;
        var g = growth ? Spawn<AssimilatedGrowth>() : null;
        Make<AssimilatedInfectionManager>().IncreasePlayerInfection(Player);
        Assert.Null(Hud.LastStatusEffect);
        Assert.False(g?.playerInfections[0].infected ?? false);
    }
}
