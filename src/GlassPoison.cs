/*
 * A glass the player can poison and carry. Interacting spends one caterpillar item to mark it
 * poisoned and start a particle burst. AttachTo and ReturnHome move it between a hand and its
 * remembered original slot.
 */
using UnityEngine;

public class GlassPoison : MonoBehaviour, Iinteractable
{
    [SerializeField] private ParticleSystem poisonBurst;

    private Transform _home;
    private Vector3 _localPosition;
    private Quaternion _localRotation;
    private Vector3 _localScale;
    private bool _homeStored;

    public bool IsPoisoned { get; private set; }

    public void Interact()
    {
        // Poisoning happens only once; later interactions return without touching the inventory.
        if (IsPoisoned || PlayerInventory.Instance == null) return;

        if (!PlayerInventory.Instance.HasItem(GameItem.GameItemType.Caterpillar_specialItem, 1)) return;

        PlayerInventory.Instance.RemoveItemAmount(GameItem.GameItemType.Caterpillar_specialItem, 1);
        IsPoisoned = true;
        PlayPoisonBurst();
    }

    private void PlayPoisonBurst()
    {
        if (poisonBurst == null) return;

        poisonBurst.gameObject.SetActive(true);
        poisonBurst.Play();
    }

    public Transform GetTransform()
    {
        return transform;
    }

    public void AttachTo(Transform hand, float offsetY)
    {
        if (hand == null) return;

        // The home is recorded only on the first attach, so repeated attaches still remember the
        // original parent and pose.
        StoreHome();
        // Passing false keeps the local values, so the glass takes on the hand's space while
        // keeping its local rotation and scale.
        transform.SetParent(hand, false);
        transform.localPosition = new Vector3(0f, offsetY, 0f);
    }

    public void ReturnHome(Transform itemPosition)
    {
        Transform parent = itemPosition != null ? itemPosition : _home;
        if (parent == null) return;

        transform.SetParent(parent, false);

        // The exact pose is restored only when returning to the stored parent. Any other parent
        // gets a centered, unrotated placement with the stored scale.
        if (_homeStored && parent == _home)
        {
            transform.localPosition = _localPosition;
            transform.localRotation = _localRotation;
            transform.localScale = _localScale;
        }
        else
        {
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = _localScale;
        }
    }

    private void StoreHome()
    {
        if (_homeStored) return;

        _home = transform.parent;
        _localPosition = transform.localPosition;
        _localRotation = transform.localRotation;
        _localScale = transform.localScale;
        _homeStored = true;
    }
}
