using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelroRia.Tests;

/// <summary>
/// The shared setup: a fresh stand-in world per test, the host's game objects, components built as
/// a scene holds them (fields wired before Awake), and private serialized fields.
/// </summary>
public abstract class World
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "selroria-tests", Guid.NewGuid().ToString("N"));
    protected PlayerControllerB Player;

    protected World()
    {
        Engine.Reset();
        UnityEngine.Random.InitState(1);
        Directory.CreateDirectory(Folder);
        BepInEx.Paths.ConfigPath = Folder;
        LethalModDataLib.Base.ModDataContainer.SaveFolder = Folder;
        ES3.SaveFolder = Folder;
        if (HarmonyLib.Harmony.HasAnyPatches(SelroRiaPlugin.Harmony.Id)) SelroRiaPlugin.Harmony.UnpatchAll(SelroRiaPlugin.Harmony.Id);
        SelroRiaPlugin.CurrentSave = null;
    }

    /// <summary>Loads the plug-in as the mod loader does: its Awake binds the config and applies the save patches.</summary>
    protected static SelroRiaPlugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<SelroRiaPlugin>();

    /// <summary>Loads the plug-in, starts the host and runs the round's first frame, so the save loads as on a round start.</summary>
    protected PlayerControllerB StartRound()
    {
        LoadPlugin();
        Host();
        Engine.Frame();
        return Player;
    }

    /// <summary>Starts the host with the game's singletons and one local player, as a round on the host has them.</summary>
    protected PlayerControllerB Host()
    {
        var manager = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        var game = new GameObject("Game");
        var network = game.AddComponent<GameNetworkManager>();
        network.isHostingGame = true;
        game.AddComponent<HUDManager>();
        game.AddComponent<TimeOfDay>();
        game.AddComponent<SoundManager>();
        game.AddComponent<RoundManager>().currentLevel = new SelectableLevel { sceneName = "Level1" };
        Player = NewPlayer(0);
        network.localPlayerController = Player;
        Build<StartOfRound>(s => s.allPlayerScripts = [Player]);
        manager.StartHost();
        return Player;
    }

    protected static PlayerControllerB NewPlayer(ulong id)
    {
        var player = new GameObject("Player" + id).AddComponent<PlayerControllerB>();
        player.playerClientId = id;
        player.itemAudio = player.gameObject.AddComponent<AudioSource>();
        return player;
    }

    /// <summary>A component as a scene holds it: its fields are wired before the engine wakes it.</summary>
    protected static T Build<T>(Action<T> wire = null, string name = null) where T : Component
    {
        var go = new GameObject(name ?? typeof(T).Name);
        go.SetActive(false);
        var component = go.AddComponent<T>();
        wire?.Invoke(component);
        go.SetActive(true);
        return component;
    }

    /// <summary>Builds a networked component and spawns it on the running host.</summary>
    protected static T Spawn<T>(Action<T> wire = null) where T : NetworkBehaviour
    {
        var component = Build(wire);
        (component.GetComponent<NetworkObject>() ?? component.gameObject.AddComponent<NetworkObject>()).Spawn();
        return component;
    }

    /// <summary>A trigger whose onInteract the scene wires to the given call.</summary>
    protected static InteractTrigger Trigger(Action act)
    {
        var trigger = Make<InteractTrigger>();
        trigger.onInteract.AddListener(_ => act());
        return trigger;
    }

    /// <summary>The local player uses a trigger, which must be interactable.</summary>
    protected void Press(InteractTrigger trigger)
    {
        Assert.True(trigger.interactable);
        trigger.onInteract.Invoke(Player);
    }

    protected static List<T> Many<T>(int n, Func<T> make) => Enumerable.Range(0, n).Select(_ => make()).ToList();

    protected static T Add<T>(Component owner) where T : Component => owner.gameObject.AddComponent<T>();
    protected static T Make<T>(string name = null) where T : Component => new GameObject(name ?? typeof(T).Name).AddComponent<T>();

    static FieldInfo Field(Type type, string name)
    {
        for (var t = type; t != null; t = t.BaseType)
        {
            var f = t.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (f != null) return f;
        }
        throw new MissingFieldException(type.Name, name);
    }

    protected static void Set(object target, string field, object value) => Field(target.GetType(), field).SetValue(target, value);
    protected static T Get<T>(object target, string field) => (T)Field(target.GetType(), field).GetValue(target);

    protected static object Call(object target, string method, params object[] args)
    {
        for (var t = target.GetType(); t != null; t = t.BaseType)
        {
            var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            if (m != null) return m.Invoke(target, args);
        }
        throw new MissingMethodException(target.GetType().Name, method);
    }
}
