/*
 * Tells the player's FPSInputs, found on the collider or its parents, that this ladder can be
 * climbed while a Player-tagged collider is inside the trigger. On exit the flag is cleared.
 * climbPoint is exposed for the climbing code.
 */
using UnityEngine;

public class Ladder : MonoBehaviour, Iinteractable
{
    public Transform climbPoint;

    public Transform GetTransform() => transform;

    public void Interact()
    {

    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            FPSInputs fpsInput = other.GetComponentInParent<FPSInputs>();
            if (fpsInput != null)
                fpsInput.SetClimbable(this, true);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            FPSInputs fpsInput = other.GetComponentInParent<FPSInputs>();
            if (fpsInput != null)
                fpsInput.SetClimbable(this, false);
        }
    }
}
