using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using SelroRia.Features;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SelroRia.Tests;

public class ActionFigureBattleTests : World
{
    ActionFigureBoard board;
    PlayerControllerB other;
    ActionFigureItem figureA, figureB;

    // The board as a scene holds it: every serialized part under it (transforms authored hidden, renderers with a
    // material), each InteractTrigger's onInteract wired to the board's call; two figure items and a second player.
    void Table()
    {
        Host();
        other = NewPlayer(1);
        StartOfRound.Instance.allPlayerScripts = [Player, other];
        board = Spawn<ActionFigureBoard>(b =>
        {
            b.NetworkObject = Add<NetworkObject>(b);
            foreach (var f in typeof(ActionFigureBoard).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                if (f.IsDefined(typeof(SerializeField)) && f.FieldType != typeof(ActionFigure)) f.SetValue(b, Part(f.FieldType, f.Name, b.transform));
        });
        Trigger("ActionfigurePlaceTriggerA").onInteract.AddListener(board.PlaceActionFigureA);
        Trigger("ActionfigurePlaceTriggerB").onInteract.AddListener(board.PlaceActionFigureB);
        Trigger("GameStartTrigger").onInteract.AddListener(_ => board.StartGame());
        for (int i = 0; i < 4; i++)
        {
            int slot = i;
            Triggers("MoveTriggersA")[i].onInteract.AddListener(_ => board.PickMoveA(slot));
            Triggers("MoveTriggersB")[i].onInteract.AddListener(_ => board.PickMoveB(slot));
            Triggers("StealTriggersA")[i].onInteract.AddListener(_ => board.PickCardToStealA(slot));
            Triggers("StealTriggersB")[i].onInteract.AddListener(_ => board.PickCardToStealB(slot));
        }
        figureA = Spawn<ActionFigureItem>(Figure);
        figureB = Spawn<ActionFigureItem>(Figure);
    }

    static void Figure(ActionFigureItem f) { Add<GrabbableObject>(f); Add<BoxCollider>(f); Add<Animator>(f); }

    static object Part(Type type, string name, Transform parent)
    {
        if (type.IsGenericType)
        {
            var list = (IList)Activator.CreateInstance(type);
            int count = name.StartsWith("Health") ? 16 : name == "AttackCardTextures" ? 12 : 4;
            for (int i = 0; i < count; i++) list.Add(Part(type.GetGenericArguments()[0], name + i, parent));
            return list;
        }
        if (type == typeof(AnimationCurve)) return new AnimationCurve(new Keyframe(0, 0), new Keyframe(1, 1));
        if (!typeof(Component).IsAssignableFrom(type)) return Activator.CreateInstance(type);
        var go = new GameObject(name);
        go.transform.SetParent(parent);
        go.transform.localScale = Vector3.zero;
        var part = type == typeof(Transform) ? go.transform : go.AddComponent(type);
        if (part is Renderer r) r.material = new Material();
        return part;
    }

    InteractTrigger Trigger(string field) => Get<InteractTrigger>(board, field);
    List<InteractTrigger> Triggers(string field) => Get<List<InteractTrigger>>(board, field);

    // What the game does when a player picks an item up: the player holds it, in hand.
    static void Hold(PlayerControllerB player, GrabbableObject item)
    {
        player.isHoldingObject = true;
        player.currentlyHeldObjectServer = item;
        item.isHeld = true;
        item.playerHeldBy = player;
        item.transform.SetParent(player.transform);
    }

    // A player's interaction made on that player's own client: the client RPCs it causes see that player as local.
    static void On(PlayerControllerB player, Action act)
    {
        var network = GameNetworkManager.Instance;
        var local = network.localPlayerController;
        network.localPlayerController = player;
        act();
        network.localPlayerController = local;
    }

    void Place()
    {
        Hold(Player, figureA.GrabbableObject);
        Trigger("ActionfigurePlaceTriggerA").onInteract.Invoke(Player);
        On(other, () =>
        {
            Hold(other, figureB.GrabbableObject);
            Trigger("ActionfigurePlaceTriggerB").onInteract.Invoke(other);
        });
        Engine.Run(1);
    }

    int[] Hand(string side) => Get<int[]>(board, "PlayerMoves" + side);
    ActionFigure Fig(string side) => Get<ActionFigure>(board, "Figure" + side);
    int Shown(string tokens) => Get<List<Transform>>(board, tokens).Count(t => t.localScale.x > 0.5f);
    bool Played(string source, string clip) => Get<AudioSource>(board, source).PlayedOneShots.Contains(Get<AudioClip>(board, clip));

    void Begin()
    {
        Table();
        Place();
        Trigger("GameStartTrigger").onInteract.Invoke(Player);
        Engine.Run(3);
    }

    // Both sides play their first card, rigged to the given moves; the round resolves and the next is dealt.
    void Play(int moveA, int moveB, float wait = 4.1f)
    {
        Hand("A")[0] = moveA;
        Hand("B")[0] = moveB;
        Triggers("MoveTriggersA")[0].onInteract.Invoke(Player);
        On(other, () => Triggers("MoveTriggersB")[0].onInteract.Invoke(other));
        Engine.Run(wait);
    }

    [Fact]
    public void TwoPlayersPlaceTheirFiguresAndBattleUntilOneFalls()
    {
        Table();
        Place();
        Assert.Same(board.transform, figureA.transform.parent);
        Assert.Same(board.transform, figureB.transform.parent);
        Assert.False(Player.isHoldingObject || other.isHoldingObject);
        Assert.False(Trigger("ActionfigurePlaceTriggerA").interactable);
        Assert.True(Trigger("GameStartTrigger").interactable);

        UnityEngine.Random.InitState(20);
        Trigger("GameStartTrigger").onInteract.Invoke(Player);
        Engine.Run(3);
        var music = Get<AudioSource>(board, "TableMusicSfx");
        Assert.True(music.isPlaying);
        Assert.True(Played("RadioSfx", "BattleStartClip"));
        Assert.Equal((4, 4), (Shown("HealthTokenTransformsA"), Shown("HealthTokenTransformsB")));
        Assert.False(figureA.GrabbableObject.grabbable);
        // The host controls A: A's cards are dealt face up to it and playable; B's are played on the other's client.
        var cardsA = Triggers("MoveTriggersA");
        Assert.Equal(["Play Blast : [E]", "Play Steal : [E]", "Play Clear : [E]", "Play Punch : [E]"], cardsA.Select(t => t.hoverTip));
        Assert.True(cardsA.All(t => t.interactable));
        Assert.False(Triggers("MoveTriggersB")[0].interactable);

        cardsA[0].onInteract.Invoke(Player);
        Assert.False(cardsA[1].interactable);
        On(other, () => Triggers("MoveTriggersB")[0].onInteract.Invoke(other));
        Engine.Run(4.5f);
        Assert.Equal(["BattleStart", "BattleBlast"], figureA.Animator.Triggers);
        Assert.Equal(["BattleStart", "BattleAttack"], figureB.Animator.Triggers);
        Assert.Equal((3, 2), (Shown("HealthTokenTransformsA"), Shown("HealthTokenTransformsB")));
        Assert.Equal("Play Blast : [E]", cardsA[0].hoverTip);

        cardsA[0].onInteract.Invoke(Player);
        On(other, () => Triggers("MoveTriggersB")[0].onInteract.Invoke(other));
        Engine.Run(8);
        Assert.Equal("BattleWin", figureA.Animator.Triggers.Last());
        Assert.Equal("BattleLose", figureB.Animator.Triggers.Last());
        Assert.True(Played("RadioSfx", "BattleEndClip"));
        Assert.False(music.isPlaying);
        Assert.Equal((0, 0), (Shown("HealthTokenTransformsA"), Shown("HealthTokenTransformsB")));
        Assert.True(figureB.GrabbableObject.grabbable && figureB.Collider.enabled);

        Hold(other, figureB.GrabbableObject);
        Engine.Frames(1);
        Assert.True(Trigger("ActionfigurePlaceTriggerB").interactable);
        Assert.False(Trigger("GameStartTrigger").interactable);
    }

    [Fact]
    public void WeightedDrawFollowsTheWeightsAndStopsEachCardAtItsCap()
    {
        Table();
        var moves = Get<List<Move>>(board, "Moves");
        var drawn = new int[moves.Count];
        for (int i = 0; i < 1310; i++)
        {
            Call(board, "ResetCardCaps");
            drawn[(int)Call(board, "ChooseWeightedCard")]++;
        }
        for (int m = 0; m < moves.Count; m++) Assert.InRange(drawn[m], moves[m].Weight * 5, moves[m].Weight * 15 + 5);

        // Between cap resets no card is drawn past its MaxPlayed, so as many draws as all caps together use up every cap.
        Call(board, "ResetCardCaps");
        drawn = new int[moves.Count];
        for (int i = 0; i < moves.Sum(m => m.MaxPlayed); i++) drawn[(int)Call(board, "ChooseWeightedCard")]++;
        Assert.Equal(moves.Select(m => m.MaxPlayed), drawn);
    }

    [Theory]
    [InlineData(10, 15, 16)]
    [InlineData(5, 15, 16)]
    [InlineData(10, 4, 8)]
    public void HealingStopsAtSixteen(int heal, int health, int healed)
    {
        Begin();
        Fig("A").Health = health;
        Play(heal, 1);
        Assert.Equal(healed, Fig("A").Health);
    }

    [Fact]
    public void ToxicRoundsBeginAtRoundSixteen()
    {
        Begin();
        Set(board, "roundCounter", 15); // the battle is at its fifteenth round
        Play(1, 1);
        Assert.Equal((4, 4), (Fig("A").Health, Fig("B").Health));
        Assert.False(Played("TableSfx", "ToxicRoundClip"));
        Play(9, 9);
        Assert.Equal((3, 3), (Fig("A").Health, Fig("B").Health));
        Assert.True(Played("TableSfx", "ToxicRoundClip"));
    }

    // A figure at zero is covered by the whole battle; both at zero, a controlling player's death and the timeout here.
    // The timeout, which the code calls a draw, crowned B before the mend.
    [Theory]
    [InlineData("both fall", null)]
    [InlineData("player A dies", "B")]
    [InlineData("player B dies", "A")]
    [InlineData("timeout", null)]
    public void EachEndDecidesTheWinner(string end, string winner)
    {
        Begin();
        if (end == "both fall")
        {
            Fig("A").Health = Fig("B").Health = 3;
            Play(7, 0);
        }
        if (end == "player A dies") Player.KillPlayer(Vector3.zero);
        if (end == "player B dies") other.KillPlayer(Vector3.zero);
        Engine.Run(end == "timeout" ? 241 : 4);
        Assert.False(Get<bool>(board, "InBattle"));
        Assert.Equal(winner == "A", figureA.Animator.Triggers.Contains("BattleWin"));
        Assert.Equal(winner == "B", figureB.Animator.Triggers.Contains("BattleWin"));
        Assert.Equal(winner != null, Played("RadioSfx", "BattleEndClip"));
        Assert.True(figureA.GrabbableObject.grabbable && Trigger("GameStartTrigger").interactable);
    }

    // Before the mend the steal cards stayed playable after the battle ended and dealt a hand outside it.
    [Fact]
    public void AnEndDuringAStealPickLocksTheStealCards()
    {
        Begin();
        Play(4, 1);
        Assert.True(Triggers("StealTriggersA")[0].interactable);
        other.KillPlayer(Vector3.zero);
        Engine.Run(4);
        Assert.False(Get<bool>(board, "InBattle"));
        Assert.All(Triggers("StealTriggersA"), t => Assert.False(t.interactable));
    }

    // Before the mend one player controlling both figures ended the battle twice by dying.
    [Fact]
    public void OnePlayerAsBothSidesDyingEndsTheBattleOnce()
    {
        Table();
        Hold(Player, figureA.GrabbableObject);
        Trigger("ActionfigurePlaceTriggerA").onInteract.Invoke(Player);
        Hold(Player, figureB.GrabbableObject);
        Trigger("ActionfigurePlaceTriggerB").onInteract.Invoke(Player);
        Engine.Run(1);
        Trigger("GameStartTrigger").onInteract.Invoke(Player);
        Engine.Run(3);
        Player.KillPlayer(Vector3.zero);
        Engine.Run(4);
        Assert.Single(figureA.Animator.Triggers, t => t is "BattleWin" or "BattleLose");
        Assert.Single(figureB.Animator.Triggers, t => t is "BattleWin" or "BattleLose");
    }

    // Before the mend the other player's press on A, with no figure in hand, made them A's controller.
    [Fact]
    public void HoldingAnotherItemPlacesNothingAndTakesNoSide()
    {
        Table();
        var flashlight = Spawn<GrabbableObject>();
        Hold(Player, figureA.GrabbableObject);
        Trigger("ActionfigurePlaceTriggerA").onInteract.Invoke(Player);
        On(other, () =>
        {
            Hold(other, flashlight);
            Trigger("ActionfigurePlaceTriggerA").onInteract.Invoke(other);
        });
        Assert.Same(flashlight, other.currentlyHeldObjectServer);
        Assert.Same(other.transform, flashlight.transform.parent);

        Hold(Player, figureB.GrabbableObject);
        Trigger("ActionfigurePlaceTriggerB").onInteract.Invoke(Player);
        Engine.Run(1);
        Trigger("GameStartTrigger").onInteract.Invoke(Player);
        Engine.Run(1);
        Assert.True(Triggers("MoveTriggersA")[0].interactable && Triggers("MoveTriggersB")[0].interactable);
    }

    // A battle lost in the round A played Defend or Clear: before the mend the next battle began with A defended
    // (the punch did nothing) or with both hands wiped after its first round.
    [Theory]
    [InlineData(8)]
    [InlineData(6)]
    public void NothingOfABattleCarriesIntoTheNext(int lastMove)
    {
        Begin();
        Fig("A").Health = 1;
        Play(lastMove, 0);
        Assert.False(Get<bool>(board, "InBattle"));
        Engine.Run(2);
        Trigger("GameStartTrigger").onInteract.Invoke(Player);
        Engine.Run(3);
        var kept = Hand("A")[1..];
        Play(0, 0, 1.1f);
        Assert.Equal(3, Fig("A").Health);
        Assert.Equal(kept, Hand("A")[1..]);
    }
}
