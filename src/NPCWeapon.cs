/*
 * Exposes a weapon's fire point and builds a fresh pickup item describing the weapon when it is
 * dropped.
 */
using UnityEngine;

public class NPCWeapon : MonoBehaviour
{
    [SerializeField]
    private Transform _firePoint;

    [SerializeField]
    private GameItem _pickupItem;

    public Transform FirePoint => _firePoint;

    public GameItem CreatePickupItem()
    {
        GameItem template = _pickupItem;
        // A missing or None template falls back to a single pistol.
        if (template == null || template.itemType == GameItem.GameItemType.None)
        {
            template = new GameItem
            {
                itemType = GameItem.GameItemType.WeaponPistol,
                amount = 1
            };
        }

        // A new item is returned each call, with amount forced to at least 1.
        return new GameItem
        {
            itemType = template.itemType,
            itemName = template.itemName,
            amount = template.amount > 0 ? template.amount : 1
        };
    }
}
