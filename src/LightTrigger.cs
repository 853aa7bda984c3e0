/*
 * Turns the listed lights on when a Player-tagged collider enters the trigger, playing the switch
 * sound when both audio fields are set. On exit the lights turn off, but only if turnOffOnExit is
 * set. Each change is logged.
 */
using UnityEngine;

public class LightTrigger : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private Light[] targetLights; // Массив всех ваших спотлайтов
    [SerializeField] private bool turnOffOnExit = true; // Выключать свет при выходе игрока

    [Header("Audio (Optional)")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip switchSound;

    private void OnTriggerEnter(Collider other)
    {
        // Проверяем, что в зону зашел игрок
        if (other.CompareTag("Player"))
        {
            ToggleLights(true);
            // Звук переключения
            if (audioSource && switchSound) audioSource.PlayOneShot(switchSound);

            Debug.Log("Свет включен!");
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("Player") && turnOffOnExit)
        {
            ToggleLights(false);
            Debug.Log("Свет выключен!");
        }
    }

    /// <summary>
    /// Null entries in the array are skipped.
    /// </summary>
    private void ToggleLights(bool state)
    {
        foreach (Light lightSource in targetLights)
        {
            if (lightSource != null)
                lightSource.enabled = state;
        }
    }
}
