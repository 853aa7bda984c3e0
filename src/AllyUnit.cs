/*
 * Picks the nearest living target for this unit and pushes it to both the behaviour-tree
 * blackboard and GuardAI. Candidates come from AllyTargetList, the active children of an optional
 * extra root, and levelTarget. Every _retargetInterval seconds the list is rebuilt and re-scored
 * by squared distance. If no registry exists and nothing was found at start, the object tagged
 * "Target" becomes levelTarget.
 */
using System.Collections.Generic;
using UnityEngine;
using MBT;

public class AllyUnit : MonoBehaviour
{
    [Header("Цель миссии")]
    public Transform levelTarget;

    [Header("Список целей")]
    [SerializeField] private Transform _targetsRoot;

    /// <summary>
    /// Seconds between rescans; 0.5 gives about two re-evaluations per second.
    /// </summary>
    [SerializeField] private float _retargetInterval = 0.5f;

    [Header("Компоненты")]
    public Blackboard blackboard;
    public GuardAI aiController;

    private readonly List<Transform> _targets = new List<Transform>();
    /// <summary>
    /// Looked up once in Start; if the blackboard lacks it, only GuardAI receives targets.
    /// </summary>
    private TransformVariable _missionTargetVar;
    private Transform _currentTarget;
    private float _nextRetargetTime;

    void Start()
    {
        ResolveTargetsRoot();
        if (AllyTargetList.Instance != null)
            AllyTargetList.Instance.RefreshFromScene();

        CollectTargets();

        if (_targets.Count == 0 && AllyTargetList.Instance == null)
        {
            GameObject tagged = GameObject.FindGameObjectWithTag("Target");
            if (tagged != null) levelTarget = tagged.transform;
            CollectTargets();
        }

        _missionTargetVar = blackboard.GetVariable<TransformVariable>("MissionTargetTransform");
        if (_missionTargetVar == null)
            Debug.LogError("В Blackboard нет переменной Transform 'MissionTargetTransform'!");

        ApplyTarget(FindBestTarget());
    }

    void Update()
    {
        if (Time.time < _nextRetargetTime)
            return;

        _nextRetargetTime = Time.time + _retargetInterval;

        ResolveTargetsRoot();
        CollectTargets();

        Transform best = FindBestTarget();
        // Also reapplies when GuardAI's currentTarget differs from the chosen one, so the
        // controller is resynced even when best itself did not change.
        if (best != _currentTarget ||
            (aiController != null && aiController.currentTarget != best))
        {
            ApplyTarget(best);
        }
    }

    private void ResolveTargetsRoot()
    {
        if (_targetsRoot != null) return;
        if (AllyTargetList.Instance != null)
            _targetsRoot = AllyTargetList.Instance.Root;
    }

    private void CollectTargets()
    {
        _targets.Clear();

        if (AllyTargetList.Instance != null)
            AllyTargetList.Instance.CollectInto(_targets);

        // Skips the root when it is the registry's own transform, whose children CollectInto has
        // already added.
        if (_targetsRoot != null &&
            _targetsRoot != (AllyTargetList.Instance != null ? AllyTargetList.Instance.Root : null))
        {
            for (int i = 0; i < _targetsRoot.childCount; i++)
            {
                Transform child = _targetsRoot.GetChild(i);
                if (child != null && child.gameObject.activeInHierarchy && !_targets.Contains(child))
                    _targets.Add(child);
            }
        }

        // levelTarget is added even when inactive; whether it can be chosen is decided later in
        // IsTargetValid.
        if (levelTarget != null && !_targets.Contains(levelTarget))
            _targets.Add(levelTarget);
    }

    private Transform FindBestTarget()
    {
        Transform best = null;
        float bestScore = float.MaxValue;
        Vector3 origin = transform.position;

        for (int i = 0; i < _targets.Count; i++)
        {
            Transform t = _targets[i];
            if (!IsTargetValid(t))
                continue;

            // Squared distance keeps the same ordering as distance, e.g. targets 3 and 4 units
            // away score 9 and 16.
            float score = (t.position - origin).sqrMagnitude;
            if (score < bestScore)
            {
                bestScore = score;
                best = t;
            }
        }

        // Null when no candidate is valid; ApplyTarget then passes null to both the blackboard and
        // the controller.
        return best;
    }

    private static bool IsTargetValid(Transform target)
    {
        if (target == null) return false;

        // Looks for the health component on the object, then its parents, then its children. A
        // target that has one is valid while not dead, whatever its active state; a target without
        // one is valid only while active.
        HandleEnemyLifeDeath health = target.GetComponent<HandleEnemyLifeDeath>();
        if (health == null)
            health = target.GetComponentInParent<HandleEnemyLifeDeath>();
        if (health == null)
            health = target.GetComponentInChildren<HandleEnemyLifeDeath>();

        if (health != null)
            return !health._isDead;

        return target.gameObject.activeInHierarchy;
    }

    private void ApplyTarget(Transform target)
    {
        _currentTarget = target;

        if (_missionTargetVar != null)
            _missionTargetVar.Value = target;

        if (aiController != null)
            aiController.SetCurrentTarget(target);
    }
}
