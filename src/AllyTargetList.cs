/*
 * Keeps a scene-wide registry of AI targets from two sources: the active direct children of this
 * object, and transforms registered at runtime by AllyTarget components. Awake publishes the
 * static Instance and scans the scene. Start scans again to pick up tagged objects that appeared
 * after Awake. CollectInto merges both sources into a caller's list without duplicates.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Корневой объект Harry/Targets — список дочерних объектов = доступные цели для AI.
/// AllyTarget также регистрирует объекты в рантайме.
/// </summary>
[DefaultExecutionOrder(-100)]
public class AllyTargetList : MonoBehaviour
{
    /// <summary>
    /// The last instance to run Awake wins; OnDestroy clears the reference only if it still points
    /// here.
    /// </summary>
    public static AllyTargetList Instance { get; private set; }

    [SerializeField] private List<Transform> _targets = new List<Transform>();

    public Transform Root => transform;

    private void Awake()
    {
        Instance = this;
        RefreshFromScene();
    }

    private void Start()
    {
        RefreshFromScene();
    }

    private void OnDestroy()
    {
        if (Instance == this)
            Instance = null;
    }

    public void RefreshFromScene()
    {
        // Passing true includes inactive objects, so disabled targets are registered too;
        // CollectInto filters them out later by activeInHierarchy.
        AllyTarget[] tagged = FindObjectsOfType<AllyTarget>(true);
        for (int i = 0; i < tagged.Length; i++)
        {
            if (tagged[i] != null)
                Register(tagged[i].TargetPoint);
        }
    }

    public void Register(Transform target)
    {
        if (target == null || _targets.Contains(target)) return;
        _targets.Add(target);
    }

    public void Unregister(Transform target)
    {
        _targets.Remove(target);
    }

    public void CollectInto(List<Transform> results)
    {
        for (int i = 0; i < transform.childCount; i++)
            AddIfActive(transform.GetChild(i), results);

        // Walks backwards so that RemoveAt on destroyed entries, which compare equal to null, does
        // not shift indices still to be visited.
        for (int i = _targets.Count - 1; i >= 0; i--)
        {
            Transform t = _targets[i];
            if (t == null)
            {
                _targets.RemoveAt(i);
                continue;
            }
            AddIfActive(t, results);
        }
    }

    private static void AddIfActive(Transform target, List<Transform> results)
    {
        if (target == null) return;
        if (!target.gameObject.activeInHierarchy) return;
        // A child that is also registered ends up in results only once.
        if (results.Contains(target)) return;
        results.Add(target);
    }
}
