/*
 * Passes trigger enters and exits on its collider to the bound CaterpillarSpawner; until Bind is
 * called they are ignored.
 */
using UnityEngine;

public class CaterpillarSpawnZone : MonoBehaviour
{
    private CaterpillarSpawner _spawner;

    public void Bind(CaterpillarSpawner spawner)
    {
        _spawner = spawner;
    }

    private void OnTriggerEnter(Collider other)
    {
        _spawner?.NotifyPlayerEntered(other);
    }

    private void OnTriggerExit(Collider other)
    {
        _spawner?.NotifyPlayerExited(other);
    }
}
