/*
 * Tracks a set of pipe pieces and fires the puzzle's completion effects once. Each piece calls
 * Notify after a turn, and Refresh counts the non-null pieces and the correct ones. The first time
 * all are correct after a notification, it raises the slimes to a target height, enables the
 * spawners, plays the water for waterDuration seconds and invokes onCompleted. Start only counts,
 * so a puzzle already solved in the scene completes only after a piece is turned.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Events;

public class PipesQuest : MonoBehaviour
{
    [Header("Куски")]
    [SerializeField] private PipeInteracting[] pipes;

    [Header("Сборка")]
    [SerializeField] private UnityEvent onCompleted;

    [Header("Слаймы")]
    [SerializeField] private Transform slimes;
    [SerializeField] private float slimeTargetY;
    [SerializeField] private float slimeRiseSpeed = 1f;
    [SerializeField] private AudioSource[] slimeLakeSources;

    [Header("Спавн")]
    [SerializeField] private CaterpillarSpawner[] cockroachSpawners;

    [Header("Вода")]
    [SerializeField] private ParticleSystem[] waterParticles;
    [SerializeField] private float waterDuration = 6f;

    public int CorrectCount { get; private set; }
    public int TotalCount { get; private set; }
    /// <summary>
    /// A quest with no pieces is never complete.
    /// </summary>
    public bool IsComplete => TotalCount > 0 && CorrectCount == TotalCount;

    /// <summary>
    /// This is set when completion fires and never cleared, so later turns cannot fire it again.
    /// </summary>
    private bool _completionSent;
    private Coroutine _slimeRise;
    private Coroutine _waterPlay;

    private void Awake()
    {
        // Pieces are taken from children, including inactive ones, only when the Inspector array
        // is empty.
        if (pipes == null || pipes.Length == 0)
            pipes = GetComponentsInChildren<PipeInteracting>(true);

        CacheSlimeLakeSources();
        CacheWaterParticles();

        SetSlimeLakeAudio(false);
        // Passing clear as true also removes any particles already alive, so the effect starts
        // hidden.
        SetWaterPlaying(false, true);
    }

    private void Start()
    {
        Refresh(false);
    }

    // Вызывается из каждого куска после поворота.
    public void Notify()
    {
        Refresh(true);
    }

    private void Refresh(bool canComplete)
    {
        int correct = 0;
        int total = 0;

        if (pipes != null)
        {
            for (int i = 0; i < pipes.Length; i++)
            {
                var pipe = pipes[i];
                if (pipe == null)
                    continue;

                total++;
                if (pipe.IsCorrect)
                    correct++;
            }
        }

        CorrectCount = correct;
        TotalCount = total;

        // The call from Start passes false, so it updates the counts only.
        if (!canComplete || _completionSent || total == 0 || correct != total)
            return;

        _completionSent = true;
        RaiseSlimes();
        EnableCockroachSpawners();
        PlayWater();
        onCompleted?.Invoke();
    }

    private void OnDisable()
    {
        if (_slimeRise != null)
            StopCoroutine(_slimeRise);
        if (_waterPlay != null)
            StopCoroutine(_waterPlay);
    }

    private void RaiseSlimes()
    {
        // With no slimes, or slimes already at or above the target, the lake audio starts at once
        // instead of after the rise.
        if (slimes == null || slimes.localPosition.y >= slimeTargetY)
        {
            SetSlimeLakeAudio(true);
            return;
        }

        // An earlier rise is stopped first, so two coroutines never move the slimes at the same
        // time.
        if (_slimeRise != null)
            StopCoroutine(_slimeRise);
        _slimeRise = StartCoroutine(RaiseSlimesRoutine());
    }

    private IEnumerator RaiseSlimesRoutine()
    {
        while (slimes != null && slimeTargetY - slimes.localPosition.y > 0.01f)
        {
            var position = slimes.localPosition;
            // MoveTowards never overshoots; at speed 1 and 60 fps the slimes rise about 0.017
            // units per frame.
            position.y = Mathf.MoveTowards(position.y, slimeTargetY, slimeRiseSpeed * Time.deltaTime);
            slimes.localPosition = position;
            yield return null;
        }

        // After the loop the height is set exactly to the target, closing the last gap of up to
        // 0.01.
        if (slimes != null)
        {
            var position = slimes.localPosition;
            position.y = slimeTargetY;
            slimes.localPosition = position;
        }

        SetSlimeLakeAudio(true);
        _slimeRise = null;
    }

    private void CacheSlimeLakeSources()
    {
        // Inspector-assigned sources are kept; otherwise every AudioSource under slimes is used,
        // including inactive ones.
        if (slimeLakeSources != null && slimeLakeSources.Length > 0)
            return;

        if (slimes != null)
            slimeLakeSources = slimes.GetComponentsInChildren<AudioSource>(true);
    }

    private void SetSlimeLakeAudio(bool enabled)
    {
        if (slimeLakeSources == null)
            return;

        for (int i = 0; i < slimeLakeSources.Length; i++)
        {
            var source = slimeLakeSources[i];
            if (source == null)
                continue;

            source.enabled = enabled;
            if (enabled)
                source.Play();
            else
                source.Stop();
        }
    }

    private void CacheWaterParticles()
    {
        // The Inspector array is always replaced by the child particle systems whose GameObject
        // name contains WaterParticle, ignoring case; the first pass counts them to size the
        // array.
        var all = GetComponentsInChildren<ParticleSystem>(true);
        int count = 0;
        for (int i = 0; i < all.Length; i++)
        {
            if (IsWaterParticle(all[i]))
                count++;
        }

        if (count == 0)
        {
            waterParticles = new ParticleSystem[0];
            return;
        }

        waterParticles = new ParticleSystem[count];
        int index = 0;
        for (int i = 0; i < all.Length; i++)
        {
            if (IsWaterParticle(all[i]))
                waterParticles[index++] = all[i];
        }
    }

    private static bool IsWaterParticle(ParticleSystem particle)
    {
        return particle != null && particle.gameObject.name.IndexOf("WaterParticle",
            System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private void PlayWater()
    {
        if (_waterPlay != null)
            StopCoroutine(_waterPlay);
        _waterPlay = StartCoroutine(PlayWaterRoutine());
    }

    private IEnumerator PlayWaterRoutine()
    {
        SetWaterPlaying(true, true);
        // A negative waterDuration is treated as zero.
        yield return new WaitForSeconds(Mathf.Max(0f, waterDuration));
        // Stopping without clear lets particles that were already emitted finish their lifetime.
        SetWaterPlaying(false, false);
        _waterPlay = null;
    }

    private void SetWaterPlaying(bool playing, bool clear)
    {
        if (waterParticles == null)
            return;

        var stopBehavior = clear
            ? ParticleSystemStopBehavior.StopEmittingAndClear
            : ParticleSystemStopBehavior.StopEmitting;

        for (int i = 0; i < waterParticles.Length; i++)
        {
            var particles = waterParticles[i];
            if (particles == null)
                continue;

            // Visual-only effect can live under an initially inactive hierarchy.
            if (!particles.gameObject.activeSelf)
                particles.gameObject.SetActive(true);

            if (playing)
                particles.Play(true);
            else
                particles.Stop(true, stopBehavior);
        }
    }

    private void EnableCockroachSpawners()
    {
        // Spawners are taken from children only when none are assigned, and each non-null one is
        // enabled.
        if (cockroachSpawners == null || cockroachSpawners.Length == 0)
            cockroachSpawners = GetComponentsInChildren<CaterpillarSpawner>(true);

        for (int i = 0; i < cockroachSpawners.Length; i++)
        {
            if (cockroachSpawners[i] != null)
                cockroachSpawners[i].enabled = true;
        }
    }
}
