/*
 * Collects its direct child transforms, in hierarchy order, as the waypoints of a patrol route and
 * draws that route as a closed loop in the editor.
 */
using System.Collections.Generic;
using UnityEngine;

public class PatrolPaths : MonoBehaviour
{
    [Header("Визуализация в редакторе")]
    [SerializeField] private Color pathColor = Color.cyan;
    [SerializeField] private float pointRadius = 0.3f;

    public List<Transform> Waypoints { get; private set; } = new List<Transform>();
    
    void Awake()
    {
        UpdateWaypoints();
    }

    public void UpdateWaypoints()
    {
        // Clearing first means calling this again after children change rebuilds the list without
        // duplicates.
        Waypoints.Clear();
        foreach (Transform child in transform)
        {
            Waypoints.Add(child);
        }
    }

    void OnDrawGizmos()
    {
        if (transform.childCount == 0) return;

        Gizmos.color = pathColor;
        for (int i = 0; i < transform.childCount; i++)
        {
            Transform current = transform.GetChild(i);
            // The modulo links the last child back to the first, closing the loop.
            Transform next = transform.GetChild((i + 1) % transform.childCount);
            Gizmos.DrawSphere(current.position, pointRadius);
            Gizmos.DrawLine(current.position, next.position);
        }
    }
}
