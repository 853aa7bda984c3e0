/*
 * Makes one pipe piece turn in 90° steps around a chosen local axis. The piece keeps a step from 0
 * to 3 measured from a solved rotation, which is either saved through the context menu or taken
 * from the scene in Awake. Interact advances the step, and a coroutine rotates the transform
 * toward the matching rotation at turnSpeed degrees per second. When a turn ends, the parent
 * PipesQuest is notified and reads IsCorrect, which depends on how many of the four steps count as
 * matching (matchesEvery).
 */
using System.Collections;
using UnityEngine;

public class PipeInteracting : MonoBehaviour, Iinteractable
{
    private const float TurnAngle = 90f;
    private const int StepCount = 4;

    public enum Axis { X, Y, Z }

    public AudioSource pipeSource;
    public AudioClip pipeTurnClip;

    [Header("Поворот")]
    [SerializeField] private Axis rotationAxis = Axis.Y;
    [SerializeField] private float turnSpeed = 360f;

    [Header("Правильная поза")]
    [Tooltip("Поза, в которой кусок считается собранным. Сохраняется пунктом " +
             "«Запомнить текущий поворот как верный». Пока галка снята, верной считается поза из сцены.")]
    [SerializeField] private bool hasSavedCorrectRotation;
    /// <summary>
    /// This is hidden from the Inspector and written only by the context-menu command; it is used
    /// only when hasSavedCorrectRotation is set.
    /// </summary>
    [HideInInspector] [SerializeField] private Quaternion correctLocalRotation = Quaternion.identity;

    [Header("Совпадение")]
    [Tooltip("1 — верна только сохранённая поза. 2 — верны она и разворот на 180°. " +
             "4 — кусок выглядит одинаково при любом шаге и всегда засчитан.")]
    [SerializeField] private int matchesEvery = 1;

    [Header("Старт")]
    [SerializeField] private bool scrambleOnStart;

    public bool IsCorrect => IsStepCorrect(_step);
    private Quaternion _solvedLocalRotation;
    private Quaternion _targetLocalRotation;
    /// <summary>
    /// The step counts quarter turns from the solved rotation, in the range 0 to 3, and
    /// _targetLocalRotation is kept equal to RotationForStep(_step).
    /// </summary>
    private int _step;
    private bool _turning;
    private PipesQuest _quest;

    public Transform GetTransform() => transform;

    private void Awake()
    {
        _quest = GetComponentInParent<PipesQuest>();

        _solvedLocalRotation = hasSavedCorrectRotation ? correctLocalRotation : transform.localRotation;
        // The starting step is whichever quarter turn is nearest the scene rotation; without a
        // saved pose that is step 0.
        _step = ClosestStep(transform.localRotation);
        _targetLocalRotation = RotationForStep(_step);

        // Добавляем коллайдер, если его нет.
        EnsureCollider();

        // Pieces that match at every step are not scrambled, because no step could make them
        // wrong.
        if (scrambleOnStart && !IsAlwaysCorrect())
            Scramble();
    }

    private void OnValidate()
    {
        // This snaps the Inspector value to 1, 2 or 4: 3 becomes 2, 0 or less becomes 1, and
        // anything above 4 becomes 4.
        if (matchesEvery >= 4)
            matchesEvery = 4;
        else if (matchesEvery >= 2)
            matchesEvery = 2;
        else
            matchesEvery = 1;
    }

    public void Interact()
    {
        // На 90° вперёд по кругу.
        _step = (_step + 1) % StepCount;
        // If a turn is already running, only the target changes, and the running coroutine keeps
        // rotating toward the latest target.
        _targetLocalRotation = RotationForStep(_step);

        if (!_turning)
            StartCoroutine(Turn());
    }

    [ContextMenu("Запомнить текущий поворот как верный")]
    private void RememberCorrectRotation()
    {
        // The current rotation becomes the solved pose and step 0; this runs from the editor
        // context menu.
        correctLocalRotation = transform.localRotation;
        hasSavedCorrectRotation = true;
        _solvedLocalRotation = correctLocalRotation;
        _step = 0;
        _targetLocalRotation = correctLocalRotation;
    }

    private void Scramble()
    {
        // The draw repeats until the step is wrong, up to four times. With matchesEvery 2, a draw
        // of 2 is still correct and is retried; after four draws the last one is kept even if it
        // is correct.
        int attempts = 0;
        do
        {
            // Random.Range with int arguments excludes the upper bound, so the step is 1, 2 or 3
            // and never the solved step 0.
            _step = Random.Range(1, StepCount);
            attempts++;
        } while (IsCorrect && attempts < StepCount); // if all directions are same

        _targetLocalRotation = RotationForStep(_step);
        // The scrambled pose is applied instantly, with no animation or sound, and the quest is
        // not notified.
        transform.localRotation = _targetLocalRotation;
    }

    private IEnumerator Turn()
    {
        _turning = true;
        // The clip plays once per coroutine, so presses made during a turn add no extra sound.
        pipeSource.PlayOneShot(pipeTurnClip);
        // The loop runs until the piece is within 0.1° of the target, then snaps exactly; at 360
        // degrees per second a 90° turn takes about 0.25 s.
        while (Quaternion.Angle(transform.localRotation, _targetLocalRotation) > 0.1f)
        {
            transform.localRotation = Quaternion.RotateTowards(
                transform.localRotation, _targetLocalRotation, turnSpeed * Time.deltaTime);
            yield return null;
        }

        transform.localRotation = _targetLocalRotation;
        _turning = false;
        // The quest is told only once the piece has stopped moving.
        _quest?.Notify();
    }

    private Quaternion RotationForStep(int step)
    {
        // The step rotation is applied after the solved rotation, so it turns about the piece's
        // own axis in its solved pose; for example, step 1 around Y is solved × 90° about up.
        return _solvedLocalRotation * Quaternion.AngleAxis(TurnAngle * step, AxisVector());
    }

    private int ClosestStep(Quaternion rotation)
    {
        int best = 0;
        float bestAngle = float.MaxValue;

        for (int i = 0; i < StepCount; i++)
        {
            Quaternion candidate = _solvedLocalRotation * Quaternion.AngleAxis(TurnAngle * i, AxisVector());
            float angle = Quaternion.Angle(rotation, candidate);
            // The strict comparison keeps the lowest step when two are equally close.
            if (angle >= bestAngle)
                continue;
            bestAngle = angle;
            best = i;
        }

        return best;
    }

    private bool IsStepCorrect(int step)
    {
        // StepCount / MatchEvery() is the spacing between correct steps: with 1 only step 0 is
        // correct, with 2 steps 0 and 2 are correct, and with 4 every step is correct because n %
        // 1 is 0.
        return step % (StepCount / MatchEvery()) == 0;
    }

    // 4 совпадения: кусок одинаков при любом шаге — верен всегда.
    private bool IsAlwaysCorrect()
    {
        return MatchEvery() >= StepCount;
    }

    private int MatchEvery()
    {
        // This maps any matchesEvery value to 1, 2 or 4 at runtime, independently of OnValidate.
        if (matchesEvery >= StepCount) return StepCount;
        if (matchesEvery >= StepCount / 2) return StepCount / 2;
        return 1;
    }

    private Vector3 AxisVector()
    {
        switch (rotationAxis)
        {
            case Axis.X: return Vector3.right;
            case Axis.Z: return Vector3.forward;
            default: return Vector3.up;
        }
    }

    private void EnsureCollider()
    {
        // A BoxCollider is added only when none exists and is sized to the shared mesh's local
        // bounds; without a mesh it keeps its default size.
        if (GetComponent<Collider>() != null)
            return;

        var box = gameObject.AddComponent<BoxCollider>();
        var filter = GetComponent<MeshFilter>();
        if (filter == null || filter.sharedMesh == null)
            return;

        box.center = filter.sharedMesh.bounds.center;
        box.size = filter.sharedMesh.bounds.size;
    }

    private void OnDrawGizmosSelected()
    {
        Vector3 axis = transform.TransformDirection(AxisVector());
        Vector3 pivot = transform.position;
        Gizmos.color = Color.cyan;
        Gizmos.DrawLine(pivot - axis * 0.75f, pivot + axis * 0.75f);

        // The correctness sphere is drawn only with a saved pose and is measured from
        // correctLocalRotation, not from _solvedLocalRotation.
        if (!hasSavedCorrectRotation)
            return;

        // Какая поза из четырёх совпадает с текущей: зелёная, если верная.
        Quaternion solved = correctLocalRotation;
        int current = 0;
        float best = float.MaxValue;
        for (int i = 0; i < StepCount; i++)
        {
            Quaternion candidate = solved * Quaternion.AngleAxis(TurnAngle * i, AxisVector());
            float angle = Quaternion.Angle(transform.localRotation, candidate);
            if (angle >= best)
                continue;
            best = angle;
            current = i;
        }

        Gizmos.color = IsStepCorrect(current) ? Color.green : Color.yellow;
        Gizmos.DrawWireSphere(pivot, 0.2f);
    }
}
