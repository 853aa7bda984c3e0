/*
 * Keeps its Canvas drawn as a screen-space overlay with sorting order at least 100. It reapplies
 * these settings on enable and before every camera culls, so other code that changes them is
 * undone every frame.
 */
using UnityEngine;

/// <summary>
/// Прицел поверх PostProcess / vignette: переводит Canvas в Screen Space Overlay с высоким sortingOrder.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Canvas))]
public class OverlayAfterPostProcess : MonoBehaviour
{
    private Canvas _canvas;

    private void OnEnable()
    {
        Apply();
        Camera.onPreCull += OnCameraPreCull;
    }

    private void OnDisable()
    {
        Camera.onPreCull -= OnCameraPreCull;
    }

    private void OnCameraPreCull(Camera camera)
    {
        Apply();
    }

    public void Apply()
    {
        if (_canvas == null)
        {
            _canvas = GetComponent<Canvas>();
        }

        if (_canvas == null)
        {
            return;
        }

        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        _canvas.worldCamera = null;
        _canvas.overrideSorting = true;
        // The order is only ever raised: 50 becomes 100, and 250 stays 250.
        if (_canvas.sortingOrder < 100)
        {
            _canvas.sortingOrder = 100;
        }
    }
}
