/*
 * When the reward's rigidbody or one of its colliders enters this trigger, the reward is handed
 * over to physics and pickup once. The rigidbody becomes dynamic, the movement script is disabled,
 * the pick collider is enabled, the world collider becomes solid and ItemPickable is enabled.
 */
using UnityEngine;

public class PipeQuestRewardTriggerZone : MonoBehaviour
{
    [SerializeField] private Rigidbody rb;
    [SerializeField] private PipeQuestReward _moveScript;

    [SerializeField] private Collider _mainPickCollider;
    [SerializeField] private Collider _worldCollider;
    [SerializeField] private ItemPickable _itemPickable;

    private bool _activated;

    private void OnTriggerEnter(Collider other)
    {
        // _activated makes the hand-over happen only on the first matching entry.
        if (_activated || !IsRewardCollider(other))
            return;

        _activated = true;
        Debug.Log("Reward entered");
        rb.isKinematic = false;
        // Disabling PipeQuestReward runs its OnDisable, which stops the movement coroutine.
        _moveScript.enabled = false;

        _mainPickCollider.enabled = true;
        _worldCollider.isTrigger = false;
        _itemPickable.enabled = true;
        Debug.Log("Active components");
    }

    private bool IsRewardCollider(Collider other)
    {
        if (rb == null || other == null)
            return false;

        // A collider counts as the reward if it is attached to rb, or if it sits on rb's transform
        // or anywhere below it.
        if (other.attachedRigidbody == rb)
            return true;

        var otherTransform = other.transform;
        return otherTransform == rb.transform || otherTransform.IsChildOf(rb.transform);
    }
}
