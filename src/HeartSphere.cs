/*
 * Keeps one heart object that plays a looping 2D heartbeat and animation while alive, and goes
 * silent and still in a crisis. Each Update polls PulseRhythm.Instance and, whenever it changes,
 * moves the Flatlined and Overloaded subscriptions to it; both events enter the crisis. Entering a
 * crisis also passes the heart's centre to Arm on every active PulseInteractCube. ApplyAliveState
 * restores the living state.
 */
using UnityEngine;

public class HeartSphere : MonoBehaviour
{
    [SerializeField] private Transform center;
    [SerializeField] private Animator heartAnimator;
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip heartbeatClip;
    [SerializeField, Range(0f, 1f)] private float heartbeatVolume = 0.55f;

    public static HeartSphere Instance { get; private set; }
    public Transform CenterTransform => center != null ? center : transform;

    private PulseRhythm _pulse;
    private bool _inCrisis;

    private void Awake()
    {
        // A second copy removes only this component and leaves its GameObject in place.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        Instance = this;
        ResolveRefs();
        ApplyAliveState();
    }

    private void Start()
    {
        // Skipped when a crisis was entered between Awake and Start, so startup does not undo it.
        if (!_inCrisis)
            ApplyAliveState();
    }

    private void OnDestroy()
    {
        // Drops the event subscriptions so the pulse no longer calls into a destroyed component.
        UnbindPulse();
        if (Instance == this)
            Instance = null;
    }

    private void Update()
    {
        BindPulse();
    }

    public void EnterFlatline()
    {
        EnterCrisis();
    }

    public void EnterCrisis()
    {
        ResolveRefs();
        _inCrisis = true;

        if (heartAnimator != null)
            heartAnimator.enabled = false;

        if (audioSource != null)
            audioSource.Stop();

        // Linking every armed cube to the heart ends the crisis (PulseInteractCube.Interact).
        foreach (PulseInteractCube cube in FindObjectsOfType<PulseInteractCube>())
            cube.Arm(CenterTransform);
    }

    public void ApplyAliveState()
    {
        ResolveRefs();
        _inCrisis = false;

        if (heartAnimator != null)
            heartAnimator.enabled = true;

        if (audioSource == null) return;

        audioSource.enabled = true;
        audioSource.mute = false;
        audioSource.loop = true;
        audioSource.playOnAwake = false;
        audioSource.spatialBlend = 0f;
        audioSource.volume = heartbeatVolume;
        if (heartbeatClip != null)
            audioSource.clip = heartbeatClip;

        if (audioSource.clip != null)
            audioSource.Play();
    }

    private void BindPulse()
    {
        PulseRhythm pulse = PulseRhythm.Instance;
        // With no pulse yet, or the same one already bound, there is nothing to do, so the
        // per-frame call returns early.
        if (pulse == null || pulse == _pulse) return;

        UnbindPulse();
        _pulse = pulse;
        _pulse.Flatlined += EnterCrisis;
        _pulse.Overloaded += EnterCrisis;

        // Events fired before binding were not received, so the pulse's current state is checked
        // right away.
        if (_pulse.IsCrisisLocked || _pulse.IsFlatlined || _pulse.IsOverloaded)
            EnterCrisis();
        else if (!_inCrisis)
            ApplyAliveState();
    }

    private void UnbindPulse()
    {
        if (_pulse == null) return;
        _pulse.Flatlined -= EnterCrisis;
        _pulse.Overloaded -= EnterCrisis;
        _pulse = null;
    }

    private void ResolveRefs()
    {
        if (heartAnimator == null)
        {
            // The Animator lookup falls back from children to an object named HeartObject and then
            // to HeartObj; each step runs only if the previous one found nothing.
            heartAnimator = GetComponentInChildren<Animator>(true);
            if (heartAnimator == null)
            {
                GameObject heartNested = GameObject.Find("HeartObject");
                if (heartNested != null)
                    heartAnimator = heartNested.GetComponentInChildren<Animator>(true);
            }

            if (heartAnimator == null)
            {
                GameObject heart = GameObject.Find("HeartObj");
                if (heart != null)
                    heartAnimator = heart.GetComponent<Animator>();
            }
        }

        if (audioSource == null)
            audioSource = GetComponent<AudioSource>();
        if (audioSource == null)
            audioSource = GetComponentInChildren<AudioSource>(true);

        // Adopts the clip already on the source as the heartbeat, so ApplyAliveState can reassign
        // it later.
        if (heartbeatClip == null && audioSource != null && audioSource.clip != null)
            heartbeatClip = audioSource.clip;
    }
}
