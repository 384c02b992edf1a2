/*
 * Exercises six deduction puzzles: the star tower aimed with four hold buttons, security monitors
 * with one door to open, a timed bookshelf, diner chandeliers that must follow a gore rule, a
 * morgue matched from autopsy reports, and mask statue plates. Each group has a builder that fills
 * the puzzle's references with fresh objects and events that log to a list. Helpers act as a
 * player would through interact triggers. Every test calls Host first, most advance just past five
 * seconds of engine time before acting, and private state is read through Get and driven through
 * Call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelroRia.Features;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.HighDefinition;
using TMPro;
using Xunit;

namespace SelroRia.Tests;

/// <summary>
/// Use fires an interact only when the trigger is interactable, so a press on a locked control does
/// nothing rather than failing the test.
/// </summary>
public class DeductionPuzzleTests : World
{
    // The game routes a player's use only to an interactable trigger.
    void Use(InteractTrigger trigger) { if (trigger.interactable) trigger.onInteract.Invoke(Player); }


    /// <summary>
    /// Each screen gets its own material, so its texture and emissive colour can be set and read
    /// apart from every other screen.
    /// </summary>
    static MeshRenderer Screen() { var r = Make<MeshRenderer>(); r.material = new Material(); return r; }
    /// <summary>
    /// Reads the texture set in the HDRP base colour map slot; tests compare it by reference to
    /// tell which picture a screen shows.
    /// </summary>
    static Texture Shown(Renderer r) => r.material.GetTexture("_BaseColorMap");
    /// <summary>
    /// Distinct Texture2D instances named T0 to T(n-1), so reference equality tells which one a
    /// renderer shows.
    /// </summary>
    static Texture2D[] Textures(int n) => Enumerable.Range(0, n).Select(i => new Texture2D { name = "T" + i }).ToArray();
    /// <summary>
    /// Appends name to log on each invoke, so tests can check how often and in what order host and
    /// client events fire.
    /// </summary>
    static UnityEvent Counted(List<string> log, string name) { var e = new UnityEvent(); e.AddListener(() => log.Add(name)); return e; }

    // ---- Stars tower ----

    StarsPuzzleObjective Tower()
    {
        // Encloses the tower in a 20 m box open at the floor: four walls at ±10 on x and z and a
        // ceiling at y = 10, all on the Room layer that the markers land on.
        foreach (var p in new[] { new Vector3(10, 0, 0), new Vector3(-10, 0, 0), new Vector3(0, 0, 10), new Vector3(0, 0, -10), new Vector3(0, 10, 0) })
        {
            var wall = Make<BoxCollider>("Wall");
            wall.gameObject.layer = LayerMask.NameToLayer("Room");
            wall.transform.position = p;
            // Thin along the axis the wall faces and 21 m along the other two, so neighbouring
            // walls overlap at the edges; for (10, 0, 0) the size is (0.2, 21, 21), which puts the
            // inner face at x = 9.9, the upper bound of the marker check.
            wall.size = new Vector3(p.x == 0 ? 21 : 0.2f, p.y == 0 ? 21 : 0.2f, p.z == 0 ? 21 : 0.2f);
        }
        var glassY = new GameObject("GlassY").transform;
        var glassX = new GameObject("GlassX").transform;
        // The pitch glass is nested under the yaw glass, so the ray cast from glassX follows both
        // rotations, as Quaternion.Euler(pitch, yaw, 0) does in the assertion.
        glassX.SetParent(glassY);
        return Spawn<StarsPuzzleObjective>(s =>
        {
            s.GlassYTransform = glassY; s.GlassXTransform = glassX; s.RaycastTransform = glassX;
            s.animator = Add<Animator>(s);
            s.ButtonAnimator1 = Make<Animator>(); s.ButtonAnimator2 = Make<Animator>(); s.ButtonAnimator3 = Make<Animator>(); s.ButtonAnimator4 = Make<Animator>();
            s.LeftTrigger = Make<InteractTrigger>(); s.RightTrigger = Make<InteractTrigger>(); s.UpTrigger = Make<InteractTrigger>(); s.DownTrigger = Make<InteractTrigger>();
            s.TowerLight = Add<Light>(s); s.TowerLightHD = Add<HDAdditionalLightData>(s);
            s.TurnSfxA = Make<AudioSource>(); s.TurnSfxB = Make<AudioSource>(); s.StarsSfx = Make<AudioSource>();
            s.StarClips = [new AudioClip(), new AudioClip(), new AudioClip()];
            s.StarPrefab = new GameObject("Star");
            s.CompletedEvent = new UnityEvent(); s.CompletedEventClients = new UnityEvent();
        });
    }

    /// <summary>
    /// Holds the button for the time RotationMultiplier degrees per second needs to cover degrees;
    /// with a multiplier of 30, turning 45 degrees holds for 1.5 s. The sign only selects the
    /// button, so the duration uses the absolute value.
    /// </summary>
    static void Hold(StarsPuzzleObjective s, int button, float degrees)
    {
        s.StartTurning(button);
        Engine.Run(Math.Abs(degrees) / s.RotationMultiplier);
        s.StopTurning(button);
    }

    // Turns yaw, lets the glass settle, then turns pitch, as a player would with the four buttons.
    static void Aim(StarsPuzzleObjective s, float pitch, float yaw)
    {
        // Wraps the yaw difference into [-180, 180) so the shorter way round is taken. From 350 to
        // 10 it gives ((10 - 350) % 360 + 540) % 360 - 180 = 20. Adding 540 keeps the left operand
        // of the second % positive, because C# % keeps the sign of the dividend.
        float dy = ((yaw - Get<float>(s, "TargetYRot")) % 360 + 540) % 360 - 180;
        // The helper assumes button 1 raises yaw and button 0 lowers it; buttons 3 and 2 do the
        // same for pitch below.
        Hold(s, dy > 0 ? 1 : 0, dy);
        Engine.Run(1f);
        // The pitch difference is used as it is, without wrapping.
        float dx = pitch - Get<float>(s, "TargetXRot");
        Hold(s, dx > 0 ? 3 : 2, dx);
    }

    /// <summary>
    /// Markers are found as children of the puzzle named Star, the name given to StarPrefab.
    /// </summary>
    static Transform[] Markers(StarsPuzzleObjective s) => s.transform.Cast<Transform>().Where(t => t.name == "Star").ToArray();

    [Fact]
    public void StarsTowerDropsAMarkerPerStarAndTheThirdCompletes()
    {
        Host();
        var s = Tower();
        var log = new List<string>();
        s.CompletedEvent.AddListener(() => log.Add("host"));
        s.CompletedEventClients.AddListener(() => log.Add("clients"));
        Engine.Run(5.1f);
        // PossibleStarPositions is read as pitch and yaw pairs, so star i sits at indices 2i and
        // 2i+1.
        var stars = s.PossibleStarPositions.ToArray();
        for (int i = 0; i < 3; i++)
        {
            Aim(s, stars[2 * i], stars[2 * i + 1]);
            Assert.Equal(i + 1, Markers(s).Length);
            var marker = Markers(s)[i].position;
            // The marker sits on a wall just in front of it, in the star's direction.
            Assert.InRange(Math.Max(Math.Max(Math.Abs(marker.x), Math.Abs(marker.z)), marker.y), 9.6f, 9.9f);
            // The star's direction is forward turned by the same pitch and yaw. The marker must
            // lie within 6 degrees of it, measured as the arccos of the dot product of two unit
            // vectors.
            Vector3 star = Quaternion.Euler(stars[2 * i], stars[2 * i + 1], 0) * Vector3.forward;
            marker = marker.normalized;
            Assert.InRange(MathF.Acos(marker.x * star.x + marker.y * star.y + marker.z * star.z) * 180f / MathF.PI, 0f, 6f);
            // Finding a star locks the left button at once. It comes back after 5 s only for the
            // first two stars; the third leaves the tower finished.
            Assert.False(s.LeftTrigger.interactable);
            Engine.Run(5f);
            Assert.Equal(i < 2, s.LeftTrigger.interactable);
        }
        // Each completion event fires once, host before clients, and one star clip plays per star
        // in list order.
        Assert.Equal(new[] { "host", "clients" }, log);
        Assert.Equal(s.StarClips, s.StarsSfx.PlayedOneShots);
        Assert.Contains("finish", s.animator.Triggers);
        Assert.Equal(0f, s.TowerLightHD.intensity);
    }

    [Theory]
    [InlineData(1.5f, 1)]
    [InlineData(2.5f, 0)]
    public void StarCountsOnlyWithinTwoDegrees(float off, int found)
    {
        Host();
        var s = Tower();
        Engine.Run(5.1f);
        // Sets the aim targets directly instead of holding buttons, with pitch offset from the
        // first star. An offset of 1.5 degrees still counts and 2.5 does not, so the tolerance
        // lies between the two.
        Set(s, "TargetXRot", s.StarPositions[0] + off);
        Set(s, "TargetYRot", s.StarPositions[1]);
        Engine.Run(1f);
        Assert.Equal(found, Markers(s).Length);
    }

    [Fact]
    public void FindsWithinFiveSecondsOfTheLastCountOnce()
    {
        Host();
        var s = Tower();
        Engine.Run(5.1f);
        // The second star now shares the first star's position, so the light already rests on it
        // when the first star is found.
        s.PossibleStarPositions[2] = s.PossibleStarPositions[0];
        s.PossibleStarPositions[3] = s.PossibleStarPositions[1];
        Aim(s, s.StarPositions[0], s.StarPositions[1]);
        // The light now rests on the next star too, but the cooldown holds it back.
        Engine.Run(3f);
        // At 3 s after the find the second star is not counted yet, and by 6 s it is; a repeat
        // find waits out a delay of between 3 and 6 s.
        Assert.Single(Markers(s));
        Engine.Run(3f);
        Assert.Equal(2, Markers(s).Length);
    }

    // ---- Security monitors ----

    (SecurityMonitors, ContainmentNumber) Monitors(int count)
    {
        // The sign shows one of count number textures, and its index is the monitor that must end
        // up open.
        var sign = Build<ContainmentNumber>(c => { c.Numbers = Textures(count).ToList(); c.Renderer = Screen(); });
        var m = Spawn<SecurityMonitors>(m =>
        {
            // Each monitor has its own screen and On/Off textures; an open door is recognised by
            // its screen showing OnTexture.
            m.Monitors = Enumerable.Range(0, count).Select(i => new SecurityMonitor { Renderer = Screen(), OnTexture = new Texture2D(), OffTexture = new Texture2D() }).ToList();
            m.MonitorsSfx = Add<AudioSource>(m); m.KeyboardSfx = Make<AudioSource>();
            m.KeyClips = [new AudioClip(), new AudioClip()];
            m.SwitchClip = new AudioClip(); m.EnableClip = new AudioClip(); m.DisableClip = new AudioClip(); m.FailClip = new AudioClip(); m.StartClip = new AudioClip();
            m.CompleteHost = new UnityEvent();
            // The triggers call the puzzle's methods directly, so Use on them acts as a player
            // pressing the keys or the switch.
            m.IncreaseTrigger = Trigger(m.IncreaseSelectedMonitor);
            m.DecreaseTrigger = Trigger(m.DecreaseSelectedMonitor);
            m.SwitchTrigger = Trigger(m.SwitchDoors);
        });
        Engine.Run(5.1f);
        // StartPuzzle runs after the wait, and its start clip is the first non-switch sound the
        // completion test expects.
        m.StartPuzzle();
        return (m, sign);
    }

    /// <summary>
    /// The selected monitor is the one whose emissive red channel is exactly 6; the result is -1
    /// when none is lit.
    /// </summary>
    static int Lit(SecurityMonitors m) => m.Monitors.FindIndex(s => s.Renderer.material.GetColor("_EmissiveColor").r == 6f);
    /// <summary>
    /// A result of -1 means every door is closed.
    /// </summary>
    static int Open(SecurityMonitors m) => m.Monitors.FindIndex(s => Shown(s.Renderer) == s.OnTexture);

    /// <summary>
    /// Steps the selection one monitor at a time until screen is lit. screen must be a valid index,
    /// because the loops end only on a match and the selection stops at both ends.
    /// </summary>
    void Select(SecurityMonitors m, int screen)
    {
        while (Lit(m) < screen) Use(m.IncreaseTrigger);
        while (Lit(m) > screen) Use(m.DecreaseTrigger);
    }

    [Fact]
    public void SecurityMonitorsCompleteWhenTheSignedDoorIsTheOpenOne()
    {
        Host();
        var (m, sign) = Monitors(4);
        // The index of the sign's texture in Numbers gives the monitor that must be open.
        int required = sign.Numbers.IndexOf((Texture2D)Shown(sign.Renderer));
        int open = Open(m);
        // The puzzle starts with a wrong door open, so the player first has to close it.
        Assert.NotEqual(required, open);
        int done = 0;
        m.CompleteHost.AddListener(() => done++);
        Select(m, open);
        Use(m.SwitchTrigger);
        // Switching the open door closes it and leaves none open.
        Assert.Equal(-1, Open(m));
        Select(m, required);
        Use(m.SwitchTrigger);
        Assert.Equal(1, done);
        Assert.Equal(required, Open(m));
        // Leaving out the per-switch clicks, the sounds are the start clip, then the first door
        // closing, then the right one opening.
        Assert.Equal(new[] { m.StartClip, m.DisableClip, m.EnableClip }, m.MonitorsSfx.PlayedOneShots.Where(c => c != m.SwitchClip));
        // Completion locks all three controls.
        Assert.False(m.SwitchTrigger.interactable || m.IncreaseTrigger.interactable || m.DecreaseTrigger.interactable);
    }

    [Fact]
    public void SwitchingAClosedDoorWhileAnotherIsOpenFails()
    {
        Host();
        var (m, _) = Monitors(3);
        int open = Open(m);
        // (open + 1) % 3 is always a different monitor, wrapping 2 to 0.
        Select(m, (open + 1) % 3);
        Use(m.SwitchTrigger);
        // Opening a second door while one is already open plays the fail clip and changes nothing.
        Assert.Equal(m.FailClip, m.MonitorsSfx.PlayedOneShots.Last());
        Assert.Equal(open, Open(m));
    }

    [Fact]
    public void SelectionStopsAtBothEnds()
    {
        Host();
        var (m, _) = Monitors(3);
        Select(m, 0);
        Use(m.DecreaseTrigger);
        Assert.Equal(0, Lit(m));
        Select(m, 2);
        Use(m.IncreaseTrigger);
        Assert.Equal(2, Lit(m));
    }

    [Fact]
    public void MonitorsNeverStartSolved()
    {
        Host();
        var (m, _) = Monitors(2);
        // With two monitors a random draw would match half the time, so 30 passes leave about a
        // one in a billion chance of passing by luck.
        for (int i = 0; i < 30; i++)
        {
            // InitialisePuzzle is private and is called again to reroll the required and open
            // monitors.
            Call(m, "InitialisePuzzle");
            Assert.NotEqual(Get<int>(m, "RequiredMonitorOpen"), Get<int>(m, "MonitorOpen"));
        }
    }

    // ---- Book puzzle ----

    (BookPuzzleController, List<MoveableBook>) Shelf(int books, List<string> log)
    {
        // Each book's trigger calls MoveBook, and the moved bool on its animator shows whether the
        // book is pulled out.
        var list = Enumerable.Range(0, books).Select(_ => Build<MoveableBook>(b =>
        {
            b.BookAnimator = Add<Animator>(b); b.BookSfx = Add<AudioSource>(b);
            b.MoveClip = new AudioClip(); b.MoveBackClip = new AudioClip();
            b.Trigger = Trigger(b.MoveBook);
        })).ToList();
        var shelf = Spawn<BookPuzzleController>(c =>
        {
            c.MoveableBooks = list; c.Animator = Add<Animator>(c); c.LoopingSfx = Add<AudioSource>(c);
            // The host and client completion events share one log, so their order can be checked.
            c.HostEvent = Counted(log, "host"); c.ClientEvent = Counted(log, "client");
        });
        return (shelf, list);
    }

    [Fact]
    public void PullingEveryBookInTimeOpensTheShelf()
    {
        Host();
        var log = new List<string>();
        var (shelf, books) = Shelf(3, log);
        Use(books[0].Trigger);
        // The first pull starts the looping sound that plays while the book timer runs.
        Assert.True(shelf.LoopingSfx.isPlaying);
        // Pulling the rest 5 s later is still within the time limit.
        Engine.Run(5f);
        Use(books[1].Trigger);
        Use(books[2].Trigger);
        Engine.Run(20f);
        Assert.Contains("open", shelf.Animator.Triggers);
        Assert.Equal(new[] { "host", "client" }, log);
        // Completion stops the timer sound and locks every book in its pulled position.
        Assert.False(shelf.LoopingSfx.isPlaying);
        Assert.All(books, b => Assert.True(b.BookAnimator.GetBool("moved") && !b.Trigger.interactable));
    }

    [Fact]
    public void WhenTimeRunsOutTheBooksGoBackAndCanBePulledAgain()
    {
        Host();
        var log = new List<string>();
        var (shelf, books) = Shelf(3, log);
        Use(books[0].Trigger);
        Use(books[1].Trigger);
        // Half a second past BookTimerMax, the two pulled books slide back.
        Engine.Run(shelf.BookTimerMax + 0.5f);
        Assert.False(shelf.LoopingSfx.isPlaying);
        Assert.All(books.Take(2), b => Assert.True(!b.BookAnimator.GetBool("moved") && b.Trigger.interactable && b.BookSfx.PlayedOneShots.Last() == b.MoveBackClip));
        // The third book alone starts a new round and does not complete it.
        Use(books[2].Trigger);
        Assert.Empty(log);
        Use(books[0].Trigger);
        Use(books[1].Trigger);
        // The two re-pulled books join the third within the new round, so completion fires once
        // for the host and then for the client.
        Assert.Equal(new[] { "host", "client" }, log);
    }

    [Fact]
    public void ReachingThePullGoalOpensTheShelf()
    {
        Host();
        var log = new List<string>();
        var (shelf, books) = Shelf(3, log);
        // Lowering BooksPullGoal to 2 makes the third book unnecessary.
        shelf.BooksPullGoal = 2;
        Use(books[0].Trigger);
        Use(books[1].Trigger);
        Assert.Contains("open", shelf.Animator.Triggers);
    }

    // ---- Diner chandeliers ----

    DinerPuzzleController Diner(int count)
    {
        // Each chandelier's trigger calls FlickSwitch, which toggles its light.
        var chandeliers = Enumerable.Range(0, count).Select(_ => Spawn<Chandelier>(c =>
        {
            c.Animator = Add<Animator>(c); c.Light = Add<Light>(c); c.AudioSource = Add<AudioSource>(c);
            c.OnClip = new AudioClip(); c.OffClip = new AudioClip(); c.Flicker = new AudioClip();
            c.Trigger = Trigger(c.FlickSwitch);
        })).ToList();
        return Spawn<DinerPuzzleController>(d =>
        {
            d.Animator = Add<Animator>(d); d.Chandeliers = chandeliers; d.PuzzleCompleteHost = new UnityEvent();
            // There is one gore renderer per chandelier; the rule pairs chandelier i with gore
            // renderer i.
            d.GoreRenderers = Enumerable.Range(0, count).Select(_ => Make<MeshRenderer>()).ToList();
        });
    }

    // The rule the visible gore gives: few means all off, many all on, even follows the gore, odd the inverse.
    [Theory]
    [InlineData(31)] // two gore: all off
    [InlineData(32)] // seven: all on
    [InlineData(3)] // four: as the gore
    [InlineData(1)] // three: the inverse
    public void ChandeliersCompleteWhenTheLightsFollowTheGoreRule(int seed)
    {
        // The seed fixes which gore renderers are shown, so each case lands on one branch of the
        // rule.
        UnityEngine.Random.InitState(seed);
        Host();
        var diner = Diner(8);
        int done = 0;
        diner.PuzzleCompleteHost.AddListener(() => done++);
        Engine.Run(5.1f);
        int gore = diner.GoreRenderers.Count(r => r.enabled);
        // Collects the chandeliers whose light breaks the rule. With 4 gore shown, a chandelier
        // over visible gore should be on; with 3 it should be off; with 2 or fewer all should be
        // off; with 7 or more all should be on.
        var wrong = diner.Chandeliers.Where((c, i) => c.Light.enabled != (gore <= 2 ? false : gore >= 7 || (gore % 2 == 0) == diner.GoreRenderers[i].enabled)).ToList();
        foreach (var c in wrong)
        {
            // The puzzle must not complete until the last wrong light is fixed.
            Assert.Equal(0, done);
            Use(c.Trigger);
        }
        Assert.Equal(1, done);
        Assert.Contains("finish", diner.Animator.Triggers);
        // Exactly one chandelier flickers on completion and plays its flicker clip.
        var flicker = Assert.Single(diner.Chandeliers, c => c.Animator.Triggers.Contains("flicker"));
        Assert.Contains(flicker.Flicker, flicker.AudioSource.PlayedOneShots);
        Assert.All(diner.Chandeliers, c => Assert.False(c.Trigger.interactable));
        // Flicking a switch directly after completion does not fire completion again.
        diner.Chandeliers[0].FlickSwitch();
        Assert.Equal(1, done);
    }

    // ---- Autopsy and morgue ----

    (AutopsyObjective, List<InteractTrigger>) Morgue(List<string> log)
    {
        // Twelve of each are made: report screens, their name labels and the matching morgue slot
        // labels.
        List<TMP_Text> Texts() => Enumerable.Range(0, 12).Select(_ => (TMP_Text)Make<TextMeshPro>()).ToList();
        var autopsy = Spawn<AutopsyObjective>(a =>
        {
            Set(a, "ReportRenderers", Enumerable.Range(0, 12).Select(_ => Screen()).ToList());
            Set(a, "NameTexts", Texts());
            Set(a, "MorgueNameTexts", Texts());
            // There are thirty report pictures for twelve screens, so each draw shows twelve of
            // them.
            Set(a, "ReportTextures", Textures(30).ToList());
        });
        var slots = Enumerable.Range(0, 12).Select(id => Build<MorgueholeChecker>(m =>
        {
            // The test treats slot id as the slot labelled by MorgueNameTexts[id].
            Set(m, "Id", id);
            m.AutopsyObjective = autopsy;
            m.CorrectEvent = Counted(log, "correct" + id);
            // The wrong event takes one argument, which the logger ignores.
            m.WrongEvent = new InteractEvent();
            m.WrongEvent.AddListener(_ => log.Add("wrong" + id));
        })).Select(m => Trigger(m.AutopsyCheck)).ToList();
        return (autopsy, slots);
    }

    [Fact]
    public void MorgueSlotOfTheHintedReportIsCorrectAndOthersWrong()
    {
        Host();
        // The hint exists before the wait, and the test reads the chosen cause from its text.
        var hint = Build<AutopsyHint>(h => h.text = Add<TextMeshPro>(h));
        var log = new List<string>();
        var (autopsy, slots) = Morgue(log);
        Engine.Run(5.1f);
        // CauseOfDeath and ReportTextures are read as parallel lists: cause k is pictured by
        // texture k.
        var causes = Get<List<string>>(autopsy, "CauseOfDeath");
        var textures = Get<List<Texture2D>>(autopsy, "ReportTextures");
        var reports = Get<List<MeshRenderer>>(autopsy, "ReportRenderers");
        var names = Get<List<TMP_Text>>(autopsy, "NameTexts").Select(t => t.text).ToList();
        Assert.Equal(12, names.Distinct().Count());
        Assert.Equal(12, reports.Select(Shown).Distinct().Count());
        // The morgue labels list the same names in the same order as the reports, so the slot
        // found below always has the report's index.
        Assert.Equal(names, Get<List<TMP_Text>>(autopsy, "MorgueNameTexts").Select(t => t.text));
        // The player matches the hint's cause to a report's picture, then that report's name to a morgue slot.
        int report = reports.FindIndex(r => Shown(r) == textures[causes.IndexOf(hint.text.text)]);
        int slot = Get<List<TMP_Text>>(autopsy, "MorgueNameTexts").FindIndex(t => t.text == names[report]);
        Use(slots[slot]);
        // The next slot, with 11 wrapping to 0, fires its wrong event instead.
        Use(slots[(slot + 1) % 12]);
        Assert.Equal(new[] { "correct" + slot, "wrong" + (slot + 1) % 12 }, log);
    }

    [Fact]
    public void EveryDrawHasDistinctNamesAndCausesAndNeedsNoHint()
    {
        Host();
        var (autopsy, _) = Morgue(new List<string>());
        for (int i = 0; i < 20; i++)
        {
            // Rerolls with no AutopsyHint in the scene; each draw must still give twelve distinct
            // names and pictures and a report id from 0 to 11.
            Call(autopsy, "SetupAutopsyValuesServerRpc");
            Assert.Equal(12, Get<List<TMP_Text>>(autopsy, "NameTexts").Select(t => t.text).Distinct().Count());
            Assert.Equal(12, Get<List<MeshRenderer>>(autopsy, "ReportRenderers").Select(Shown).Distinct().Count());
            Assert.InRange(autopsy.ChosenReportId, 0, 11);
        }
    }

    // ---- Mask statue plates ----

    MaskStatueManager Masks(Texture2D[] faces) => Spawn<MaskStatueManager>(m =>
    {
        // Directions 0 to 3 map to North, East, South and West, in the order of the faces array.
        foreach (var (field, i) in new[] { ("NorthImg", 0), ("EastImg", 1), ("SouthImg", 2), ("WestImg", 3) }) Set(m, field, faces[i]);
        Set(m, "ComedyPlate", Screen());
        Set(m, "TragedyPlate", Screen());
    });

    [Fact]
    public void MaskPlatesShowTwoDifferentFacings()
    {
        Host();
        var faces = Textures(4);
        var masks = Masks(faces);
        Engine.Run(5.1f);
        var comedy = Shown(Get<MeshRenderer>(masks, "ComedyPlate"));
        var tragedy = Shown(Get<MeshRenderer>(masks, "TragedyPlate"));
        Assert.NotNull(comedy);
        Assert.NotNull(tragedy);
        Assert.NotEqual(comedy, tragedy);
        // Each plate shows the face at the index of its direction.
        Assert.Equal(faces[masks.ComedyDirection], comedy);
        Assert.Equal(faces[masks.TragedyDirection], tragedy);
    }

    [Fact]
    public void EveryRollPicksTwoDifferentFacings()
    {
        Host();
        var masks = Masks(Textures(4));
        var seen = new HashSet<int>();
        for (int i = 0; i < 40; i++)
        {
            Call(masks, "SetMaskValueServerRpc");
            Assert.NotEqual(masks.ComedyDirection, masks.TragedyDirection);
            seen.Add(masks.ComedyDirection);
            seen.Add(masks.TragedyDirection);
        }
        // Over forty rolls every one of the four directions has to appear on some plate.
        Assert.Equal(new[] { 0, 1, 2, 3 }, seen.OrderBy(d => d));
    }
}
