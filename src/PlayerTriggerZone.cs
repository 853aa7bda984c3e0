/*
 * Tracks whether the player is inside this object's trigger and raises events on entry and exit,
 * with a separate event for allies entering. A collider counts as an ally if it or any ancestor is
 * tagged Ally. That test runs before the player test, so a collider that is both is only ever
 * reported as an ally.
 */
using System;
using UnityEngine;

public class PlayerTriggerZone : MonoBehaviour
{
    public event Action OnPlayerEnter;
    public event Action OnPlayerExit;
    public event Action OnAllyEnter;

    public bool HasPlayer { get; private set; }

    private void OnTriggerEnter(Collider other)
    {
        if (IsAlly(other))
        {
            OnAllyEnter?.Invoke();
            return;
        }

        if (!IsPlayer(other))
        {
            return;
        }

        HasPlayer = true;
        OnPlayerEnter?.Invoke();
    }

    private void OnTriggerExit(Collider other)
    {
        // An ally leaving is never the player leaving, as on enter.
        if (IsAlly(other) || !IsPlayer(other))
        {
            return;
        }

        HasPlayer = false;
        OnPlayerExit?.Invoke();
    }

    private static bool IsPlayer(Collider other)
    {
        if (other == null)
        {
            return false;
        }

        if (other.CompareTag("Player"))
        {
            return true;
        }

        // Fallback for colliders without the Player tag, such as child colliders under the object
        // carrying FPSInputs.
        return other.GetComponentInParent<FPSInputs>() != null;
    }

    private static bool IsAlly(Collider other)
    {
        Transform current = other != null ? other.transform : null;
        while (current != null)
        {
            if (current.CompareTag("Ally"))
            {
                return true;
            }

            current = current.parent;
        }

        return false;
    }
}
