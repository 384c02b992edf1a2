/*
 * Drives the boss and hazard components through a simulated engine clock and checks what they
 * leave behind: animator triggers and bools, one-shot clips, active objects and logged event
 * labels. Each test starts a host, spawns one component with its fields filled by name through
 * Set, advances time with Engine.Run or Engine.Frames, and reads private state back with Get.
 * Event fields are replaced by Counted events that append a label to a shared list, so the order
 * and number of invocations can be compared directly. Random choices are checked by their allowed
 * ranges or by many repeated draws, never by exact values.
 */
using System.Collections.Generic;
using System.Linq;
using SelroRia.Features;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace SelroRia.Tests;

public class BossAndHazardTests : World
{
    /// <summary>
    /// Builds an event whose only listener appends the given label, so a test can read how often
    /// and in what order the component invoked it.
    /// </summary>
    static UnityEvent Counted(List<string> log, string name)
    {
        var e = new UnityEvent();
        e.AddListener(() => log.Add(name));
        return e;
    }

    /// <summary>
    /// Creates n separate components, one per list element, for fields that hold lists of
    /// components.
    /// </summary>
    static List<T> Many<T>(int n) where T : Component => Enumerable.Range(0, n).Select(_ => Make<T>()).ToList();
    static List<AudioClip> Clips(int n) => Enumerable.Range(0, n).Select(_ => new AudioClip()).ToList();

    // ---- Exterminator and its thumpers ----

    Exterminator NewExterminator()
    {
        Host();
        return Spawn<Exterminator>(e =>
        {
            // One animator per field; the tests later read each one's triggers and bools back by
            // the same field name.
            foreach (var f in new[] { "AttackManager", "DoorManager", "MainManager" }) Set(e, f, Make<Animator>(f));
            foreach (var f in new[] { "ExterminatorEye1", "ExterminatorEye2" })
            {
                var eye = Make<MeshRenderer>(f);
                // Two material slots are needed because the eye texture is read from slot 1 of the
                // second eye.
                eye.materials = [new Material(), new Material()];
                Set(e, f, eye);
            }
            Set(e, "EyeOpenTextures", new List<Texture2D> { new(), new() });
            Set(e, "EyeBlink", new List<Texture2D> { new(), new() });
            Set(e, "EyeFinal", new List<Texture2D> { new() });
            Set(e, "EyeOpen", new Texture2D());
            Set(e, "EyePoint", new Texture2D());
            Set(e, "EyesAudio", Make<AudioSource>());
            Set(e, "AwakeClip", new AudioClip());
            // Five attack clips and five attack audio sources, because the attack type read back
            // from AttackType indexes both lists.
            Set(e, "BlinkSounds", Clips(2));
            Set(e, "AttackSounds", Clips(5));
            Set(e, "AttackAudiosources", Many<AudioSource>(5));
            // Each spawner holds a special thumper, switched off until a blink switches it on.
            Set(e, "Spawners", Enumerable.Range(0, 4).Select(_ =>
            {
                // The thumper component sits on the spawner object, so a test can call
                // ThumperKilled on it and see the boss's kill count rise.
                var thumper = Build<SkinnedThumperDeath>();
                thumper.gameObject.SetActive(false);
                return thumper.gameObject;
            }).ToList());
        });
    }

    static Animator Anim(Exterminator e, string name) => Get<Animator>(e, name);
    /// <summary>
    /// Reads the base colour map of the second eye's second material, which is where the eye
    /// sequences put their texture.
    /// </summary>
    static Texture Eye(Exterminator e) => Get<MeshRenderer>(e, "ExterminatorEye2").materials[1].GetTexture("_BaseColorMap");
    static List<GameObject> Spawners(Exterminator e) => Get<List<GameObject>>(e, "Spawners");
    /// <summary>
    /// Half a second of simulated time lets the blink sequence finish before its effects are
    /// checked.
    /// </summary>
    static void Blink(Exterminator e) { e.EyesBlinkSequence(); Engine.Run(0.5f); }
    /// <summary>
    /// 1.6 s is enough for the delayed attack: the first test sees no trigger at 1.4 s and one at
    /// 1.6 s.
    /// </summary>
    static void NextAttack(Exterminator e) { e.HostNextAttack(); Engine.Run(1.6f); }

    [Fact]
    public void ExterminatorAttacksOnItsTimerAndEndsInItsFinalSequence()
    {
        var ext = NewExterminator();
        var eyesAudio = Get<AudioSource>(ext, "EyesAudio");
        ext.EyesOpenSequence();
        Engine.Run(0.5f);
        Assert.Same(Get<Texture2D>(ext, "EyeOpen"), Eye(ext));
        Assert.Contains(Get<AudioClip>(ext, "AwakeClip"), eyesAudio.PlayedOneShots);

        // The attack trigger shows up between 1.4 and 1.6 s after HostNextAttack, not at once.
        ext.HostNextAttack();
        Engine.Run(1.4f);
        Assert.Empty(Anim(ext, "AttackManager").Triggers);
        Engine.Run(0.2f);
        // AttackType chooses both the sound clip and the audio source that plays for the attack
        // that just fired.
        int type = Get<int>(ext, "AttackType");
        Assert.Single(Anim(ext, "AttackManager").Triggers);
        Assert.Contains(Get<List<AudioClip>>(ext, "AttackSounds")[type], eyesAudio.PlayedOneShots);
        Assert.True(Get<List<AudioSource>>(ext, "AttackAudiosources")[type].isPlaying);

        // The first blink switches on the first spawner's thumper and leaves the open-eye texture
        // in place.
        Blink(ext);
        Assert.True(Spawners(ext)[0].activeSelf);
        Assert.Same(Get<Texture2D>(ext, "EyeOpen"), Eye(ext));
        ext.EyesFinalSequence();
        Engine.Run(0.5f);
        Assert.Same(Get<Texture2D>(ext, "EyePoint"), Eye(ext));

        // Thirteen more attacks after the first bring the sequence to Attack12 and set FinalAttack
        // on the main animator, while OpenCage1 stays false because no kill was recorded.
        for (int i = 1; i < 14; i++) NextAttack(ext);
        Assert.Equal("Attack12", Anim(ext, "AttackManager").Triggers.Last());
        Assert.True(Anim(ext, "MainManager").GetBool("FinalAttack"));
        Assert.False(Anim(ext, "DoorManager").GetBool("OpenCage1"));
    }

    [Fact]
    public void SkinnedThumperDeathCountsTowardTheNextSpawn()
    {
        var ext = NewExterminator();
        Blink(ext);
        // A kill is counted at once, but the next spawner is not switched on by the following
        // blink, only by the one after it.
        Spawners(ext)[0].GetComponent<SkinnedThumperDeath>().ThumperKilled();
        Assert.Equal(1, Get<int>(ext, "ThumpersKilled"));
        Blink(ext);
        Assert.False(Spawners(ext)[1].activeSelf);
        Blink(ext);
        Assert.True(Spawners(ext)[1].activeSelf);
    }

    [Fact]
    public void ExterminatorMovesOneStepAtATimeAndNeverRepeatsAnAttack()
    {
        var ext = NewExterminator();
        for (int i = 0; i < 12; i++)
        {
            // Position and attack type are recorded before each attack so the test can check the
            // step size and that the type changes.
            int before = Get<int>(ext, "CurrentPosition"), previous = Get<int>(ext, "AttackType");
            NextAttack(ext);
            int after = Get<int>(ext, "CurrentPosition"), type = Get<int>(ext, "AttackType");
            // Position stays between 0 and 2, and the main animator's trigger names the move: +1
            // gives MoveToLeft, −1 gives MoveToRight, no change gives a plain Attack.
            Assert.InRange(after, 0, 2);
            Assert.Equal((after - before) switch { 1 => "MoveToLeft", -1 => "MoveToRight", _ => "Attack" }, Anim(ext, "MainManager").Triggers.Last());
            Assert.NotEqual(previous, type);
            // Attack trigger numbers combine position and type: position 2 with type 1 gives
            // Attack9. Attack12 appears only in the other tests, after FinalAttack or the fourth
            // kill.
            Assert.Equal("Attack" + (4 * after + type), Anim(ext, "AttackManager").Triggers.Last());
        }
        // Twelve attacks without the eye sequences leave FinalAttack unset.
        Assert.False(Anim(ext, "MainManager").GetBool("FinalAttack"));
    }

    [Fact]
    public void OneThumperLivesAtATimeAndTheFourthKillOpensTheCage()
    {
        var ext = NewExterminator();
        for (int k = 0; k < 4; k++)
        {
            // Spawners of killed thumpers stay active, so the active count grows by one each
            // round, and at most one new spawner comes on per round of blinks.
            Blink(ext);
            Blink(ext);
            Assert.Equal(k + 1, Spawners(ext).Count(s => s.activeSelf));
            Spawners(ext)[k].GetComponent<SkinnedThumperDeath>().ThumperKilled();
            Blink(ext);
        }
        // After the fourth kill the next attack is Attack12, the cage bool is set and the boss
        // stands at position 1.
        NextAttack(ext);
        Assert.Equal("Attack12", Anim(ext, "AttackManager").Triggers.Last());
        Assert.True(Anim(ext, "DoorManager").GetBool("OpenCage1"));
        Assert.Equal(1, Get<int>(ext, "CurrentPosition"));
    }

    // ---- Cadaver monstrosity ----

    CadaverMonstrocity NewCadaver(List<string> log)
    {
        Host();
        var trigger = Make<InteractTrigger>();
        var cadaver = Spawn<CadaverMonstrocity>(m =>
        {
            m.MonstrocityAnimator = Make<Animator>();
            m.StartTrigger = trigger;
            m.TriggerCollider = Add<BoxCollider>(trigger);
            m.MonstrocityAmbienceSfx = Add<AudioSource>(m);
            m.DeathEvent = Counted(log, "death");
        });
        // The encounter is started through the trigger's interact event, the way a player's
        // interaction reaches it, rather than by calling StartEncounter directly.
        trigger.onInteract.AddListener(cadaver.StartEncounter);
        return cadaver;
    }

    [Fact]
    public void CadaverEncounterCostsHealthAttacksAndDiesAtItsHitCount()
    {
        var log = new List<string>();
        var cadaver = NewCadaver(log);
        var triggers = cadaver.MonstrocityAnimator.Triggers;
        // Starting costs the player 5 health, from 100 to 95, fires startevent, makes the trigger
        // non-interactable, disables its collider and starts the ambience.
        cadaver.StartTrigger.onInteract.Invoke(Player);
        Assert.Equal(95, Player.health);
        Assert.Equal("startevent", triggers[0]);
        Assert.False(cadaver.StartTrigger.interactable);
        Assert.False(cadaver.TriggerCollider.enabled);
        Assert.True(cadaver.MonstrocityAmbienceSfx.isPlaying);

        // About twelve seconds of fighting produce both bite and tentacle attacks, and every
        // trigger name must fit the known set and its index range.
        Engine.Run(12.1f);
        Assert.Contains(triggers, t => t.StartsWith("bite"));
        Assert.Contains(triggers, t => t.StartsWith("tentacle"));
        Assert.All(triggers, t => Assert.Matches("^(startevent|bite[0-2]|tentacle[0-2]|flower[0-3])$", t));

        // Waiting 3.1 s after each hit gets past the cooldown shown in the next test, so all ten
        // hits count: ten hurt triggers, then death.
        for (int i = 0; i < 10; i++) { cadaver.HurtMonstrocity(); Engine.Run(3.1f); }
        Assert.Equal(10, triggers.Count(t => t == "hurt"));
        Assert.Equal("death", triggers.Last(t => t is "hurt" or "death"));
        Assert.False(cadaver.MonstrocityAmbienceSfx.isPlaying);
        Assert.Equal(["death"], log);
        // A hit reported after the death adds no trigger and no second death event.
        int count = triggers.Count;
        Engine.Run(30);
        cadaver.HurtMonstrocity(); // a hit reported after the death
        Assert.Equal(count, triggers.Count);
        Assert.Equal(["death"], log);
    }

    [Fact]
    public void CadaverIgnoresHitsDuringItsCooldown()
    {
        var cadaver = NewCadaver([]);
        cadaver.StartEncounter(Player);
        // The second hit lands inside the cooldown and is ignored, so health goes from 10 to 9 and
        // not to 8.
        cadaver.HurtMonstrocity();
        cadaver.HurtMonstrocity();
        Assert.Equal(9, Get<int>(cadaver, "Health"));
        Engine.Run(3.1f);
        cadaver.HurtMonstrocity();
        Assert.Equal(8, Get<int>(cadaver, "Health"));
    }

    /// <summary>
    /// The stage follows the hit count: one hit gives stage 1, two to six give stage 2, and seven
    /// give stage 3, which is where biterspeed first becomes 2.
    /// </summary>
    [Theory]
    [InlineData(1, 1, 0f)]
    [InlineData(2, 2, 0f)]
    [InlineData(6, 2, 0f)]
    [InlineData(7, 3, 2f)]
    public void CadaverStageAndBiterSpeedFollowItsHealth(int hits, int stage, float biterSpeed)
    {
        var cadaver = NewCadaver([]);
        cadaver.StartEncounter(Player);
        for (int i = 0; i < hits; i++) { cadaver.HurtMonstrocity(); Engine.Run(3.1f); }
        Assert.Equal(stage, Get<int>(cadaver, "BattleStage"));
        Assert.Equal(biterSpeed, cadaver.MonstrocityAnimator.GetFloat("biterspeed"));
    }

    // ---- Hyx's anger ----

    HyxAngerManagementIssues NewHyx(List<string> log)
    {
        Host();
        return Spawn<HyxAngerManagementIssues>(h =>
        {
            (h.AngerLevel1, h.AngerLevel2, h.AngerLevel3) = (1, 2, 3);
            (h.HyxAngerOutsideSfx, h.HyxAngerInsideSfx) = (Make<AudioSource>(), Make<AudioSource>());
            // Six clips, one outside and one inside for each of the three stages set by the
            // thresholds 1, 2 and 3.
            var c = Clips(6);
            (h.HyxAngerOutside1, h.HyxAngerOutside2, h.HyxAngerOutside3) = (c[0], c[1], c[2]);
            (h.HyxAngerInside1, h.HyxAngerInside2, h.HyxAngerInside3) = (c[3], c[4], c[5]);
            // Thirteen tentacles: the first stage shows one, the second four, and the third all of
            // them.
            h.Tentacles = Enumerable.Range(0, 13).Select(i => new GameObject("Tentacle" + i)).ToList();
            (h.OutsideTentacles, h.OutsideTentacles2) = (Many<Animator>(1), Many<Animator>(1));
            h.AngerEvent = Counted(log, "anger");
            h.SpawnEvent = Counted(log, "spawn");
        });
    }

    [Fact]
    public void HyxAngerRisesLateInTheDayAndThroughIncreaseAnger()
    {
        var log = new List<string>();
        var hyx = NewHyx(log);
        // The spawn event fires within about five seconds, and early in the day no anger builds
        // and no tentacle shows.
        Engine.Run(5.1f);
        Assert.Equal(["spawn"], log);
        Assert.DoesNotContain(hyx.Tentacles, t => t.activeSelf);

        // At 85% of the day the meter rises on its own, and 13 s is enough to reach the first
        // stage.
        TimeOfDay.Instance.currentDayTime = 0.85f * TimeOfDay.Instance.totalTime;
        Engine.Run(13);
        Assert.Equal(["spawn", "anger"], log);
        Assert.Equal([hyx.Tentacles[0]], hyx.Tentacles.Where(t => t.activeSelf));
        Assert.Equal([hyx.HyxAngerOutside1], hyx.HyxAngerOutsideSfx.PlayedOneShots);
        Assert.Equal([hyx.HyxAngerInside1], hyx.HyxAngerInsideSfx.PlayedOneShots);
        Assert.Equal(["start"], hyx.OutsideTentacles[0].Triggers);

        // A single IncreaseAnger call reaches the second stage at once, showing four tentacles and
        // starting the second outside animator. The third stage follows one frame later, so all
        // three inside clips and three anger events appear.
        hyx.IncreaseAnger(5);
        Assert.Equal(4, hyx.Tentacles.Count(t => t.activeSelf));
        Assert.Equal(["start"], hyx.OutsideTentacles2[0].Triggers);
        Engine.Frames(1);
        Assert.All(hyx.Tentacles, t => Assert.True(t.activeSelf));
        Assert.Equal([hyx.HyxAngerInside1, hyx.HyxAngerInside2, hyx.HyxAngerInside3], hyx.HyxAngerInsideSfx.PlayedOneShots);
        Assert.Equal(3, log.Count(e => e == "anger"));
    }

    /// <summary>
    /// At 50% and at 97% of the day the meter stays at zero for a whole minute. IncreaseAnger then
    /// raises exactly one stage per call whatever its amount: 10 gives state 1, ten idle seconds
    /// change nothing, and 0 gives state 2.
    /// </summary>
    [Theory]
    [InlineData(0.5f)]
    [InlineData(0.97f)]
    public void HyxAngerHoldsOutsideTheLateWindowAndRisesOneStagePerCall(float dayFraction)
    {
        var hyx = NewHyx([]);
        TimeOfDay.Instance.currentDayTime = dayFraction * TimeOfDay.Instance.totalTime;
        Engine.Run(60);
        Assert.Equal(0f, Get<float>(hyx, "HyxAngerMeter"));
        hyx.IncreaseAnger(10);
        Assert.Equal(1, Get<int>(hyx, "HyxAngeredState"));
        Engine.Run(10);
        Assert.Equal(1, Get<int>(hyx, "HyxAngeredState"));
        hyx.IncreaseAnger(0);
        Assert.Equal(2, Get<int>(hyx, "HyxAngeredState"));
    }

    // ---- Elevator snatcher ----

    ElevatorSnatcher NewSnatcher()
    {
        Host();
        return Spawn<ElevatorSnatcher>(s =>
        {
            s.SnatcherAnimator = Make<Animator>();
            s.ElevatorSfx = Add<AudioSource>(s);
            s.ElevatorClip = new AudioClip();
        });
    }

    [Fact]
    public void ElevatorSnatcherStartsThenAttacksUntilStopped()
    {
        var snatcher = NewSnatcher();
        var triggers = snatcher.SnatcherAnimator.Triggers;
        // Starting fires start and plays the elevator clip once, and the first attack comes just
        // after 16 s.
        snatcher.StartSnatcherEncounter();
        Assert.Equal(["start"], triggers);
        Assert.Equal([snatcher.ElevatorClip], snatcher.ElevatorSfx.PlayedOneShots);
        Engine.Run(15.9f);
        Assert.Single(triggers);
        Engine.Run(0.2f);
        Assert.Matches("^attack[1-6]$", triggers[1]);
        // Once StopSnatcher is called, no further attack trigger fires in the next 30 s.
        snatcher.StopSnatcher();
        Engine.Run(30);
        Assert.Equal(2, triggers.Count);
    }

    /// <summary>
    /// Steps single frames until a new trigger appears or 30 s pass, and returns the elapsed
    /// simulated time. A timeout therefore reads as about 30, which falls outside every expected
    /// range.
    /// </summary>
    static double UntilNextTrigger(Animator animator)
    {
        int count = animator.Triggers.Count;
        double start = Engine.Now;
        while (animator.Triggers.Count == count && Engine.Now - start < 30) Engine.Frames(1);
        return Engine.Now - start;
    }

    [Fact]
    public void ElevatorSnatcherWaitsByAttackAndNeverRepeatsOne()
    {
        var snatcher = NewSnatcher();
        var triggers = snatcher.SnatcherAnimator.Triggers;
        snatcher.StartSnatcherEncounter();
        // The first attack waits 16 s, and it is never attack0, since the previous test allows
        // only 1 to 6 for it.
        Assert.InRange(UntilNextTrigger(snatcher.SnatcherAnimator), 15.99, 16.05);
        for (int i = 0; i < 20; i++)
        {
            string last = triggers.Last();
            // The wait after attack0 or attack1 is 5 s and after any other attack 9 s, with a
            // small tolerance for frame rounding.
            double delay = last is "attack0" or "attack1" ? 5 : 9;
            Assert.InRange(UntilNextTrigger(snatcher.SnatcherAnimator), delay - 0.01, delay + 0.05);
            Assert.Matches("^attack[0-6]$", triggers.Last());
            Assert.NotEqual(last, triggers.Last());
        }
    }

    // ---- Core heater bomb and proximity bombs ----

    CoreHeaterBomb NewCoreBomb(List<string> log) => Spawn<CoreHeaterBomb>(b =>
    {
        (b.OutsideAudio, b.InsideAudio) = (Make<AudioSource>(), Make<AudioSource>());
        (b.OutsideBleep, b.BombExplode) = (new AudioClip(), new AudioClip());
        (b.BombGroan, b.BombGroanInside) = (Clips(2), Clips(2));
        b.Meshes = Many<MeshRenderer>(2);
        b.FlashLight = Make<Light>();
        // The flash light starts off, so a flash shows up as the light turning on.
        b.FlashLight.enabled = false;
        b.ExplodeEvent = Counted(log, "explode");
        b.FlashEvent = Counted(log, "flash");
        b.BombWakeEvent = Counted(log, "wake");
        b.BombQuakeParticle = Make<ParticleSystem>();
        b.LightMesh = Make<MeshRenderer>();
        // Two material slots: slot 1 is swapped between LightOnMat and LightOffMat while slot 0
        // stays as it was.
        b.LightMesh.materials = [new Material(), new Material()];
        (b.LightOffMat, b.LightOnMat) = (new Material(), new Material());
    });

    [Fact]
    public void CoreHeaterBombWakesOnAChargeAndKillsAtZero()
    {
        Host();
        var log = new List<string>();
        var bomb = NewCoreBomb(log);
        // With no charge removed, 40 s pass without a wake, flash or explosion.
        Engine.Run(40);
        Assert.Empty(log);

        // The first removed charge wakes the bomb within 2.4 s, with exactly one groan clip and
        // the quake particles playing.
        bomb.DecreaseCharge();
        Engine.Run(2.4f);
        Assert.Equal(["wake"], log);
        Assert.Single(bomb.OutsideAudio.PlayedOneShots, c => bomb.BombGroan.Contains(c));
        Assert.True(bomb.BombQuakeParticle.isPlaying);

        // Removing four more charges starts an eight-second countdown with the light on, and the
        // explosion lands between 7.9 and 8.1 s.
        for (int i = 0; i < 4; i++) bomb.DecreaseCharge();
        Engine.Run(7.9f);
        Assert.DoesNotContain("explode", log);
        Assert.Same(bomb.LightOnMat, bomb.LightMesh.materials[1]);
        Engine.Run(0.2f);
        Assert.Contains("explode", log);
        Assert.All(bomb.Meshes, m => Assert.False(m.enabled));
        Assert.Contains(bomb.BombExplode, bomb.OutsideAudio.PlayedOneShots);
        Assert.False(Player.isPlayerDead);
        // The player dies half a second after the blast, by Blast, with the HUD flash filter at 2.
        Engine.Run(0.5f);
        Assert.True(Player.isPlayerDead);
        Assert.Equal(CauseOfDeath.Blast, Player.causeOfDeath);
        Assert.Equal(2f, HUDManager.Instance.flashFilter);

        // After it has exploded, the bomb kills a revived player again within 1.1 s.
        Player.isPlayerDead = false;
        Engine.Run(1.1f);
        Assert.True(Player.isPlayerDead);
    }

    /// <summary>
    /// The flash interval shrinks as charges go: one removed gives 24.4 s, three give 13.2 s, four
    /// give 2 s, and the first flash must land within 0.1 s of that time.
    /// </summary>
    [Theory]
    [InlineData(1, 24.4f)]
    [InlineData(3, 13.2f)]
    [InlineData(4, 2f)]
    public void CoreHeaterBombFlashesFasterAsChargesDrop(int removed, float interval)
    {
        Host();
        var log = new List<string>();
        var bomb = NewCoreBomb(log);
        for (int i = 0; i < removed; i++) bomb.DecreaseCharge();
        Engine.Run(interval - 0.1f);
        Assert.DoesNotContain("flash", log);
        Engine.Run(0.2f);
        Assert.Single(log, "flash");
        Assert.True(bomb.FlashLight.enabled);
        // Slot 0 is kept so the test can check that switching the light off replaces only slot 1.
        var body = bomb.LightMesh.materials[0];
        Assert.Same(bomb.LightOnMat, bomb.LightMesh.materials[1]);
        Assert.Contains(bomb.OutsideBleep, bomb.OutsideAudio.PlayedOneShots);
        // Each flash lasts about half a second before the light and the material go back off.
        Engine.Run(0.5f);
        Assert.False(bomb.FlashLight.enabled);
        Assert.Equal([body, bomb.LightOffMat], bomb.LightMesh.materials);
    }

    ProximityBomb NewProximityBomb(CoreHeaterBomb core, List<string> log) => Spawn<ProximityBomb>(p =>
    {
        p.MegaBomb = core;
        p.ExplodeEvent = Counted(log, "boom");
        p.ExplodeTime = 10;
        p.LightRenderer = Make<MeshRenderer>();
        (p.LightOnMaterial, p.LightOffMaterial) = (new Material(), new Material());
        p.Light = Make<Light>();
        p.DisableRenderers = Many<MeshRenderer>(2);
        (p.BlinkSfx, p.BlinkFarSfx) = (Make<AudioSource>(), Make<AudioSource>());
        (p.BlinkClip, p.ExplosionClip, p.ExplosionFarClip) = (new AudioClip(), new AudioClip(), new AudioClip());
        // A linear curve from (0,0) to (1,1), with slope 1 at both ends.
        p.IntervalCurve = new AnimationCurve(new Keyframe(0, 0, 1, 1), new Keyframe(1, 1, 1, 1));
    });

    /// <summary>
    /// Tags the player's object as Player and returns its BoxCollider, adding one only on the first
    /// call, so repeated calls return the same collider.
    /// </summary>
    static Collider Body(GameNetcodeStuff.PlayerControllerB player)
    {
        player.gameObject.tag = "Player";
        return player.GetComponent<BoxCollider>() ?? Add<BoxCollider>(player);
    }

    [Fact]
    public void ProximityBombCountsUpWhileAPlayerStandsInItAndExplodes()
    {
        Host();
        var log = new List<string>();
        var core = NewCoreBomb(log);
        var bomb = NewProximityBomb(core, log);
        // Standing inside for ExplodeTime, 10 s, explodes the bomb once. The near source plays the
        // explosion clip besides its blinks, the far source plays only the far clip, and the core
        // bomb is left with 4 charges.
        Call(bomb, "OnTriggerEnter", Body(Player));
        Engine.Run(10.1f);
        Assert.Equal(["boom"], log);
        Assert.Equal([bomb.ExplosionClip], bomb.BlinkSfx.PlayedOneShots.Where(c => c != bomb.BlinkClip));
        Assert.Equal([bomb.ExplosionFarClip], bomb.BlinkFarSfx.PlayedOneShots);
        Assert.All(bomb.DisableRenderers, r => Assert.False(r.enabled));
        Assert.Equal(4, core.Charges);
    }

    [Fact]
    public void ProximityBombBlinksFasterNearTheEnd()
    {
        Host();
        var bomb = NewProximityBomb(null, []);
        Call(bomb, "OnTriggerEnter", Body(Player));
        // No blink comes in the first four seconds, and they then speed up, giving two to four
        // blinks in the 1.9 s before the tenth second.
        Engine.Run(4);
        Assert.Empty(bomb.BlinkSfx.PlayedOneShots);
        Engine.Run(4);
        int early = bomb.BlinkSfx.PlayedOneShots.Count;
        Engine.Run(1.9f);
        Assert.InRange(bomb.BlinkSfx.PlayedOneShots.Count - early, 2, 4);
        // After the explosion the light and its material stay off.
        Engine.Run(1);
        Assert.False(bomb.Light.enabled);
        Assert.Same(bomb.LightOffMaterial, bomb.LightRenderer.material);
    }

    [Fact]
    public void ProximityBombCountsDownWhenEveryoneLeavesAndExplodesOnce()
    {
        Host();
        var log = new List<string>();
        var core = NewCoreBomb(log);
        var bomb = NewProximityBomb(core, log);
        // A second player is used to show that one player leaving does not stop the timer while
        // another is still inside.
        var other = Body(NewPlayer(1));
        Call(bomb, "OnTriggerEnter", Body(Player));
        // Six seconds in and six seconds out bring the timer back down to zero, so the re-entry
        // starts a fresh ten seconds.
        Engine.Run(6);
        Call(bomb, "OnTriggerExit", Body(Player));
        Engine.Run(6);
        Call(bomb, "OnTriggerEnter", Body(Player));
        Call(bomb, "OnTriggerEnter", other);
        Engine.Run(5);
        Call(bomb, "OnTriggerExit", other);
        // 9.6 s after the re-entry there is still no explosion, by 10.2 s there is one, and twenty
        // more seconds add no second.
        Engine.Run(4.6f);
        Assert.DoesNotContain("boom", log);
        Engine.Run(0.6f);
        Engine.Run(20);
        Assert.Single(log, "boom");
        Assert.Equal(4, core.Charges);
    }

    // ---- Reward picker ----

    RewardPicker NewPicker(float dayFraction, float luck, List<string> log)
    {
        Host();
        // Time of day and luck are set before spawning, and the weights are read from them on the
        // first frame.
        TimeOfDay.Instance.currentDayTime = dayFraction * TimeOfDay.Instance.totalTime;
        TimeOfDay.Instance.luckValue = luck;
        return Spawn<RewardPicker>(r =>
        {
            r.BadEvent = Counted(log, "bad");
            r.GoodEvent = Counted(log, "good");
            r.GodEvent = Counted(log, "god");
        });
    }

    [Fact]
    public void RewardPickerRunsOnePickedRewardEarlyInTheDay()
    {
        var log = new List<string>();
        var picker = NewPicker(0.125f, 0, log);
        // One frame fills the weights, and at 1/8 of the day the bad weight is 0, so the drawn
        // reward is good or god.
        Engine.Frames(1);
        picker.CheckCurrentValues();
        Assert.Single(log);
        Assert.NotEqual("bad", log[0]);
    }

    /// <summary>
    /// Expected weights for each time and luck: later in the day the bad weight rises and god
    /// falls, and luck 0.5 at 75% lowers bad from 75 to 45 while raising good and god.
    /// </summary>
    [Theory]
    [InlineData(0.125f, 0f, 0, 221, 150)]
    [InlineData(0.5f, 0f, 25, 135, 8)]
    [InlineData(0.75f, 0f, 75, 77, 6)]
    [InlineData(0.75f, 0.5f, 45, 137, 13)]
    public void RewardWeightsFollowTheTimeOfDayAndLuck(float dayFraction, float luck, int bad, int good, int god)
    {
        var picker = NewPicker(dayFraction, luck, []);
        Engine.Frames(1);
        Assert.Equal((bad, good, god), (Get<int>(picker, "BadValueCurrent"), Get<int>(picker, "MidValueCurrent"), Get<int>(picker, "GodValueCurrent")));
    }

    [Fact]
    public void RewardDrawFollowsTheWeightsAndSkipsWhenAllAreZero()
    {
        var log = new List<string>();
        var picker = NewPicker(0.75f, 0, log);
        // Before the first frame all weights are zero, and the draw does nothing.
        picker.CheckCurrentValues();
        Assert.Empty(log);
        Engine.Frames(1);
        // 316 draws at weights 75, 77 and 6, which total 158, should give about 150 bad and 12
        // god; the ranges leave room for chance.
        for (int i = 0; i < 316; i++) picker.CheckCurrentValues();
        Assert.Equal(316, log.Count);
        Assert.InRange(log.Count(e => e == "god"), 1, 40);
        Assert.InRange(log.Count(e => e == "bad"), 110, 190);
    }
}
