/*
 * Plays a one-time opening effect when the object starts: a post-processing Volume and a UI
 * image's material begin fully closed and open over openDuration seconds. Awake resolves
 * references and forces progress 1, so the closed state is in place before Start runs. Start then
 * launches a coroutine that drives progress from 1 to 0. SetProgress is the one place that applies
 * a progress value to the volume weight, the material's _Close property and the image's
 * visibility. OnDestroy leaves everything at 0.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

[DisallowMultipleComponent]
public class PlayerSpawnTeleport : MonoBehaviour
{
    [Header("Volume")]
    [SerializeField] private Volume volume;

    [Header("UI")]
    [SerializeField] private Image teleportingImage;

    [SerializeField] private float openDuration = 0.4f;

    private static readonly int CloseId = Shader.PropertyToID("_Close");

    private Material _irisMaterial;
    private bool _played;

    private void Awake()
    {
        ResolveRefs();
        SetProgress(1f);
    }

    private void Start()
    {
        if (_played)
        {
            return;
        }

        _played = true;
        StartCoroutine(OpenRoutine());
    }

    private IEnumerator OpenRoutine()
    {
        SetProgress(1f);

        // A zero or negative duration jumps straight to open, which also keeps the division below
        // from dividing by zero.
        if (openDuration <= 0f)
        {
            SetProgress(0f);
            yield break;
        }

        float elapsed = 0f;
        while (elapsed < openDuration)
        {
            elapsed += Time.deltaTime;
            // Example: with openDuration 0.4, after 0.1 s the ratio is 0.25 and progress is 0.75;
            // the clamp keeps a final frame that overshoots the duration from going below 0.
            SetProgress(Mathf.Lerp(1f, 0f, Mathf.Clamp01(elapsed / openDuration)));
            yield return null;
        }

        SetProgress(0f);
    }

    private void ResolveRefs()
    {
        if (volume == null)
        {
            volume = GetComponent<Volume>();
        }

        if (teleportingImage == null)
        {
            // Fallback lookup by name: an active object named CanvasUI with a child
            // TeleportingImage. If either is missing, the image stays null and SetProgress skips
            // it.
            GameObject canvasUi = GameObject.Find("CanvasUI");
            Transform imageTransform = canvasUi != null ? canvasUi.transform.Find("TeleportingImage") : null;
            if (imageTransform != null)
            {
                teleportingImage = imageTransform.GetComponent<Image>();
            }
        }

        if (teleportingImage != null)
        {
            _irisMaterial = teleportingImage.material;
        }
    }

    private void SetProgress(float progress)
    {
        progress = Mathf.Clamp01(progress);

        if (volume != null)
        {
            // The volume is disabled exactly when progress reaches 0, and its weight mirrors
            // progress.
            volume.enabled = progress > 0f;
            volume.weight = progress;
        }

        if (_irisMaterial != null)
        {
            _irisMaterial.SetFloat(CloseId, progress);
        }

        if (teleportingImage != null)
        {
            teleportingImage.gameObject.SetActive(progress > 0f);
        }
    }

    private void OnDestroy()
    {
        // The coroutine is stopped first so it cannot write progress again after the reset to 0.
        StopAllCoroutines();
        SetProgress(0f);
    }
}
