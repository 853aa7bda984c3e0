/*
 * Passes trigger enter and exit on the zone collider to the bound HeartTree. Until Bind is called,
 * these events are ignored.
 */
using UnityEngine;

public class HeartTreeZone : MonoBehaviour
{
    private HeartTree _tree;

    public void Bind(HeartTree tree)
    {
        _tree = tree;
    }

    private void OnTriggerEnter(Collider other)
    {
        _tree?.NotifyPlayerEntered(other);
    }

    private void OnTriggerExit(Collider other)
    {
        _tree?.NotifyPlayerExited(other);
    }
}
