/*
 * Shows or hides a canvas and its "Scope" child whenever LevelManager.HudChanged fires. They are
 * hidden while a LevelManager reports pause, an open choice, game over or a level exit. Apply also
 * runs on enable, so the state is right before the first event.
 */
using UnityEngine;

public class ScopeCanvasUI : MonoBehaviour
{
    [SerializeField] private Canvas _canvas;
    [SerializeField] private GameObject _scopeVisual;

    private void Awake()
    {
        if (_canvas == null)
            _canvas = GetComponent<Canvas>();

        if (_scopeVisual == null)
        {
            Transform child = transform.Find("Scope");
            if (child != null)
                _scopeVisual = child.gameObject;
        }
    }

    private void OnEnable()
    {
        LevelManager.HudChanged += Apply;
        Apply();
    }

    private void OnDisable()
    {
        LevelManager.HudChanged -= Apply;
    }

    private void Apply()
    {
        bool visible = !ShouldHide();

        if (_canvas != null)
            _canvas.enabled = visible;

        // The child is toggled only when its own active flag differs from the wanted state.
        if (_scopeVisual != null && _scopeVisual.activeSelf != visible)
            _scopeVisual.SetActive(visible);
    }

    private static bool ShouldHide()
    {
        LevelManager lm = LevelManager.Instance;
        // With no LevelManager instance the scope stays visible.
        return lm != null && (lm.IsPaused || lm.IsChooseOpen || lm.IsGameOver || lm.IsSuccessExit || lm.IsFailedExit);
    }
}
