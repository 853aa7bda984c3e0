/*
 * Turns a trigger zone into a glitch effect. While the player is inside and the camera's nearest
 * non-player ray hit carries the glitch tag, a rendering Volume fades in. After a short steady
 * look, UI images spawn in bursts and fly outward from a canvas point. Update drives it all each
 * frame: it moves existing images, tests the look, fades the Volume, then decides whether a burst
 * is due. A count of player colliders inside the zone gates the ray test, and leaving the zone
 * cuts the Volume off at once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

public class GlitchLookSpread : MonoBehaviour
{
    [Header("Луч")]
    [SerializeField] private string glitchTag = "Glitch";
    [SerializeField] private float rayDistance = 40f;
    [SerializeField] private LayerMask rayMask = ~0;

    [Header("Картинки")]
    [SerializeField] private GameObject imagePrefab;
    [SerializeField] private RectTransform canvasRoot;
    [SerializeField] private int imagesPerBurst = 6;
    [SerializeField] private float spawnDelay = 0.6f;
    [SerializeField] private float burstInterval = 0.35f;
    [SerializeField] private float directionOffset = 28f;
    [SerializeField] private float startOffset = 40f;
    [SerializeField] private float spreadSpeed = 450f;
    [SerializeField] private float spreadDistance = 1000f;

    [Header("Volume")]
    [SerializeField] private Volume lookVolume;
    [SerializeField] private float volumeFadeDuration = 2f;

    private readonly List<MovingImage> _images = new List<MovingImage>();
    /// <summary>
    /// Fixed buffer for the non-allocating raycast; hits beyond 32 are dropped for that frame.
    /// </summary>
    private readonly RaycastHit[] _hits = new RaycastHit[32];

    /// <summary>
    /// Counts player colliders rather than players, so a player with several colliders raises it
    /// more than once; exits bring it back down, never below zero.
    /// </summary>
    private int _playerInside;
    private float _nextBurstTime;
    /// <summary>
    /// Time the current unbroken look began, or -1 while not looking; spawning waits spawnDelay
    /// from this value.
    /// </summary>
    private float _lookStartTime = -1f;

    private struct MovingImage
    {
        public RectTransform Rect;
        public Vector2 Direction;
    }

    private void Awake()
    {
        Collider col = GetComponent<Collider>();
        if (col != null) col.isTrigger = true;

        ResetVolume();

        // With no canvas assigned, it falls back to a child named GlitchCenter of the CanvasUI
        // object, or to that object itself. If neither is found, canvasRoot stays null and no
        // images are spawned.
        if (canvasRoot == null)
        {
            GameObject ui = GameObject.Find("CanvasUI");
            if (ui != null)
            {
                Transform center = ui.transform.Find("GlitchCenter");
                canvasRoot = center != null ? center as RectTransform : ui.transform as RectTransform;
            }
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (IsPlayer(other)) _playerInside++;
    }

    private void OnTriggerExit(Collider other)
    {
        if (!IsPlayer(other)) return;
        _playerInside = Mathf.Max(0, _playerInside - 1);
        // The last player collider leaving snaps the weight to zero and disables the Volume,
        // instead of letting TickVolume fade it out.
        if (_playerInside <= 0) ResetVolume();
    }

    private void Update()
    {
        // Images already in flight keep moving and expiring even after the player looks away or
        // leaves.
        MoveImages();

        bool lookingAtGlitch = _playerInside > 0 && IsLookingAtGlitch();
        TickVolume(lookingAtGlitch);

        // Any break in the look, or a missing prefab or canvas, restarts the spawnDelay wait.
        // _nextBurstTime is kept, so a quick return still respects the last burst's interval.
        if (!lookingAtGlitch || imagePrefab == null || canvasRoot == null)
        {
            _lookStartTime = -1f;
            return;
        }

        if (_lookStartTime < 0f)
            _lookStartTime = Time.time;

        // Example with defaults: a look starting at t=10 gives a first burst at t=10.6, then one
        // every 0.35 s while the look holds.
        if (Time.time < _lookStartTime + spawnDelay || Time.time < _nextBurstTime)
            return;

        SpawnBurst();
        _nextBurstTime = Time.time + burstInterval;
    }

    private bool IsLookingAtGlitch()
    {
        Camera cam = Camera.main;
        if (cam == null) return false;

        int count = Physics.RaycastNonAlloc(
            cam.transform.position,
            cam.transform.forward,
            _hits,
            rayDistance,
            rayMask,
            QueryTriggerInteraction.Ignore);

        // RaycastNonAlloc returns hits in no set order, so the nearest one is found by hand. The
        // player's own colliders are skipped so they cannot block the view.
        float best = float.MaxValue;
        int bestIndex = -1;
        for (int i = 0; i < count; i++)
        {
            Collider col = _hits[i].collider;
            if (col == null || IsPlayer(col)) continue;
            if (_hits[i].distance >= best) continue;
            best = _hits[i].distance;
            bestIndex = i;
        }

        // Only the nearest remaining hit counts, so a tagged object behind any other collider is
        // not seen.
        return bestIndex >= 0 && _hits[bestIndex].collider.CompareTag(glitchTag);
    }

    private void TickVolume(bool lookingAtGlitch)
    {
        if (lookVolume == null) return;

        float target = lookingAtGlitch ? 1f : 0f;
        // Step is the share of the 0 to 1 range covered this frame; with the 2 s default, the
        // weight crosses the full range in 2 s. A non-positive duration jumps straight to the
        // target.
        float step = volumeFadeDuration > 0f ? Time.deltaTime / volumeFadeDuration : 1f;
        if (lookingAtGlitch) lookVolume.enabled = true;
        lookVolume.weight = Mathf.MoveTowards(lookVolume.weight, target, step);
        // The Volume is enabled before fading in and disabled only once it has fully faded out.
        if (!lookingAtGlitch && lookVolume.weight <= 0f) lookVolume.enabled = false;
    }

    private void ResetVolume()
    {
        if (lookVolume == null) return;
        lookVolume.weight = 0f;
        lookVolume.enabled = false;
    }

    private void SpawnBurst()
    {
        for (int i = 0; i < imagesPerBurst; i++)
        {
            GameObject go = Instantiate(imagePrefab, canvasRoot);
            RectTransform rect = go.GetComponent<RectTransform>();
            if (rect == null)
            {
                Destroy(go);
                continue;
            }

            rect.localRotation = Quaternion.identity;
            rect.localScale = Vector3.one;

            Image img = go.GetComponent<Image>();
            if (img != null) img.raycastTarget = false;

            // Base angles split the circle evenly, then each gets random jitter. With 6 images and
            // offset 28, the bases are 0, 60, ..., 300 degrees, each moved by up to 28 either way.
            // Mathf.Max keeps the divisor at least 1.
            float angle = 360f / Mathf.Max(1, imagesPerBurst) * i
                          + Random.Range(-directionOffset, directionOffset);
            Vector2 direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
            Vector2 side = new Vector2(-direction.y, direction.x);
            // Images start on a line through the canvas point that is perpendicular to their own
            // direction, up to startOffset away, so their paths run side by side instead of from
            // one spot.
            rect.anchoredPosition = side * Random.Range(-startOffset, startOffset);

            _images.Add(new MovingImage { Rect = rect, Direction = direction });
        }
    }

    /// <summary>
    /// Iterates backwards so RemoveAt does not skip the next entry; entries whose object was
    /// destroyed elsewhere are dropped.
    /// </summary>
    private void MoveImages()
    {
        for (int i = _images.Count - 1; i >= 0; i--)
        {
            MovingImage item = _images[i];
            if (item.Rect == null)
            {
                _images.RemoveAt(i);
                continue;
            }

            item.Rect.anchoredPosition += item.Direction * spreadSpeed * Time.deltaTime;
            // Distance is measured from the canvas point, so with speed 450 and distance 1000 each
            // image lives about 2.2 s.
            if (item.Rect.anchoredPosition.magnitude >= spreadDistance)
            {
                Destroy(item.Rect.gameObject);
                _images.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Treats a collider as the player if it, or the root of its hierarchy, is tagged Player.
    /// </summary>
    private static bool IsPlayer(Collider other)
    {
        return other.CompareTag("Player") || (other.transform.root != null && other.transform.root.CompareTag("Player"));
    }
}
