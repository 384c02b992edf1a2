/*
 * Exercises the puzzle components on a simulated engine clock: the codepad with its hints, morse
 * and symbol displays, the knob panel and vault, button spam, radio tuning, crank, valve machine
 * and chance rolls. Each builder fills public fields directly and private serialized fields by
 * name through Wire or Set. Each test then advances time with Engine.Run, Engine.Frame or WaitFor
 * and inspects triggers, played clips, interactable flags and the shared log. Event fields are
 * replaced by Logged events, so host and client callbacks can be checked in order. Most puzzles
 * roll their targets about five seconds after spawning, which is why tests run 5.1 s before
 * acting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelroRia.Features;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace SelroRia.Tests;

public class CodeAndDialTests : World
{
    /// <summary>
    /// One log per test instance, since xUnit creates a fresh class instance for each test, so
    /// every test starts with an empty log.
    /// </summary>
    readonly List<string> log = new();
    /// <summary>
    /// Set by Codepad, so Type can press keys and the morse tests can reach the player built with
    /// the pad.
    /// </summary>
    CodePadNumber[] keys;
    MorseCodePlayer morse;

    UnityEvent Logged(string entry)
    {
        var e = new UnityEvent();
        e.AddListener(() => log.Add(entry));
        return e;
    }

    /// <summary>
    /// Named clips let a test identify which sound played last.
    /// </summary>
    static AudioClip Clip(string name) => new() { name = name };
    static List<AudioClip> Clips(int n) => Enumerable.Range(0, n).Select(i => Clip("clip" + i)).ToList();

    /// <summary>Sets private serialized fields, names separated by spaces, as the scene holds them.</summary>
    static void Wire(object target, string names, params object[] values)
    {
        // Values pair with names by position, and a value list shorter than the name list throws.
        var fields = names.Split(' ');
        for (int i = 0; i < fields.Length; i++) Set(target, fields[i], values[i]);
    }

    static void WaitFor(Func<bool> condition)
    {
        // Runs single frames until the condition holds, at most 2000 of them, then asserts it, so
        // a condition that is never met fails instead of hanging.
        for (int i = 0; i < 2000 && !condition(); i++) Engine.Frame();
        Assert.True(condition());
    }

    // The codepad as a scene holds it: generator, morse player, and one number key per digit.
    CodepadController Codepad(int hintId = 2, bool useHint = true)
    {
        var generator = Build<CodeGenerator>();
        // Ten morse clips, one per digit, indexed by the digit's value.
        morse = Build<MorseCodePlayer>(m => Wire(m, "MorseSfx MorseCodeClips", Add<AudioSource>(m), Clips(10)));
        var pad = Spawn<CodepadController>(c =>
        {
            (c.CodeGenerator, c.MorseCodePlayer, c.CodeHintId, c.UseCodeHint) = (generator, morse, hintId, useHint);
            c.ScreenText = Add<TextMeshPro>(c);
            c.CorrectInputHostEvent = Logged("correct");
            Wire(c, "CodepadSfx ButtonSounds FailSound CompleteSound", Add<AudioSource>(c), Clips(3), Clip("fail"), Clip("complete"));
        });
        // The morse player gets its codepad only after the pad exists, because the pad's own setup
        // already needs the morse player.
        Set(morse, "CodepadController", pad);
        // One key for each digit 0 to 9, each pointing at this pad, so keys[n] enters digit n.
        keys = Enumerable.Range(0, 10).Select(n => Build<CodePadNumber>(k => { k.CodepadNumber = n; Set(k, "codepad", pad); })).ToArray();
        return pad;
    }

    static CodeHintObject Hint(int id) => Build<CodeHintObject>(h => { h.HintId = id; h.TMP_Text = Add<TextMeshPro>(h); });
    /// <summary>
    /// Maps each character to its key, so '7' presses keys[7].
    /// </summary>
    void Type(string code) { foreach (char d in code) keys[d - '0'].PressNumber(); }
    static List<AudioClip> Played(object owner, string source) => Get<AudioSource>(owner, source).PlayedOneShots;

    [Fact]
    public void CodepadShowsItsCodeOnTheHintsAndAcceptsIt()
    {
        Host();
        var (hint, other) = (Hint(2), Hint(3));
        var pad = Codepad();
        Engine.Run(5.1f);
        // After about five seconds the code is four digits. It appears on the hint whose id
        // matches CodeHintId (2), stays empty on the other hint, and is handed to the morse
        // player.
        Assert.Matches("^[0-9]{4}$", pad.Code);
        Assert.Equal(pad.Code, hint.TMP_Text.text);
        Assert.Equal("", other.TMP_Text.text);
        Assert.Equal(pad.Code, morse.Code);

        // The correct code shows as '>' followed by the digits and fires the host event and the
        // complete sound.
        Type(pad.Code);
        Engine.Run(1.6f);
        Assert.Equal(">" + pad.Code, pad.ScreenText.text);
        Assert.Equal(new[] { "correct" }, log);
        Assert.Equal("complete", Played(pad, "CodepadSfx").Last().name);
        Assert.True(pad.Completed);
    }

    [Fact]
    public void WrongCodePlaysFailAndClearsTheScreenForANewTry()
    {
        Host();
        var pad = Codepad();
        Engine.Run(5.1f);
        // Shifts every digit by one and wraps 9 to 0, so 4096 becomes 5107 and no digit is right.
        string wrong = string.Concat(pad.Code.Select(d => (char)('0' + (d - '0' + 1) % 10)));
        Type(wrong);
        // A fifth press after a full code is ignored, so the screen still shows only the four
        // wrong digits.
        Type("1");
        Engine.Run(0.35f);
        Assert.Equal("fail", Played(pad, "CodepadSfx").Last().name);
        Assert.Equal(">" + wrong, pad.ScreenText.text);
        // About 1.5 s after the entry the screen clears to '>' for a new try.
        Engine.Run(1.2f);
        Assert.Equal(">", pad.ScreenText.text);
        Assert.Empty(log);

        // Correct input fires the host event at once, without running time.
        Type(pad.Code);
        Assert.Equal(new[] { "correct" }, log);
    }

    [Theory]
    [InlineData(0, true)]
    [InlineData(2, false)]
    public void HintsStayBlankWithoutAHintIdOrWithHintsOff(int hintId, bool useHint)
    {
        Host();
        var hint = Hint(2);
        var pad = Codepad(hintId, useHint);
        Engine.Run(5.1f);
        // The code is still generated; only the hints stay blank, whether the hint id is 0 or
        // UseCodeHint is off.
        Assert.NotEqual("", pad.Code);
        Assert.Equal("", hint.TMP_Text.text);
    }

    [Fact]
    public void MorsePlaysTheCodeDigitsAtItsPaceUntilTheCodepadIsDone()
    {
        Host();
        var pad = Codepad();
        // One digit plays every 1.3 s once the code exists, so a full round of four clips is in
        // after 5.2 s more, and a second full round 6.5 s after that.
        Engine.Run(5.1f + 4 * 1.3f);
        var clips = Get<List<AudioClip>>(morse, "MorseCodeClips");
        var round = pad.Code.Select(d => clips[d - '0']).ToList();
        var played = Played(morse, "MorseSfx");
        Assert.Equal(round, played);
        Engine.Run(6.5f);
        Assert.Equal(round.Concat(round), played);

        // Within 10 s of completion the morse stops, and 15 more seconds add no clip.
        Type(pad.Code);
        Engine.Run(10f);
        int count = played.Count;
        Engine.Run(15f);
        Assert.Equal(count, played.Count);
    }

    [Fact]
    public void SymbolDisplaysShowADistinctSymbolWithEachDigitOfTheCode()
    {
        Host();
        var pad = Codepad();
        // Four symbol materials, ten number materials (one per digit), and four board textures.
        var (symbols, numbers, textures) = (Many(4, () => new Material()), Many(10, () => new Material()), Many(4, () => new Texture2D()));
        var displays = Many(4, () => Spawn<SymbolCodeMatcher>(s =>
        {
            (s.SymbolMaterials, s.NumberMaterials) = (symbols, numbers);
            (s.SymbolProjector, s.NumberProjector) = (Add<DecalProjector>(s), Add<DecalProjector>(s));
        }));
        var boards = Many(4, () => { var r = Make<MeshRenderer>(); r.material = new Material(); return r; });
        // The controller, with Display off, holds the generator, textures and board renderers,
        // while the four displays only have projectors.
        var controller = Spawn<SymbolCodeMatcher>(s =>
        {
            (s.Display, s.CodeGenerator, s.SymbolTextures, s.SymbolDisplayRenderers) = (false, pad.CodeGenerator, textures, boards);
        });
        Engine.Run(5.1f);

        // Each of the four positions gets a different symbol. Display i shows symbol Symbols[i]
        // and digit i of the code, and board i gets that symbol's texture.
        Assert.Equal(4, controller.Symbols.Distinct().Count());
        for (int i = 0; i < 4; i++)
        {
            Assert.Same(symbols[controller.Symbols[i]], displays[i].SymbolProjector.material);
            Assert.Same(numbers[pad.Code[i] - '0'], displays[i].NumberProjector.material);
            Assert.Same(textures[controller.Symbols[i]], boards[i].material.GetTexture("_BaseColorMap"));
        }
    }

    // Before the mend a matcher left to find its generator in the scene threw at the roll.
    [Fact]
    public void ASymbolMatcherWithoutItsGeneratorFindsItAndRollsTheCode()
    {
        Host();
        var pad = Codepad();
        // With no generator set, the matcher still rolls one distinct symbol per code digit,
        // drawing from seven textures.
        var controller = Spawn<SymbolCodeMatcher>(s => (s.Display, s.SymbolTextures, s.SymbolDisplayRenderers) = (false, Many(7, () => new Texture2D()), []));
        Engine.Run(5.1f);
        Assert.Equal(pad.CodeGenerator.CodeLength, controller.Symbols.Distinct().Count());
    }

    FaultyKnob Knob(int steps, KnobsPuzzleController panel = null, VaultObjective vault = null) => Spawn<FaultyKnob>(k =>
    {
        (k.KnobTurnAmount, k.KnobTrigger) = (steps, Add<InteractTrigger>(k));
        // Names and values pair by position. A knob is wired either to a panel or to a vault, and
        // the other is left null.
        Wire(k, "KnobsController VaultPuzzleController KnobTransform KnobTwistSounds KnobCorrect KnobZap ZapParticle KnobSfx",
            panel, vault, k.transform, Clips(2), Clip("right"), new List<AudioClip> { Clip("zap") }, Add<ParticleSystem>(k), Add<AudioSource>(k));
    });

    KnobsPuzzleController Panel()
    {
        var panel = Spawn<KnobsPuzzleController>(p =>
        {
            (p.Knobs, p.FaultyAmount, p.ButtonAnimator, p.ButtonTrigger) = ([], 1, Add<Animator>(p), Add<InteractTrigger>(p));
            (p.SuccessParticles, p.KillParticles, p.ElectricitySfx) = (Add<ParticleSystem>(p), Add<ParticleSystem>(p), Add<AudioSource>(p));
            (p.KillClip, p.VictoryClip, p.PuzzleSolveEvent) = (Clip("kill"), Clip("victory"), Logged("solved"));
        });
        // Three knobs with six states each, all wired to this panel.
        panel.Knobs.AddRange(Many(3, () => Knob(6, panel)));
        return panel;
    }

    static void TurnTo(FaultyKnob knob, int state)
    {
        // Turns at least once before checking, and stops only at a turn that lands on the
        // requested state.
        do knob.IncreaseKnob(); while (knob.KnobState != state);
    }

    static void Solve(KnobsPuzzleController panel)
    {
        // Faulty knobs go to 0 and every other knob goes to its target.
        foreach (var k in panel.Knobs) TurnTo(k, k.Faulty ? 0 : k.CorrectKnobState);
    }

    [Fact]
    public void KnobsPanelSolvesWithFaultyKnobsAtZeroAndTheRestOnTarget()
    {
        Host();
        var panel = Panel();
        Engine.Run(5.1f);
        // One turn is made before values are requested again, so a re-roll would show up as a
        // changed state or target.
        panel.Knobs[0].IncreaseKnob();
        var rolled = panel.Knobs.Select(k => (k.KnobState, k.CorrectKnobState)).ToList();
        foreach (var k in panel.Knobs) Call(k, "SetKnobValues"); // another peer's request, five seconds after its Awake
        Assert.Equal(rolled, panel.Knobs.Select(k => (k.KnobState, k.CorrectKnobState)));
        // Exactly one knob is faulty, and turning it plays zap with particles. A good knob
        // reaching its target plays the correct clip right after a twist clip.
        var faulty = Assert.Single(panel.Knobs, k => k.Faulty);
        Solve(panel);
        Assert.Equal("zap", Played(faulty, "KnobSfx").Last().name);
        Assert.True(Get<ParticleSystem>(faulty, "ZapParticle").isPlaying);
        var sound = panel.Knobs.First(k => !k.Faulty);
        Assert.Equal("right", Played(sound, "KnobSfx").Last().name);
        Assert.StartsWith("clip", Played(sound, "KnobSfx")[^2].name);

        // Pressing with every knob set fires the solve event, leaves the player's health at 100,
        // and locks every knob and the button.
        panel.PressButton(Player);
        Assert.Equal(new[] { "solved" }, log);
        Assert.Equal(100, Player.health);
        Assert.Equal("victory", panel.ElectricitySfx.PlayedOneShots.Last().name);
        Assert.All(panel.Knobs, k => Assert.False(k.KnobTrigger.interactable));
        Assert.False(panel.ButtonTrigger.interactable);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PressingWithAKnobOffItsMarkShocksThePresser(bool turnFaulty)
    {
        Host();
        var panel = Panel();
        Engine.Run(5.1f);
        Solve(panel);
        // Any knob one step off, faulty or not, makes the press cost 40 health, from 100 to 60,
        // and leaves the button usable.
        panel.Knobs.First(k => k.Faulty == turnFaulty).IncreaseKnob();
        panel.PressButton(Player);
        Assert.Equal(60, Player.health);
        Assert.Empty(log);
        Assert.Equal("kill", panel.ElectricitySfx.PlayedOneShots.Last().name);
        Assert.True(panel.KillParticles.isPlaying);
        Assert.True(panel.ButtonTrigger.interactable);
    }

    ButtonSpamObjective Spam(bool canFinish) => Spawn<ButtonSpamObjective>(b =>
    {
        (b.SpamAmount, b.CanFinish, b.Animator, b.AnimatorFloatName) = (3, canFinish, Add<Animator>(b), "progress");
        (b.LoopingSfx, b.SpamObjectiveSfx, b.SuccessClip, b.FailClip) = (Add<AudioSource>(b), Add<AudioSource>(b), Clip("success"), Clip("fail"));
        (b.FinishParticles, b.PressTrigger, b.PressEvent) = (Add<ParticleSystem>(b), Add<InteractTrigger>(b), new UnityEvent());
        (b.HostCompleteEvent, b.ClientCompleteEvent) = (Logged("host"), Logged("client"));
    });

    static void Press(ButtonSpamObjective spam, int times)
    {
        for (int i = 0; i < times; i++) spam.PressIncrease();
    }

    VaultObjective Vault(ButtonSpamObjective spam)
    {
        var vault = Spawn<VaultObjective>(v =>
        {
            (v.ButtonSpamObjective, v.VaultAnimator, v.VaultAudio, v.VaultOpenAudio) = (spam, Add<Animator>(v), Add<AudioSource>(v), Clip("open"));
            (v.Knobs, v.HintText) = ([], Add<MeshRenderer>(v));
            v.HintText.enabled = false;
        });
        // Three small knobs of 12 states and a big knob of 24 states, and the spam's host
        // completion opens the vault.
        vault.Knobs.AddRange(Many(3, () => Knob(12, vault: vault)));
        vault.BigKnob = Knob(24, vault: vault);
        spam.HostCompleteEvent.AddListener(vault.OpenVault);
        return vault;
    }

    [Fact]
    public void VaultOpensOnceEveryDialIsRightAndTheButtonIsSpammed()
    {
        Host();
        var spam = Spam(false);
        var vault = Vault(spam);
        // 9.1 s lets the big knob's target be derived after the small knobs roll; the next test
        // shows this happens between 5.1 and 9.1 s.
        Engine.Run(9.1f);
        foreach (var knob in vault.Knobs) TurnTo(knob, knob.CorrectKnobState);
        Assert.False(spam.CanFinish);
        // The spam can finish only once the big knob is on its mark as well.
        TurnTo(vault.BigKnob, vault.BigKnob.CorrectKnobState);
        Assert.True(spam.CanFinish);

        Press(spam, spam.SpamAmount);
        Assert.Equal(new[] { "open" }, vault.VaultAnimator.Triggers);
        Assert.Equal("open", vault.VaultAudio.PlayedOneShots.Single().name);
        Assert.All(vault.Knobs.Append(vault.BigKnob), k => Assert.False(k.KnobTrigger.interactable));
        Assert.False(spam.PressTrigger.interactable);
    }

    [Theory]
    [InlineData(5, 11, 3, 21, true)]
    [InlineData(3, 1, 2, 4, false)]
    public void VaultBigTargetIsDerivedFromTheSmallKnobs(int a, int b, int c, int target, bool hint)
    {
        Host();
        var vault = Vault(Spam(false));
        Engine.Run(5.1f);
        (vault.Knobs[0].CorrectKnobState, vault.Knobs[1].CorrectKnobState, vault.Knobs[2].CorrectKnobState) = (a, b, c);
        // With small targets set by hand after their roll, four more seconds derive the big one:
        // 5, 11 and 3 give 21 with the hint shown, while 3, 1 and 2 give 4 without it.
        Engine.Run(4f);
        Assert.Equal(target, vault.BigKnob.CorrectKnobState);
        Assert.Equal(hint, vault.HintText.enabled);
    }

    [Fact]
    public void ButtonSpamCompletesAfterEnoughPresses()
    {
        Host();
        var spam = Spam(true);
        // Three presses finish it: host then client event, the success clip, particles and a
        // locked trigger. The animator progress reaches 1 within six seconds, and PressFinish
        // afterwards adds no event.
        Press(spam, spam.SpamAmount);
        Assert.Equal(new[] { "host", "client" }, log);
        Assert.Equal("success", spam.SpamObjectiveSfx.PlayedOneShots.Single().name);
        Assert.True(spam.FinishParticles.isPlaying);
        Assert.False(spam.PressTrigger.interactable);
        Engine.Run(6f);
        Assert.Equal(1f, spam.Animator.GetFloat("progress"), 0.01);
        spam.PressFinish();
        Assert.Equal(2, log.Count);
    }

    [Fact]
    public void ButtonSpamThatMayNotFinishFailsAndReopensAfterTheDelay()
    {
        Host();
        var spam = Spam(false);
        // Without CanFinish a full count plays fail and locks pressing for about two seconds. The
        // count starts over, so once finishing is allowed it takes three new presses.
        Press(spam, spam.SpamAmount);
        Assert.Equal("fail", spam.SpamObjectiveSfx.PlayedOneShots.Single().name);
        Assert.False(spam.PressTrigger.interactable);
        Assert.False(spam.CanPress);
        Engine.Run(2.05f);
        Assert.True(spam.PressTrigger.interactable);

        spam.CanFinish = true;
        spam.PressIncrease();
        Assert.Empty(log);
        Press(spam, spam.SpamAmount - 1);
        Assert.Equal(new[] { "host", "client" }, log);
    }

    RadioDecoder Radio() => Spawn<RadioDecoder>(r =>
    {
        Wire(r, "DialTransform PitchSourceA PitchSourceB RadioSfx InteractColliderDial InteractColliderButton LampRenderer",
            r.transform, Add<AudioSource>(r), Add<AudioSource>(r), Add<AudioSource>(r), Add<BoxCollider>(r), Add<BoxCollider>(r), Add<MeshRenderer>(r));
        Wire(r, "GreenLightMaterial CompletionSound ButtonSound DialTwistSounds SmallLampLight",
            new Material(), Clip("done"), Clip("button"), Clips(2), Add<Light>(r));
        r.CompletionHostEvent = Logged("radio");
    });

    [Fact]
    public void RadioCompletesWhenToneAMatchesToneB()
    {
        Host();
        var radio = Radio();
        Engine.Run(5.1f);
        var (a, b) = (Get<AudioSource>(radio, "PitchSourceA"), Get<AudioSource>(radio, "PitchSourceB"));
        // Turns the dial until tone A matches tone B, at most twelve steps, then confirms.
        for (int i = 0; i < 12 && a.pitch != b.pitch; i++) radio.IncreaseRadio();
        radio.ConfirmState();

        Assert.Equal(new[] { "radio" }, log);
        Assert.Same(Get<Material>(radio, "GreenLightMaterial"), Get<MeshRenderer>(radio, "LampRenderer").material);
        Assert.Equal(Color.green, Get<Light>(radio, "SmallLampLight").color);
        // Completion silences both tones and disables the dial collider, and a later confirm does
        // not fire the event again.
        Assert.Equal((0f, 0f), (a.volume, b.volume));
        Assert.Equal("done", Played(radio, "RadioSfx").Last().name);
        Assert.False(Get<BoxCollider>(radio, "InteractColliderDial").enabled);
        radio.ConfirmState(); // a confirm that arrives after the completion
        Assert.Equal(new[] { "radio" }, log);
    }

    [Fact]
    public void RadioIgnoresAConfirmOffTheToneAndItsDialWrapsAround()
    {
        Host();
        var radio = Radio();
        Engine.Run(5.1f);
        var (a, b) = (Get<AudioSource>(radio, "PitchSourceA"), Get<AudioSource>(radio, "PitchSourceB"));
        // Steps off the matching tone if the roll started on it, so the confirm below is off the
        // tone.
        if (a.pitch == b.pitch) radio.IncreaseRadio();
        float start = a.pitch;
        radio.ConfirmState();
        Assert.Empty(log);
        Assert.Equal("button", Played(radio, "RadioSfx").Last().name);
        Assert.Equal(1f, a.volume);
        // Twelve turns give twelve distinct pitches and end back at the start, so the dial has
        // twelve positions and its lowest pitch is 0.5.
        var pitches = Many(12, () => { radio.IncreaseRadio(); return a.pitch; });
        Assert.Equal(12, pitches.Distinct().Count());
        Assert.Equal(start, pitches.Last());
        Assert.Equal(0.5f, pitches.Min());
    }

    PullCrank Crank() => Spawn<PullCrank>(c =>
    {
        (c.Lights, c.NLed, c.NLedOff, c.CLed, c.CLedOff) = (Many(5, () => Make<MeshRenderer>()), new(), new(), new(), new());
        (c.CrankAnimator, c.Audiosource, c.AudiosourceLoop, c.Trigger) = (Add<Animator>(c), Add<AudioSource>(c), Add<AudioSource>(c), Add<InteractTrigger>(c));
        (c.CrankFailClip, c.CrankSuccessClip, c.CrankFinishClip, c.QuietBeep) = (Clip("fail"), Clip("success"), Clip("finish"), Clip("beep"));
        (c.FinishHostEvent, c.FinishClientEvent) = (Logged("host"), Logged("client"));
    });

    /// <summary>
    /// The crank is on the mark when any LED shows the marked material CLed.
    /// </summary>
    static bool OnMark(PullCrank crank) => crank.Lights.Any(l => l.material == crank.CLed);

    void AssertFinished(PullCrank crank)
    {
        Assert.Equal(new[] { "host", "client" }, log);
        Assert.Equal("finish", crank.CrankAnimator.Triggers.Last());
        Assert.Equal("finish", crank.Audiosource.PlayedOneShots.Last().name);
        Assert.False(crank.AudiosourceLoop.isPlaying);
        Assert.False(crank.Trigger.interactable);
        Assert.All(crank.Lights, l => Assert.Same(crank.NLedOff, l.material));
    }

    [Fact]
    public void CrankingOnTheMarkedLedEnoughTimesFinishesTheCrank()
    {
        Host();
        var crank = Crank();
        // The crank cannot be used until it is started.
        Assert.False(crank.Trigger.interactable);
        crank.StartCrankPuzzle();
        Assert.True(crank.AudiosourceLoop.isPlaying);
        // Each crank waits until the crank is usable and the marked LED is lit. Here
        // RequiredCrankAmount is three, as the two success triggers and one finish show.
        for (int hit = 0; hit < crank.RequiredCrankAmount; hit++)
        {
            WaitFor(() => crank.Trigger.interactable && OnMark(crank));
            crank.Crank();
        }
        Assert.Equal(new[] { "success", "success", "finish" }, crank.CrankAnimator.Triggers);
        AssertFinished(crank);
        // Two seconds later the crank is still locked.
        Engine.Run(2f);
        Assert.False(crank.Trigger.interactable);
    }

    [Fact]
    public void TheRunningLightLightsOneLedEveryTickAndVisitsThemAll()
    {
        Host();
        var crank = Crank();
        crank.StartCrankPuzzle();
        var visited = new HashSet<int>();
        // Over 300 frames exactly one LED is lit each frame, plain or marked, and all five get
        // visited.
        for (int frame = 0; frame < 300; frame++)
        {
            Engine.Frame();
            var lit = crank.Lights.FindAll(l => l.material == crank.NLed || l.material == crank.CLed);
            Assert.Single(lit);
            visited.Add(crank.Lights.IndexOf(lit[0]));
        }
        Assert.Equal(5, visited.Count);
    }

    [Fact]
    public void CrankOffTheMarkMissesAndForceFinishEndsTheStartedCrank()
    {
        Host();
        var crank = Crank();
        // ForceFinish before the start does nothing. After the start it finishes the crank once,
        // even when called twice.
        crank.ForceFinish();
        Assert.Empty(log);
        crank.StartCrankPuzzle();
        // A crank while usable but off the mark gives fail.
        WaitFor(() => crank.Trigger.interactable && !OnMark(crank));
        crank.Crank();
        Assert.Equal(new[] { "fail" }, crank.CrankAnimator.Triggers);
        Assert.Equal("fail", crank.Audiosource.PlayedOneShots.Last().name);
        crank.ForceFinish();
        crank.ForceFinish();
        AssertFinished(crank);
    }

    ValveMachinePuzzle Machine(int valves) => Spawn<ValveMachinePuzzle>(m =>
    {
        m.Valves = Many(valves, () => new ValveMachinePuzzle.TurnableValve { Animator = Make<Animator>(), AudioSource = Make<AudioSource>(), Trigger = Make<InteractTrigger>() });
        (m.LoopingAudioSource, m.MachineAudioSource, m.MachineFinishTimer, m.HostFinishEvent) = (Add<AudioSource>(m), Add<AudioSource>(m), 5f, Logged("finished"));
        (m.MachineStartClip, m.MachineFinishClip, m.ValvePopClip, m.ValveTurnClip) = (Clip("start"), Clip("finish"), Clip("pop"), Clip("turn"));
    });

    [Fact]
    public void ValveMachinePopsValvesPlayersCloseAndFinishesOnTime()
    {
        Host();
        var machine = Machine(4);
        machine.StartMachine();
        Assert.Equal("start", machine.MachineAudioSource.PlayedOneShots.Single().name);
        // One valve pops open at a time, with its open bool set and its trigger usable, and
        // turning it clears both.
        WaitFor(() => machine.Valves.Any(v => v.Trigger.interactable));
        var open = machine.Valves.Single(v => v.Trigger.interactable);
        Assert.True(open.Animator.GetBool("open"));
        Assert.False(open.Turned);
        machine.TurnValve(open.Id);
        Assert.False(open.Animator.GetBool("open"));
        Assert.False(open.Trigger.interactable);

        // Within a minute, with MachineFinishTimer at 5, the machine finishes: every valve ends up
        // turned and closed, the finish clip plays and the loop stops.
        Engine.Run(60f);
        Assert.Equal(new[] { "finished" }, log);
        Assert.All(machine.Valves, v => Assert.True(v.Turned && !v.Animator.GetBool("open") && !v.Trigger.interactable));
        Assert.Equal("finish", machine.MachineAudioSource.PlayedOneShots.Last().name);
        Assert.False(machine.LoopingAudioSource.isPlaying);
    }

    [Theory]
    [InlineData(8, 1f)]
    [InlineData(6, 0.75f)]
    [InlineData(5, 0.3f)]
    [InlineData(3, 0.1f)]
    public void ValveMachineProgressSlowsWhileValvesAreOpen(int closed, float rate)
    {
        Host();
        var machine = Machine(8);
        // Progress per second depends on how many of the eight valves are closed: 8 give 1, 6 give
        // 0.75, 5 give 0.3 and 3 give 0.1, read from MachineFinishTime after one second.
        Set(machine, "ValveAmountClosed", closed);
        // Started is set directly instead of calling StartMachine.
        machine.Started = true;
        Engine.Run(1f);
        Assert.Equal(rate, Get<float>(machine, "MachineFinishTime"), 0.01);
    }

    HitZapChanceCalculator Chances(float zap, float hit) => Spawn<HitZapChanceCalculator>(c =>
    {
        (c.ZapSuccessChance, c.HitSuccessChance, c.AudioSource, c.FailClip) = (zap, hit, Add<AudioSource>(c), Clip("fail"));
        (c.ZapEventHost, c.ZapEventClient) = (Logged("zap host"), Logged("zap client"));
        (c.HitEventHost, c.HitEventClient) = (Logged("hit host"), Logged("hit client"));
    });

    [Fact]
    public void SureZapAndHitRunTheirHostThenClientEventsOnce()
    {
        Host();
        // Chances are percentages, and 100 always succeeds, calling the host event and then the
        // client event with no fail clip.
        var chances = Chances(100f, 100f);
        chances.CalculateZap();
        chances.CalculateHit();
        Assert.Equal(new[] { "zap host", "zap client", "hit host", "hit client" }, log);
        Assert.Empty(chances.AudioSource.PlayedOneShots);
    }

    [Fact]
    public void RollsSucceedAtTheirPercentageAndOtherwisePlayTheFailClip()
    {
        Host();
        var chances = Chances(25f, 0f);
        // 400 zaps at 25% should give about 100 successes, and the range allows for chance. A hit
        // at 0% always fails, so the fail clips number 401 minus the zap successes.
        for (int i = 0; i < 400; i++) chances.CalculateZap();
        chances.CalculateHit();
        int zaps = log.Count(e => e == "zap host");
        Assert.InRange(zaps, 70, 130);
        Assert.Equal(zaps, log.Count(e => e == "zap client"));
        Assert.DoesNotContain("hit host", log);
        Assert.Equal(401 - zaps, chances.AudioSource.PlayedOneShots.Count(c => c.name == "fail"));
    }
}
