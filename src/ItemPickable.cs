/*
 * Makes a world object either an inventory item or, when flagged as an ammo crate, a refill of all
 * weapon ammo. Items are taken through Interact, which hands them to the InventoryManager found at
 * Start, or through that manager's own trigger. Crates refill on interaction or on trigger contact
 * with anything tagged Player up its hierarchy. Successful pickups and refills end in DestroySelf,
 * which plays a sound, raises Picked and removes the object. Bullet hits can knock fruit from a
 * HeartTree or push the body.
 */
using System;
using UnityEngine;

public class ItemPickable : MonoBehaviour, Iinteractable
{
    private InventoryManager invManager;
    public GameItem item;

    [Header("Ammo crate")]
    [Tooltip("Не класть в инвентарь: сразу восполняет патроны всего оружия до максимума.")]
    [SerializeField] private bool refillAllWeaponAmmo;
    [SerializeField] private AudioClip ammoPickupSound;

    public bool RefillsWeaponAmmo => refillAllWeaponAmmo;
    /// <summary>
    /// Set by DestroySelf; blocks any further pickup, refill or destroy of the same object.
    /// </summary>
    private bool _picked;

    public event Action Picked;
    public event Action hitByBullet;


    void Start()
    {
        invManager = FindObjectOfType<InventoryManager>();
    }

    public void SetItem(GameItem item)
    {
        this.item = item;
    }

    public GameItem GetItem()
    {
        return item;
    }

    public bool CanRefillWeapons()
    {
        if (!refillAllWeaponAmmo)
            return false;

        WeaponArmory armory = FindObjectOfType<WeaponArmory>();
        // Reports whether a refill would help, without changing anything; false for pickups that
        // aren't crates.
        return armory != null && armory.AnyWeaponNeedsAmmo();
    }

    public bool TryRefillWeapons()
    {
        if (_picked || !refillAllWeaponAmmo)
            return false;

        WeaponArmory armory = FindObjectOfType<WeaponArmory>();
        if (armory == null || !armory.RefillAllAmmo())
            return false;

        // The crate is removed only after the armory reports a successful refill, so after a
        // failed refill it stays in the world.
        DestroySelf();
        return true;
    }

    public void DestroySelf()
    {
        if (_picked)
            return;

        _picked = true;

        // A crate with its own clip plays it at this position; any other case falls back to the
        // shared pickup sound when an AudioManager exists.
        if (refillAllWeaponAmmo && ammoPickupSound != null)
            AudioSource.PlayClipAtPoint(ammoPickupSound, transform.position);
        else if (AudioManager.Instance != null)
            AudioManager.Instance.PlayPickup();

        Picked?.Invoke();

        // When the pickable sits under a parent, the whole parent object is destroyed with it.
        if (transform.parent != null)
            Destroy(transform.parent.gameObject);
        else
            Destroy(gameObject);
    }

    public void Interact()
    {
        if (refillAllWeaponAmmo)
        {
            TryRefillWeapons();
            return;
        }

        if (invManager != null)
        {
            invManager.PickUpItem(this);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        TryPickupFromPlayerContact(other);
    }

    /// <summary>
    /// Checking on stay as well as on enter retries a crate the player is already touching, such as
    /// one whose earlier refill failed.
    /// </summary>
    void OnTriggerStay(Collider other)//in case container is desmolshed.
    {
        TryPickupFromPlayerContact(other);
    }

    private void TryPickupFromPlayerContact(Collider other)
    {
        if (_picked || !refillAllWeaponAmmo || other == null)
            return;

        if (!IsPlayerTagged(other))
            return;

        TryRefillWeapons();
    }

    private static bool IsPlayerTagged(Collider other)
    {
        // Walks up from the collider, so a child collider of the player still counts.
        for (Transform t = other.transform; t != null; t = t.parent)
        {
            if (t.CompareTag("Player"))
                return true;
        }
        return false;
    }

    public void HitByBullet()
    {
        HitByBullet(Vector3.zero);
    }

    public void HitByBullet(Vector3 impulse)
    {
        HeartTree heartTree = FindHeartTree();
        // When a HeartTree drops this fruit, no force is applied here. Otherwise a non-kinematic
        // parent Rigidbody is pushed, and near-zero impulses are ignored.
        if (heartTree != null && heartTree.TryDropFruit(transform, impulse))
        {
            hitByBullet?.Invoke();
            return;
        }

        Rigidbody rb = GetComponentInParent<Rigidbody>();
        if (rb != null && !rb.isKinematic && impulse.sqrMagnitude > 0.0001f)
            rb.AddForce(impulse, ForceMode.Impulse);

        hitByBullet?.Invoke();
    }

    private HeartTree FindHeartTree()
    {
        HeartTree tree = GetComponentInParent<HeartTree>();
        if (tree != null)
            return tree;

        // Falls back to searching everything under this object's root.
        return transform.root.GetComponentInChildren<HeartTree>();
    }

    public Transform GetTransform()
    {
        return transform;
    }
}
