/*
 * Tests the level scene's flow using the shared GameTest helpers. Each test starts a level or a
 * game, moves simulated engine time forward with EngineHost.Run, Step and Hold, and then checks
 * the screen fade, panels, cursor, time scale, audio sources and active scene. Spawners and the
 * sound-settings panel are built here and wired into private fields by name through
 * EngineHost.Set, so those strings must match the components' field names. Handlers added to
 * static LevelManager events, and PlayerPrefs written by the settings test, are removed in finally
 * blocks so they do not carry into later tests.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>The level's flow: its start, pause, death and restart, the finish, the spawners' schedule and the sound settings.</summary>
public class LevelTests : GameTest
{
    /// <summary>
    /// Looked up again on every use, so after a scene reload it returns the new scene's LevelUI and
    /// not the destroyed one.
    /// </summary>
    private static LevelUI Ui => Object.FindObjectOfType<LevelUI>();

    /// <summary>
    /// Index 0 is the ambient source, in the order GameScene adds the AudioManager's sources.
    /// </summary>
    private static AudioSource Ambient => AudioManager.Instance.GetComponents<AudioSource>()[0];

    /// <summary>
    /// Reads activeSelf, the panel's own flag, so the result does not depend on whether its parents
    /// are visible. Transform.Find returns null for a missing child, which makes the test fail with
    /// a NullReferenceException.
    /// </summary>
    private static bool PanelShown(string name)
    {
        return GameObject.Find("CanvasUI").transform.Find(name).gameObject.activeSelf;
    }

    /// <summary>
    /// Creates count new spawner objects and overwrites the level's spawner array and interval with
    /// them. Both callers run it inside the StartLevel callback, so the level's schedule works on
    /// this array.
    /// </summary>
    private static SpriteEnemySpawner[] Spawners(int count, float interval)
    {
        var spawners = new SpriteEnemySpawner[count];
        for (int i = 0; i < count; i++)
        {
            spawners[i] = new GameObject("Spawner" + i).AddComponent<SpriteEnemySpawner>();
        }
        LevelManager level = Object.FindObjectOfType<LevelManager>();
        EngineHost.Set(level, "_spawnControllers", spawners);
        EngineHost.Set(level, "_spawnControllerInterval", interval);
        return spawners;
    }

    [Fact]
    public void TheLevelOpensFromBlackWithTheIrisTheSceneSunTheFirstSpawnerAndTheAmbient()
    {
        // A directional light kept across loads with DontDestroyOnLoad. The check after 0.2 s
        // expects the level to have destroyed it, while the scene's own Sun becomes
        // RenderSettings.sun.
        var oldSun = new GameObject("OldSun");
        oldSun.AddComponent<Light>().type = LightType.Directional;
        Object.DontDestroyOnLoad(oldSun);
        Light sun = null;
        Volume volume = null;
        Image iris = null;
        SpriteEnemySpawner[] spawners = null;
        StartLevel(() =>
        {
            sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            // The 90 s interval keeps the second spawner from being enabled during the 1.4 s this
            // test runs, so only the first is enabled by the start.
            spawners = Spawners(2, 90f);
            iris = GameScene.Ui("TeleportingImage", GameObject.Find("CanvasUI").transform, typeof(Image)).GetComponent<Image>();
            iris.material = new Material(Shader.Find("UI/Default"));
            GameObject player = GameObject.FindWithTag("Player");
            volume = player.AddComponent<Volume>();
            player.AddComponent<PlayerSpawnTeleport>();
        });

        // At the start the screen is fully black, the iris is closed (_Close at 1), the new light
        // is the sun and only the first spawner is on.
        Assert.Equal(1f, ScreenFade.Instance.Alpha);
        Assert.Equal(1f, iris.material.GetFloat("_Close"));
        Assert.Same(sun, RenderSettings.sun);
        Assert.True(spawners[0].enabled);
        Assert.False(spawners[1].enabled);

        // After 0.2 s the intro is partway through: the fade alpha is between 0.8 and 0.95 and the
        // volume weight is about half.
        EngineHost.Run(0.2f);
        // Unity's overloaded == is true for a destroyed object even though the C# reference is not
        // null.
        Assert.True(oldSun == null);
        Assert.InRange(ScreenFade.Instance.Alpha, 0.8f, 0.95f);
        Assert.InRange(volume.weight, 0.45f, 0.6f);

        // At 1.4 s in total the intro has finished: the fade canvas is off, the volume and iris
        // are hidden, and the ambient clip plays at full volume.
        EngineHost.Run(1.2f);
        Assert.Equal(0f, ScreenFade.Instance.Alpha);
        Assert.False(ScreenFade.Instance.GetComponent<Canvas>().enabled);
        Assert.False(volume.enabled);
        Assert.False(iris.gameObject.activeSelf);
        Assert.Equal("ambient", Ambient.clip.name);
        Assert.True(Ambient.isPlaying);
        Assert.Equal(1f, Ambient.volume);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void EscapeShowsThePausePanelAndHidesTheScopeContinueResumesAndAPuzzleDialogueOrInventoryRefuseIt()
    {
        // The puzzle comes before the player, so its Update may run first.
        PuzzleManager puzzle = null;
        StartLevel(() => { }, () => puzzle = Spawn<PuzzleManager>());
        // 1.5 s is past the 1.4 s the first test needs for the intro, so input is not held back by
        // the fade.
        EngineHost.Run(1.5f);
        // A scope canvas with a Scope child. Pausing must hide both, and continuing must restore
        // both.
        GameObject scopeCanvas = GameScene.Ui("ScopeCanvas", null, typeof(Canvas));
        GameObject scope = GameScene.Ui("Scope", scopeCanvas.transform);
        scopeCanvas.AddComponent<ScopeCanvasUI>();
        // The counters show how many times each static event fired. They are unsubscribed in
        // finally because static events outlive the scene.
        int paused = 0, resumed = 0;
        System.Action onPause = () => paused++, onResume = () => resumed++;
        LevelManager.GamePaused += onPause;
        LevelManager.GameResumed += onResume;
        try
        {
            // One frame with Escape held is one press.
            Hold(1, "Escape");
            Assert.Equal(1, paused);
            Assert.True(PanelShown("pauseMenu"));
            Assert.False(scope.activeSelf || scopeCanvas.GetComponent<Canvas>().enabled);
            // Pausing freezes time at scale 0, stops the ambient and frees the cursor.
            Assert.Equal(0f, Time.timeScale);
            Assert.False(Ambient.isPlaying);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);

            // Continue reverses every pause effect and also leaves player input unlocked.
            Ui.GameContinue();
            Assert.Equal(1, resumed);
            Assert.False(PanelShown("pauseMenu"));
            Assert.True(scope.activeSelf && scopeCanvas.GetComponent<Canvas>().enabled);
            Assert.Equal(1f, Time.timeScale);
            Assert.True(Ambient.isPlaying);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Assert.False(Object.FindObjectOfType<FPSInputs>().IsInputLocked);

            puzzle.EnterPuzzleMode();
            EngineHost.Step();
            // In puzzle mode Escape leaves the puzzle instead of pausing: afterwards neither flag
            // is set.
            Hold(1, "Escape");
            Assert.False(LevelManager.Instance.IsPaused || puzzle.IsPuzzleActive);
            Hold(1, "I");
            Hold(1, "Escape");
            Assert.False(LevelManager.Instance.IsPaused);
            Hold(1, "I");
            // With the dialogue flag set, Escape is refused as well.
            Object.FindObjectOfType<FPSInputs>().playerInDialogue = true;
            Hold(1, "Escape");
            Assert.False(LevelManager.Instance.IsPaused);
            // GamePaused fired only for the first Escape of the test.
            Assert.Equal(1, paused);
        }
        finally
        {
            LevelManager.GamePaused -= onPause;
            LevelManager.GameResumed -= onResume;
        }
    }

    [Fact]
    public void DeathShowsGameOverAndRestartReloadsTheLevelByIndexWhileTheMenuLoadsByName()
    {
        StartGame(0.5f);
        LevelManager first = LevelManager.Instance;
        // 150 damage is more than the 100 health the HUD shows after a restart, so this hit kills
        // the player.
        Object.FindObjectOfType<PlayerHandleHealth>().TakeDamage(150f, Vector3.zero, Vector3.zero, DamageType.Ragdoll);
        Assert.True(first.IsGameOver);
        Assert.True(PanelShown("gameOverPanel"));
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        // Escape on the game-over screen does not pause.
        Hold(1, "Escape");
        Assert.False(first.IsPaused);

        // After 0.1 s the level at build index 1 has been reloaded. The old LevelManager is
        // destroyed, and the new one starts with full health and a locked cursor.
        Ui.RestartLevel();
        EngineHost.Run(0.1f);
        Assert.Equal(1, SceneManager.GetActiveScene().buildIndex);
        Assert.True(first == null);
        Assert.False(LevelManager.Instance.IsGameOver);
        Assert.False(PanelShown("gameOverPanel"));
        Assert.Equal("100", GameObject.Find("HealthText").GetComponent<TextMeshProUGUI>().text);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        // The main menu is loaded by its scene name, "gameMenu", and is active after one step.
        Ui.LoadMainMenu();
        EngineHost.Step();
        Assert.Equal("gameMenu", SceneManager.GetActiveScene().name);
        // Unlike the == null checks above, Assert.Null needs the static Instance reference itself
        // to be cleared, not just its object destroyed.
        Assert.Null(LevelManager.Instance);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void TheExitZoneOffersTheChoiceAndFinishingOrWinningFadesIntoTheEndScene()
    {
        StartGame(1.5f);
        GameObject exit = new GameObject("Exit");
        exit.transform.position = new Vector3(0f, 1f, 3f);
        BoxCollider box = exit.AddComponent<BoxCollider>();
        // The trigger box spans z 2.5 to 3.5, in the player's forward path.
        box.size = new Vector3(4f, 4f, 1f);
        box.isTrigger = true;
        exit.AddComponent<ExitZone>();

        // Walking 25 frames into the trigger opens the choice panel, locks player input and frees
        // the cursor.
        Hold(25, "W");
        Assert.True(PanelShown("choosePanel"));
        Assert.True(Object.FindObjectOfType<FPSInputs>().IsInputLocked);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        // Finishing closes the panel and unlocks input, then fades out. At 1 s the alpha is 0.6 to
        // 0.7, by 2 s the end scene is active, and 0.5 s into that scene the alpha is back between
        // 0.5 and 0.7.
        Ui.FinishLevel();
        Assert.False(PanelShown("choosePanel"));
        Assert.False(Object.FindObjectOfType<FPSInputs>().IsInputLocked);
        EngineHost.Run(1f);
        Assert.InRange(ScreenFade.Instance.Alpha, 0.6f, 0.7f);
        EngineHost.Run(1f);
        Assert.Equal("gameEndScene", SceneManager.GetActiveScene().name);
        EngineHost.Run(0.5f);
        Assert.InRange(ScreenFade.Instance.Alpha, 0.5f, 0.7f);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void TheEndLevelAnswerWinsTheGameIntoTheEndScene()
    {
        // The callback places NPC2 at stage 6 before the dialogue scene starts. Answer 0 ends the
        // dialogue and, within 2 s, loads the end scene.
        HandsDialogueUI ui = DialogueScene.Start(() => DialogueScene.Npc("NPC2", new Vector3(0f, 1f, 2f)).defaultStageID = 6);
        DialogueScene.Talk();
        DialogueScene.Choose(ui, 0);
        Assert.False(Object.FindObjectOfType<FPSInputs>().playerInDialogue);
        EngineHost.Run(2f);
        Assert.Equal("gameEndScene", SceneManager.GetActiveScene().name);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void SpawnersAreEnabledOneAnIntervalApartAndPausedTimeDoesNotCount()
    {
        SpriteEnemySpawner[] spawners = null;
        StartLevel(() =>
        {
            spawners = Spawners(3, 2f);
            // The second spawner's object is inactive, so enabling it must also activate the
            // object.
            spawners[1].gameObject.SetActive(false);
        });

        EngineHost.Run(1.5f);
        Assert.True(spawners[0].enabled);
        Assert.False(spawners[1].enabled || spawners[1].gameObject.activeSelf);

        // At 1.5 s, 3 s passed while paused. After continuing, the second spawner is still off at
        // 0.3 s (1.5 + 0.3 = 1.8 < 2) and on at 0.6 s (2.1 >= 2). The paused 3 s did not count
        // toward the interval.
        LevelManager.Instance.PauseGame();
        EngineHost.Run(3f);
        LevelManager.Instance.GameContinue();
        EngineHost.Run(0.3f);
        Assert.False(spawners[1].enabled);
        EngineHost.Run(0.3f);
        Assert.True(spawners[1].enabled && spawners[1].gameObject.activeSelf);
        Assert.False(spawners[2].enabled);
        // The third spawner needs another 2 s, so it is on by 2.1 + 2.2 = 4.3 s of unpaused time.
        // Enabling later spawners leaves the first one on.
        EngineHost.Run(2.2f);
        Assert.True(spawners[2].enabled);
        Assert.True(spawners[0].enabled);
    }

    [Fact]
    public void SoundSlidersSetMixerDecibelsAndEveryChannelComesBackOnTheNextStart()
    {
        // Clears saved volumes so the sliders start from their defaults, not from an earlier run.
        PlayerPrefs.DeleteAll();
        try
        {
            AudioMixer mixer = EngineHost.CreateAudioMixer("Mixer");
            Slider[] sliders = SoundSettingsPanel(mixer);
            EngineHost.Step();
            // Moving only the master slider to 0.5 also leaves the voice slider at 0.5. A factor
            // of 0.5 gives 20 × log10(0.5) = -6.02 dB.
            sliders[0].value = 0.5f;
            Assert.Equal(0.5f, sliders[1].value);
            Assert.Equal(-6.02f, Decibels(mixer, "VoiceVolume"), 2);
            sliders[2].value = 0.1f;
            // 0.1 gives 20 × log10(0.1) = -20 dB. 0 gives -80 dB rather than the negative infinity
            // of log10(0).
            sliders[3].value = 0f;
            Assert.Equal(-20f, Decibels(mixer, "EnvVolume"), 2);
            Assert.Equal(-80f, Decibels(mixer, "MusicVolume"), 2);

            // Quitting saves; the next start reads the saved file.
            EngineHost.Reset();
            mixer = EngineHost.CreateAudioMixer("Mixer");
            sliders = SoundSettingsPanel(mixer);
            EngineHost.Step();
            // After the restart all four sliders read their saved values and each of the four
            // mixer parameters is set again, the master parameter included.
            Assert.Equal(new[] { 0.5f, 0.5f, 0.1f, 0f }, System.Array.ConvertAll(sliders, s => s.value));
            Assert.Equal(-6.02f, Decibels(mixer, "MasterVolume"), 2);
            Assert.Equal(-6.02f, Decibels(mixer, "VoiceVolume"), 2);
            Assert.Equal(-20f, Decibels(mixer, "EnvVolume"), 2);
            Assert.Equal(-80f, Decibels(mixer, "MusicVolume"), 2);
        }
        finally
        {
            // Deletes and saves, so no volume settings remain on disk for other tests.
            PlayerPrefs.DeleteAll();
            PlayerPrefs.Save();
        }
    }

    /// <summary>The settings panel: master, voice, environment and music sliders.</summary>
    private static Slider[] SoundSettingsPanel(AudioMixer mixer)
    {
        GameObject panel = GameScene.Ui("SetupPanel", null);
        // The panel stays inactive while SoundSettings is added and wired. Unity delays Awake and
        // OnEnable until an object is active, so when they run on activation they already see the
        // mixer and sliders.
        panel.SetActive(false);
        var sliders = new Slider[4];
        for (int i = 0; i < sliders.Length; i++)
        {
            sliders[i] = GameScene.Ui("Slider" + i, panel.transform, typeof(Slider)).GetComponent<Slider>();
        }
        SoundSettings settings = panel.AddComponent<SoundSettings>();
        EngineHost.Set(settings, "audioMixer", mixer);
        EngineHost.Set(settings, "masterSlider", sliders[0]);
        EngineHost.Set(settings, "voiceSlider", sliders[1]);
        EngineHost.Set(settings, "envSlider", sliders[2]);
        EngineHost.Set(settings, "musicSlider", sliders[3]);
        panel.SetActive(true);
        return sliders;
    }

    private static float Decibels(AudioMixer mixer, string parameter)
    {
        // GetFloat returns false for a parameter the mixer does not expose, so a misspelled name
        // fails here rather than reading 0.
        Assert.True(mixer.GetFloat(parameter, out float value));
        return value;
    }
}
