/*
 * Tests the heartbeat feature end to end through the engine host. The first test builds a scene
 * with a PulseRhythm monitor and its HUD, a heart, a tip and two link cubes. It then uses
 * simulated shots, E presses and a player move to carry the pulse from calm to overload and back.
 * Its assertions read the rhythm flags, the heart's Animator and AudioSource, the tip's alpha and
 * the green of the pixels drawn into the wave sprite. The remaining tests check PulseRhythm more
 * directly: a cube armed while inactive, hit grading against BeatDistance, the Overloaded,
 * Flatlined and CrisisCleared events, and an overload's beep stopping once it calms.
 */
using System.Linq;
using DigitalRuby.LightningBolt;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The heartbeat (W12): shots drive PulseRhythm, a crisis stops the heart, linked cubes revive it.</summary>
public class PulseTests : GameTest
{
    /// <summary>
    /// Builds a one-unit trigger box with a PulseInteractCube and sets its private lightningPrefab
    /// through EngineHost.Set; passing null gives a cube with no bolt prefab, as the second cube in
    /// the main test uses.
    /// </summary>
    private static PulseInteractCube Cube(string name, Vector3 position, GameObject lightning)
    {
        GameObject cube = WeaponTests.Box(name, position, Vector3.one, "Default");
        cube.GetComponent<BoxCollider>().isTrigger = true;
        PulseInteractCube link = cube.AddComponent<PulseInteractCube>();
        EngineHost.Set(link, "lightningPrefab", lightning);
        return link;
    }

    /// <summary>Whether the monitor's wave holds an opaque pixel of the line colour with this green.</summary>
    private static bool WaveDrawn(Image wave, float green)
    {
        Texture2D texture = wave.sprite.texture;
        // Scans every pixel and returns at the first that is nearly opaque (alpha above 0.99) with
        // green within 0.01 of the target; red and blue are ignored, so the line colours are told
        // apart by green alone, and a texture of zero size yields false.
        for (int x = 0; x < texture.width; x++)
        {
            for (int y = 0; y < texture.height; y++)
            {
                Color c = texture.GetPixel(x, y);
                if (c.a > 0.99f && Mathf.Abs(c.g - green) < 0.01f)
                {
                    return true;
                }
            }
        }
        return false;
    }

    [Fact]
    public void ShotsOverloadThePulseTheHeartStopsAndLinkingEveryArmedCubeRevivesIt()
    {
        // Filled in by StartArmed's setup callback and read after it returns.
        PulseRhythm pulse = null;
        Animator heart = null;
        PulseInteractCube first = null;
        PulseInteractCube last = null;
        WeaponTests.StartArmed((camera, weapons) =>
        {
            var monitor = new GameObject("Pulse");
            pulse = monitor.AddComponent<PulseRhythm>();
            // With 0.3 per shot, one shot leaves Amplitude01 at 0.75 and a second shot half a
            // second later is enough to overload, as the asserts below check.
            EngineHost.Set(pulse, "amplitudePerShot", 0.3f);
            monitor.AddComponent<AudioSource>();
            Transform screen = GameScene.Ui("Monitor", monitor.transform, typeof(Canvas)).transform;
            GameScene.Ui("Background", screen, typeof(Image));
            GameScene.Ui("Wave", screen, typeof(Image));
            monitor.AddComponent<PulseRhythmHud>();

            var heartObject = new GameObject("Heart");
            heartObject.transform.position = new Vector3(3f, 1.6f, 6f);
            heart = heartObject.AddComponent<Animator>();
            heartObject.AddComponent<AudioSource>().clip = GameScene.Clip("beat");
            heartObject.AddComponent<HeartSphere>();
            // The tip hangs under the CanvasUI that StartArmed's scene already holds, found by
            // name.
            GameScene.Ui("HeartbeatTip", GameObject.Find("CanvasUI").transform).AddComponent<HeartbeatTipUI>();

            first = Cube("CubeA", new Vector3(0f, 1.6f, 2f), EngineHost.Prefab("Bolt", go => go.AddComponent<LightningBoltScript>()));
            last = Cube("CubeB", new Vector3(6f, 1.6f, 2f), null);
        });
        AudioSource heartbeat = heart.GetComponent<AudioSource>();
        CanvasGroup tip = GameObject.Find("HeartbeatTip").GetComponent<CanvasGroup>();
        Image wave = GameObject.Find("Wave").GetComponent<Image>();
        // Before any shot: the heart animates and beats, the tip is hidden and the wave uses the
        // normal green of 198/255.
        Assert.True(heart.enabled && heartbeat.isPlaying);
        Assert.Equal(0f, tip.alpha);
        Assert.True(WaveDrawn(wave, 198f / 255f));

        // E with no crisis running leaves the cube unlinked, checked just after the shot.
        Hold(1, "E");
        Hold(1, "Mouse0");
        Assert.False(first.IsLinked);
        Assert.Equal(0.75f, pulse.Amplitude01, 2);
        EngineHost.Run(0.5f);
        Hold(1, "Mouse0");
        // The second shot overloads: the heart stops, the tip shows fully, the wave switches to
        // green 64/255 and both cubes become armed.
        Assert.True(pulse.IsOverloaded);
        Assert.False(heart.enabled || heartbeat.isPlaying);
        Assert.Equal(1f, tip.alpha);
        Assert.True(WaveDrawn(wave, 64f / 255f));
        Assert.True(first.IsArmed && last.IsArmed);

        Hold(1, "E");
        Assert.True(first.IsLinked);
        // The link bolt is a line with more than two points, and the tip stays up because CubeB is
        // still unlinked.
        Assert.True(GameObject.Find("LinkLightning_CubeA").GetComponent<LineRenderer>().positionCount > 2);
        Assert.Equal(1f, tip.alpha);

        // Puts the player at x = 6, in front of CubeB at (6, 1.6, 2); the empty Hold lets a frame
        // pass before E is pressed.
        GameObject.FindWithTag("Player").transform.position = new Vector3(6f, 1f, 0f);
        Hold(1);
        Hold(1, "E");
        // Linking the last armed cube clears the crisis: the heart restarts, the tip hides, both
        // cubes disarm and CubeA's bolt object is gone.
        Assert.False(pulse.IsOverloaded);
        Assert.True(heart.enabled && heartbeat.isPlaying);
        Assert.Equal(0f, tip.alpha);
        Assert.False(first.IsArmed || last.IsArmed);
        Assert.Null(GameObject.Find("LinkLightning_CubeA"));
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void ACubeArmedBeforeItWakesCanStillBeLinked()
    {
        StartGame();
        GameObject box = WeaponTests.Box("Cube", new Vector3(0f, 1.6f, 2f), Vector3.one, "Default");
        box.GetComponent<BoxCollider>().isTrigger = true;
        // Deactivating the box before adding the component means Arm runs on a cube that has not
        // yet been enabled; it wakes only at SetActive(true).
        box.SetActive(false);
        PulseInteractCube cube = box.AddComponent<PulseInteractCube>();
        cube.Arm(new GameObject("Heart").transform);
        box.SetActive(true);

        // Linking the only armed cube ends the crisis and disarms it.
        Hold(1, "E");
        Assert.False(cube.IsArmed);
    }

    [Fact]
    public void ShotsOnTheBeatGradeBestOverloadWarnsOnceAndAFlatlineLatchesUntilRecovery()
    {
        // The event counters below show how many times each event fires across the whole sequence.
        PulseRhythm pulse = Spawn<PulseRhythm>();
        int flatlines = 0;
        int overloads = 0;
        int cleared = 0;
        pulse.Flatlined += () => flatlines++;
        pulse.Overloaded += () => overloads++;
        pulse.CrisisCleared += () => cleared++;

        // The beat starts 0.38 of a cycle away; the shot waits for it to come round.
        Assert.Equal(PulseHitGrade.Miss, pulse.RegisterShot());
        // Steps frame by frame until the beat is within 0.02, which grades Perfect.
        while (pulse.BeatDistance > 0.02f)
        {
            EngineHost.Step();
        }
        Assert.Equal(PulseHitGrade.Perfect, pulse.RegisterShot());
        // Steps on until BeatDistance lies between 0.07 and 0.15, which grades Good.
        while (pulse.BeatDistance < 0.07f || pulse.BeatDistance > 0.15f)
        {
            EngineHost.Step();
        }
        Assert.Equal(PulseHitGrade.Good, pulse.RegisterShot());
        // A boost of 1 widens the good window to 0.49, wide enough that the next shot is not a
        // Miss wherever the beat stands.
        pulse.SetGoodWindowBoost(1f);
        Assert.Equal(0.49f, pulse.GoodWindow);
        Assert.NotEqual(PulseHitGrade.Miss, pulse.RegisterShot());
        pulse.ClearGoodWindowBoost();

        // Six more shots overload the pulse; Overloaded fires once even though shots keep coming.
        for (int i = 0; i < 6; i++)
        {
            pulse.RegisterShot();
        }
        Assert.True(pulse.IsOverloaded);
        Assert.Equal(1, overloads);

        // Drives the rhythm into a flatline, firing Flatlined once; shots during it grade Miss.
        pulse.ReduceRhythm(0f, 5f, 0f);
        Assert.Equal(1, flatlines);
        Assert.Equal(PulseHitGrade.Miss, pulse.RegisterShot());
        float phase = pulse.Phase;
        // For a second of play the crisis lock holds amplitude at 0 and freezes the phase.
        EngineHost.Run(1f);
        Assert.True(pulse.IsCrisisLocked);
        Assert.Equal(0f, pulse.Amplitude01);
        Assert.Equal(phase, pulse.Phase);

        // Recovery clears both flags, leaves amplitude at 0.45 and fires CrisisCleared once.
        pulse.RecoverFromFlatline();
        Assert.False(pulse.IsFlatlined || pulse.IsOverloaded);
        Assert.Equal(0.45f, pulse.Amplitude01, 3);
        Assert.Equal(1, cleared);
    }

    [Fact]
    public void AnOverloadLeftToCalmDownStopsItsCrisisBeep()
    {
        var monitor = new GameObject("Pulse");
        // The beep source and its clip exist before PulseRhythm is added to the same object.
        AudioSource beep = monitor.AddComponent<AudioSource>();
        beep.clip = GameScene.Clip("beep");
        PulseRhythm pulse = monitor.AddComponent<PulseRhythm>();
        // Seven shots at the default per-shot amplitude overload the pulse and start the beep.
        for (int i = 0; i < 7; i++)
        {
            pulse.RegisterShot();
        }
        Assert.True(pulse.IsOverloaded && beep.isPlaying);

        // Six seconds with no shots let the overload calm down, and the beep stops with it.
        EngineHost.Run(6f);
        Assert.False(pulse.IsOverloaded || beep.isPlaying);
    }
}
