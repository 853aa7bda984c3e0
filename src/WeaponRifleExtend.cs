/*
 * Grows and shrinks barrel segments to match a distance passed to UpdateSegments, one segment per
 * distance_per_segment up to max_segments, animating each by scale in its own coroutine. Visible
 * segments spin about a per-segment random axis each frame; while locked, the segment count is
 * frozen and every segment turns back to its rest rotation. The parallel arrays built in Awake are
 * indexed like _barrelSegments, and null entries are skipped throughout.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class WeaponRifleExtend : MonoBehaviour
{
    [SerializeField] private List<GameObject> _barrelSegments;
    [SerializeField] private int max_segments = 8;
    [SerializeField] private float distance_per_segment = 50f;
    [Header("Animation Settings")]
    [SerializeField] private float animationDuration = 3f; // Duration of the animation in seconds

    [Header("Вращение магнитов")]
    [SerializeField] private Vector2 _spinSpeedRange = new Vector2(40f, 140f);
    [SerializeField] private float _spinDirectionSpread = 45f;
    [SerializeField] private Vector3 _spinAxis = Vector3.up;
    [SerializeField] private float _alignSpeed = 10f;
    private List<Vector3> _originalScales = new List<Vector3>();
    private Quaternion[] _restRotations;
    private Vector3[] _spinAxes;
    private float[] _spinSpeeds;
    private Coroutine[] _activeCoroutines; // tracks running coroutine per segment
    private bool[] _targetStates;          // desired show/hide state per segment
    private bool _locked;

    private void Awake()
    {
        // Every per-segment array is sized from _barrelSegments here, so entries added to the list
        // after Awake have no slots.
        _activeCoroutines = new Coroutine[_barrelSegments.Count];
        _targetStates = new bool[_barrelSegments.Count];
        _restRotations = new Quaternion[_barrelSegments.Count];
        _spinAxes = new Vector3[_barrelSegments.Count];
        _spinSpeeds = new float[_barrelSegments.Count];

        for (int i = 0; i < _barrelSegments.Count; i++)
        {
            if (_barrelSegments[i] != null)
            {
                _originalScales.Add(_barrelSegments[i].transform.localScale); // Store original scale
                _restRotations[i] = _barrelSegments[i].transform.localRotation;
                RerollSpin(i);
                _barrelSegments[i].transform.localScale = Vector3.zero;       // Initialize scale to zero
                _barrelSegments[i].SetActive(false);
                _targetStates[i] = false;
            }
            else
            {
                // An empty slot keeps its place, so scales stay indexed like the segments.
                _originalScales.Add(Vector3.zero);
            }
        }
    }

    private void Update()
    {
        TickMagnets();
    }

    public void SetSegmentsLocked(bool locked)
    {
        _locked = locked;
    }

    public int GetActiveSegmentCount()
    {
        int count = 0;
        for (int i = 0; i < _barrelSegments.Count; i++)
        {
            if (_barrelSegments[i] != null && _barrelSegments[i].activeSelf)
                count++;
        }
        return count;
    }

    public void UpdateSegments(float distanceToTarget)
    {
        if (_locked)
            return;

        // At 180 units with 50 per segment, FloorToInt(3.6) gives 3, so segments 0 to 2 show; the
        // count is capped at max_segments, and a distance below one step shows none.
        int segmentsToActivate = Mathf.Min(max_segments, Mathf.FloorToInt(distanceToTarget / distance_per_segment));

        // Indices at or past max_segments are never touched here, even if the list is longer.
        for (int i = 0; i < max_segments; i++)
        {
            if (i >= _barrelSegments.Count)
                break;

            // An empty slot has nothing to animate, as TickMagnets skips it too.
            if (_barrelSegments[i] == null)
                continue;

            bool shouldBeVisible = i < segmentsToActivate;

            // Only start a new coroutine when the desired state actually changes.
            // Redundant calls (same state every frame) are ignored so animations
            // are never interrupted mid-way.
            if (_targetStates[i] == shouldBeVisible)
                continue;

            _targetStates[i] = shouldBeVisible;

            // Cancel whatever is currently running on this segment.
            if (_activeCoroutines[i] != null)
                StopCoroutine(_activeCoroutines[i]);

            _activeCoroutines[i] = StartCoroutine(AnimateSegment(i, shouldBeVisible));
        }
    }

    private IEnumerator AnimateSegment(int index, bool show)
    {
        GameObject segment = _barrelSegments[index];
        Vector3 startScale = segment.transform.localScale;
        Vector3 endScale = show ? _originalScales[index] : Vector3.zero;

        // A segment coming back from hidden gets a new spin axis and speed.
        if (show && !segment.activeSelf)
        {
            segment.SetActive(true);
            RerollSpin(index);
        }

        float elapsedTime = 0f;
        // With animationDuration of zero or less the loop is skipped and the scale snaps to its
        // end value.
        while (elapsedTime < animationDuration)
        {
            segment.transform.localScale = Vector3.Lerp(startScale, endScale, elapsedTime / animationDuration);
            elapsedTime += Time.deltaTime;
            yield return null;
        }

        segment.transform.localScale = endScale;
        // Deactivating only at the end keeps a shrinking segment counted by GetActiveSegmentCount
        // and spinning until it vanishes.
        if (!show)
            segment.SetActive(false);

        _activeCoroutines[index] = null; // animation complete
    }

    private void TickMagnets()
    {
        for (int i = 0; i < _barrelSegments.Count; i++)
        {
            if (_barrelSegments[i] == null)
                continue;

            Transform segment = _barrelSegments[i].transform;
            // Locked segments ease back to rest whether active or not; with the default align
            // speed and a 60 fps frame, each step covers about a sixth of the remaining angle.
            if (_locked)
            {
                segment.localRotation = Quaternion.Slerp(
                    segment.localRotation,
                    _restRotations[i],
                    Time.deltaTime * _alignSpeed);
                continue;
            }

            if (!_barrelSegments[i].activeSelf)
                continue;

            // Spins about the segment's own rolled axis at _spinSpeeds degrees per second.
            segment.Rotate(_spinAxes[i], _spinSpeeds[i] * Time.deltaTime, Space.Self);
        }
    }

    private void RerollSpin(int index)
    {
        Vector3 baseAxis = _spinAxis.sqrMagnitude > 0.0001f ? _spinAxis.normalized : Vector3.up;
        // Spread maps to 0–1 over 180 degrees: 45 gives 0.25, so the axis lies a quarter of the
        // way from _spinAxis toward a random direction; 180 or more gives a fully random axis.
        float t = Mathf.Clamp01(_spinDirectionSpread / 180f);
        _spinAxes[index] = Vector3.Slerp(baseAxis, Random.onUnitSphere, t).normalized;

        // Speed is drawn from 40 to 140 degrees per second by default, with an even chance of
        // either direction.
        float speed = Random.Range(_spinSpeedRange.x, _spinSpeedRange.y);
        if (Random.value < 0.5f)
            speed = -speed;
        _spinSpeeds[index] = speed;
    }
}
