/*
 * Tracks the harpoons holding a fish. Each tether is pointed at the fish attach point and watched
 * for release. When the last attached tether lets go, the quest completes and fires its final
 * event.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class FishHarpoonQuest : MonoBehaviour
{
    [Header("Гарпуны")]
    [SerializeField] private List<HarpoonTether> tethers = new List<HarpoonTether>();
    [SerializeField] private Transform fishAttach;

    [Header("Компоненты")]
    [SerializeField] private AudioSource fishAudioSrc;
    [SerializeField] private AudioClip fishGrowlClip;

    [Header("События")]
    [SerializeField] private UnityEvent onHarpoonReleased;
    [SerializeField] private UnityEvent onAllReleased;

    private int _remaining;

    public bool IsCompleted { get; private set; }

    private void Awake()
    {
        if (fishAttach == null)
        {
            // With no assigned point, it looks for this child path and otherwise uses the object's
            // own transform.
            Transform fly = transform.Find("FishFly/HarpoonAttach");
            fishAttach = fly != null ? fly : transform;
        }

        if (tethers == null) tethers = new List<HarpoonTether>();
        // An empty list is filled from all child tethers, inactive ones included.
        if (tethers.Count == 0) GetComponentsInChildren(true, tethers);

        _remaining = 0;
        for (int i = 0; i < tethers.Count; i++)
        {
            HarpoonTether tether = tethers[i];
            if (tether == null) continue;

            if (fishAttach != null) tether.SetFishEnd(fishAttach);
            tether.Released += OnTetherReleased;

            // считаем только ещё привязанные гарпуны
            if (tether.IsAttached) _remaining++;
        }
    }

    private void OnDestroy()
    {
        for (int i = 0; i < tethers.Count; i++)
        {
            if (tethers[i] != null) tethers[i].Released -= OnTetherReleased;
        }
    }

    private void OnTetherReleased(HarpoonTether tether)
    {
        if (IsCompleted) return;

        // The count is clamped at zero so extra releases cannot drive it negative.
        _remaining = Mathf.Max(0, _remaining - 1);
        onHarpoonReleased?.Invoke();
        fishAudioSrc.PlayOneShot(fishGrowlClip); // Для того чтобы слышать рыбешку :)
        // Every release plays a growl, but only the release that brings the count to zero
        // completes the quest, for example the third of three.
        if (_remaining > 0) return;

        IsCompleted = true;
        onAllReleased?.Invoke();
    }
}
