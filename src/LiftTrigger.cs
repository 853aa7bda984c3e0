/*
 * Finds the Lift in its parents in Awake. Player-tagged colliders entering or leaving the trigger
 * are registered or released as passengers.
 */
using UnityEngine;

public class LiftTrigger : MonoBehaviour
{
    private Lift mainLiftComponent;

    private void Awake()
    {
        mainLiftComponent = GetComponentInParent<Lift>();
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!other.CompareTag("Player") || mainLiftComponent == null) return;

        mainLiftComponent.RegisterPassenger(other);
    }

    private void OnTriggerExit(Collider other)
    {
        if (!other.CompareTag("Player") || mainLiftComponent == null) return;

        mainLiftComponent.ReleasePassenger(other);
    }
}
