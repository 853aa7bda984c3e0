using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Заставляет ambience переключаться на клип зоны, когда в нём стоит игрок, и возвращаться
/// к общему ambient-звуку уровня, когда игрок выходит из всех зон. Не требует подписки ни на что
/// в Update — всё делается реактивно через OnTriggerEnter / OnTriggerExit.
///
/// Сделано статическим стеком, чтобы пересекающиеся зоны корректно восстанавливали вызывающую
/// зону: если А → B → выйти из B, ambient должен вернуться на A, а не сразу уйти в общий плей-лист.
/// </summary>
[RequireComponent(typeof(Collider))]
public class AmbientZoneTrigger : MonoBehaviour
{
    /// <summary>
    /// Shared by all zones and ordered by entry; the last element is the zone whose clip should
    /// play.
    /// </summary>
    private static readonly List<AmbientZoneTrigger> ActiveZones = new List<AmbientZoneTrigger>();

    [SerializeField] private AudioClip zoneAmbient;

    /// <summary>
    /// Passed straight to AudioManager.CrossFadeAmbient, which decides what the -1 default means.
    /// </summary>
    [SerializeField] private float fadeTime = -1f;

    private int _playerOverlaps;

    private void Awake()
    {
        Collider col = GetComponent<Collider>();
        if (col != null) col.isTrigger = true;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!IsPlayer(other)) return;
        // Counted per collider: a player with several colliders enters several times, so the zone
        // is pushed on the first entry and popped on the last exit.
        _playerOverlaps++;
        if (_playerOverlaps == 1) PushZone();
    }

    private void OnTriggerExit(Collider other)
    {
        if (!IsPlayer(other)) return;
        // Clamped so an unmatched exit cannot drive the count below zero.
        _playerOverlaps = Mathf.Max(0, _playerOverlaps - 1);
        if (_playerOverlaps == 0) PopZone();
    }

    private void OnDisable()
    {
        // Страховка на случай есди GameObject деактивирован внутри зоны (например в cutscene) —
        // OnTriggerExit в этом случае не придёт.
        if (_playerOverlaps > 0) PopZone();
        _playerOverlaps = 0;
    }

    private void PushZone()
    {
        // The Contains check keeps a zone from being listed twice.
        if (!ActiveZones.Contains(this)) ActiveZones.Add(this);
        CrossFade(zoneAmbient);
    }

    private void PopZone()
    {
        ActiveZones.Remove(this);

        if (ActiveZones.Count > 0)
        {
            // Восстановить to the most-recently entered zone, which is still active.
            AmbientZoneTrigger top = ActiveZones[ActiveZones.Count - 1];
            if (top != null) CrossFade(top.zoneAmbient);
            return;
        }
        // With no zones left, fall back to the level's main ambient, or null when there is no
        // LevelManager.
        CrossFade(LevelManager.Instance != null ? LevelManager.Instance.GetMainAmbient() : null);
    }

    private void CrossFade(AudioClip clip)
    {
        if (AudioManager.Instance == null) return;
        AudioManager.Instance.CrossFadeAmbient(clip, fadeTime);
    }

    private static bool IsPlayer(Collider other)
    {
        // The root check also catches child colliders of a tagged player.
        return other.CompareTag("Player")
               || (other.transform.root != null && other.transform.root.CompareTag("Player"));
    }
}
