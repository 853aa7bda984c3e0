using UnityEngine;

/// <summary>
/// Обваливает установленные камешки: как только в зону входит игрок,
/// освобождаем тела — дальше их роняет обычная гравитация.
///
/// Вешается на объект с коллайдером рядом с камнями; коллайдер сам переводится в режим триггера.
/// </summary>
public class FallingTrigger : MonoBehaviour
{
    [Header("Объекты")]
    [SerializeField] private Rigidbody[] _bodies; // камешки, которые этот триггер обваливает

    private bool _released;

    private void Awake()
    {
        // Триггер срабатывает по телу игрока само (OnTriggerEnter), думать об иерархии не нужно
        Collider col = GetComponent<Collider>();
        if (col != null) col.isTrigger = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        // Fires once; later entries do nothing.
        if (_released) return;
        // Any collider under an FPSInputs hierarchy counts as the player.
        if (other.GetComponentInParent<FPSInputs>() == null) return;

        Release();
    }

    private void Release()
    {
        // Marked released even with an empty list, so it never tries again.
        _released = true;
        if (_bodies == null) return;

        foreach (Rigidbody body in _bodies)
        {
            if (body == null) continue;

            // Невыпуклый MeshCollider не работает на некинематическом теле — включаем convex
            // перед снятием кинематики
            foreach (MeshCollider mc in body.GetComponents<MeshCollider>())
                if (!mc.convex) mc.convex = true;

            body.isKinematic = false;
            // WakeUp so a sleeping body starts falling at once.
            body.WakeUp();
        }
    }
}
