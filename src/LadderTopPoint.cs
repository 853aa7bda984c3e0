/*
 * Flags the player's FPSInputs as near the ladder top while a Player-tagged collider is inside the
 * trigger. On entry it also raises PlayerEntered after setting the flag. Exit clears the flag and
 * raises no event.
 */
using UnityEngine;

public class LadderTopPoint : MonoBehaviour
{
    public event System.Action<FPSInputs> PlayerEntered;

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            FPSInputs fpsInput = other.GetComponentInParent<FPSInputs>();
            if (fpsInput != null)
            {
                fpsInput.SetNearLadderTop(true);
                PlayerEntered?.Invoke(fpsInput);
            }
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            FPSInputs fpsInput = other.GetComponentInParent<FPSInputs>();
            if (fpsInput != null)
                fpsInput.SetNearLadderTop(false);
        }
    }
}
