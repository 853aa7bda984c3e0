/*
 * An interaction that moves the player to destination, clearing any Rigidbody velocity, and can
 * turn the camera to the destination's yaw.
 */
using UnityEngine;

public class TeleportDoor : MonoBehaviour, Iinteractable
{
    [SerializeField] private Transform destination;
    [SerializeField] private bool copyDestinationYaw = true;

    public Transform GetTransform()
    {
        return transform;
    }

    public void Interact()
    {
        if (destination == null)
        {
            return;
        }

        FPSInputs player = FindObjectOfType<FPSInputs>();

        if (player == null)
        {
            return;
        }

        Rigidbody rb = player.GetComponent<Rigidbody>();

        if (rb != null)
        {
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.position = destination.position;
        }
        else
        {
            player.transform.position = destination.position;
        }

        // Pushes the new position into physics now, so colliders are at the new place before the
        // next simulation step.
        Physics.SyncTransforms();

        if (!copyDestinationYaw)
        {
            return;
        }

        PlayerCamera cam = FindObjectOfType<PlayerCamera>();

        if (cam != null)
        {
            // Only the destination's yaw is used; its pitch and roll are ignored.
            cam.SetYaw(destination.eulerAngles.y);
        }
    }
}
