/*
 * Sends the player back in bounds when they enter a zone. Awake makes every child collider a
 * trigger with an OutOfBoundsZone bound back here, finds the iris image and sets the effect to
 * zero. A hit runs one reset at a time: it fades the Volume weight and the material's _Close value
 * from 0 to 1, moves the player to the nearest reset point, then fades back to 0. SetProgress is
 * the single place that drives the Volume, the material and the image visibility from one 0–1
 * value.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

// Кладётся на объект триггер-зоны. Колайдеры зоны — дочерние этого объекта.
// Дочерние колайдеры с OutOfBoundsZone кидают сюда триггер входа.
public class OutOfBoundsReset : MonoBehaviour
{
    /// <summary>
    /// Any array assigned in the Inspector is replaced in Awake by the colliders found on children.
    /// </summary>
    [Header("Зона")]
    [SerializeField] private Collider[] outOfBoundsColliders;

    [Header("Volume")]
    [SerializeField] private Volume volume;

    [Header("UI")]
    [SerializeField] private Image teleportingImage;

    [Header("Телепорт")]
    [SerializeField] private Transform[] resetPoints;
    [SerializeField] private float fadeInDuration = 0.4f;
    [SerializeField] private float fadeOutDuration = 0.4f;

    private static readonly int CloseId = Shader.PropertyToID("_Close");
    private Material _irisMaterial;
    /// <summary>
    /// This stays true for the whole reset routine, so hits during the fade are ignored.
    /// </summary>
    private bool _busy;

    private void Awake()
    {
        BindColliders();
        CacheIris();
        SetProgress(0f);
    }

    private void BindColliders()
    {
        // The true argument includes inactive children, and colliders on this object's own
        // transform are excluded; the first pass only counts, so the array is sized exactly.
        var all = GetComponentsInChildren<Collider>(true);
        int count = 0;
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] != null && all[i].transform != transform)
                count++;
        }

        outOfBoundsColliders = new Collider[count];
        int index = 0;
        for (int i = 0; i < all.Length; i++)
        {
            var col = all[i];
            if (col == null || col.transform == transform)
                continue;
            outOfBoundsColliders[index++] = col;
        }

        for (int i = 0; i < outOfBoundsColliders.Length; i++)
        {
            var col = outOfBoundsColliders[i];
            if (col == null)
                continue;

            // Each zone collider is forced to be a trigger so that OnTriggerEnter fires in its
            // OutOfBoundsZone.
            col.isTrigger = true;
            var sensor = col.GetComponent<OutOfBoundsZone>();
            if (sensor == null)
                sensor = col.gameObject.AddComponent<OutOfBoundsZone>();

            sensor.Bind(this);
        }
    }

    public void HandlePlayerHit()
    {
        if (_busy)
            return;
        StartCoroutine(ResetRoutine());
    }

    private System.Collections.IEnumerator ResetRoutine()
    {
        _busy = true;

        // затемняем
        yield return FadeProgress(0f, 1f, fadeInDuration);
        SetProgress(1f);

        TeleportToNearest();

        // раскрываем
        yield return FadeProgress(1f, 0f, fadeOutDuration);
        SetProgress(0f);

        _busy = false;
    }

    private System.Collections.IEnumerator FadeProgress(float from, float to, float duration)
    {
        // A zero or negative duration jumps straight to the end value and avoids dividing by zero.
        if (duration <= 0f)
        {
            SetProgress(to);
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // Clamp01 makes the last frame land exactly on to; with duration 0.4 and elapsed 0.2
            // going from 0 to 1, progress is 0.5.
            SetProgress(Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration)));
            yield return null;
        }
    }

    private void CacheIris()
    {
        if (teleportingImage == null)
        {
            // When no image is assigned, it is looked up as the child TeleportingImage of the
            // GameObject named CanvasUI.
            var canvas = GameObject.Find("CanvasUI");
            var found = canvas != null ? canvas.transform.Find("TeleportingImage") : null;
            if (found != null)
                teleportingImage = found.GetComponent<Image>();
        }

        if (teleportingImage == null)
            return;

        // Материал кэшируется один раз, дальше только меняется _Close
        _irisMaterial = teleportingImage.material;
    }

    private void SetProgress(float progress)
    {
        progress = Mathf.Clamp01(progress);

        if (volume != null)
        {
            // At zero the Volume is disabled and the image is hidden, so no effect remains between
            // resets.
            volume.enabled = progress > 0f;
            volume.weight = progress;
        }

        if (_irisMaterial != null)
            _irisMaterial.SetFloat(CloseId, progress);

        if (teleportingImage != null)
            teleportingImage.gameObject.SetActive(progress > 0f);
    }

    private void TeleportToNearest()
    {
        var player = FindObjectOfType<FPSInputs>();
        if (player == null)
            return;

        var point = FindNearestPoint(player.transform.position);
        if (point == null)
            return;

        // With a Rigidbody, the position is set on the body and its motion is cleared, so no
        // falling speed carries over after the jump.
        var rb = player.GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.position = point.position;
        }
        else
        {
            player.transform.position = point.position;
        }

        // SyncTransforms pushes the new position to the physics scene at once, so queries later in
        // the same frame see the player at the reset point.
        Physics.SyncTransforms();
    }

    private Transform FindNearestPoint(Vector3 origin)
    {
        // Null is returned when there are no points or all are null, and then TeleportToNearest
        // leaves the player where they are.
        if (resetPoints == null)
            return null;

        Transform best = null;
        float bestDistanceSquared = float.MaxValue;

        for (int i = 0; i < resetPoints.Length; i++)
        {
            var point = resetPoints[i];
            if (point == null)
                continue;

            // Squared distance keeps the same ordering without a square root; on a tie the earlier
            // point wins, because only a strictly smaller distance replaces it.
            float distanceSquared = (point.position - origin).sqrMagnitude;
            if (distanceSquared >= bestDistanceSquared)
                continue;

            bestDistanceSquared = distanceSquared;
            best = point;
        }

        return best;
    }

    private void OnDestroy()
    {
        // This resets the effect to zero, so a fade stopped part way does not leave the Volume and
        // image active.
        StopAllCoroutines();
        SetProgress(0f);
    }
}
