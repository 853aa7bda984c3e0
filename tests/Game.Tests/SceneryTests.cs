using UnityEngine;
using Xunit;

/// <summary>Ambient sound and light zones (H2) and the scenery that moves on its own (H3).</summary>
public class SceneryTests : GameTest
{
    private static T Zone<T>(Vector3 center, Vector3 size) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go.AddComponent<T>();
    }

    private static void Teleport(Transform player, Vector3 position, float seconds = 1.2f)
    {
        player.position = position;
        EngineHost.Run(seconds);
    }

    [Fact]
    public void AmbientZonesStackAndStairsSwapStepClipsThatResume()
    {
        StartGame(1.2f);
        Transform player = GameObject.FindWithTag("Player").transform;
        AudioSource ambient = GameObject.Find("Managers").GetComponent<AudioSource>();
        AudioClip main = LevelManager.Instance.GetMainAmbient();
        Assert.Same(main, ambient.clip);

        AudioClip clipA = GameScene.Clip("zoneA", 30f);
        AudioClip clipB = GameScene.Clip("zoneB", 30f);
        EngineHost.Set(Zone<AmbientZoneTrigger>(new Vector3(0f, 1f, 10f), new Vector3(6f, 4f, 6f)), "zoneAmbient", clipA);
        EngineHost.Set(Zone<AmbientZoneTrigger>(new Vector3(0f, 1f, 14f), new Vector3(6f, 4f, 6f)), "zoneAmbient", clipB);

        Teleport(player, new Vector3(0f, 1f, 8f));
        Assert.Same(clipA, ambient.clip);
        Teleport(player, new Vector3(0f, 1f, 12f));
        Assert.Same(clipB, ambient.clip);
        Teleport(player, new Vector3(0f, 1f, 8f));
        Assert.Same(clipA, ambient.clip);
        Teleport(player, new Vector3(0f, 1f, 0f));
        Assert.Same(main, ambient.clip);
        Assert.True(ambient.isPlaying);
        Assert.Equal(1f, ambient.volume);

        AudioClip up = GameScene.Clip("stepsUp", 5f);
        StairAmbientTrigger stairs = Zone<StairAmbientTrigger>(new Vector3(20f, 1f, 0f), new Vector3(6f, 4f, 10f));
        EngineHost.Set(stairs, "upClip", up);
        EngineHost.Set(stairs, "downClip", GameScene.Clip("stepsDown", 5f));
        EngineHost.Set(stairs, "ambientVolume", 0.4f);

        Teleport(player, new Vector3(20f, 1f, -3f), 0.1f);
        Assert.False(ambient.isPlaying);
        Assert.Equal(0.4f, ambient.volume, 3);
        Hold(15, "W");
        Assert.Same(up, ambient.clip);
        Assert.True(ambient.isPlaying);
        float paused = ambient.time;
        Hold(10);
        Assert.False(ambient.isPlaying);
        Assert.Equal(paused, ambient.time, 2);
        Hold(5, "W");
        Assert.True(ambient.isPlaying);
        Assert.True(ambient.time > paused + 0.05f, "the step clip resumes where it paused");

        Teleport(player, new Vector3(0f, 1f, 0f));
        Assert.Same(main, ambient.clip);
        Assert.True(ambient.isPlaying);
        Assert.Equal(1f, ambient.volume);
        Assert.Empty(EngineHost.Exceptions);
    }
}
