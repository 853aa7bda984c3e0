/*
 * Plays the assigned clip through the AudioManager interact channel. Does nothing when the clip or
 * the manager is missing.
 */
using UnityEngine;
using UnityEngine.UI;

public class InteractSound : MonoBehaviour
{
    [SerializeField] private AudioClip interactSound;

    public void Play()
    {
        if (interactSound == null) return;

        if (AudioManager.Instance != null)
        {
            AudioManager.Instance.PlayInteract(interactSound);
        }
    }
}
