using UnityEngine;

/// <summary>
/// Решает, какой маршрут патруля выбрать при старте уровня:
/// перебирает все PatrolPaths на уровне (кроме своих дочерних)
/// и отдаёт GuardAI тот, чья точка ближе всего.
/// Навесь этот скрипт на того же родителя, что и у GuardAI.
/// </summary>
public class NearestPatrolPath : MonoBehaviour
{
    /// <summary>
    /// Runs on every enable, not only at level start. If no other path exists, the guard keeps
    /// whatever route it had.
    /// </summary>
    private void OnEnable()
    {
        GuardAI guard = GetComponentInChildren<GuardAI>(true);
        if (guard == null)
            return;

        PatrolPaths best = FindNearestPath();
        if (best != null)
            guard.SetPatrolPath(best);
        Debug.Log(best);
    }

    /// <summary>Ближайший PatrolPaths среди всех на уровне (свои маршруты пропускаем).</summary>
    private PatrolPaths FindNearestPath()
    {
        // Own routes include inactive ones. FindObjectsOfType returns only active objects, so
        // disabled routes are never picked.
        PatrolPaths[] ownPaths = GetComponentsInChildren<PatrolPaths>(true);
        PatrolPaths[] allPaths = FindObjectsOfType<PatrolPaths>();

        PatrolPaths best = null;
        float bestDistance = float.PositiveInfinity;

        for (int i = 0; i < allPaths.Length; i++)
        {
            PatrolPaths path = allPaths[i];
            if (path == null || IsOwnPath(path, ownPaths))
                continue;

            float dist = DistanceTo(path);
            // Strict comparison: on equal distances the path found first wins.
            if (dist < bestDistance)
            {
                bestDistance = dist;
                best = path;
            }
        }

        return best;
    }

    private static bool IsOwnPath(PatrolPaths path, PatrolPaths[] ownPaths)
    {
        for (int i = 0; i < ownPaths.Length; i++)
        {
            if (ownPaths[i] == path)
                return true;
        }

        return false;
    }

    /// <summary>Дистанция от гуарда до ближайшей точки маршрута.</summary>
    private float DistanceTo(PatrolPaths path)
    {
        // Measured from this parent object, not from the guard. A path with no usable waypoints is
        // measured to its own transform.
        path.UpdateWaypoints();

        float best = float.PositiveInfinity;
        var points = path.Waypoints;
        for (int i = 0; i < points.Count; i++)
        {
            Transform point = points[i];
            if (point == null)
                continue;

            float dist = Vector3.Distance(transform.position, point.position);
            if (dist < best)
                best = dist;
        }

        if (float.IsPositiveInfinity(best))
            return Vector3.Distance(transform.position, path.transform.position);

        return best;
    }
}
