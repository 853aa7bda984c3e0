/*
 * Plays a frame-by-frame sprite explosion over LifeTime seconds, turns the sprite toward the
 * camera around the vertical axis, and plays a sound once on each enable. Update maps elapsed time
 * to a frame index, and ApplyFrame swaps the sprite only when that index changes. The object
 * destroys itself at the end if destroyOnFinish is set.
 */
using UnityEngine;

/// <summary>
/// Покадровый VFX взрыва. Кадры назначаются в инспекторе.
/// </summary>
public class GrenadeExplosion : MonoBehaviour
{
    [Tooltip("Кадры взрыва по порядку (ожидается 8).")]
    [SerializeField] Sprite[] frames = new Sprite[8];
    [SerializeField] SpriteRenderer spriteRenderer;
    [SerializeField] float lifeTime = 0.5f;
    [SerializeField] bool destroyOnFinish = true;
    [SerializeField] bool faceCamera = true;

    [Header("Звук")]
    [SerializeField] AudioClip explosionSound;
    [SerializeField, Range(0f, 1f)] float soundVolume = 1f;
    [Tooltip("Если включено — звук не обрежется при уничтожении VFX.")]
    [SerializeField] bool playDetached = true;

    float _elapsed;
    int _lastFrame = -1;
    Camera _camera;
    bool _soundPlayed;

    /// <summary>
    /// At least 0.05 s, so Update never divides by zero.
    /// </summary>
    public float LifeTime => Mathf.Max(0.05f, lifeTime);

    void Awake()
    {
        if (spriteRenderer == null)
            spriteRenderer = GetComponentInChildren<SpriteRenderer>(true);

        _camera = Camera.main;
        ApplyFrame(0);
    }

    void OnEnable()
    {
        // Resetting the timer, frame cache and sound flag lets a re-enabled object play from the
        // start again.
        _elapsed = 0f;
        _lastFrame = -1;
        _soundPlayed = false;
        ApplyFrame(0);
        PlayExplosionSound();
    }

    void Update()
    {
        _elapsed += Time.deltaTime;
        float duration = LifeTime;
        float t = Mathf.Clamp01(_elapsed / duration);

        if (frames != null && frames.Length > 0)
        {
            // Example with 8 frames over 0.5 s: at 0.2 s, t is 0.4 and the index is 3; at t = 1
            // the index is 8, which is clamped to the last frame.
            int index = Mathf.FloorToInt(t * frames.Length);
            if (index >= frames.Length)
                index = frames.Length - 1;
            ApplyFrame(index);
        }

        if (faceCamera)
            FaceCamera();

        if (_elapsed >= duration && destroyOnFinish)
            Destroy(gameObject);
    }

    /// <summary>
    /// Falls back to the local AudioSource's own clip when explosionSound is not set. Detached
    /// playback uses a separate temporary source, so destroying this object does not cut the sound.
    /// That path is also taken when there is no local source.
    /// </summary>
    void PlayExplosionSound()
    {
        if (_soundPlayed)
            return;

        AudioClip clip = explosionSound;
        var localSource = GetComponent<AudioSource>();
        if (clip == null && localSource != null)
            clip = localSource.clip;

        if (clip == null)
            return;

        _soundPlayed = true;

        if (playDetached)
        {
            AudioSource.PlayClipAtPoint(clip, transform.position, soundVolume);
            return;
        }

        if (localSource != null)
        {
            localSource.playOnAwake = false;
            localSource.spatialBlend = 1f;
            localSource.clip = clip;
            localSource.volume = soundVolume;
            localSource.Play();
        }
        else
        {
            AudioSource.PlayClipAtPoint(clip, transform.position, soundVolume);
        }
    }

    void ApplyFrame(int index)
    {
        if (spriteRenderer == null || frames == null || frames.Length == 0)
            return;

        index = Mathf.Clamp(index, 0, frames.Length - 1);
        if (index == _lastFrame)
            return;

        _lastFrame = index;
        Sprite sprite = frames[index];
        // An empty slot leaves the previous sprite showing.
        if (sprite != null)
            spriteRenderer.sprite = sprite;
    }

    void FaceCamera()
    {
        if (_camera == null)
            _camera = Camera.main;

        if (_camera == null || spriteRenderer == null)
            return;

        Transform target = spriteRenderer.transform;
        Vector3 toCamera = _camera.transform.position - target.position;
        // Removing the height makes the sprite turn only around the vertical axis; turning is
        // skipped when the camera is almost directly above or at the sprite.
        toCamera.y = 0f;
        if (toCamera.sqrMagnitude < 0.0001f)
            return;

        target.rotation = Quaternion.LookRotation(toCamera.normalized, Vector3.up);
    }
}
