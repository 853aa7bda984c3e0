/*
 * Simulates a heartbeat that shooting speeds up and that calms down on its own, and grades each
 * shot by where it lands in the beat cycle. Update advances a phase in [0,1) at _bpm/60 cycles per
 * second. Once decayGraceAfterShot seconds pass after the last shot, it eases BPM and line
 * frequency back to rest and lowers amplitude, while RegisterShot grades a shot and pushes all
 * three up. EvaluateThresholds, run after each change, turns too low an amplitude into a locked
 * flatline and any value at its ceiling into an overload, raising the event once and looping the
 * crisis audio. Only RecoverFromFlatline clears the lock.
 */
using System;
using UnityEngine;
public class PulseRhythm : MonoBehaviour
{
    public static PulseRhythm Instance { get; private set; }

    [Header("Ритм")]
    [Tooltip("Спокойный темп, к которому пульс возвращается без выстрелов.")]
    [SerializeField]
    private float restingBpm = 52f;
    [Tooltip("Потолок. Если стрелять чаще, чем ритм успевает затихнуть, пульс доходит сюда и вызывает перегруз.")]
    [SerializeField]
    private float maxBpm = 150f;
    [Tooltip("Насколько ударов в минуту добавляет один выстрел.")]
    [SerializeField]
    private float bpmPerShot = 8f;
    [Tooltip("Насколько ударов в минуту пульс теряет за секунду без стрельбы.")]
    [SerializeField]
    private float bpmCalmPerSecond = 3.5f;
    [Tooltip("Половина окна вокруг красной линии, доля цикла. Попадание сюда — самый точный выстрел.")]
    [SerializeField]
    private float perfectWindow = 0.055f;
    [Tooltip("Половина розовой зоны, доля цикла. Попадание сюда тоже засчитывается.")]
    [SerializeField]
    private float goodWindow = 0.16f;
    [Tooltip("Сколько циклов кардиограммы помещается в панель. 1 — один удар на всю ширину.")]
    [SerializeField]
    private float cyclesOnScreen = 1f;

    [Header("Высота")]
    [SerializeField]
    private float startAmplitude = 0.45f;
    [Tooltip("Насколько вырастает волна от одного выстрела.")]
    [SerializeField]
    private float amplitudePerShot = 0.08f;
    [Tooltip("Насколько высота падает за секунду, когда уже нет выстрелов.")]
    [SerializeField]
    private float decayPerSecond = 0.02f;
    [Tooltip("Сколько секунд после выстрела пульс ещё не затихает.")]
    [SerializeField]
    private float decayGraceAfterShot = 1.25f;
    [SerializeField]
    private float flatlineThreshold = 0.02f;
    [SerializeField]
    private float overloadThreshold = 1f;
    [SerializeField]
    private float recoverMargin = 0.08f;

    [Header("Crisis audio")]
    [Tooltip("AudioSource с beep long. Играет при Flatlined и Overloaded.")]
    [SerializeField]
    private AudioSource flatlineAudioSource;

    [Header("Частота линий")]
    [Tooltip("Сколько комплексов кардиограммы на один спокойный цикл.")]
    [SerializeField]
    private float restingLineFrequency = 1f;
    [SerializeField]
    private float maxLineFrequency = 4f;
    [Tooltip("Насколько чаще становятся пики от одного выстрела.")]
    [SerializeField]
    private float lineFrequencyPerShot = 0.2f;
    [Tooltip("Насколько частота линий падает за секунду без стрельбы.")]
    [SerializeField]
    private float lineFrequencyCalmPerSecond = 0.1f;

    public event Action Flatlined;
    public event Action Overloaded;
    public event Action CrisisCleared;
    public event Action<PulseHitGrade> ShotGraded;

    private float _phase = 0.62f;
    private float _goodWindowBoost;
    private float _amplitude;
    private float _bpm;
    private float _lineFrequency;
    private float _lastShotTime = -999f;
    private bool _engaged = true;
    /// <summary>
    /// _flatlineLocked is the crisis latch; the two notified flags make Flatlined and Overloaded
    /// each fire once per crisis until they are reset.
    /// </summary>
    private bool _flatlineLocked;
    private bool _flatlineNotified;
    private bool _overloadNotified;

    public float Phase => _phase;

    /// <summary>
    /// Amplitude as a 0..1 fraction of overloadThreshold, e.g. 0.45 / 1 = 0.45 with the defaults; a
    /// non-positive threshold yields 0 instead of a division.
    /// </summary>
    public float Amplitude01 => overloadThreshold <= 0f
        ? 0f
        : Mathf.Clamp01(_amplitude / overloadThreshold);

    /// <summary>
    /// Distance from the nearest beat in cycle units, 0 to 0.5, with the phase multiplied by the
    /// line frequency floored at 1; RegisterShot grades with the same formula, so a display built
    /// on this matches the grade.
    /// </summary>
    public float BeatDistance => RepeatDistance(_phase * Mathf.Max(1f, _lineFrequency));
    public float LineFrequency => Mathf.Max(1f, _lineFrequency);
    public float PerfectWindow => perfectWindow;
    /// <summary>
    /// The boost widens the good band, which is kept no narrower than the perfect band and below
    /// 0.5, the largest distance RepeatDistance can return.
    /// </summary>
    public float GoodWindow => Mathf.Clamp(goodWindow + _goodWindowBoost, perfectWindow, 0.49f);
    public float CyclesOnScreen => Mathf.Max(0.25f, cyclesOnScreen);

    public bool IsFlatlined => _flatlineLocked || _amplitude <= flatlineThreshold;

    /// <summary>
    /// The small tolerances let a value clamped to its ceiling still count; during a flatline lock
    /// this is always false.
    /// </summary>
    public bool IsOverloaded => !_flatlineLocked &&
        (_bpm >= maxBpm - 0.01f ||
         _amplitude >= overloadThreshold - 0.001f ||
         _lineFrequency >= maxLineFrequency - 0.01f);

    public bool IsEngaged => _engaged;
    public bool IsCrisisLocked => _flatlineLocked;
    public PulseHitGrade LastGrade { get; private set; }

    /// <summary>
    /// Returns the registered instance or falls back to a scene search; it never creates one, so
    /// the result can be null.
    /// </summary>
    public static PulseRhythm EnsureExists()
    {
        if (Instance != null)
        {
            return Instance;
        }

        return FindObjectOfType<PulseRhythm>();
    }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        Instance = this;
        _amplitude = startAmplitude;
        _bpm = restingBpm;
        _lineFrequency = restingLineFrequency;
        if (flatlineAudioSource == null)
        {
            flatlineAudioSource = GetComponent<AudioSource>();
        }
        StopFlatlineAudio();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void Update()
    {
        // While disengaged or frozen, phase, decay and threshold checks all pause, so no crisis
        // can start then.
        if (!_engaged || IsSimulationFrozen())
        {
            return;
        }

        if (!IsFlatlined)
        {
            // At the default 52 BPM the phase grows by 52/60 ≈ 0.87 per second, about 1.15 s per
            // cycle; it stops while flatlined.
            _phase = Mathf.Repeat(_phase + Time.deltaTime * _bpm / 60f, 1f);
        }

        if (_flatlineLocked)
        {
            // While locked, amplitude is pinned to 0 and no calming or threshold check runs.
            _amplitude = 0f;
            return;
        }

        // Each shot restarts the grace period, so steady fire prevents any decay. With the
        // defaults amplitude then falls 0.02 per second, so from 0.45 a flatline comes about 21.5
        // s after the grace ends.
        if (Time.time >= _lastShotTime + decayGraceAfterShot)
        {
            _bpm = Mathf.MoveTowards(_bpm, restingBpm, bpmCalmPerSecond * Time.deltaTime);
            _lineFrequency = Mathf.MoveTowards(_lineFrequency, restingLineFrequency,
                lineFrequencyCalmPerSecond * Time.deltaTime);
            _amplitude = Mathf.Max(0f, _amplitude - decayPerSecond * Time.deltaTime);
        }

        EvaluateThresholds();
    }

    public void SetEngaged(bool engaged)
    {
        _engaged = engaged;
    }

    /// <summary>Расширяет Good-полосу вокруг красной линии на заданное полуокно.</summary>
    public void SetGoodWindowBoost(float extraHalfWindow)
    {
        // Negative values are clamped to 0; the boost is added to goodWindow inside GoodWindow.
        _goodWindowBoost = Mathf.Max(0f, extraHalfWindow);
    }

    public void ClearGoodWindowBoost()
    {
        _goodWindowBoost = 0f;
    }

    public PulseHitGrade RegisterShot()
    {
        // A locked flatline grades every shot Miss and leaves the rhythm unchanged, but listeners
        // still get ShotGraded.
        if (_flatlineLocked)
        {
            LastGrade = PulseHitGrade.Miss;
            ShotGraded?.Invoke(PulseHitGrade.Miss);
            return PulseHitGrade.Miss;
        }

        // Grading happens before the shot raises the rhythm, so it uses the phase the player aimed
        // at. Example: phase 0.48 with line frequency 2 gives 0.96, distance 0.04, which is
        // Perfect with the default 0.055 window.
        PulseHitGrade grade = GradeAtPhase(_phase * Mathf.Max(1f, _lineFrequency));
        // With the defaults, seven shots inside one grace period take amplitude from 0.45 to 1.01,
        // clamped to 1.0, which is the first overload; BPM alone would need thirteen shots and
        // line frequency fifteen.
        _amplitude = Mathf.Min(overloadThreshold, _amplitude + amplitudePerShot);
        _bpm = Mathf.Min(maxBpm, _bpm + bpmPerShot);
        _lineFrequency = Mathf.Min(maxLineFrequency, _lineFrequency + lineFrequencyPerShot);
        _lastShotTime = Time.time;
        LastGrade = grade;

        EvaluateThresholds();
        ShotGraded?.Invoke(grade);
        return grade;
    }

    public void RecoverFromFlatline()
    {
        _flatlineLocked = false;
        _flatlineNotified = false;
        _overloadNotified = false;
        _amplitude = startAmplitude;
        _bpm = restingBpm;
        _lineFrequency = restingLineFrequency;
        // Setting the last shot time gives the restored pulse a full grace period before it starts
        // to decay again.
        _lastShotTime = Time.time;
        _phase = 0.62f;
        StopFlatlineAudio();
        HeartSphere sphere = HeartSphere.Instance != null ? HeartSphere.Instance : FindObjectOfType<HeartSphere>();
        if (sphere != null)
        {
            sphere.ApplyAliveState();
        }
        CrisisCleared?.Invoke();
    }

    public void ReduceRhythm(float bpmDrop, float amplitudeDrop, float frequencyDrop)
    {
        if (_flatlineLocked)
        {
            return;
        }

        if (bpmDrop > 0f)
        {
            // BPM may fall below resting here, even to 0, which stops the phase; the calming in
            // Update then moves it back up toward restingBpm.
            _bpm = Mathf.Max(0f, _bpm - bpmDrop);
        }

        if (amplitudeDrop > 0f)
        {
            // Lowering amplitude to flatlineThreshold or below triggers a flatline in the
            // EvaluateThresholds call at the end.
            _amplitude = Mathf.Max(0f, _amplitude - amplitudeDrop);
        }

        if (frequencyDrop > 0f)
        {
            // Frequency is floored at 0.25, but grading and LineFrequency treat anything below 1
            // as 1.
            _lineFrequency = Mathf.Max(0.25f, _lineFrequency - frequencyDrop);
        }

        EvaluateThresholds();
    }

    /// <summary>Кривая кардиограммы: узкий комплекс QRS, инверсия S, плоская линия и более широкий T.</summary>
    public static float SampleShape(float phase)
    {
        // d is the phase shifted into [-0.5, 0.5), so the main spike sits at phase 0 and the curve
        // wraps without a seam.
        float d = Mathf.Repeat(phase + 0.5f, 1f) - 0.5f;
        return Spike(d, 0f, 0.00018f, 1.15f) +
               Spike(d, -0.035f, 0.00012f, -0.9f) +
               Spike(d, 0.028f, 0.00035f, 0.62f) +
               Spike(d, 0.055f, 0.00016f, -0.42f) +
               Spike(d, -0.09f, 0.0007f, 0.38f) +
               Spike(d, 0.11f, 0.0009f, 0.28f) +
               Spike(d, 0.15f, 0.00022f, -0.22f);
    }

    private static float Spike(float d, float center, float width, float height)
    {
        float x = d - center;
        return height * Mathf.Exp(-(x * x) / width);
    }

    public static float RepeatDistance(float phase)
    {
        float t = Mathf.Repeat(phase, 1f);
        // Example: 0.9 gives min(0.9, 0.1) = 0.1, so points just before and just after a beat are
        // equally close.
        return Mathf.Min(t, 1f - t);
    }

    private PulseHitGrade GradeAtPhase(float phase)
    {
        float distance = RepeatDistance(phase);
        if (distance <= PerfectWindow)
        {
            return PulseHitGrade.Perfect;
        }

        if (distance <= GoodWindow)
        {
            return PulseHitGrade.Good;
        }

        return PulseHitGrade.Miss;
    }

    private void EvaluateThresholds()
    {
        if (_flatlineLocked)
        {
            _amplitude = 0f;
            return;
        }

        // Flatline is checked before overload, so a low amplitude wins even if BPM is at its
        // ceiling.
        if (_amplitude <= flatlineThreshold)
        {
            _amplitude = 0f;
            if (_flatlineNotified)
            {
                return;
            }

            _flatlineLocked = true;
            _flatlineNotified = true;
            _overloadNotified = false;
            PlayFlatlineAudio();
            Flatlined?.Invoke();
            return;
        }

        bool overloaded = _amplitude >= overloadThreshold ||
                          _bpm >= maxBpm - 0.01f ||
                          _lineFrequency >= maxLineFrequency - 0.01f;
        if (overloaded)
        {
            // Values are clamped back to their ceilings; the event and the beep fire only on the
            // first evaluation of an overload.
            _amplitude = Mathf.Min(_amplitude, overloadThreshold);
            _bpm = Mathf.Min(_bpm, maxBpm);
            _lineFrequency = Mathf.Min(_lineFrequency, maxLineFrequency);
            if (_overloadNotified)
            {
                return;
            }

            _overloadNotified = true;
            PlayFlatlineAudio();
            Overloaded?.Invoke();
            return;
        }

        // Hysteresis: overload re-arms only below 0.92 amplitude, 132 BPM and 3.6 line frequency
        // with the defaults. The overload's crisis beep stops there too.
        if (_amplitude < overloadThreshold - recoverMargin &&
            _bpm < maxBpm - 18f &&
            _lineFrequency < maxLineFrequency - 0.4f)
        {
            // This path is reached only outside a flatline lock, so the stop here ends the beep
            // only for an overload that has just re-armed.
            if (_overloadNotified)
            {
                StopFlatlineAudio();
            }
            _overloadNotified = false;
        }
    }

    private void PlayFlatlineAudio()
    {
        if (flatlineAudioSource == null)
        {
            flatlineAudioSource = GetComponent<AudioSource>();
        }
        if (flatlineAudioSource == null)
        {
            return;
        }
        flatlineAudioSource.enabled = true;
        flatlineAudioSource.loop = true;
        if (!flatlineAudioSource.isPlaying)
        {
            flatlineAudioSource.Play();
        }
    }

    private void StopFlatlineAudio()
    {
        if (flatlineAudioSource == null)
        {
            flatlineAudioSource = GetComponent<AudioSource>();
        }
        if (flatlineAudioSource == null)
        {
            return;
        }
        flatlineAudioSource.Stop();
    }

    private static bool IsSimulationFrozen()
    {
        // A zero time scale is checked first; otherwise any active puzzle, an unlocked cursor, or
        // a game-over, exit or choose state also freezes the pulse.
        if (Time.timeScale <= 0f)
        {
            return true;
        }

        if (PuzzleManager.IsAnyPuzzleActive)
        {
            return true;
        }

        if (CursorManager.Instance != null && CursorManager.Instance.IsCursorUnlocked)
        {
            return true;
        }

        LevelManager levelManager = LevelManager.Instance;
        return levelManager != null &&
               (levelManager.IsGameOver ||
                levelManager.IsSuccessExit ||
                levelManager.IsFailedExit ||
                levelManager.IsChooseOpen);
    }
}
