using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

/// <summary>Ambient sound and light zones (H2) and the scenery that moves on its own (H3).</summary>
public class SceneryTests : GameTest
{
    /// <summary>A trigger box holding T, its fields (name, value pairs) set before it wakes, as a scene's are.</summary>
    private static T Zone<T>(Vector3 center, Vector3 size, params object[] fields) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.SetActive(false);
        go.transform.position = center;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = true;
        T zone = go.AddComponent<T>();
        for (int i = 0; i < fields.Length; i += 2)
        {
            EngineHost.Set(zone, (string)fields[i], fields[i + 1]);
        }
        go.SetActive(true);
        return zone;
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
        Zone<AmbientZoneTrigger>(new Vector3(0f, 1f, 10f), new Vector3(6f, 4f, 6f), "zoneAmbient", clipA);
        Zone<AmbientZoneTrigger>(new Vector3(0f, 1f, 14f), new Vector3(6f, 4f, 6f), "zoneAmbient", clipB);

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
        Zone<StairAmbientTrigger>(new Vector3(20f, 1f, 0f), new Vector3(6f, 4f, 10f),
            "upClip", up, "downClip", GameScene.Clip("stepsDown", 5f), "ambientVolume", 0.4f);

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

    [Fact]
    public void ZonesSwitchLightsAndGlitchesWhileShotsAndGhostLightRunOnTheirOwn()
    {
        StartGame();
        Transform player = GameObject.FindWithTag("Player").transform;

        Light[] lamps = { Spawn<Light>("Lamp1"), Spawn<Light>("Lamp2") };
        lamps[0].enabled = lamps[1].enabled = false;
        AudioSource switchSource = Spawn<AudioSource>("Switch");
        Zone<LightTrigger>(new Vector3(0f, 1f, 10f), new Vector3(6f, 4f, 6f),
            "targetLights", lamps, "audioSource", switchSource, "switchSound", GameScene.Clip("switch", 0.1f));
        Teleport(player, new Vector3(0f, 1f, 10f), 0.1f);
        Assert.True(lamps[0].enabled && lamps[1].enabled);
        Assert.Equal(1, EngineHost.OneShotCount(switchSource));
        Teleport(player, new Vector3(0f, 1f, 0f), 0.1f);
        Assert.False(lamps[0].enabled || lamps[1].enabled);

        // Inside the glitch zone, looking at a wall tagged "Glitch": the volume fades in and
        // images fly out from the HUD canvas, which the zone finds by name.
        var wall = new GameObject("GlitchWall");
        wall.tag = "Glitch";
        wall.transform.position = new Vector3(-20f, 1.6f, 8f);
        wall.AddComponent<BoxCollider>().size = new Vector3(4f, 4f, 1f);
        Volume volume = Spawn<Volume>();
        Zone<GlitchLookSpread>(new Vector3(-20f, 1f, 0f), new Vector3(6f, 4f, 6f),
            "lookVolume", volume, "imagePrefab", EngineHost.Prefab("GlitchImage", go => go.AddComponent<RectTransform>().gameObject.AddComponent<Image>()));
        Transform canvas = GameObject.Find("CanvasUI").transform;
        Teleport(player, new Vector3(-20f, 1f, 0f), 0.7f);
        Assert.True(volume.enabled);
        Assert.InRange(volume.weight, 0.3f, 0.4f);
        RectTransform[] images = canvas.Cast<Transform>().Where(t => t.name.StartsWith("GlitchImage")).Cast<RectTransform>().ToArray();
        Assert.Equal(6, images.Length);
        float spread = images[0].anchoredPosition.magnitude;
        EngineHost.Step();
        Assert.True(images[0].anchoredPosition.magnitude > spread);
        float weight = volume.weight;
        Teleport(player, new Vector3(-17.5f, 1f, 0f), 0.1f);
        Assert.True(volume.enabled, "looking away inside the zone fades the volume out");
        Assert.InRange(volume.weight, weight - 0.06f, weight - 0.04f);
        Teleport(player, new Vector3(0f, 1f, 0f), 0.1f);
        Assert.False(volume.enabled);
        Assert.Equal(0f, volume.weight);

        AudioSource battle = Spawn<AudioSource>("Battle");
        AmbientShootSound shots = battle.gameObject.AddComponent<AmbientShootSound>();
        shots.source = battle;
        shots.shotSounds = new[] { GameScene.Clip("shot1", 0.1f), GameScene.Clip("shot2", 0.1f) };
        shots.maxDelay = 1f;
        EngineHost.Run(3f);
        int heard = EngineHost.OneShotCount(battle);
        Assert.InRange(heard, 3, 6);
        shots.StopBattleSound();
        EngineHost.Run(3f);
        Assert.Equal(heard, EngineHost.OneShotCount(battle));

        Light ghostLight = Spawn<Light>("Ghost");
        ghostLight.type = LightType.Spot;
        ghostLight.gameObject.AddComponent<GhostEssence>();
        Assert.Equal(LightType.Point, ghostLight.type);
        var intensities = new System.Collections.Generic.HashSet<float>();
        for (int i = 0; i < 20; i++)
        {
            EngineHost.Step();
            Assert.InRange(ghostLight.intensity, 1.8f * 0.72f, 1.8f * 1.2f);
            Assert.InRange(ghostLight.range, 3.2f * 0.76f, 3.2f);
            intensities.Add(ghostLight.intensity);
        }
        Assert.True(intensities.Count > 10, "the ghost light flickers");
        Assert.NotEqual(Color.white, ghostLight.color);
        Assert.Empty(EngineHost.Exceptions);
    }
}
