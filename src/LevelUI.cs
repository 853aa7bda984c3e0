/*
 * Mirrors the level state held by LevelManager.Instance onto a set of UI panels and forwards
 * button clicks back to it. Apply reads the pause, choose, game-over, mission-complete and exit
 * flags and shows or hides the matching panel. It runs on Awake, on OnEnable and on every
 * LevelManager.HudChanged event while enabled. The setup and info panels are side panels of the
 * pause menu: they open only while the pause menu is active, opening one closes the other, and
 * Apply closes both whenever pause ends.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
public class LevelUI : MonoBehaviour
{
    [Header("Экраны")]
    [SerializeField]
    private GameObject _pauseMenu;
    [SerializeField]
    private GameObject _setupPanel;
    [SerializeField]
    private GameObject _infoPanel;
    [SerializeField]
    private GameObject _choosePanel;
    [SerializeField]
    private GameObject _gameOverPanel;
    [SerializeField]
    private GameObject _missionCompleteUI;
    [SerializeField]
    private GameObject _successExitPanel;
    [SerializeField]
    private GameObject _failedExitPanel;
    private void Awake()
    {
        Apply();
    }
    private void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable stops a disabled UI from receiving HUD
        // updates; the immediate Apply catches any state change made while it was disabled.
        LevelManager.HudChanged += Apply;
        Apply();
    }
    private void OnDisable()
    {
        LevelManager.HudChanged -= Apply;
    }
    public void ToggleSetup()
    {
        if (!IsPauseMenuOpen())
        {
            return;
        }
        // A missing setup panel counts as closed, so open is true; info is then closed and
        // SetSetupOpen does nothing.
        bool open = _setupPanel == null || !_setupPanel.activeSelf;
        if (open)
        {
            CloseInfo();
        }
        SetSetupOpen(open);
    }
    public void OpenSetup()
    {
        if (!IsPauseMenuOpen())
        {
            return;
        }
        CloseInfo();
        SetSetupOpen(true);
    }
    public void CloseSetup()
    {
        SetSetupOpen(false);
    }
    public void ToggleInfo()
    {
        if (!IsPauseMenuOpen())
        {
            return;
        }
        bool open = _infoPanel == null || !_infoPanel.activeSelf;
        if (open)
        {
            CloseSetup();
        }
        SetInfoOpen(open);
    }
    public void OpenInfo()
    {
        if (!IsPauseMenuOpen())
        {
            return;
        }
        CloseSetup();
        SetInfoOpen(true);
    }
    public void CloseInfo()
    {
        SetInfoOpen(false);
    }
    public void GameContinue()
    {
        if (_setupPanel != null && _setupPanel.activeSelf)
        {
            CloseSetup();
        }
        if (_infoPanel != null && _infoPanel.activeSelf)
        {
            CloseInfo();
        }
        if (LevelManager.Instance != null)
        {
            LevelManager.Instance.GameContinue();
        }
    }
    public void FinishLevel()
    {
        if (LevelManager.Instance != null)
        {
            LevelManager.Instance.FinishLevel();
        }
    }
    public void RestartLevel()
    {
        if (LevelManager.Instance != null)
        {
            LevelManager.Instance.RestartLevel();
        }
    }
    public void LoadMainMenu()
    {
        if (LevelManager.Instance != null)
        {
            LevelManager.Instance.LoadMainMenu();
        }
    }
    private void Apply()
    {
        LevelManager levelManager = LevelManager.Instance;
        // A missing LevelManager counts as every flag being false, so all panels handled here are
        // hidden.
        bool pauseOpen = levelManager != null && levelManager.IsPaused;
        SetActive(_pauseMenu, pauseOpen);
        if (!pauseOpen)
        {
            CloseSetup();
            CloseInfo();
        }
        // Each active panel is moved to the end of its siblings, so when several share a parent
        // the one applied later in this order draws on top.
        SetActive(_choosePanel, levelManager != null && levelManager.IsChooseOpen);
        SetActive(_gameOverPanel, levelManager != null && levelManager.IsGameOver);
        SetActive(_missionCompleteUI, levelManager != null && levelManager.IsMissionComplete);
        SetActive(_successExitPanel, levelManager != null && levelManager.IsSuccessExit);
        SetActive(_failedExitPanel, levelManager != null && levelManager.IsFailedExit);
    }
    private bool IsPauseMenuOpen()
    {
        return _pauseMenu != null && _pauseMenu.activeSelf;
    }
    private void SetSetupOpen(bool open)
    {
        SetSidePanelOpen(_setupPanel, open);
    }
    private void SetInfoOpen(bool open)
    {
        SetSidePanelOpen(_infoPanel, open);
    }
    private static void SetSidePanelOpen(GameObject panel, bool open)
    {
        if (panel == null)
        {
            return;
        }
        if (!open)
        {
            if (panel.activeSelf)
                panel.SetActive(false);
            return;
        }
        if (!panel.activeSelf)
            panel.SetActive(true);
        // Moving the panel last among its siblings makes it render over the other UI under the
        // same parent; this is repeated on every open, even if the panel was already active.
        panel.transform.SetAsLastSibling();
    }
    private static void SetActive(GameObject panel, bool active)
    {
        if (panel == null)
        {
            return;
        }
        if (panel.activeSelf != active)
        {
            panel.SetActive(active);
        }
        // Active panels are re-sent to the top on every Apply call, not only when first shown.
        if (active)
        {
            panel.transform.SetAsLastSibling();
        }
    }
}
