/*
 * Covers the crystal event, the Lassoman paintings and their controller, the lantern, the mold
 * spikes and their spawner. Each helper hosts a round and builds or spawns one component with
 * short fixed timings. Tests then step engine time and read trigger, animator, light, audio and
 * transform state. The painting stages and the trigger messages reuse the Vanish, Alpha, Enter,
 * Line and Event helpers imported from SceneComponentTests.
 */
using System;
using System.Linq;
using SelroRia.Features;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using static SelroRia.Tests.SceneComponentTests;

namespace SelroRia.Tests;

/// <summary>The Lassoman crystal and paintings, the lantern and the mold spikes.</summary>
public class SceneHazardTests : World
{
    [Fact]
    public void CrystalEntrySwapsTheTriggersAndTheLassoEventReleasesEveryLassomanObject()
    {
        Host();
        var crystal = Spawn<LassomanCrystalEvent>(c => { c.EnterTrigger = Make<InteractTrigger>(); c.LeaveTrigger = Make<InteractTrigger>(); });
        // The leave trigger starts off so that the swap on Enter is visible.
        crystal.LeaveTrigger.interactable = false;
        int released = 0;
        // One object has an animator to receive "stop"; the other has only an event, and both
        // events must fire.
        var held = Build<LassomanObject>(o => { o.Animator = Add<Animator>(o); o.Event = Event(() => released++); });
        Build<LassomanObject>(o => o.Event = Event(() => released++));

        crystal.Enter();
        Assert.Equal((false, true), (crystal.EnterTrigger.interactable, crystal.LeaveTrigger.interactable));
        crystal.InitiateLassoEvent();
        // Starting the lasso event switches both triggers off, not just the enter trigger.
        Assert.Equal((false, false), (crystal.EnterTrigger.interactable, crystal.LeaveTrigger.interactable));
        Assert.True(held.Animator.GetBool("stop"));
        Assert.Equal(2, released);
    }

    LassomanPainting[] Gallery(out LassomanPaintingController controller)
    {
        Host();
        controller = Spawn<LassomanPaintingController>();
        // Stage effects have auto vanish off, so only the painting's own sequence changes their
        // alpha.
        var paintings = Enumerable.Range(0, 2).Select(_ => Build<LassomanPainting>(p =>
        {
            p.LassoPaintingAnimator = Add<Animator>(p); p.LassoPaintingSfx = Add<AudioSource>(p);
            p.LassoAppearClip = new AudioClip(); p.LassoAttackClip = new AudioClip();
            p.PaintingStage1 = Vanish(v => v.AutoVanish = false);
            p.PaintingStage2 = Vanish(v => v.AutoVanish = false);
            p.PaintingStage3 = Vanish(v => v.AutoVanish = false);
        })).ToArray();
        // Advances 5.1 s before returning, and every test measures its timings from that point.
        Engine.Run(5.1f);
        return paintings;
    }

    /// <summary>
    /// The three stages' alphas, in order, show how far the Lassoman has appeared.
    /// </summary>
    static float[] Stages(LassomanPainting p) => [Alpha(p.PaintingStage1), Alpha(p.PaintingStage2), Alpha(p.PaintingStage3)];

    [Fact]
    public void EnteredPaintingFadesInTheLassomanHearsNoiseAndAttacksAtItsThreshold()
    {
        var painting = Gallery(out _)[0];
        Enter(painting);
        Assert.True(painting.IsPaintingActive);
        // Noise made while the painting is still appearing is not counted.
        painting.IncreaseNoiseHeard();
        Assert.Equal(0, painting.NoiseHeard);
        Engine.Run(9.1f);
        // After the appearance the first two stages are fully visible, the third is hidden, and
        // the appear clip has played once.
        Assert.Equal([1f, 1f, 0f], Stages(painting));
        Assert.Equal([painting.LassoAppearClip], painting.LassoPaintingSfx.PlayedOneShots);

        // Thirty-eight noises stay under the threshold; the thirty-ninth starts the attack.
        for (int i = 0; i < 38; i++) painting.IncreaseNoiseHeard();
        Assert.False(painting.IsAttacking);
        painting.IncreaseNoiseHeard();
        Assert.True(painting.IsAttacking);
        Assert.Equal(["attack"], painting.LassoPaintingAnimator.Triggers);
        Assert.Equal(painting.LassoAttackClip, painting.LassoPaintingSfx.PlayedOneShots[^1]);

        // About 16 s after the attack the painting is reset: inactive, not attacking, no noise
        // counted and the third stage visible again.
        Engine.Run(16.1f);
        Assert.Equal((false, false, 0), (painting.IsAttacking, painting.IsPaintingActive, painting.NoiseHeard));
        Assert.Equal(1f, Stages(painting)[2]);
    }

    [Fact]
    public void PaintingsSwitchOnlyAfterTheCooldownAndStopLassoEndsThemForGood()
    {
        var paintings = Gallery(out var controller);
        Enter(paintings[0]);
        // A second painting cannot take over while the first is active.
        Enter(paintings[1]);
        Assert.Equal([true, false], paintings.Select(p => p.IsPaintingActive));
        // Once 30 s have passed, entering the other painting switches to it.
        Engine.Run(30.1f);
        Enter(paintings[1]);
        Assert.Equal([false, true], paintings.Select(p => p.IsPaintingActive));

        // After StopLasso no painting activates, even past the cooldown.
        controller.StopLasso();
        Engine.Run(30.1f);
        Enter(paintings[0]);
        Assert.Equal([false, false], paintings.Select(p => p.IsPaintingActive));
    }

    // Before the mend the appear sequence ran on after the stop and the painting began to hear.
    [Fact]
    public void StopLassoDuringAPaintingsAppearanceLeavesItStopped()
    {
        var painting = Gallery(out var controller)[0];
        Enter(painting);
        // Two seconds into the appearance, and 7 s more, pass the 9.1 s the appearance normally
        // takes.
        Engine.Run(2);
        controller.StopLasso();
        Engine.Run(7);
        Assert.Equal(1f, Stages(painting)[2]);
        Assert.Empty(painting.LassoPaintingSfx.PlayedOneShots);
        Assert.False(painting.CanPaintingHear);
    }

    OldredLantern Lantern(float blinkChance)
    {
        Host();
        return Spawn<OldredLantern>(l =>
        {
            // A blink chance of 0 or 1 makes blinking never or always happen.
            l.LightDuration = 4; l.LightFullSeconds = 2; l.LightOffSeconds = 2; l.RandomDelay = 0; l.BlinkChance = blinkChance;
            l.Lights = [Add<HDAdditionalLightData>(l)]; l.LightComponents = [Add<Light>(l)];
            l.AudioSource = Add<AudioSource>(l); l.FlickerAudioClips = [new AudioClip()];
        });
    }

    [Fact]
    public void LanternRunsItsCycleFullThenFadingThenDark()
    {
        var lantern = Lantern(0f);
        var light = lantern.Lights[0];
        // The expected values fit a cycle of 2 s full, a 4 s fade and 2 s dark: full at 1.9 s,
        // half at 4.0 s, dark at 7.0 s and full again at 8.5 s.
        Engine.Run(1.9f);
        Assert.Equal((1f, 1f), (light.lightDimmer, light.volumetricDimmer));
        Engine.Run(2.1f);
        Assert.Equal(0.5f, light.lightDimmer, 1);
        Engine.Run(3);
        // The fade may end just below zero, so a small negative value is allowed.
        Assert.InRange(light.lightDimmer, -0.01f, 0f);
        Engine.Run(1.5f);
        Assert.Equal(1f, light.lightDimmer);
        Assert.True(lantern.LightComponents[0].enabled);
        // With no blinks, the flicker clip never plays.
        Assert.Empty(lantern.AudioSource.PlayedOneShots);
    }

    [Fact]
    public void LanternBlinksWithItsFlickerSound()
    {
        var lantern = Lantern(1f);
        Engine.Run(1.1f);
        // With chance 1, a blink by 1.1 s turns the Light off and plays the flicker clip, and the
        // light returns within 0.2 s.
        Assert.False(lantern.LightComponents[0].enabled);
        Assert.Equal(lantern.FlickerAudioClips, lantern.AudioSource.PlayedOneShots);
        Engine.Run(0.2f);
        Assert.True(lantern.LightComponents[0].enabled);
    }

    [Fact]
    public void EclipsedLanternTakesTheEclipsedColourAndTiming()
    {
        var lantern = Lantern(0f);
        var light = lantern.Lights[0];
        Engine.Run(9);
        lantern.SetEclipsedLighting();
        // The colour value is copied into the check as it stands.
        Assert.Equal(new Color(0.7264151f, 0.2706924f, 0.2706924f), lantern.LightComponents[0].color);
        // A quarter of the off and full times each: past its on time, dark for half a second, then on for half a second.
        Engine.Run(0.3f);
        Assert.Equal(0f, light.lightDimmer);
        Engine.Run(0.6f);
        Assert.Equal(1f, light.lightDimmer);
        Engine.Run(0.5f);
        Assert.Equal(0f, light.lightDimmer);
        // In eclipsed mode the dimmer only snaps between 0 and 1, never taking a value in between.
        for (int frame = 0; frame < 500; frame++, Engine.Frame()) Assert.Contains(light.lightDimmer, new[] { 0f, 1f });
    }

    // Before the mend a second call left two eclipsed cycles running, each phase half as long.
    [Fact]
    public void EclipsedLightingCalledAgainRunsOneCycle()
    {
        var lantern = Lantern(0f);
        lantern.SetEclipsedLighting();
        Engine.Run(1.25f);
        lantern.SetEclipsedLighting();
        int dark = 0, longest = 0;
        // dark counts consecutive frames with the dimmer at zero and resets on a lit frame;
        // longest keeps the largest run seen.
        for (int frame = 0; frame < 100; frame++, Engine.Frame()) longest = Math.Max(longest, dark = lantern.Lights[0].lightDimmer == 0 ? dark + 1 : 0);
        // A single eclipsed cycle gives a dark run of about 25 frames.
        Assert.InRange(longest, 24, 26);
    }

    MoldSpikes Spikes()
    {
        Host();
        return Spawn<MoldSpikes>(m =>
        {
            m.MoldAudio = Add<AudioSource>(m); m.MoldNotice = [new AudioClip()]; m.MoldAttack = new AudioClip();
            // Spikes are children of the mold so that its transforms own them.
            m.SpikeTransforms = Enumerable.Range(0, 3).Select(_ => { var t = new GameObject("Spike").transform; t.SetParent(m.transform); return t; }).ToList();
            // A flat curve at 1 for rotation and attack, while the attack's scale rises from 0 to
            // 1.
            m.SpikeCurve = m.SpikeAttackCurve = Line(1, 1);
            m.SpikeAttackScaleCurve = Line();
        });
    }

    [Fact]
    public void SpikesNoticeAnEnteringPlayerWithACooldown()
    {
        var spikes = Spikes();
        // The first entry plays the notice clip at once.
        var player = Enter(spikes);
        Assert.Equal(spikes.MoldNotice, spikes.MoldAudio.PlayedOneShots);
        Engine.Run(0.5f);
        // Half a second later each spike has turned but kept its scale.
        Assert.All(spikes.SpikeTransforms, s => Assert.True(s.localRotation != Quaternion.identity && s.localScale == Vector3.one));
        Enter(spikes, player);
        // Re-entries at 0.5 s and 4.9 s stay silent; one at 5.1 s plays again, so the cooldown
        // ends between 4.9 s and 5.1 s.
        Engine.Run(4.4f);
        Enter(spikes, player);
        Assert.Single(spikes.MoldAudio.PlayedOneShots);
        Engine.Run(0.2f);
        Enter(spikes, player);
        Assert.Equal(2, spikes.MoldAudio.PlayedOneShots.Count);
    }

    [Fact]
    public void SpikeAttackScalesTheSpikesUpAlongTheCurveWithItsSound()
    {
        var spikes = Spikes();
        spikes.SpikesAttackServerRpc();
        Assert.Equal([spikes.MoldAttack], spikes.MoldAudio.PlayedOneShots);
        Engine.Run(0.5f);
        // Half a second into the attack each spike's x scale is expected at 3.5.
        Assert.All(spikes.SpikeTransforms, s => Assert.Equal(3.5f, s.localScale.x, 3));
    }

    static MeshRenderer Room(float x, float y, float z, float width, float height, float depth)
    {
        // On the Room layer; the renderer is returned so its rendering layer mask can be checked.
        var box = Make<BoxCollider>("Room");
        box.gameObject.layer = LayerMask.NameToLayer("Room");
        box.transform.position = new Vector3(x, y, z);
        box.size = new Vector3(width, height, depth);
        return Add<MeshRenderer>(box);
    }

    MoldspikeSpawner Spawner(int count)
    {
        var prefab = Make<NetworkObject>("MoldSpikes");
        // The spawner sits one unit above the floor, inside the room.
        return Spawn<MoldspikeSpawner>(s => { s.MoldSpikeObject = prefab.gameObject; s.MoldSpikeCount = count; s.transform.position = new Vector3(0, 1, 0); });
    }

    [Fact]
    public void SpawnerSpikesTheRoomSurfacesFacingThemAndTakesTheSpikesAlongWhenDestroyed()
    {
        Host();
        // Six boxes enclose the spawner: the floor's top at y 0, the ceiling's underside at y 9,
        // and walls with inner faces at x and z of ±5.
        var floor = Room(0, -0.5f, 0, 10, 1, 10);
        Room(0, 9.5f, 0, 10, 1, 10);
        Room(5.5f, 4.5f, 0, 1, 10, 12); Room(-5.5f, 4.5f, 0, 1, 10, 12);
        Room(0, 4.5f, 5.5f, 12, 10, 1); Room(0, 4.5f, -5.5f, 12, 10, 1);
        var spawner = Spawner(12);

        var spikes = spawner.nObjects.ToArray();
        Assert.Equal(12, spikes.Length);
        foreach (var spike in spikes)
        {
            // Every spike is spawned on the network and parented to the spawner.
            Assert.True(spike.IsSpawned && spike.transform.parent == spawner.transform);
            var p = spike.transform.position;
            // Works out the surface from position: y near 0 is the floor, y near 9 the ceiling,
            // |x| near 5 a side wall, otherwise an end wall; the expected up vector points back
            // into the room.
            var surface = p.y < 0.01f ? Vector3.up : p.y > 8.99f ? new Vector3(0, -1, 0)
                : Math.Abs(p.x) > 4.99f ? new Vector3(-Math.Sign(p.x), 0, 0) : new Vector3(0, 0, -Math.Sign(p.z));
            Assert.True(Vector3.Distance(spike.transform.up, surface) < 1e-3f, $"{p} faces {spike.transform.up}");
        }
        // The floor's renderer must end up with the 4096 bit of its rendering layer mask set.
        Assert.Equal(4096u, floor.renderingLayerMask & 4096u);

        // Destroying the spawner also destroys its spikes and removes them from the spawned-object
        // table.
        UnityEngine.Object.Destroy(spawner);
        Assert.All(spikes, s => Assert.True(s == null));
        Assert.DoesNotContain(NetworkManager.Singleton.SpawnManager.SpawnedObjects.Values, o => spikes.Contains(o));
    }

    [Fact]
    public void SpawnerRaysThatMissTheRoomSpawnNoSpike()
    {
        Host();
        // A floor alone leaves every ray that goes up or sideways with nothing to hit.
        Room(0, -0.5f, 0, 100, 1, 100);
        var spikes = Spawner(20).nObjects;
        // Some rays hit and some miss, so the count falls strictly between none and all 20.
        Assert.InRange(spikes.Count, 1, 19);
        Assert.All(spikes, s => Assert.True(Math.Abs(s.transform.position.y) < 0.01f && s.transform.up == Vector3.up));
    }
}
