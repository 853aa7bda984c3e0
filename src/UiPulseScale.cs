/*
 * Pulses localScale around the scale captured on enable, using factor 1 +
 * sin(unscaledTime*speed)*amplitude. The captured scale is restored on disable.
 */
using UnityEngine;

/// <summary>
/// Мягкая пульсация локального масштаба.
/// </summary>
public class UiPulseScale : MonoBehaviour
{
    [SerializeField] private float amplitude = 0.12f;
    [SerializeField] private float speed = 5.5f;

    private Vector3 _baseScale = Vector3.one;

    private void OnEnable()
    {
        _baseScale = transform.localScale;
        // A near-zero captured scale is replaced by one, so the pulse stays visible.
        if (_baseScale.sqrMagnitude < 0.0001f)
            _baseScale = Vector3.one;
    }

    private void OnDisable()
    {
        transform.localScale = _baseScale;
    }

    private void Update()
    {
        // With the defaults the factor swings between 0.88 and 1.12, with a period of about 1.14
        // s. Unscaled time keeps it pulsing while time is paused.
        float factor = 1f + Mathf.Sin(Time.unscaledTime * speed) * amplitude;
        transform.localScale = _baseScale * factor;
    }
}
