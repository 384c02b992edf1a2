/*
 * Builds a hosted round and the game's grab and use steps in ItemWorld, then exercises six items
 * through them: Medallion, fog reducer, glass of water, health emitter, plushie and stim. Each
 * item is spawned by a factory helper that wires its audio sources, animators, particles and
 * clips. It is then grabbed with Grab, toggled with Use or ItemActivate, and advanced with
 * Engine.Run or Engine.Frames. Results are read from HUD status text, control tips and filters,
 * from player health and state, and from one-shots and triggers recorded on audio sources and
 * animators.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using SelroRia.Features;
using SelroRia.Items;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace SelroRia.Tests;

/// <summary>The shared round of the item tests: a hosted round under way, and the game's grab and use.</summary>
public abstract class ItemWorld : World
{
    /// <summary>
    /// Clips carry names so that tests can tell which clip was played.
    /// </summary>
    protected static AudioClip Clip(string name) => new() { name = name };
    protected static HUDManager Hud => HUDManager.Instance;

    /// <summary>A hosted round under way: the local player has a body, the ship screen its radar.</summary>
    protected void Round()
    {
        Host();
        // The body animator and chest transform give item code a place to set animation bools and
        // parent objects, and Effect counts the chest's children. One frame then lets everything
        // spawned run before the test acts.
        Player.playerBodyAnimator = Add<Animator>(Player);
        Player.bodyParts = [new GameObject("Chest").transform];
        StartOfRound.Instance.mapScreen = Make<ManualCameraRenderer>();
        Engine.Frames(1);
    }

    /// <summary>The game's grab: the player takes the item (GrabItem), then holds it out (EquipItem).</summary>
    protected T Grab<T>(T item, PlayerControllerB player = null) where T : GrabbableObject
    {
        player ??= Player;
        (item.playerHeldBy, item.isHeld, player.currentlyHeldObjectServer, player.isHoldingObject) = (player, true, item, true);
        item.GrabItem();
        item.EquipItem();
        return item;
    }

    /// <summary>The use button on a toggled item: the game flips isBeingUsed and passes it on.</summary>
    protected static void Use(GrabbableObject item)
    {
        // Flipping first means ItemActivate receives the new state, and two calls return the item
        // to where it started.
        item.isBeingUsed = !item.isBeingUsed;
        item.ItemActivate(item.isBeingUsed);
    }
}

public class ItemTests : ItemWorld
{
    // ---- Medallion ----

    static Medallion NewMedallion(float effectMinutes, float messageMinutes) => Spawn<Medallion>(m =>
    {
        Set(m, "CurseIntervalMinutes", effectMinutes);
        Set(m, "CurseMessageIntervalMinutes", messageMinutes);
        Set(m, "CurseAudioSource", Add<AudioSource>(m));
        Set(m, "CurseAnimator", Add<Animator>(m));
        Set(m, "CurseAnimationsA", new List<string> { "A" });
        Set(m, "CurseAnimationsB", new List<string> { "B" });
        Set(m, "CurseAudioClips", new List<AudioClip> { Clip("a") });
        Set(m, "CurseAudioClipsB", new List<AudioClip> { Clip("b") });
        (m.Stage3Event, m.FinalCurseStageEvent) = (new UnityEvent(), new UnityEvent());
    });

    /// <summary>Per stage, the effects that came: stage 0 sound a, 1 sound a and animation A, 2 sound b, animation B and Stage3Event, 3 sound b.</summary>
    static string Effects(Medallion m) => string.Concat(Get<AudioSource>(m, "CurseAudioSource").PlayedOneShots.Select(c => c.name))
        + "/" + string.Concat(Get<Animator>(m, "CurseAnimator").Triggers);

    [Fact]
    public void MedallionCursesItsFirstHolderThroughTheDayUpToTheFinalStage()
    {
        Round();
        // 0.25 minutes is 15 s between effects and 0.3 minutes is 18 s between messages. So 18.1 s
        // after the day starts, one effect and one message have come.
        var m = NewMedallion(0.25f, 0.3f);
        int stage3 = 0, final = 0;
        m.Stage3Event.AddListener(() => stage3++);
        m.FinalCurseStageEvent.AddListener(() => final++);
        // ToList copies the messages before the run. The test can then show that the shown message
        // came from that copy yet has left the live list.
        var messages = Get<List<string>>(m, "CursedMessages").ToList();
        Grab(m);
        Engine.Run(60f);
        Assert.Equal("/", Effects(m)); // the day has not started
        TimeOfDay.Instance.currentDayTimeStarted = true;
        Engine.Run(18.1f);
        Assert.Equal("a/", Effects(m));
        Assert.Contains(Hud.LastStatusEffect, messages);
        Assert.DoesNotContain(Hud.LastStatusEffect, Get<List<string>>(m, "CursedMessages"));
        Engine.Run(480f);
        Assert.Matches("^a+b+/A+B+$", Effects(m));
        // By the Effects key, stage 2 adds both B and b while stage 3 adds only b. One b more than
        // B means exactly one stage-3 effect, matching the single FinalCurseStageEvent.
        Assert.Equal(stage3, Effects(m).Count(c => c == 'B'));
        Assert.Equal(stage3 + 1, Effects(m).Count(c => c == 'b'));
        Assert.Equal(1, final);
        Assert.Contains(Hud.LastStatusEffect, Get<List<string>>(m, "CursedMessagesSpawned"));
        // After the final stage, the holder is left with fear 1 and insanity 50.
        Assert.Equal((1f, 50f), (Player.fearLevel, Player.insanityLevel));
    }

    [Fact]
    public void MedallionStageAdvancesAfterOnlySomeEffects()
    {
        Round();
        var m = NewMedallion(0.05f, 100f); // an effect every 3 s
        Grab(m);
        TimeOfDay.Instance.currentDayTimeStarted = true;
        Engine.Run(480f);
        // Only the sound half of Effects is kept, and ending on b shows the later stages were
        // reached.
        var sounds = Effects(m).Split('/')[0];
        Assert.EndsWith("b", sounds);
        Assert.True(sounds.Length > 4, sounds); // four would mean a stage on every effect
    }

    [Fact]
    public void MedallionCurseStaysWithTheFirstHolderAndRunsOnlyOnTheirMachine()
    {
        Round();
        var m = NewMedallion(0.05f, 0.05f);
        // Player 1 is the first holder and the local player grabs afterwards. So this machine
        // shows no effect and no message.
        Grab(m, NewPlayer(1));
        m.DiscardItem();
        Grab(m);
        TimeOfDay.Instance.currentDayTimeStarted = true;
        Engine.Run(60f);
        Assert.Equal("/", Effects(m));
        Assert.Null(Hud.LastStatusEffect);
    }

    // ---- Fog reducer ----

    static FogReducerItem NewFogReducer() => Spawn<FogReducerItem>(f =>
    {
        (f.RadarDot, f.LocalFog, f.FogReducerAnimator) = (new GameObject("RadarDot"), Make<LocalVolumetricFog>(), Add<Animator>(f));
        (f.ReducerLoopSfx, f.ReducerSfx, f.DeFogParticles) = (Add<AudioSource>(f), Add<AudioSource>(f), Add<ParticleSystem>(f));
        (f.ReducerEnableClip, f.ReducerDisableClip) = (Clip("on"), Clip("off"));
        // The scan node sits under the item so that its header text can be checked after switching
        // on.
        Make<ScanNodeProperties>().transform.SetParent(f.transform);
    });

    /// <summary>
    /// All five outward signs and the last one-shot must agree with on, so a half-finished switch
    /// fails here.
    /// </summary>
    static void AssertRunning(FogReducerItem f, bool on)
    {
        Assert.Equal(on, f.FogReducerAnimator.GetBool("enabled"));
        Assert.Equal(on, f.RadarDot.activeSelf);
        Assert.Equal(on, f.ReducerLoopSfx.isPlaying);
        Assert.Equal(on, f.DeFogParticles.isPlaying);
        Assert.Equal(on, StartOfRound.Instance.mapScreen.radarTargets.Contains(f.transform));
        Assert.Equal(on ? "on" : "off", f.ReducerSfx.PlayedOneShots[^1].name);
    }

    [Fact]
    public void FogReducerClearsTheFogWhileOnAndLetsItBackWhenPocketed()
    {
        Round();
        var f = Grab(NewFogReducer());
        Engine.Frames(1);
        // Grabbing alone leaves the local fog disabled; it is enabled only once the reducer runs.
        Assert.False(f.LocalFog.enabled);
        Use(f);
        AssertRunning(f, true);
        Assert.Equal("Clear skies", f.GetComponentInChildren<ScanNodeProperties>().headerText);
        Engine.Run(5f);
        var size = f.LocalFog.parameters.size;
        Assert.True(f.LocalFog.enabled);
        Assert.InRange(size.x, 55f, 60f); // 90 * (1 - 0.996^250)
        // The fog stays a cube: y and z follow x.
        Assert.Equal((size.x, size.x), (size.y, size.z));
        f.PocketItem();
        AssertRunning(f, false);
        Engine.Run(5f);
        Assert.True(f.LocalFog.enabled);
        // Five seconds after pocketing, the fog has shrunk but is still on. After ten it is below
        // 0.5 and disabled.
        Assert.InRange(f.LocalFog.parameters.size.x, 0.5f, 30f);
        Engine.Run(5f);
        Assert.False(f.LocalFog.enabled);
        Assert.True(f.LocalFog.parameters.size.x < 0.5f);
    }

    [Fact]
    public void FogReducerLeavesTheRadarWhenSwitchedOffSoItIsListedOnce()
    {
        Round();
        var f = Grab(NewFogReducer());
        Use(f);
        Use(f);
        // Switching off removes the transform from radarTargets, so switching on again lists it
        // once rather than twice.
        Assert.Empty(StartOfRound.Instance.mapScreen.radarTargets);
        Use(f);
        Assert.Single(StartOfRound.Instance.mapScreen.radarTargets);
    }

    // ---- Glass of water ----

    GlassOfWaterItem NewGlass(string kind = "", bool sane = true) => Spawn<GlassOfWaterItem>(g =>
    {
        (g.AudioSource, g.DrinkingAudioSource, g.LowerWater, g.RaiseWater, g.VomitSound) = (Add<AudioSource>(g), Add<AudioSource>(g), Clip("lower"), Clip("raise"), Clip("vomit"));
        (g.SteamIds, g.PlayersBleeding, g.PlayersBloodSequence) = ([], [], []);
        (g.BleedingClips, g.BoilingClips, g.VomitPrefab, g.ClownVomit) = ([Clip("bleed")], [Clip("boil")], new GameObject("Vomit"), new GameObject("ClownVomit"));
        var refill = Make<GrabbableObject>("Refill");
        // The refill needs a NetworkObject because the glass spawns it from itemProperties. The
        // blood test later finds it among spawned objects.
        Add<Unity.Netcode.NetworkObject>(refill);
        g.itemProperties = new Item { spawnPrefab = refill.gameObject };
        // Each comma-separated name in kind is a public bool field set to true by reflection.
        // GetField returns null for an unknown name, so a misspelled flag throws here.
        foreach (var flag in kind.Split(',', StringSplitOptions.RemoveEmptyEntries)) g.GetType().GetField(flag).SetValue(g, true);
        g.MakesSane = sane;
    });

    [Fact]
    public void PlainWaterHealsTheDrinkerOverTimeAndSteadiesThem()
    {
        Round();
        (Player.health, Player.insanityLevel) = (90, 10f);
        var g = Grab(NewGlass());
        g.ItemActivate(true, true);
        Assert.True(Player.activatingItem && Player.playerBodyAnimator.GetBool("useTZPItem"));
        Engine.Run(7f); // raised at 0.8 s, then a sip every 2 s
        // Sips at 2.8, 4.8 and 6.8 s fall inside the 7 s run, and 90 to 93 matches one health a
        // sip.
        Assert.Equal(93, Player.health);
        Assert.Equal(6.9f, Player.insanityLevel, 1);
        Assert.True(g.DrinkingAudioSource.isPlaying);
        g.ItemActivate(false, false);
        Assert.False(Player.activatingItem || Player.playerBodyAnimator.GetBool("useTZPItem"));
        Assert.Equal("lower", g.AudioSource.PlayedOneShots[^1].name);
        // Once lowered, the glass gives no more sips: health stays at 93 and the drinking sound
        // stops.
        Engine.Run(3f);
        Assert.Equal(93, Player.health);
        Assert.False(g.DrinkingAudioSource.isPlaying);
    }

    /// <summary>What a drinker got from one sip: the first flag in the code's order decides.</summary>
    string Effect()
    {
        // Each theory case sets health to 92, so a value above or below it reads as healed or
        // hurt.
        int vomits = Player.bodyParts[0].childCount;
        return Player.health < 92 && Hud.LastStatusEffect == "INTERNAL BLEEDING DETECTED!!!" ? "bleeds"
            : Hud.LastStatusEffect == "Thick liquid in air filter!" ? "blood"
            : Hud.flashFilter == 1f ? "flash"
            : Hud.LastStatusEffect?.Contains("PLASTIC") == true ? "clown"
            : vomits > 0 ? "vomit"
            : Player.health > 92 ? "heals" : Player.health < 92 ? "hurts" : "nothing";
    }

    /// <summary>
    /// Each row sets several flags, and the expected effect is that of the flag that comes first:
    /// IsGlass before IsBlood, then IsMilk, then IsMilkshake, then IsClown. A plain glass with sane
    /// false hurts, while BoogerId "0" turns it to healing.
    /// </summary>
    [Theory]
    [InlineData("IsGlass,IsBlood,IsMilk", true, "bleeds")]
    [InlineData("IsBlood,IsMilk,IsMilkshake", true, "blood")]
    [InlineData("IsMilk,IsMilkshake,IsClown", false, "flash")]
    [InlineData("IsMilkshake,IsClown", true, "vomit")]
    [InlineData("IsClown", true, "clown")]
    [InlineData("", false, "hurts")] // the unsteadying glass hurts above 90
    [InlineData("", false, "heals", "0")] // and tops up 8 a sip for its listed id
    public void GlassKindDecidesTheDrinkersEffectInTheCodesOrder(string kind, bool sane, string effect, string boogerId = null)
    {
        Round();
        var g = Grab(NewGlass(kind, sane));
        g.BoogerId = boogerId;
        Player.health = 92;
        g.ItemActivate(true, true);
        // 2.9 s covers raising at 0.8 s and one sip at 2.8 s. The 4.5 s after lowering leaves room
        // for effects that come later.
        Engine.Run(2.9f);
        g.ItemActivate(false, false);
        Engine.Run(4.5f);
        Assert.Equal(effect, Effect());
    }

    [Fact]
    public void BloodGlassRunsItsSequenceUntilTheDrinkerDiesAndTheGlassComesBack()
    {
        Round();
        var g = Grab(NewGlass("IsBlood"));
        g.ItemActivate(true, true);
        Engine.Run(2.9f);
        g.ItemActivate(false, false);
        Engine.Run(80f); // three warnings, 20 s apart
        Assert.Equal(("Blood", 100), (Hud.LastStatusEffect, Player.health));
        Engine.Run(7.5f); // eight hits of 3
        // 100 - 8 × 3 = 76.
        Assert.Equal(("The glass must be refilled", 76), (Hud.LastStatusEffect, Player.health));
        Engine.Run(10f); // ten hits of 5, then death
        Assert.True(Player.isPlayerDead);
        Assert.Equal(0f, Hud.cadaverFilter);
        // Single picks the one spawned grabbable that is not the glass and throws if there are
        // none or several. The refill is expected one unit above the origin.
        var refill = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().Single(o => o.IsSpawned && o is not GlassOfWaterItem);
        Assert.Equal(Vector3.up, refill.transform.position);
        Assert.Empty(g.PlayersBloodSequence);
    }

    [Fact]
    public void AnotherDrinkersBloodSequenceEndsAtTheirDeathHereToo()
    {
        Round();
        var other = NewPlayer(1);
        other.playerBodyAnimator = Add<Animator>(other);
        var g = Grab(NewGlass("IsBlood"), other);
        g.ItemActivate(true, true);
        Engine.Run(2.9f);
        g.ItemActivate(false, false);
        Engine.Run(80f);
        // Lowering the other drinker's health to 5 makes the sequence's damage kill them within 30
        // s. The glass on this machine must still clear them from its list.
        other.health = 5;
        Engine.Run(30f);
        Assert.True(other.isPlayerDead);
        Assert.Empty(g.PlayersBloodSequence);
    }

    [Fact]
    public void BloodSequenceStopsOnceTheShipIsBackInOrbit()
    {
        Round();
        var g = Grab(NewGlass("IsBlood"));
        g.ItemActivate(true, true);
        Engine.Run(2.9f);
        g.ItemActivate(false, false);
        // Once in orbit, the sequence ends without damage. The status stays at its first warning
        // and the list is emptied.
        StartOfRound.Instance.inShipPhase = true;
        Engine.Run(100f);
        Assert.Equal((false, 100), (Player.isPlayerDead, Player.health));
        Assert.Equal("Unusual liquid in organs detected!", Hud.LastStatusEffect);
        Assert.Empty(g.PlayersBloodSequence);
    }

    [Theory]
    [InlineData(2f, true)]
    [InlineData(1.5f, false)]
    public void ListedSteamIdDiesIfStillDrinking1_8SecondsAfterRaising(float held, bool dies)
    {
        Round();
        Player.playerSteamId = 76561198000000001;
        var g = Grab(NewGlass());
        g.SteamIds.Add("76561198000000001");
        g.ItemActivate(true, true);
        // A hold of 2 s passes the 1.8 s mark and kills with Crushing. Lowering at 1.5 s comes
        // before it, so the cause stays Unknown.
        Engine.Run(held);
        g.ItemActivate(false, false);
        Engine.Run(1f);
        Assert.Equal(dies, Player.isPlayerDead);
        Assert.Equal(dies ? CauseOfDeath.Crushing : CauseOfDeath.Unknown, Player.causeOfDeath);
    }

    // ---- Health emitter ----

    static HealthEmitterItem NewEmitter(float fuel = 30f, bool diy = false) => Spawn<HealthEmitterItem>(e =>
    {
        (e.EmitterLoopSfx, e.EmitterSfx, e.EmitterParticles, e.EmitterAnimator) = (Add<AudioSource>(e), Add<AudioSource>(e), Add<ParticleSystem>(e), Add<Animator>(e));
        (e.EmitterEnabledClip, e.EmitterDisabledClip, e.SporeEmitterFuel, e.IsDiy) = (Clip("on"), Clip("off"), fuel, diy);
    });

    /// <summary>
    /// All four signs must agree, so Running is false as soon as any one of them is off.
    /// </summary>
    static bool Running(HealthEmitterItem e) => e.SporeEmitterEnabled && e.EmitterLoopSfx.isPlaying && e.EmitterParticles.isPlaying && e.EmitterAnimator.GetBool("enabled");

    [Fact]
    public void HealthEmitterHealsTheNearbyPlayerUntilItsFuelRunsOut()
    {
        Round();
        Player.health = 50;
        var e = Grab(NewEmitter(fuel: 5f));
        Use(e);
        Assert.True(Running(e));
        Engine.Run(3.2f); // a pulse of 5 about every 1.04 s
        // 50 + 3 × 5 = 65.
        Assert.Equal(65, Player.health);
        Assert.Equal("Regenerative spores detected!\nBreathe slowly!", Hud.LastStatusEffect);
        Engine.Run(2f);
        // The 5 units of fuel run out within the next 2 s, which switches every sign off and ends
        // on the off clip.
        Assert.True(e.RunOutOfFuel);
        Assert.False(e.SporeEmitterEnabled || e.EmitterLoopSfx.isPlaying || e.EmitterParticles.isPlaying || e.EmitterAnimator.GetBool("enabled"));
        Assert.Equal("off", e.EmitterSfx.PlayedOneShots[^1].name);
        Engine.Run(3f);
        Use(e);
        Use(e);
        // 70 means one more pulse landed before the fuel ran out. The two uses afterwards do not
        // start the emitter again.
        Assert.Equal(70, Player.health);
        Assert.False(e.SporeEmitterEnabled);
    }

    [Theory]
    [InlineData(3.5f, 15, 15, true)] // out of reach
    [InlineData(0f, 15, 20, true)] // injury heals only from 20 before the pulse
    [InlineData(0f, 20, 25, false)]
    [InlineData(0f, 98, 100, false)] // capped
    public void HealthEmitterPulseRules(float distance, int health, int healed, bool critical)
    {
        // Each case starts critically injured, and 1.1 s leaves time for one pulse.
        Round();
        (Player.health, Player.criticallyInjured) = (health, true);
        var e = Grab(NewEmitter());
        e.transform.position = new Vector3(distance, 0f, 0f);
        Use(e);
        Engine.Run(1.1f);
        Assert.Equal((healed, critical), (Player.health, Player.criticallyInjured));
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)] // a used DIY emitter switches off but never on again
    public void DiyEmitterIsSingleUse(bool diy, bool onAgain)
    {
        Round();
        var e = Grab(NewEmitter(diy: diy));
        // Three uses are on, off and on again. A normal emitter ends up running and a DIY one
        // stays off, and pocketing switches either off.
        Use(e);
        Use(e);
        Use(e);
        Assert.Equal(onAgain, Running(e));
        e.PocketItem();
        Assert.False(Running(e));
    }

    // ---- Plushie ----

    static PlushieItem NewPlushie(float minLoudness = 0.6f) => Spawn<PlushieItem>(p =>
    {
        (p.noiseAudio, p.noiseAudioFar, p.triggerAnimator) = (Add<AudioSource>(p), Add<AudioSource>(p), Add<Animator>(p));
        (p.noiseSFX, p.noiseSFXFar) = ([Clip("squeak0"), Clip("squeak1"), Clip("squeak2")], [Clip("far0"), Clip("far1"), Clip("far2")]);
        (p.noiseRange, p.minLoudness, p.maxLoudness, p.minPitch, p.maxPitch) = (20f, minLoudness, 1f, 0.9f, 1.1f);
        (p.Personalities, p.IdleAnimationStrings) = (["shy", "bold", "grumpy"], ["wave", "spin"]);
    });

    [Fact]
    public void PlushieSqueaksWhenUsedAndIdlesWhenLeftAlone()
    {
        Round();
        var p = NewPlushie();
        // The personality is picked on spawn as an index into the three Personalities.
        Assert.InRange(p.triggerAnimator.GetInteger("personality"), 0, 2);
        Assert.True(p.triggerAnimator.Parameters.ContainsKey("personality"));
        Engine.Run(12.1f);
        // Left alone for 12.1 s, the plushie fires exactly one idle trigger from
        // IdleAnimationStrings.
        Assert.Contains(p.triggerAnimator.Triggers.Single(), p.IdleAnimationStrings);
        Grab(p);
        Player.timeSinceMakingLoudNoise = 5f;
        Use(p);
        var squeak = p.noiseAudio.PlayedOneShots.Single();
        Assert.Contains(squeak, p.noiseSFX);
        // Swapping squeak for far in the name checks that the far clip has the same index as the
        // near one.
        Assert.Equal(squeak.name.Replace("squeak", "far"), p.noiseAudioFar.PlayedOneShots.Single().name);
        Assert.InRange(p.noiseAudio.pitch, 0.9f, 1.1f);
        Assert.Equal(squeak, WalkieTalkie.Transmitted[^1]);
        var noise = RoundManager.Instance.Noises.Single();
        Assert.Equal((p.transform.position, 20f), (noise.position, noise.range));
        // The noise is placed at the plushie with range 20, and its loudness stays at most 0.99
        // although maxLoudness is 1.
        Assert.InRange(noise.loudness, 0.6f, 0.99f);
        Assert.Equal("playAnim", p.triggerAnimator.Triggers[^1]);
        // A loud enough squeak resets the holder's timeSinceMakingLoudNoise to 0.
        Assert.Equal(0f, Player.timeSinceMakingLoudNoise);
        Engine.Run(13f);
        // In hand, held stays true, and 13 s add no trigger beyond the idle one and playAnim.
        Assert.True(p.triggerAnimator.GetBool("held"));
        Assert.Equal(2, p.triggerAnimator.Triggers.Count); // no idling in hand
    }

    [Theory]
    [InlineData(0.6f, 0f)]
    [InlineData(0.5f, 5f)] // quieter plushies are no loud noise for the holder
    public void PlushieSqueaksVaryWithinTheirRangeAndOnlyLoudOnesCountForTheHolder(float minLoudness, float sinceLoud)
    {
        Round();
        var p = Grab(NewPlushie(minLoudness));
        Engine.Frames(1);
        Player.timeSinceMakingLoudNoise = 5f;
        for (int i = 0; i < 20; i++) Use(p);
        var loudness = RoundManager.Instance.Noises.Select(n => n.loudness).ToList();
        // Twenty squeaks must give more than five distinct loudness values and use all three
        // clips. With minLoudness 0.5 the holder's timer stays at 5.
        Assert.All(loudness, l => Assert.InRange(l, minLoudness - 0.001f, 0.99f));
        Assert.True(loudness.Distinct().Count() > 5);
        Assert.Equal(3, p.noiseAudio.PlayedOneShots.Distinct().Count());
        Assert.Equal(sinceLoud, Player.timeSinceMakingLoudNoise);
    }

    // ---- Stim ----

    static StimItem NewStim(bool health) => Spawn<StimItem>(s => (s.StimSfx, s.StimClip, s.HealthStim) = (Add<AudioSource>(s), Clip("stim"), health));

    [Fact]
    public void HealthStimHealsUpToItsCapOncePerUseUntilNoneLeft()
    {
        Round();
        (Player.health, Player.criticallyInjured) = (10, true);
        var s = Grab(NewStim(true));
        Engine.Frames(1);
        // The third control tip shows the remaining uses, 2 after the first frame.
        Assert.Equal("2 uses left", Hud.ControlTips[2]);
        Use(s);
        // Health rises from 10 to 85, the critical injury is cleared and the flash filter is set
        // to 0.5.
        Assert.Equal((85, false, 0.5f), (Player.health, Player.criticallyInjured, Hud.flashFilter));
        Assert.Equal("1 uses left", Hud.ControlTips[2]);
        Use(s);
        // The second use stops at 125 rather than adding another 75 to 85.
        Assert.Equal(125, Player.health);
        Assert.Equal("No uses left", Hud.ControlTips[2]);
        Player.health = 90;
        // With no uses left, a use changes nothing and plays no third sound.
        Use(s);
        Assert.Equal(90, Player.health);
        Assert.Equal(2, s.StimSfx.PlayedOneShots.Count);
        Assert.Equal((0, 0), (s.Uses, s.UsesSync));
    }

    [Fact]
    public void SpeedStimRushesTheHolderThenEasesOff()
    {
        Round();
        var s = Grab(NewStim(false));
        Engine.Frames(1);
        Use(s);
        // The speed stim sets drunkenness inertia 18, drunkenness speed 8, sprint meter 2 and the
        // increasing flag. After 0.32 s the speed has eased to 0.4, and one use remains.
        Assert.Equal((18f, 8f, 2f, true), (Player.drunknessInertia, Player.drunknessSpeed, Player.sprintMeter, Player.increasingDrunknessThisFrame));
        Engine.Run(0.32f);
        Assert.Equal(0.4f, Player.drunknessSpeed);
        Assert.Equal("1 uses left", Hud.ControlTips[2]);
    }
}
