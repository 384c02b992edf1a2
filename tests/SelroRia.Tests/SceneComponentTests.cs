/*
 * Exercises the smaller scene components one at a time: each test builds a component through the
 * World helpers, drives it by calling its methods or sending trigger messages, advances engine
 * time with Engine.Run or Engine.Frame, and checks renderers, lights, audio sources or round
 * state. The static helpers at the top (Line, Event, Enter, Mats, Vanish, Alpha) are also imported
 * by the other test classes. Some tests call Host first so that the round, network and HUD
 * singletons they read exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using SelroRia.Features;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace SelroRia.Tests;

public class SceneComponentTests : World
{
    /// <summary>
    /// Both keys get the slope to − from as their in and out tangents, so the curve is a straight
    /// line from (0, from) to (1, to). For example, Line() rises from 0 to 1, and Line(1, 1) stays
    /// flat at 1.
    /// </summary>
    internal static AnimationCurve Line(float from = 0f, float to = 1f)
        => new(new Keyframe(0f, from, to - from, to - from), new Keyframe(1f, to, to - from, to - from));

    /// <summary>
    /// Wraps an action in a UnityEvent so a component's event field can be counted or observed by
    /// the test.
    /// </summary>
    internal static UnityEvent Event(Action call)
    {
        var e = new UnityEvent();
        e.AddListener(call);
        return e;
    }

    /// <summary>The engine's trigger message from a collider carrying the tag (a player's, by default).</summary>
    internal static Collider Enter(Component target, Collider other = null, string message = "OnTriggerEnter")
    {
        // With no collider given, a new one named "Player" stands in for a player.
        other ??= Make<BoxCollider>("Player");
        // Copies the object's name into the tag only while the tag is still the default, so a
        // collider made with the name of the wanted tag, such as "Enemy", arrives tagged with it.
        if (other.tag == "Untagged") other.tag = other.name;
        Call(target, message, other);
        // Returned so the caller can send a later enter or exit from the same collider.
        return other;
    }

    /// <summary>
    /// Fresh materials fill every slot; count must exceed the highest slot a component writes,
    /// which is 1 for flowers and vanish effects and 3 for paintings.
    /// </summary>
    internal static Material[] Mats(Renderer renderer, int count)
        => renderer.materials = Enumerable.Range(0, count).Select(_ => new Material()).ToArray();

    /// <summary>
    /// Defaults are a 2 to 12 distance range, alpha from 0 to 1, a one-second manual fade and auto
    /// vanish measured from the effect's own transform, with two material slots. wire runs after
    /// the defaults so a caller can override any of them.
    /// </summary>
    internal static VanishEffect Vanish(Action<VanishEffect> wire = null) => Build<VanishEffect>(v =>
    {
        v.MinDistance = 2; v.MaxDistance = 12; v.MinAlpha = 0; v.MaxAlpha = 1; v.ManualVanishTime = 1;
        v.AutoVanish = true; v.CheckSourceTransform = v.transform;
        Mats(v.MeshRenderer = Add<MeshRenderer>(v), 2);
        wire?.Invoke(v);
    });

    /// <summary>
    /// Reads the alpha cutoff the effect writes; a slot it has never touched has no such property.
    /// </summary>
    internal static float Alpha(VanishEffect v, int slot = 0) => v.MeshRenderer.materials[slot].GetFloat("_AlphaCutoff");

    [Fact]
    public void BurningSwapsCornToTheBurntMaterialAndSparesCornMarkedNotToBurn()
    {
        var burnt = new Material();
        // The first two ears may burn (i < 2) and the third is marked not to.
        var corn = Enumerable.Range(0, 3).Select(i => Build<BurntCorn>(c =>
        {
            c.NewCornMat = burnt; c.burn = i < 2;
            (c.CornRenderer = Add<MeshRenderer>(c)).material = new Material();
        })).ToArray();
        // Compares by reference, so only the exact burnt material counts.
        bool[] Burnt() => corn.Select(c => c.CornRenderer.material == burnt).ToArray();

        // BurnCorn affects only the ear it is called on.
        corn[1].BurnCorn();
        Assert.Equal([false, true, false], Burnt());
        // Called on the unburnable ear, yet it still burns every burnable one and leaves itself as
        // it was.
        corn[2].BurnAllCorn();
        Assert.Equal([true, true, false], Burnt());
    }

    [Fact]
    public void SeatingSwitchesTheSeatTriggersForTheSeatedPlayerAndForTheOthers()
    {
        var seat = Build<ClientSeatedCheck>(s =>
        {
            s.TriggerA = Make<InteractTrigger>(); s.TriggerB = Make<InteractTrigger>();
            s.TriggerC = Make<InteractTrigger>(); s.TriggerD = Make<InteractTrigger>();
        });
        bool[] State() => [seat.TriggerA.interactable, seat.TriggerB.interactable, seat.TriggerC.interactable, seat.TriggerD.interactable];

        // Starting from all four off makes each later state show which triggers that call
        // switches; every expected array depends on the calls before it.
        seat.SetUnSeated();
        Assert.Equal([false, false, false, false], State());
        seat.SetSeatedOtherClients();
        Assert.Equal([true, false, true, false], State());
        seat.SetSeated();
        Assert.Equal([true, true, true, true], State());
        seat.SetUnSeatedOtherClients();
        Assert.Equal([false, true, false, true], State());
    }

    [Fact]
    public void FlyingPlayerEnteringFiresTheExplodeEventAndWalkingOneDoesNot()
    {
        var player = NewPlayer(0);
        var exploded = new List<PlayerControllerB>();
        // The event hands over the player who triggered it, so the list records who exploded.
        var check = Build<FlyingCheck>(f => { f.PlayerExplodeEvent = new InteractEvent(); f.PlayerExplodeEvent.AddListener(exploded.Add); });
        var body = Add<BoxCollider>(player);
        body.tag = "Player";

        // Without jetpack controls the same player collider fires nothing.
        check.OnTriggerEnter(body);
        Assert.Empty(exploded);
        player.jetpackControls = true;
        check.OnTriggerEnter(body);
        Assert.Equal([player], exploded);
    }

    GlowFlower Flower(Action<GlowFlower> wire = null) => Build<GlowFlower>(f =>
    {
        // A one-second glow on a straight curve, written to material slot 1.
        f.Duration = 1; f.AnimationCurve = Line(); f.materialEntry = 1;
        Mats(f.Renderer = Add<MeshRenderer>(f), 2);
        f.ParticleSystem = Add<ParticleSystem>(f);
        wire?.Invoke(f);
    });

    /// <summary>
    /// The red channel of slot 1's emissive colour serves as the glow level.
    /// </summary>
    static float Glow(GlowFlower f) => f.Renderer.materials[1].GetColor("_EmissiveColor").r;

    [Fact]
    public void TouchedFlowerRampsItsGlowAlongTheCurveThenCoolsDown()
    {
        var flower = Flower();
        var player = Enter(flower);
        Assert.True(flower.ParticleSystem.isPlaying);
        // Just under halfway through the duration the red channel is expected near 3, and it
        // reaches 6 at the end of the curve.
        Engine.Run(0.48f);
        Assert.Equal(3f, Glow(flower), 1);
        Engine.Run(0.6f);
        Assert.Equal(6f, Glow(flower), 3);

        // Clearing the colour makes any later glow visible as a nonzero value.
        flower.Renderer.materials[1].SetColor("_EmissiveColor", default);
        // A second touch by the same player does not relight the flower, while a direct Glow call
        // does.
        Enter(flower, player);
        Engine.Run(0.1f);
        Assert.Equal(0f, Glow(flower));
        flower.Glow();
        Engine.Run(0.1f);
        Assert.True(Glow(flower) > 0f);
    }

    [Theory]
    [InlineData("Enemy", false, false, false)]
    [InlineData("Enemy", true, false, true)]
    [InlineData("Player", false, true, false)]
    public void FlowerGlowsForEnemiesOnlyWhereEnabledAndNeverOnTouchWhenManual(string tag, bool enemies, bool manual, bool glows)
    {
        var flower = Flower(f => { f.CanEnemiesTrigger = enemies; f.UseManualTrigger = manual; });
        // The collider is named after the tag, so Enter gives it that tag.
        Enter(flower, Make<BoxCollider>(tag));
        Engine.Run(0.5f);
        Assert.Equal(glows, Glow(flower) > 0f);
    }

    [Fact]
    public void FadeAudioFadesEveryTaggedSourceOverASecondAsItsFlagSays()
    {
        // The test never assigns AudioSource, so each manager has to pick up the source added to
        // its own object.
        var managers = Enumerable.Range(0, 3).Select(_ => Build<MassAudioManager>(m => Add<AudioSource>(m))).ToArray();
        // Called on one manager only, yet all three fade, reaching about 0.5 halfway through the
        // second.
        managers[0].FadeAudio(false);
        Engine.Run(0.5f);
        Assert.All(managers, m => Assert.Equal(0.5f, m.AudioSource.volume, 1));
        Engine.Run(0.6f);
        Assert.All(managers, m => Assert.Equal(0f, m.AudioSource.volume));

        // A call from a different manager brings every volume back to 1.
        managers[2].FadeAudio(true);
        Engine.Run(1.1f);
        Assert.All(managers, m => Assert.Equal(1f, m.AudioSource.volume));
    }

    [Fact]
    public void PaintingSetterHandsOutTexturesInTurnOnceTheDungeonHasGenerated()
    {
        Host();
        List<Texture2D> textures = [new(), new(), new()];
        // The setter carries no textures or renderer of its own; it only hands textures to the
        // paintings.
        Build<PaintingTextureSwitcher>(s => s.PaintingSetter = true);
        var paintings = Enumerable.Range(0, 5).Select(_ => Build<PaintingTextureSwitcher>(s =>
        {
            s.Textures = textures;
            Mats(s.Renderer = Add<MeshRenderer>(s), 4);
        })).ToArray();
        Texture[] Shown() => paintings.Select(p => p.Renderer.materials[3].GetTexture("_BaseColorMap")).ToArray();

        // Ten seconds without a finished dungeon leave every painting blank.
        Engine.Run(10);
        Assert.All(Shown(), Assert.Null);
        RoundManager.Instance.dungeonCompletedGenerating = true;
        // After generation completes, nothing is shown at 5.9 s and all five are filled by 6.1 s.
        Engine.Run(5.9f);
        Assert.All(Shown(), Assert.Null);
        Engine.Run(0.2f);
        // Textures go out in creation order and wrap round the three-item list, so the fourth and
        // fifth paintings get the first two again.
        Assert.Equal([textures[0], textures[1], textures[2], textures[0], textures[1]], Shown());
    }

    [Fact]
    public void FlickerEventFlickersTheLightsAfterItsDelay()
    {
        Host();
        Build<PowerEvents>().FlickerLights();
        // Nothing flickers at once; the flicker comes after a short delay and leaves the power on.
        Assert.Equal(0, RoundManager.Instance.LightFlickers);
        Engine.Run(0.2f);
        Assert.Equal(1, RoundManager.Instance.LightFlickers);
        Assert.True(RoundManager.Instance.PowerOn);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ApparatusEventCutsThePowerForGoodAndWarnsOfRadiationWhereSet(bool warn)
    {
        Host();
        Build<PowerEvents>(p => p.DisplayRadiationMessage = warn).ApparatusEventEffect();
        Engine.Run(0.2f);
        Assert.False(RoundManager.Instance.PowerOn);
        Assert.True(RoundManager.Instance.powerOffPermanently);
        // The power cut lands within 0.2 s, but the radiation warning only appears between 0.2 s
        // and 0.9 s, and only when the flag is set.
        Assert.False(HUDManager.Instance.RadiationWarningShown);
        Engine.Run(0.7f);
        Assert.Equal(warn, HUDManager.Instance.RadiationWarningShown);
    }

    static RandomAmbiencePlayer Ambience(Action<RandomAmbiencePlayer.AmbiencePlayType> set, params Vector3[] sources)
    {
        // Equal minimum and maximum values remove the randomness: the first sound comes after
        // exactly 1 s and each later one 2 s after the last.
        var type = new RandomAmbiencePlayer.AmbiencePlayType
        {
            AmbienceClips = [new AudioClip(), new AudioClip()],
            InitialSoundDelayMin = 1, InitialSoundDelayMax = 1, SoundCooldownMin = 2, SoundCooldownMax = 2,
            AudioSources = sources.Select(at =>
            {
                var source = Make<AudioSource>();
                // With a 50-unit maximum distance, a source 10 units out is in range and one 100
                // units out is not.
                source.maxDistance = 50;
                source.transform.position = at;
                return source;
            }).ToList(),
        };
        // Runs before the player is built, so the type's flags are in place from the start.
        set?.Invoke(type);
        return Build<RandomAmbiencePlayer>(a => a.AmbienceTypes = [type]);
    }

    static int[] Played(RandomAmbiencePlayer a) => a.AmbienceTypes[0].AudioSources.Select(s => s.PlayedOneShots.Count).ToArray();

    [Fact]
    public void AmbiencePlaysRandomClipsFromSourcesInEarshotUntilSwitchedOff()
    {
        Host();
        var ambience = Ambience(null, new Vector3(10, 0, 0), new Vector3(100, 0, 0));
        // The first sound comes at 1 s and the second at 3 s, so counts are checked at 1.5 s and
        // 3.5 s; the far source never plays.
        Engine.Run(1.5f);
        Assert.Equal([1, 0], Played(ambience));
        Engine.Run(2);
        Assert.Equal([2, 0], Played(ambience));
        // Four seconds switched off add no sounds; after switching back on, one more sound follows
        // within 2 s.
        ambience.SetActive(false);
        Engine.Run(4);
        Assert.Equal([2, 0], Played(ambience));
        ambience.SetActive(true);
        Engine.Run(2);
        Assert.Equal([3, 0], Played(ambience));
        Assert.Subset(ambience.AmbienceTypes[0].AmbienceClips.ToHashSet(), ambience.AmbienceTypes[0].AudioSources[0].PlayedOneShots.ToHashSet());
    }

    [Theory]
    [InlineData(true, false, 0.5f, true)]
    [InlineData(true, false, 0.9f, false)]
    [InlineData(false, true, 0.5f, false)]
    [InlineData(false, true, 0.9f, true)]
    public void AmbienceKeepsToItsDayOrNightWindow(bool disableAtNight, bool onlyAtNight, float dayProgress, bool plays)
    {
        Host();
        // Day time is set as a fraction of the full day; 0.5 counts as day and 0.9 as night in
        // these rows.
        TimeOfDay.Instance.currentDayTime = dayProgress * TimeOfDay.Instance.totalTime;
        var ambience = Ambience(t => { t.DisableAtNight = disableAtNight; t.PlayOnlyAtNight = onlyAtNight; }, Vector3.zero);
        Engine.Run(1.5f);
        Assert.Equal([plays ? 1 : 0], Played(ambience));
    }

    [Fact]
    public void AmbienceMarkedToIgnoreTheSwitchKeepsPlayingWhenSwitchedOff()
    {
        Host();
        var ambience = Ambience(t => t.IgnoreInactive = true, Vector3.zero);
        ambience.SetActive(false);
        Engine.Run(1.5f);
        Assert.Equal([1], Played(ambience));
    }

    [Fact]
    public void LightGlowerFadesEachPickedLightInAndOutAlongTheCurve()
    {
        var lights = Enumerable.Range(0, 3).Select(_ => Make<HDAdditionalLightData>()).ToArray();
        Build<RandomLightGlower>(g =>
        {
            g.Lights = lights.ToList(); g.GlowAmount = 3; g.GlowInterval = 1; g.GlowIntervalDelay = 1;
            g.GlowIntervalDelayRandomiser = 0; g.GlowDuration = 2;
            // The curve rises from 0 to 1 at its midpoint and falls back to 0, so each light's
            // peak dimmer should be 1.
            g.GlowCurve = new(new Keyframe(0, 0), new Keyframe(0.5f, 1), new Keyframe(1, 0));
        });
        // Every light starts dark, with no fade distance.
        Assert.All(lights, l => Assert.Equal((0f, 0f), (l.lightDimmer, l.fadeDistance)));

        Engine.Run(2.5f);
        // At 2.5 s exactly one light carries the 15-unit fade distance, and its volumetric dimmer
        // follows its light dimmer at the fixed ratio.
        var glowing = Assert.Single(lights, l => l.fadeDistance == 15f);
        Assert.Equal(0.46f * glowing.lightDimmer, glowing.volumetricDimmer, 4);
        var peak = new float[3];
        for (int frame = 0; frame < 200; frame++)
        {
            Engine.Frame();
            // Keeps each light's highest dimmer across frames, since a single sample could miss
            // the top of the curve.
            for (int i = 0; i < 3; i++) peak[i] = Math.Max(peak[i], lights[i].lightDimmer);
        }
        // Each light of the wave glowed once, and all are dark again before the next wave.
        Assert.All(peak, p => Assert.InRange(p, 0.99f, 1.01f));
        // Rounding to three places absorbs whatever small remainder the curve's last frames leave.
        Assert.All(lights, l => Assert.Equal((0f, 0f), (MathF.Round(l.lightDimmer, 3), l.fadeDistance)));
    }

    [Fact]
    public void PillarAttackSpikesEachPillarInTurnAndFiresTheEventOncePerPillar()
    {
        int spikes = 0;
        var pillars = Enumerable.Range(0, 3).Select(_ => Make<Animator>()).ToList();
        var attack = Build<RotatingPillarAttacks>(r => { r.animators = pillars; r.SpikeEvent = Event(() => spikes++); });
        // Invoked by name through Call; only the first pillar is triggered at once.
        Call(attack, "PillarAttack");
        Assert.Equal([1, 0, 0], pillars.Select(a => a.Triggers.Count));
        // Within a second the other two are spiked as well, each exactly once, and the event fires
        // once per pillar.
        Engine.Run(1);
        Assert.All(pillars, a => Assert.Equal(["Spike"], a.Triggers));
        Assert.Equal(3, spikes);
    }

    [Fact]
    public void ShipActionsTakeOffOrPlayTheLeverPullEffects()
    {
        Host();
        var ship = Build<ShipActions>();
        // The first call runs with no StartMatchLever in the scene; it only has to return without
        // throwing.
        ship.PreventShipLeaver();
        var lever = Make<StartMatchLever>();
        // With a lever present, the call plays the lever's pull effects but does not start the
        // ship leaving.
        ship.PreventShipLeaver();
        Assert.True(lever.LeverPullEffectsPlayed);
        Assert.False(StartOfRound.Instance.shipIsLeaving);
        ship.TakeOff();
        Assert.True(StartOfRound.Instance.shipIsLeaving);
    }

    AudioListener Listener(float x)
    {
        Host();
        // The listener is placed on the x axis, so its distance from an effect at the origin is
        // simply x.
        var listener = StartOfRound.Instance.audioListener = Make<AudioListener>();
        listener.transform.position = new Vector3(x, 0, 0);
        return listener;
    }

    [Fact]
    public void VanishFollowsTheListenerWhileAPlayerIsInsideAndFadesWhenAsked()
    {
        var listener = Listener(7);
        var vanish = Vanish();
        Engine.Frames(1);
        // With no player inside, the effect writes no alpha at all, wherever the listener is.
        Assert.False(vanish.MeshRenderer.material.Properties.ContainsKey("_AlphaCutoff"));
        var player = Enter(vanish);
        Engine.Frames(1);
        // Both material slots get the same value, 0.55 at a distance of 7.
        Assert.Equal((0.55f, 0.55f), (MathF.Round(Alpha(vanish), 4), MathF.Round(Alpha(vanish, 1), 4)));
        // Once the player has left, moving the listener no longer changes the alpha.
        Enter(vanish, player, "OnTriggerExit");
        listener.transform.position = Vector3.zero;
        Engine.Frames(1);
        Assert.Equal(0.55f, Alpha(vanish), 4);

        // The manual fade takes ManualVanishTime, one second: about half at 0.48 s and zero after
        // it ends.
        vanish.MakeInvisible();
        Engine.Run(0.48f);
        Assert.Equal(0.5f, Alpha(vanish), 2);
        Engine.Run(0.6f);
        Assert.Equal(0f, Alpha(vanish));
        vanish.MakeVisible();
        Engine.Run(1.1f);
        Assert.Equal(1f, Alpha(vanish));
    }

    [Theory]
    [InlineData(false, false, "OnTriggerEnter", 0.85f)]
    [InlineData(true, false, "OnTriggerEnter", 0.25f)]
    [InlineData(false, true, "OnTriggerEnter", null)]
    [InlineData(false, true, "OnTriggerStay", 0.85f)]
    [InlineData(false, false, "OnTriggerStay", null)]
    public void VanishInvertsWhereSetAndWaitsForTheMessageItIsSetTo(bool inverse, bool onStay, string message, float? alpha)
    {
        Listener(4);
        var vanish = Vanish(v => { v.InverseEffect = inverse; v.UseOnTriggerStay = onStay; });
        // Rows whose configured message does not match the one sent expect no alpha property,
        // shown as null.
        Enter(vanish, null, message);
        Engine.Frames(1);
        // A missing property is mapped to null so that it can be compared with the row's expected
        // value.
        Assert.Equal(alpha, vanish.MeshRenderer.material.Properties.TryGetValue("_AlphaCutoff", out var a) ? MathF.Round((float)a, 4) : null);
    }

    [Fact]
    public void DisabledWeatherContainerRemovesTheActiveObjectsOfItsWeatherOnly()
    {
        Host();
        // The list starts empty and the test never adds to it, so the container must find its
        // weather objects on its own.
        var container = Build<WeatherObjectContainer>(c => { c.WeatherName = "Rainy"; c.WeatherObjects = []; });
        WeatherObject Thing(string weather) => Build<WeatherObject>(w => w.WeatherName = weather);
        var (plain, networked, foggy, stored) = (Thing("Rainy"), Thing("Rainy"), Thing("Foggy"), Thing("Rainy"));
        var networkObject = Add<NetworkObject>(networked);
        networkObject.Spawn();
        // An inactive object of the same weather is meant to survive.
        stored.gameObject.SetActive(false);

        container.gameObject.SetActive(false);
        // Unity's overloaded equality makes destroyed objects compare equal to null.
        Assert.True(plain == null && networked == null);
        // The networked object is despawned as well as destroyed.
        Assert.False(networkObject.IsSpawned);
        // Objects of another weather, and inactive ones, are left in place.
        Assert.True(foggy != null && stored != null);
        Assert.Empty(container.WeatherObjects);
    }
}
