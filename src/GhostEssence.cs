/*
 * Animates a point light so it flickers, swells and shrinks in range, and drifts from its authored
 * colour toward a cold tint. Awake finds the light if none is assigned, stores its colour and
 * fixes type, shadows, range and intensity. Update then rebuilds colour, intensity and range each
 * frame from Perlin noise and a sine, all offset by a per-instance random seed so separate
 * essences do not pulse in step.
 */
using UnityEngine;

[DisallowMultipleComponent]
public class GhostEssence : MonoBehaviour
{
    [Header("Свет")]
    [SerializeField] private Light _light;
    [SerializeField] private float _intensity = 1.8f;
    [SerializeField] private float _range = 3.2f;
    [SerializeField] private Color _coldColor = new Color(0.55f, 0.82f, 1f, 1f);

    private Color _authoredColor;
    private float _seed;

    private void Awake()
    {
        if (_light == null) _light = GetComponentInChildren<Light>(true);

        if (_light != null)
        {
            _authoredColor = _light.color;
            _light.type = LightType.Point;
            _light.shadows = LightShadows.None;
            _light.range = _range;
            _light.intensity = _intensity;
        }

        _seed = Random.Range(0f, 20f);
    }

    private void Update()
    {
        if (_light == null) return;

        float blend = Mathf.PerlinNoise(_seed, Time.time * 0.35f);
        // Flicker scales intensity by roughly 0.72 to 1.20, and throb scales range by 0.76 to 1.0.
        float flicker = 0.72f + Mathf.PerlinNoise(Time.time * 1.6f, _seed) * 0.48f;
        float throb = 0.88f + Mathf.Sin(Time.time * 1.15f + _seed) * 0.12f;

        // The 0.7 factor caps the tint at 70% of the way to the cold colour.
        _light.color = Color.Lerp(_authoredColor, _coldColor, blend * 0.7f);
        _light.intensity = _intensity * flicker;
        _light.range = _range * throb;
    }
}
