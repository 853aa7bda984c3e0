/*
 * Hands finishing to the level manager once a Player-tagged collider enters.
 */
using UnityEngine;

public class ExitZone : MonoBehaviour
{
    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player"))
        {
            LevelManager.Instance.ChooseToFinish();   
        }
    }
}
