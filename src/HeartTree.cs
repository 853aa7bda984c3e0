/*
 * Lets the player drop heart fruits from a tree. A fruit drops on a key press or an Interact call
 * while the player stands in the tree's trigger zone, or when a hit matches a fruit or lands near
 * one. The fruit list comes from the inspector, or is rebuilt from HeartFruit pickables under the
 * tree's parent once it runs empty. Awake fills that list and binds a HeartTreeZone, which reports
 * zone enter and exit back here. Dropping a fruit removes it from the list, unparents it and hands
 * its Rigidbody to physics.
 */
using System.Collections.Generic;
using UnityEngine;

public class HeartTree : MonoBehaviour, Iinteractable
{
    /// <summary>
    /// Roots of the fruits still hanging on the tree. A dropped fruit is removed from this list,
    /// and destroyed entries are pruned before use.
    /// </summary>
    [SerializeField] private List<Transform> heartFruits = new List<Transform>();
    [SerializeField] private KeyCode interactKey = KeyCode.E;
    [SerializeField] private Collider playerDetectTrigger;
    /// <summary>
    /// World-space radius for the fallback nearest-fruit search. It is compared squared, so 2.5
    /// allows a squared distance up to 6.25.
    /// </summary>
    [SerializeField] private float knockRadius = 2.5f;

    /// <summary>
    /// Set and cleared through NotifyPlayerEntered and NotifyPlayerExited, which the zone component
    /// calls.
    /// </summary>
    private bool _playerInside;
    private bool _dropped;

    public Transform GetTransform() => transform;

    private void Awake()
    {
        CollectFruits();
        // Falls back to a child named "TriggerZone" when no trigger is assigned.
        BindTrigger();
    }

    private void Update()
    {
        if (!_playerInside || _dropped) return;

        if (Input.GetKeyDown(interactKey))
        {
            DropOneFruit();
        }
    }

    /// <summary>
    /// Takes the same path as the key press, but only while the player is inside the zone.
    /// </summary>
    public void Interact()
    {
        if (_playerInside)
        {
            DropOneFruit();
        }
    }

    public void HitByBullet(Collider hitCollider)
    {
        // Uses the point on the hit collider nearest the tree's pivot. With no collider, the
        // search centres on the pivot and skips the part match.
        Vector3 hitPoint = hitCollider != null
            ? hitCollider.ClosestPoint(transform.position)
            : transform.position;

        // A zero impulse makes the fruit fall only under gravity.
        TryKnockFruit(hitCollider != null ? hitCollider.transform : null, hitPoint, Vector3.zero);
    }

    /// <summary>
    /// Tries an exact part match first, then the nearest fruit within knockRadius of hitPoint.
    /// Returns false when neither finds a fruit.
    /// </summary>
    public bool TryKnockFruit(Transform hitPart, Vector3 hitPoint, Vector3 impulse)
    {
        // Dropped fruits are unparented, so a rescan here cannot pick them up again.
        CollectFruits();

        Transform fruit = FindFruitFromHit(hitPart);
        if (fruit == null)
        {
            fruit = FindClosestFruit(hitPoint);
        }

        if (fruit == null) return false;

        DropSpecificFruit(fruit, impulse);
        return true;
    }

    /// <summary>
    /// Unlike TryKnockFruit, this has no proximity fallback, so only a hit on a fruit's own
    /// hierarchy drops it.
    /// </summary>
    public bool TryDropFruit(Transform fruitPart, Vector3 impulse)
    {
        CollectFruits();
        Transform fruit = FindFruitFromHit(fruitPart);
        if (fruit == null) return false;

        DropSpecificFruit(fruit, impulse);
        return true;
    }

    private void DropOneFruit()
    {
        heartFruits.RemoveAll(f => f == null);
        if (heartFruits.Count == 0) return;

        // Takes the first remaining entry, in inspector order or in the order the hierarchy scan
        // found them.
        Transform fruit = heartFruits[0];
        DropSpecificFruit(fruit, Vector3.zero);
    }

    private void DropSpecificFruit(Transform fruitTransform, Vector3 impulse)
    {
        if (fruitTransform == null) return;

        // Removed before any physics change, so the fruit can no longer be chosen by a later
        // search.
        heartFruits.Remove(fruitTransform);
        // Keeps the world pose, so the fruit starts falling from where it hung.
        fruitTransform.SetParent(null, true);

        Rigidbody rb = fruitTransform.GetComponent<Rigidbody>();
        // Falls back to the first Rigidbody in the children when the root has none.
        if (rb == null) rb = fruitTransform.GetComponentInChildren<Rigidbody>();

        if (rb != null)
        {
            rb.isKinematic = false;
            rb.WakeUp();

            // Squared threshold 0.0001 means an impulse shorter than 0.01 is ignored.
            if (impulse.sqrMagnitude > 0.0001f)
            {
                rb.AddForce(impulse, ForceMode.Impulse);
            }
        }
    }

    private Transform FindFruitFromHit(Transform hitPart)
    {
        if (hitPart == null) return null;

        for (int i = 0; i < heartFruits.Count; i++)
        {
            Transform fruit = heartFruits[i];
            if (fruit == null) continue;

            // Matches the fruit itself, a collider under the fruit, or an object that contains the
            // fruit. The first matching list entry wins.
            if (hitPart == fruit || hitPart.IsChildOf(fruit) || fruit.IsChildOf(hitPart))
            {
                return fruit;
            }
        }

        return null;
    }

    private Transform FindClosestFruit(Vector3 hitPoint)
    {
        Transform closest = null;
        // Seeding the best distance with the squared radius rejects every fruit outside
        // knockRadius. With 2.5, a fruit 2 away (4) is kept and one 3 away (9) is not.
        float closestSqr = knockRadius * knockRadius;

        for (int i = 0; i < heartFruits.Count; i++)
        {
            Transform fruit = heartFruits[i];
            if (fruit == null) continue;

            float sqr = (fruit.position - hitPoint).sqrMagnitude;
            // Equal distances are not skipped, so on a tie the later fruit in the list wins.
            if (sqr > closestSqr) continue;

            closestSqr = sqr;
            closest = fruit;
        }

        return closest;
    }

    private void CollectFruits()
    {
        heartFruits.RemoveAll(f => f == null);
        // The scan below runs only when no live fruit is left.
        if (heartFruits.Count > 0) return;

        // Includes inactive objects and searches from the parent, so sibling fruits are found as
        // well.
        ItemPickable[] pickables = (transform.parent != null ? transform.parent : transform).GetComponentsInChildren<ItemPickable>(true);
        for (int i = 0; i < pickables.Length; i++)
        {
            ItemPickable pickable = pickables[i];
            if (pickable == null) continue;
            if (pickable.item.itemType != GameItem.GameItemType.HeartFruit) continue;

            Rigidbody rb = pickable.GetComponentInParent<Rigidbody>();
            // Uses the nearest Rigidbody above the pickable as the fruit root, or the pickable
            // itself when there is none.
            Transform root = rb != null ? rb.transform : pickable.transform;

            // Several pickables that share one Rigidbody add a single entry.
            if (!heartFruits.Contains(root))
            {
                heartFruits.Add(root);
            }
        }
    }

    public void NotifyPlayerEntered(Collider other)
    {
        if (IsPlayer(other))
        {
            _playerInside = true;
        }
    }

    public void NotifyPlayerExited(Collider other)
    {
        if (IsPlayer(other))
        {
            _playerInside = false;
        }
    }

    private void BindTrigger()
    {
        if (playerDetectTrigger == null)
        {
            Transform zone = transform.Find("TriggerZone");
            if (zone != null)
            {
                playerDetectTrigger = zone.GetComponent<Collider>();
            }
        }

        if (playerDetectTrigger == null) return;

        // Forced on, so the zone reports enter and exit instead of blocking movement.
        playerDetectTrigger.isTrigger = true;

        HeartTreeZone zoneComponent = playerDetectTrigger.GetComponent<HeartTreeZone>();
        if (zoneComponent == null)
        {
            // Added at runtime when the trigger object lacks the component.
            zoneComponent = playerDetectTrigger.gameObject.AddComponent<HeartTreeZone>();
        }

        zoneComponent.Bind(this);
    }

    private static bool IsPlayer(Collider other)
    {
        // Accepts a Player tag on the collider itself or on the root of its hierarchy.
        return other.CompareTag("Player") || (other.transform.root != null && other.transform.root.CompareTag("Player"));
    }
}
