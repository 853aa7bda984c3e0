/*
 * Sets a configurable Animator bool through NPCAnimator in Start, and listens to the health
 * component's OnDamaged and OnDeath events while enabled. Every interruption goes through
 * StopStartPose, which uses two separate one-shot flags: the pose bool is cleared once, and the
 * held items are released once, but only on a hit or a death. Released items are unparented, given
 * physics and pushed outward from the body.
 */
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Стартовая поза NPC (рабочий, крафт, нажатие кнопки).
/// Анимация идёт по начальному bool из Inspector. При попадании по NPC или его смерти
/// bool сбрасывается, а предметы из рук падают на пол.
/// </summary>
public class NPCStartAnimation : MonoBehaviour
{
    [Header("Стартовая анимация")]
    [Tooltip("Bool в Animator, который включается на старте (IsCrafting, IsPressing и т.д.).")]
    [SerializeField] private string startBool = "IsCrafting";
    /// <summary>
    /// The value written in Start; interruptions always write false.
    /// </summary>
    [SerializeField] private bool startValue = true;

    [Header("Предметы в руках")]
    [Tooltip("Объекты, которые NPC бросит, когда по нему выстрелят.")]
    [SerializeField] private Transform[] heldItems;
    [SerializeField] private float dropForce = 2.5f;
    [SerializeField] private float dropUpForce = 1.5f;

    private NPCAnimator _npcAnimator;
    private HandleEnemyLifeDeath _life;
    private bool _poseStopped;
    private bool _itemsDropped;

    private void Awake()
    {
        _npcAnimator = GetComponentInChildren<NPCAnimator>(true);
        _life = GetComponentInParent<HandleEnemyLifeDeath>();
        if (_life == null)
        {
            _life = GetComponent<HandleEnemyLifeDeath>();
        }
    }

    private void OnEnable()
    {
        if (_life == null)
        {
            return;
        }

        _life.OnDamaged += InterruptByShot;
        _life.OnDeath += InterruptByDeath;
    }

    private void OnDisable()
    {
        if (_life == null)
        {
            return;
        }

        _life.OnDamaged -= InterruptByShot;
        _life.OnDeath -= InterruptByDeath;
    }

    /// <summary>
    /// Runs after Awake has found NPCAnimator; if none was found, the pose is never set or cleared.
    /// </summary>
    private void Start()
    {
        if (_npcAnimator != null)
        {
            _npcAnimator.SetBoolIfExists(startBool, startValue);
        }
    }

    /// <summary>Вызывается другими системами перед диалогом: сбрасывает стартовую позу, не выбрасывая предметы.</summary>
    public void InterruptForDialogue()
    {
        StopStartPose(dropItems: false);
    }

    private void InterruptByShot()
    {
        // OnDamaged only comes from hits that leave the NPC alive; a killing hit arrives through
        // InterruptByDeath.
        StopStartPose(dropItems: true);
    }

    private void InterruptByDeath(DamageType _)
    {
        StopStartPose(dropItems: true);
    }

    /// <summary>
    /// The two flags are independent: after a dialogue interruption, a later hit still drops the
    /// items, while the pose bool is written only once.
    /// </summary>
    private void StopStartPose(bool dropItems)
    {
        if (!_poseStopped)
        {
            _poseStopped = true;
            if (_npcAnimator != null)
            {
                _npcAnimator.SetBoolIfExists(startBool, false);
            }
        }

        if (dropItems && !_itemsDropped)
        {
            _itemsDropped = true;
            DropHeldItems();
        }
    }

    private void DropHeldItems()
    {
        if (heldItems == null)
        {
            return;
        }

        for (int i = 0; i < heldItems.Length; i++)
        {
            Transform item = heldItems[i];
            if (item == null)
            {
                continue;
            }

            // Detached while keeping its world pose; then every collider, including those on
            // inactive children, is turned on, and a Rigidbody is added if missing.
            item.SetParent(null, true);

            foreach (Collider col in item.GetComponentsInChildren<Collider>(true))
            {
                col.enabled = true;
            }

            Rigidbody rb = item.GetComponent<Rigidbody>();
            if (rb == null)
            {
                rb = item.gameObject.AddComponent<Rigidbody>();
            }

            rb.isKinematic = false;
            rb.useGravity = true;
            // The push runs horizontally from the body's pivot toward the item, plus a fixed
            // upward kick. Example: an item at offset (0.3, 1.2, 0.4) gives the direction (0.6, 0,
            // 0.8), and with the default forces the impulse is (1.5, 1.5, 2.0). An item within 0.1
            // units of the pivot horizontally is pushed along the body's forward instead.
            Vector3 fall = (item.position - transform.position);
            fall.y = 0f;
            if (fall.sqrMagnitude < 0.01f)
            {
                fall = transform.forward;
            }

            rb.AddForce(fall.normalized * dropForce + Vector3.up * dropUpForce, ForceMode.Impulse);
        }
    }
}
