using UnityEngine;

/// <summary>
/// Тег на объекте-цели для AI (в т.ч. вражеские структуры).
/// Можно вешать напрямую в Hierarchy или в проекте на префабе врага.
/// </summary>
public class AllyTarget : MonoBehaviour
{
    /// <summary>
    /// Точка прицела: transform объекта с HandleEnemyLifeDeath (на этом объекте или у родителя).
    /// Если такого нет — используется transform объекта с этим компонентом.
    /// </summary>
    public Transform TargetPoint
    {
        get
        {
            HandleEnemyLifeDeath alive = GetComponent<HandleEnemyLifeDeath>();
            if (alive == null) alive = GetComponentInParent<HandleEnemyLifeDeath>();
            if (alive != null) return alive.transform;
            return transform;
        }
    }

    private void OnEnable()
    {
        // If the list's Instance is not set yet, registration fails here and Start retries.
        // Duplicates are ignored by Register.
        TryRegister();
    }

    private void Start()
    {
        TryRegister();
    }

    private void OnDisable()
    {
        // This removes TargetPoint, which may be a parent transform rather than this object.
        if (AllyTargetList.Instance != null)
            AllyTargetList.Instance.Unregister(TargetPoint);
    }

    private void TryRegister()
    {
        if (AllyTargetList.Instance != null)
            AllyTargetList.Instance.Register(TargetPoint);
    }
}
