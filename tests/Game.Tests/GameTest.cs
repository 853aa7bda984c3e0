using System;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each test starts from an empty engine: no objects, time at zero, no input.
/// </summary>
public abstract class GameTest : IDisposable
{
    static GameTest()
    {
        // Saved preferences go to a folder of the tests' own, not the player's.
        Environment.SetEnvironmentVariable("GAME_PERSISTENT_DATA", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Game.Tests"));
    }

    protected GameTest()
    {
        EngineHost.Reset();
        UnityEngine.Random.InitState(1);
    }

    public virtual void Dispose()
    {
        EngineHost.Reset();
    }

    /// <summary>A scene object with one component, awake as a loaded scene's would be.</summary>
    protected static T Spawn<T>(string name = null) where T : Component
    {
        return new GameObject(name ?? typeof(T).Name).AddComponent<T>();
    }

    /// <summary>Adds T to the object with its fields (name, value pairs) set before it wakes, as a scene's are.</summary>
    protected internal static T Add<T>(GameObject go, params object[] fields) where T : Component
    {
        go.SetActive(false);
        T component = go.AddComponent<T>();
        for (int i = 0; i < fields.Length; i += 2)
        {
            EngineHost.Set(component, (string)fields[i], fields[i + 1]);
        }
        go.SetActive(true);
        return component;
    }

    protected internal static GameItem Item(GameItem.GameItemType type, int amount = 1)
    {
        return new GameItem { itemType = type, amount = amount };
    }

    /// <summary>Starts the game scene as play/ does and lets its first frames run.</summary>
    protected static void StartGame(float seconds = 0.1f)
    {
        GameScene.Register();
        EngineHost.Start(GameScene.SceneName);
        EngineHost.Run(seconds);
    }

    /// <summary>Starts the game scene with more objects in it, added as the scene is built (before anything wakes); those of before come ahead of the scene's own.</summary>
    protected static void StartLevel(Action extras, Action before = null)
    {
        GameScene.Register();
        EngineHost.RegisterScene(GameScene.SceneName, () =>
        {
            before?.Invoke();
            GameScene.Build();
            extras();
        });
        EngineHost.Start(GameScene.SceneName);
    }

    /// <summary>Runs frames with the given keys held in each.</summary>
    protected static void Hold(int frames, params string[] keys)
    {
        for (int i = 0; i < frames; i++)
        {
            EngineHost.Hold(keys);
            EngineHost.Step();
        }
    }
}
