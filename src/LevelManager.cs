/*
 * Runs one gameplay level as a scene-wide singleton. It turns enemy spawners on one at a time on a
 * timer. It tracks pause, finish-choice, game-over and victory flags and raises static events when
 * they change. It drives scene loads through the ScreenFade overlay. Pause and resume freeze or
 * restore Time.timeScale and environment audio, and they pair cursor unlock and lock requests
 * through HoldCursorUnlock. The player death event and victory both set _levelFinished, which
 * stops spawner ticking and blocks pausing. Kill count and victory are kept in statics so they
 * outlive the scene that set them.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// A negative order makes this Awake and Update run before scripts left at the default order 0, so
/// Instance and the reset flags exist when those scripts start.
/// </summary>
[DefaultExecutionOrder(-100)]
public class LevelManager : MonoBehaviour
{
    /// <summary>
    /// Points at the most recently awakened manager and is cleared in OnDestroy only if it still
    /// points at this one.
    /// </summary>
    public static LevelManager Instance { get; private set; }

    public static event Action GameEnded;
    
    public static event Action GamePaused;
    public static event Action GameResumed;

    /// <summary>
    /// Raised by NotifyHud after the HUD-relevant flags change, so listeners re-read IsPaused,
    /// IsGameOver and the other flags.
    /// </summary>
    public static event Action HudChanged;
    
    [Header("Ambient Audio")]
    [SerializeField] private AudioClip _defaultAmbient;
    [SerializeField] private AudioManager _audioManager;

    public bool IsPaused { get; private set; }
    public bool IsChooseOpen { get; private set; }
    public bool IsGameOver { get; private set; }
    public bool IsMissionComplete { get; private set; }
    public bool IsSuccessExit { get; private set; }
    public bool IsFailedExit { get; private set; }
    
    /// <summary>
    /// Static values are not tied to a scene, so they stay readable after a scene change;
    /// RestartLevel, LoadGameLevel and LoadMainMenu clear both.
    /// </summary>
    public static bool CarryVictory { get; private set; }
    public static int CarryKillCount { get; private set; }

    public static void RegisterEnemyKill()
    {
        CarryKillCount++;
    }

    public static void ResetKillCount()
    {
        CarryKillCount = 0;
    }
    
    [Header("Scenes")]
    [SerializeField] private string _mainMenuSceneName = "gameMenu";
    [SerializeField] private string _gameSceneName = "GrayBox";
    [SerializeField] private string _creditSceneName = "gameEndScene";

    [Header("Screen Fade")]
    [SerializeField] private float _sceneFadeInDuration = 1.25f;
    [SerializeField] private float _victoryFadeOutDuration = 1.5f;
    [SerializeField] private float _victoryHoldBlack = 0.4f;

    [Header("Spawn Controllers")]
    [Tooltip("По порядку: на старте включён только первый, далее каждые interval секунд включается следующий.")]
    [SerializeField] private SpriteEnemySpawner[] _spawnControllers;
    /// <summary>
    /// Values below 0.01 are raised to 0.01 when the next switch is scheduled.
    /// </summary>
    [SerializeField] private float _spawnControllerInterval = 90f;

    /// <summary>
    /// Set by PlayerDied and ShowVictory; it stops spawner progression and makes CanNotTogglePause
    /// refuse.
    /// </summary>
    private bool _levelFinished;
    /// <summary>
    /// True while this manager has an outstanding unlock request with CursorManager, so unlock and
    /// lock requests stay paired.
    /// </summary>
    private bool _holdsCursorUnlock;
    private bool _victoryTransitionStarted;
    /// <summary>
    /// -1 means no spawner has been enabled yet; EnableNextSpawnController adds one before use.
    /// </summary>
    private int _spawnControllerIndex = -1;
    private float _nextSpawnControllerAt;

    private void Awake()
    {
        // A newer manager wins: the older one's whole GameObject is destroyed rather than this
        // one.
        if (Instance != null && Instance != this)
        {
            Destroy(Instance.gameObject);
        }

        Instance = this;
        Time.timeScale = 1f;

        IsPaused = false;
        IsChooseOpen = false;
        IsGameOver = false;
        IsMissionComplete = false;
        IsSuccessExit = false;
        IsFailedExit = false;
        _levelFinished = false;
        _holdsCursorUnlock = false;
        _victoryTransitionStarted = false;
        ResetKillCount();

        InitSpawnControllers();
        // Starts the scene fully black so Start can fade it in.
        ScreenFade.Ensure().SnapToBlack();
        NotifyHud();
    }

    private void Start()
    {
        ScreenFade.Ensure().FadeIn(_sceneFadeInDuration);
    }

    private void Update()
    {
        TickSpawnControllers();
    }

    /// <summary>
    /// Disables every listed spawner, then enables only index 0. With 3 spawners and interval 90,
    /// index 0 starts at Awake, index 1 at about 90 s and index 2 at about 180 s, after which
    /// nothing more is scheduled.
    /// </summary>
    private void InitSpawnControllers()
    {
        _spawnControllerIndex = -1;
        _nextSpawnControllerAt = 0f;

        if (_spawnControllers == null || _spawnControllers.Length == 0)
        {
            return;
        }

        for (int i = 0; i < _spawnControllers.Length; i++)
        {
            SetSpawnControllerEnabled(i, false);
        }

        EnableNextSpawnController();
    }

    private void TickSpawnControllers()
    {
        // Time.time is scaled time and does not advance while timeScale is 0, and the paused check
        // also stops progression explicitly.
        if (_levelFinished || IsPaused)
        {
            return;
        }

        if (_spawnControllers == null || _spawnControllers.Length == 0)
        {
            return;
        }

        // The last spawner is already on, so there is nothing left to schedule.
        if (_spawnControllerIndex >= _spawnControllers.Length - 1)
        {
            return;
        }

        if (Time.time < _nextSpawnControllerAt)
        {
            return;
        }

        EnableNextSpawnController();
    }

    private void EnableNextSpawnController()
    {
        int nextIndex = _spawnControllerIndex + 1;

        if (_spawnControllers == null || nextIndex < 0
            || nextIndex >= _spawnControllers.Length)
        {
            return;
        }

        // A null array entry is skipped by SetSpawnControllerEnabled, but the index still advances
        // past it.
        SetSpawnControllerEnabled(nextIndex, true);
        _spawnControllerIndex = nextIndex;

        // The next switch is scheduled only while a later spawner remains.
        if (_spawnControllerIndex < _spawnControllers.Length - 1)
        {
            _nextSpawnControllerAt = Time.time
                + Mathf.Max(0.01f, _spawnControllerInterval);
        }
    }

    private void SetSpawnControllerEnabled(int index, bool enabled)
    {
        if (_spawnControllers == null || index < 0 || index >= _spawnControllers.Length)
        {
            return;
        }

        SpriteEnemySpawner spawner = _spawnControllers[index];

        if (spawner == null)
        {
            return;
        }

        // The GameObject is activated only when enabling. Disabling turns off the component alone
        // and leaves the object active.
        if (enabled && !spawner.gameObject.activeSelf)
        {
            spawner.gameObject.SetActive(true);
        }

        spawner.enabled = enabled;
    }

    private void OnEnable()
    {
        // Subscriptions are paired with OnDisable so a destroyed manager is not called by the
        // static death event or by scene loads.
        PlayerHandleHealth.OnPlayerDeath += PlayerDied;
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDisable()
    {
        PlayerHandleHealth.OnPlayerDeath -= PlayerDied;
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Unfreezes time after any scene load, including when the load came after ShowVictory set
        // timeScale to 0.
        Time.timeScale = 1f;
        PlayDefaultAmbient();
    }

    private void PlayDefaultAmbient()
    {
        AudioManager audio = GetAudio();

        if (audio != null && _defaultAmbient != null)
        {
            audio.CrossFadeAmbient(_defaultAmbient, 1f);
        }
    }

    private AudioManager GetAudio()
    {
        // Prefers the serialized reference and falls back to the AudioManager singleton; the
        // result can still be null.
        return _audioManager != null ? _audioManager : AudioManager.Instance;
    }

    public AudioClip GetMainAmbient()
    {
        return _defaultAmbient;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void PlayerDied()
    {
        // Time stays at normal speed on death, unlike victory, and IsGameOver makes
        // CanNotTogglePause refuse any later pause.
        _levelFinished = true;
        IsPaused = false;
        IsGameOver = true;

        Time.timeScale = 1f;
        NotifyHud();

        AudioManager audio = GetAudio();

        if (audio != null)
        {
            audio.StopEnvironmentAudio();
        }

        if (CursorManager.Instance != null)
        {
            CursorManager.Instance.RequestUnlockCursor();
        }
    }

    public void ShowVictory()
    {
        // Makes repeated victory calls no-ops so the fade-out and scene load start only once.
        if (_victoryTransitionStarted)
        {
            return;
        }

        _victoryTransitionStarted = true;
        _levelFinished = true;
        IsPaused = false;
        IsSuccessExit = true;
        CarryVictory = true;
        // Freezes gameplay. The credit fade still runs because ScreenFade times its fade and hold
        // with unscaled, real time.
        Time.timeScale = 0f;
        NotifyHud();

        AudioManager audio = GetAudio();

        if (audio != null)
        {
            audio.StopEnvironmentAudio();
            audio.PlayWin();
        }

        if (CursorManager.Instance != null)
        {
            CursorManager.Instance.RequestUnlockCursor();
        }

        if (!string.IsNullOrEmpty(_creditSceneName))
        {
            ScreenFade.Ensure().FadeOutAndLoad(_creditSceneName, _victoryFadeOutDuration, _victoryHoldBlack);
        }
    }

    public void RestartLevel() 
    {
        CarryVictory = false;
        ResetKillCount();
        Time.timeScale = 1f;

        if (CursorManager.Instance != null)
        {
            CursorManager.Instance.ForceLock();
        }

        // Reloads the active scene by build index, so the new Awake resets flags and restarts the
        // spawner sequence.
        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }
    /// <summary>
    /// Запустить игровой уровень (например из главного меню).
    /// </summary>
    public void LoadGameLevel()
    {
        CarryVictory = false;
        ResetKillCount();
        Time.timeScale = 1f;

        // Приоритет: по имени сцены (надёжнее, если порядок билда не совпадает с 0/1)
        if (!string.IsNullOrEmpty(_gameSceneName))
        {
            SceneManager.LoadScene(_gameSceneName);
            return;
        }

        // Запасной вариант: сцена с индексом 1 в Build Settings
        SceneManager.LoadScene(1);
    }

    public void LoadMainMenu()
    {
        CarryVictory = false;
        ResetKillCount();
        Time.timeScale = 1f;

        if (!string.IsNullOrEmpty(_mainMenuSceneName))
        {
            SceneManager.LoadScene(_mainMenuSceneName);
            return;
        }
        SceneManager.LoadScene(0);
    }

    /// <summary>
    /// Opens the finish choice without touching timeScale or audio, but it unlocks the cursor and
    /// locks player input and look. GameContinue or FinishLevel closes it.
    /// </summary>
    public void ChooseToFinish()
    {
        IsChooseOpen = true;
        NotifyHud();
        HoldCursorUnlock(true);
        SetPlayerLocked(true);
    }

    public void FinishLevel()
    {
        // Closes the choice first so the cursor hold and player lock are released before the
        // credit fade starts.
        GameContinue();
        LoadCreditScene();
    }

    public void WinGame() 
    {
        LoadCreditScene();
    }

    private void LoadCreditScene()
    {
        // Restores normal time. With an empty credit scene name it returns without loading
        // anything.
        Time.timeScale = 1f;

        if (string.IsNullOrEmpty(_creditSceneName))
        {
            return;  
        }

        ScreenFade.Ensure().FadeOutAndLoad(
            _creditSceneName, _victoryFadeOutDuration, _victoryHoldBlack);
    }

    public void TogglePause()
    {
        if (CanNotTogglePause())
        {
            return;
        }

        if (IsPaused)
        {
            GameContinue();
        }
        else
        {
            PauseGame();
        }
    }

    public void PauseGame()
    {
        // Guards against double pausing, which would otherwise pause audio twice and raise
        // GamePaused twice.
        if (IsPaused || CanNotTogglePause())
        {
            return;
        }

        IsPaused = true;
        Time.timeScale = 0f;
        NotifyHud();

        AudioManager audio = GetAudio();

        if (audio != null)
        {
            audio.PauseEnvironmentAudio();
        }

        HoldCursorUnlock(true);
        SetPlayerLocked(true);

        GamePaused?.Invoke();
    }

    public void GameContinue()
    {
        // Both flags are captured before clearing, because audio resume and GameResumed apply only
        // to a real pause, not to a closed finish choice.
        bool wasPaused = IsPaused;
        bool wasChooseOpen = IsChooseOpen;

        if (!wasPaused && !wasChooseOpen)
        {
            return;
        }

        IsPaused = false;
        IsChooseOpen = false;
        Time.timeScale = 1f;
        NotifyHud();

        if (wasPaused)
        {
            AudioManager audio = GetAudio();

            if (audio != null)
            {
                audio.ResumeEnvironmentAudio();
            }
        }

        HoldCursorUnlock(false);

        FPSInputs player = GetPlayer();
        // If a puzzle, dialogue or open inventory still needs control, player input stays locked
        // and only RequestLockCursor is sent instead of ForceLock.
        bool keepLocked = ShouldKeepUiLock(player);

        if (!keepLocked)
        {
            if (CursorManager.Instance != null)
            {
                CursorManager.Instance.ForceLock();
            }

            SetPlayerLocked(false);
        }
        else if (CursorManager.Instance != null)
        {
            CursorManager.Instance.RequestLockCursor();
        }

        if (wasPaused)
        {
            GameResumed?.Invoke();
        }
    }

    /// <summary>
    /// Checked in order: any active puzzle, then the player's dialogue flag, then an open
    /// InventoryManager found by a scene search.
    /// </summary>
    private static bool ShouldKeepUiLock(FPSInputs player)
    {
        if (PuzzleManager.IsAnyPuzzleActive)
        {
            return true;
        }

        if (player != null && player.playerInDialogue)
        {
            return true;
        }

        InventoryManager inventory = UnityEngine.Object.FindObjectOfType<InventoryManager>();

        if (inventory != null && inventory.IsOpen)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Pausing is refused once the level is finished, during a puzzle, while the finish choice is
    /// open, or after game over or either exit.
    /// </summary>
    private bool CanNotTogglePause()
    {
        if (_levelFinished)
        {
            return true;
        }

        if (PuzzleManager.IsAnyPuzzleActive)
        {
            return true;
        }

        if (IsChooseOpen || IsGameOver || IsSuccessExit || IsFailedExit)
        {
            return true;
        }

        return false;
    }

    private static void NotifyHud()
    {
        HudChanged?.Invoke();
    }

    private static FPSInputs GetPlayer()
    {
        return FindObjectOfType<FPSInputs>();
    }

    private static void SetPlayerLocked(bool locked)
    {
        FPSInputs player = GetPlayer();

        if (player == null)
        {
            return;
        }

        if (locked)
        {
            player.LockInput();
            player.LockFPSLook();
        }
        else
        {
            player.UnlockInput();
            player.UnlockFPSLook();
        }
    }

    /// <summary>
    /// Without a CursorManager only the flag is recorded. Otherwise a request is sent only on a
    /// change of state, so calling hold(true) twice still sends one unlock.
    /// </summary>
    private void HoldCursorUnlock(bool hold)
    {
        if (CursorManager.Instance == null)
        {
            _holdsCursorUnlock = hold;
            return;
        }

        if (hold && !_holdsCursorUnlock)
        {
            CursorManager.Instance.RequestUnlockCursor();
            _holdsCursorUnlock = true;
        }
        else if (!hold && _holdsCursorUnlock)
        {
            CursorManager.Instance.RequestLockCursor();
            _holdsCursorUnlock = false;
        }
    }

    public void QuitGame()
    {
        Application.Quit();
    }
}
