/*
 * Drives four HUD status icons from static events. The spotted and acid icons mirror a boolean.
 * The pickup and quest icons blink in a coroutine that restarts on each event and then hides the
 * icon. Holding an item keeps the pickup icon on: it stops a running pickup blink, and a blink
 * that ends while an item is held leaves the icon shown.
 */
using System.Collections;
using UnityEngine;

/// <summary>
/// Иконки статуса: подобранный предмет, замечен врагом, квестовый предмет, кислота.
/// Кратковременные события показываются миганием.
/// </summary>
public class StatusIconsUI : MonoBehaviour
{
    [Header("Иконки")]
    [SerializeField] private GameObject _pickedUpItemUI;
    [SerializeField] private GameObject _spottedByEnemyUI;
    [SerializeField] private GameObject _questOrImportantItemUI;
    [SerializeField] private GameObject _acidPlayerStateUI;

    [Header("Мигание")]
    [SerializeField] private float _flashDuration = 2f;
    [SerializeField] private float _flashInterval = 0.25f;

    private Coroutine _pickupFlash;
    private Coroutine _questFlash;
    /// <summary>
    /// Last held state reported by the event, read when a pickup blink finishes.
    /// </summary>
    private bool _holdingItem;

    private void Awake()
    {
        SetActive(_pickedUpItemUI, false);
        SetActive(_spottedByEnemyUI, false);
        SetActive(_questOrImportantItemUI, false);
        SetActive(_acidPlayerStateUI, false);
    }

    private void OnEnable()
    {
        HudStatusEvents.OnStackableItemPicked += HandleStackablePicked;
        HudStatusEvents.OnQuestOrImportantItemReceived += HandleQuestOrImportant;
        HudStatusEvents.OnPlayerSpottedChanged += HandleSpottedChanged;
        HudStatusEvents.OnHeldItemChanged += HandleHeldItemChanged;
        PlayerAcidState.AcidChanged += HandleAcidIcon;
    }

    private void OnDisable()
    {
        HudStatusEvents.OnStackableItemPicked -= HandleStackablePicked;
        HudStatusEvents.OnQuestOrImportantItemReceived -= HandleQuestOrImportant;
        HudStatusEvents.OnPlayerSpottedChanged -= HandleSpottedChanged;
        HudStatusEvents.OnHeldItemChanged -= HandleHeldItemChanged;
        PlayerAcidState.AcidChanged -= HandleAcidIcon;
    }

    private void HandleStackablePicked()
    {
        // A repeated pickup stops the running blink and starts over, so at most one pickup blink
        // runs.
        _pickupFlash = RestartFlash(_pickupFlash, _pickedUpItemUI);
    }

    private void HandleQuestOrImportant()
    {
        _questFlash = RestartFlash(_questFlash, _questOrImportantItemUI);
    }

    private void HandleSpottedChanged(bool spotted)
    {
        SetActive(_spottedByEnemyUI, spotted);
    }

    private void HandleHeldItemChanged(bool held)
    {
        _holdingItem = held;
        if (held)
        {
            if (_pickupFlash != null)
            {
                // Stopping the blink keeps it from toggling off the icon that is now shown
                // steadily.
                StopCoroutine(_pickupFlash);
                _pickupFlash = null;
            }
            SetActive(_pickedUpItemUI, true);
            return;
        }

        // Hides at once. A pickup blink started during the hold keeps running and hides the icon
        // when it ends.
        SetActive(_pickedUpItemUI, false);
    }

    private void HandleAcidIcon(bool state)
    {
        SetActive(_acidPlayerStateUI, state);
    }

    private Coroutine RestartFlash(Coroutine running, GameObject icon)
    {
        if (running != null)
            StopCoroutine(running);
        // The returned handle replaces the stored one, so a later restart can stop this blink.
        return StartCoroutine(FlashThenHide(icon));
    }

    private IEnumerator FlashThenHide(GameObject icon)
    {
        // With a null icon the coroutine ends at once, though its handle is still stored.
        if (icon == null)
            yield break;

        float elapsed = 0f;
        bool visible = true;
        SetActive(icon, true);

        while (elapsed < _flashDuration)
        {
            // WaitForSeconds counts scaled time, so blinking halts while Time.timeScale is 0.
            yield return new WaitForSeconds(_flashInterval);
            elapsed += _flashInterval;
            visible = !visible;
            SetActive(icon, visible);
        }

        // Пока предмет в руках, иконка подбора остаётся видимой.
        if (icon == _pickedUpItemUI && _holdingItem)
        {
            SetActive(icon, true);
            yield break;
        }

        SetActive(icon, false);
    }

    private static void SetActive(GameObject icon, bool active)
    {
        // SetActive is called only when the state changes.
        if (icon != null && icon.activeSelf != active)
            icon.SetActive(active);
    }
}
