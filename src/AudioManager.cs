/*
 * Plays the scene's sounds through up to three AudioSources and tolerates any of them, or any
 * clip, being unassigned. Instance always points at the newest manager, and an older one is
 * destroyed with its whole object. Effects share one source as overlapping one-shots. Impact
 * sounds use PlayClipAtPoint's temporary sources, so the environment pause and stop calls never
 * reach them. A running ambient fade is kept in _fadeRoutine and cancelled before a new fade or
 * any PlayAmbient, PauseAmbient, StopAmbient or StopEnvironmentAudio call, so only one coroutine
 * writes the ambient volume.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Plays the game's own sounds: one-shot effects, the ambient track with its cross-fades, and the
/// win jingle. Pause pauses the ambient and effects; death and victory stop them. A missing clip or
/// source plays nothing.
/// </summary>
public class AudioManager : MonoBehaviour
{
    public static AudioManager Instance { get; private set; }

    [Header("Sources")]
    [SerializeField] private AudioSource _ambientSource;
    [SerializeField] private AudioSource _effectsSource;
    [SerializeField] private AudioSource _musicSource;

    [Header("Clips")]
    [SerializeField] private AudioClip _playerHitClip;
    [SerializeField] private AudioClip _fallDamageClip;
    [SerializeField] private AudioClip _emptyInteractClip;
    [SerializeField] private AudioClip _pickupClip;
    [SerializeField] private AudioClip _winClip;

    [Header("Ambient")]
    [Tooltip("Время кроссфейда, когда вызывающий передаёт -1.")]
    [SerializeField] private float _defaultFadeTime = 1f;
    [SerializeField] private float _ambientVolume = 1f;

    private float _currentAmbientVolume;
    private Coroutine _fadeRoutine;

    /// <summary>
    /// Playback position in seconds, or 0 with no source; a caller can store it and pass it back as
    /// PlayAmbient's resumeTime.
    /// </summary>
    public float AmbientTime => _ambientSource != null ? _ambientSource.time : 0f;

    private void Awake()
    {
        // The newest manager wins, as with LevelManager.
        if (Instance != null && Instance != this)
        {
            // Destroy runs at the end of the frame, after Instance is reassigned below, so the old
            // manager's OnDestroy sees it is no longer Instance and leaves the new one in place.
            Destroy(Instance.gameObject);
        }

        Instance = this;
        // This is the level that fades and PlayAmbient return to.
        _currentAmbientVolume = _ambientVolume;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void PlayImpactSound(AudioClip clip, Vector3 position, float volume)
    {
        if (clip != null)
        {
            AudioSource.PlayClipAtPoint(clip, position, volume);
        }
    }

    public void PlayPlayerHit()
    {
        PlayEffect(_playerHitClip);
    }

    public void PlayFallDamage()
    {
        PlayEffect(_fallDamageClip);
    }

    public void PlayEmptyInteract()
    {
        PlayEffect(_emptyInteractClip);
    }

    public void PlayPickup()
    {
        PlayEffect(_pickupClip);
    }

    public void PlayInteract(AudioClip clip)
    {
        PlayEffect(clip);
    }

    private void PlayEffect(AudioClip clip)
    {
        if (clip != null && _effectsSource != null)
        {
            // One-shots overlap on the same source, so StopEnvironmentAudio and
            // PauseEnvironmentAudio halt all of them together.
            _effectsSource.PlayOneShot(clip);
        }
    }

    public void PlayWin()
    {
        if (_winClip == null || _musicSource == null)
        {
            return;
        }

        _musicSource.clip = _winClip;
        _musicSource.Play();
    }

    public void StopEnvironmentAudio()
    {
        StopFade();

        if (_ambientSource != null)
        {
            _ambientSource.Stop();
        }

        if (_effectsSource != null)
        {
            _effectsSource.Stop();
        }
    }

    public void PauseEnvironmentAudio()
    {
        if (_ambientSource != null)
        {
            _ambientSource.Pause();
        }

        if (_effectsSource != null)
        {
            _effectsSource.Pause();
        }
    }

    public void ResumeEnvironmentAudio()
    {
        if (_ambientSource != null)
        {
            _ambientSource.UnPause();
        }

        if (_effectsSource != null)
        {
            _effectsSource.UnPause();
        }
    }

    /// <summary>
    /// Fades the ambient out and the new clip in, each over half the fade time; -1 takes the
    /// default time. A null clip fades to silence. The clip already playing is left alone.
    /// </summary>
    public void CrossFadeAmbient(AudioClip clip, float fadeTime)
    {
        if (_ambientSource == null)
        {
            return;
        }

        // Skips only when the same clip is actually playing; the same clip paused or stopped is
        // started again from the beginning.
        if (clip != null && _ambientSource.clip == clip && _ambientSource.isPlaying)
        {
            return;
        }

        StopFade();
        // For example, fadeTime -1 with the default of 1 gives 0.5 s out and 0.5 s in.
        _fadeRoutine = StartCoroutine(CrossFade(clip, fadeTime < 0f ? _defaultFadeTime : fadeTime));
    }

    private IEnumerator CrossFade(AudioClip clip, float fadeTime)
    {
        float half = fadeTime * 0.5f;

        // A stopped or paused source skips the fade-out, and the new clip starts at once.
        if (_ambientSource.isPlaying)
        {
            // Yielding the nested IEnumerator makes Unity finish FadeVolume before the next step.
            yield return FadeVolume(_ambientSource.volume, 0f, half);
        }

        // Stop resets the source, so the new clip plays from its start; a null clip leaves the
        // source silent.
        _ambientSource.Stop();
        _ambientSource.clip = clip;

        if (clip != null)
        {
            _ambientSource.volume = 0f;
            _ambientSource.Play();
            // Fades in to _currentAmbientVolume, so a level set by SetAmbientVolume survives the
            // change.
            yield return FadeVolume(0f, _currentAmbientVolume, half);
        }

        // Clears the handle so a later StopFade does not stop a coroutine that has already
        // finished.
        _fadeRoutine = null;
    }

    private IEnumerator FadeVolume(float from, float to, float duration)
    {
        // Unscaled, so fades finish while the game is paused or in slow motion.
        for (float t = 0f; t < duration; t += Time.unscaledDeltaTime)
        {
            // For example, with duration 0.5 and 0.1 s frames, t reaches 0.4 before the loop
            // exits. A duration of 0 skips the loop, and the line after it sets the end volume
            // directly.
            _ambientSource.volume = Mathf.Lerp(from, to, t / duration);
            yield return null;
        }

        _ambientSource.volume = to;
    }

    private void StopFade()
    {
        if (_fadeRoutine != null)
        {
            StopCoroutine(_fadeRoutine);
            _fadeRoutine = null;
        }
    }

    /// <summary>
    /// Keeps playing the clip if it already plays; otherwise starts it from resumeTime, so a
    /// paused clip continues where it stopped.
    /// </summary>
    public void PlayAmbient(AudioClip clip, float resumeTime)
    {
        if (_ambientSource == null || clip == null)
        {
            return;
        }

        StopFade();
        // A fade cut short here may have left the volume partway, so it is reset before anything
        // else.
        _ambientSource.volume = _currentAmbientVolume;

        if (_ambientSource.clip == clip && _ambientSource.isPlaying)
        {
            return;
        }

        _ambientSource.clip = clip;
        // Keeps the start inside the clip. For a 30 s clip, 45 becomes 29.99 and -3 becomes 0.
        _ambientSource.time = Mathf.Clamp(resumeTime, 0f, Mathf.Max(0f, clip.length - 0.01f));
        _ambientSource.Play();
    }

    public void PauseAmbient()
    {
        StopFade();

        if (_ambientSource != null)
        {
            _ambientSource.Pause();
        }
    }

    public void StopAmbient()
    {
        StopFade();

        if (_ambientSource != null)
        {
            _ambientSource.Stop();
        }
    }

    public void SetAmbientVolume(float volume)
    {
        // Stored even without a source, so later fades still use it.
        _currentAmbientVolume = volume;

        if (_ambientSource != null)
        {
            _ambientSource.volume = volume;
        }
    }

    public void RestoreAmbientVolume()
    {
        SetAmbientVolume(_ambientVolume);
    }
}
