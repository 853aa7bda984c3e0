/*
 * Holds a guard in a neutral, stopped state until RunToAlarm is called, then sends it to a
 * GuardAlarmButton and presses the button on arrival. Start suspends the behaviour tree and agent,
 * and RunToAlarm resumes them and starts the run. The run uses GuardAI lure movement when a
 * GuardAI is present and the NavMeshAgent otherwise. Update polls each frame until the button is
 * pressed, by this guard or by anything else, after which _arrived blocks any further run.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Цель: подойти к кнопке тревоги → нажать.
/// </summary>
public class TargetAlarmRunner : MonoBehaviour
{
    [Header("Кнопка")]
    [SerializeField] GuardAlarmButton alarmButton;
    [SerializeField] float arriveDistance = 1.5f;
    [SerializeField] bool waitUntilSpoken = true;

    GuardAI _guard;
    NavMeshAgent _agent;
    MBT.MonoBehaviourTree _tree;
    bool _waiting;
    bool _running;
    bool _arrived;
    /// <summary>
    /// Time the run began; HasArrived ignores the first 0.2 seconds after it.
    /// </summary>
    float _runStartedTime;

    public bool IsRunningToAlarm => _running;
    public bool IsWaitingToSpeak => _waiting;

    void Awake()
    {
        _guard = GetComponent<GuardAI>();
        _agent = GetComponent<NavMeshAgent>();
        _tree = GetComponent<MBT.MonoBehaviourTree>();
    }

    void Start()
    {
        // With waitUntilSpoken off, the guard starts free and runs only once RunToAlarm is called.
        if (!waitUntilSpoken) return;
        if (alarmButton == null) alarmButton = FindNearestButton();
        if (alarmButton == null) return;
        BeginWait();
    }

    /// <summary>Вызвать дерево/задачу — игрок услышал реплику.</summary>
    public void RunToAlarm()
    {
        if (_running || _arrived) return;
        if (alarmButton == null) alarmButton = FindNearestButton();
        if (alarmButton == null)
        {
            Debug.LogWarning("TargetAlarmRunner: рядом нет GuardAlarmButton.");
            // Without a button the wait is still ended, so the behaviour tree is not left
            // disabled.
            EndWait();
            return;
        }

        _waiting = false;
        _running = true;
        _runStartedTime = Time.time;
        EndWait();

        Vector3 dest = alarmButton.transform.position;
        if (_guard != null)
        {
            _guard.EndConversationLook();
            // The button position is snapped to the navmesh within 4 units so the lure point lies
            // on walkable ground.
            dest = _guard.SnapToNavMesh(dest, 4f);
            _guard.ActivateLure(dest);
            return;
        }

        if (_agent != null && _agent.enabled && _agent.isOnNavMesh)
        {
            if (NavMesh.SamplePosition(dest, out NavMeshHit hit, 4f, NavMesh.AllAreas))
                dest = hit.position;
            _agent.isStopped = false;
            _agent.updateRotation = true;
            _agent.autoBraking = true;
            _agent.SetDestination(dest);
        }
    }

    void Update()
    {
        if (!_running || _arrived || alarmButton == null) return;

        // A button pressed by anyone else also ends the run, without a second Press.
        if (alarmButton.IsPressed)
        {
            FinishRun();
            return;
        }

        _guard?.TickLureApproach(6f, 2.5f);

        if (HasArrived())
        {
            alarmButton.Press();
            FinishRun();
        }
    }

    void BeginWait()
    {
        _waiting = true;
        if (_guard != null) _guard.IsNeutral = true;
        if (_tree != null) _tree.enabled = false;
        if (_agent != null && _agent.enabled && _agent.isOnNavMesh)
        {
            _agent.ResetPath();
            _agent.isStopped = true;
        }
    }

    void EndWait()
    {
        if (_tree != null) _tree.enabled = true;
        if (_agent != null && _agent.enabled) _agent.isStopped = false;
    }

    bool HasArrived()
    {
        // The short delay keeps stale agent state, left from before SetDestination takes effect,
        // from counting as arrival.
        if (Time.time - _runStartedTime < 0.2f) return false;

        if (_guard != null)
            return _guard.HasReachedLure(arriveDistance);

        float stop = arriveDistance;
        if (_agent != null)
            stop = Mathf.Max(arriveDistance, _agent.stoppingDistance + 0.15f);

        Vector3 diff = alarmButton.transform.position - transform.position;
        // Height is dropped so a button mounted above the floor can still be reached.
        diff.y = 0f;
        if (diff.magnitude > stop) return false;

        // Without a usable agent the flat distance alone decides.
        if (_agent == null || !_agent.enabled || !_agent.isOnNavMesh) return true;
        if (_agent.pathPending || !_agent.hasPath) return false;

        return _agent.remainingDistance <= stop;
    }

    void FinishRun()
    {
        _arrived = true;
        _running = false;
        _guard?.DeactivateLure();
    }

    GuardAlarmButton FindNearestButton()
    {
        GuardAlarmButton[] all = FindObjectsOfType<GuardAlarmButton>();
        GuardAlarmButton best = null;
        float bestDist = float.MaxValue;
        foreach (GuardAlarmButton b in all)
        {
            if (b == null) continue;
            float d = Vector3.Distance(transform.position, b.transform.position);
            // Ties keep the first button found.
            if (d >= bestDist) continue;
            bestDist = d;
            best = b;
        }

        return best;
    }
}
