using System;
using System.Collections.Generic;

/// <summary>
/// Глобальные события для статусов HUD (подобрать предмет, получить КЗ, Enemy вас увидел).
/// </summary>
public static class HudStatusEvents
{
    public static event Action OnStackableItemPicked;
    public static event Action OnQuestOrImportantItemReceived;
    public static event Action<bool> OnPlayerSpottedChanged;
    public static event Action<bool> OnHeldItemChanged;

    /// <summary>
    /// Sources currently spotting the player; the player counts as spotted while any remain.
    /// </summary>
    private static readonly HashSet<object> _spotters = new HashSet<object>();

    public static void NotifyStackableItemPicked() => OnStackableItemPicked?.Invoke();

    public static void NotifyQuestOrImportantItemReceived() => OnQuestOrImportantItemReceived?.Invoke();

    /// <summary>
    /// Fires on every call, even when the value has not changed.
    /// </summary>
    public static void SetHeldItem(bool held) => OnHeldItemChanged?.Invoke(held);

    /// <summary>Враг замечает или теряет игрока (вызывать с уникальным source, например сам MonoBehaviour).</summary>
    public static void SetEnemySpottingPlayer(object source, bool spotting)
    {
        if (source == null)
        {
            return;
        }

        // Fires only on a change between zero and some spotters. Two enemies spotting raise true
        // once, the first losing sight raises nothing, the second raises false. Repeat calls with
        // the same source change nothing.
        bool before = _spotters.Count > 0;
        if (spotting) _spotters.Add(source);
        else _spotters.Remove(source);

        bool now = _spotters.Count > 0;
        if (before != now)
        {
            OnPlayerSpottedChanged?.Invoke(now);
        }
    }
}
