/*
 * Holds one inventory entry (its type, display name and count) together with static lookup tables
 * keyed on the type enum that give a display name, a sprite from the UIItemAssets singleton, and
 * flags for stacking, weapon and quest status. Each instance query forwards to its static overload
 * with the stored itemType, so callers can also ask about a type without having an item. The item
 * also remembers its current holder, and RemoveFromItemHolder hands the item back to that holder
 * for removal.
 */
using UnityEngine;
using System;

[Serializable]
public class GameItem
{
    /// <summary>
    /// Unity serializes enum fields by their integer value, so inserting or reordering members here
    /// changes which type existing saved or inspector data maps to.
    /// </summary>
    public enum GameItemType
    {
        None,
        WeaponPistol,
        WeaponRifle,
        WeaponImba,
        WeaponCaterpillar,
        WeaponWatcher,
        Armature,
        Crate,
        Caterpillar_average,
        Caterpillar_toxic,
        Caterpillar_flame,
        Cockroach,
        MedKit_poison,
        Medkit_super,
        Bottle,
        HeartFruit,
        Painter_specialDelivery,
        Caterpillar_specialItem
    }

    public GameItemType itemType;
    public string itemName;
    public int amount;
    
    // Текущий владелец предмета
    private IItemHolder itemHolder;
    
    /// <summary>
    /// The holder field is private and has no SerializeField, so Unity does not serialize it; a
    /// deserialized item has no holder until this is called. Nothing here keeps the holder's
    /// contents and this reference in step.
    /// </summary>
    public void SetItemHolder(IItemHolder itemHolder)
    {
        this.itemHolder = itemHolder;
    }
    
    public IItemHolder GetItemHolder()
    {
        return itemHolder;
    }
    
    public void RemoveFromItemHolder()
    {
        // With no holder set, the call does nothing. This method does not clear the stored
        // reference itself, so any clearing has to happen in the holder's RemoveItem.
        if (itemHolder != null)
        {
            itemHolder.RemoveItem(this);
        }
    }

    public Sprite GetSprite()
    {
        return GetSprite(itemType);
    }
    
    // Fallback naming in code if itemName is empty
    public void EnsureName()
    {
        // An existing non-empty name is kept. For None, GetName returns an empty string, so the
        // name stays empty.
        if (string.IsNullOrEmpty(itemName))
            itemName = GetName(itemType);
    }
    
    public static string GetName(GameItemType itemType)
    {
        switch (itemType)
        {
            case GameItemType.WeaponPistol: return "Пистолет";
            case GameItemType.WeaponRifle: return "Тараканья пушка";
            case GameItemType.WeaponImba: return "Имба ган";
            case GameItemType.WeaponCaterpillar: return "Гусеничная пушка";
            case GameItemType.WeaponWatcher: return "Наблюдатель";
            case GameItemType.Armature: return "Арматура";
            case GameItemType.Crate: return "Ящик";
            case GameItemType.Caterpillar_average: return "Гусеница";
            case GameItemType.Caterpillar_toxic: return "Гусеница (Яд)";
            case GameItemType.Caterpillar_flame: return "Гусеница (Огонь)";
            case GameItemType.Cockroach: return "Таракашка";
            case GameItemType.MedKit_poison: return "Хиляка";
            case GameItemType.Medkit_super: return "Крутая хиляка";
            case GameItemType.Bottle: return "Тара";
            case GameItemType.HeartFruit: return "ЖивоФрукт";
            case GameItemType.Painter_specialDelivery: return "Краски художника";
            case GameItemType.Caterpillar_specialItem: return "Железа гусениц";
            // None and any enum value without a case here fall through to an empty string.
            default: return "";
        }
    }

    public static Sprite GetSprite(GameItemType itemType)
    {
        switch (itemType)
        {
            // The default label shares the pistol case, so None or a newly added type with no case
            // gets the pistol sprite instead of null. The sprite is read from the singleton on
            // every call, so its Instance must be set before any sprite is requested.
            default:
            case GameItemType.WeaponPistol: return UIItemAssets.Instance.weaponPistolSprite;
            case GameItemType.WeaponRifle: return UIItemAssets.Instance.weaponRifleSprite;
            case GameItemType.WeaponWatcher: return UIItemAssets.Instance.weaponWatcherSprite;
            case GameItemType.WeaponCaterpillar: return UIItemAssets.Instance.weaponCaterpillarSprite;
            case GameItemType.WeaponImba: return UIItemAssets.Instance.weaponImbaSprite;
            case GameItemType.Armature: return UIItemAssets.Instance.armatureSprite;
            case GameItemType.Crate: return UIItemAssets.Instance.crateSprite;
            case GameItemType.Caterpillar_average: return UIItemAssets.Instance.caterpillarAverageSprite;
            case GameItemType.Caterpillar_toxic: return UIItemAssets.Instance.caterpillarToxicSprite;
            case GameItemType.Caterpillar_flame: return UIItemAssets.Instance.caterpillarFlameSprite;
            case GameItemType.Cockroach: return UIItemAssets.Instance.cockroachSprite;
            case GameItemType.Bottle: return UIItemAssets.Instance.bottleSprite;
            case GameItemType.HeartFruit: return UIItemAssets.Instance.heartFruitSprite;
            case GameItemType.MedKit_poison: return UIItemAssets.Instance.medkitPoisonSprite;
            case GameItemType.Medkit_super: return UIItemAssets.Instance.medkitSuperSprite;
            case GameItemType.Painter_specialDelivery: return UIItemAssets.Instance.painterSpecialDeliverySprite;
            case GameItemType.Caterpillar_specialItem: return UIItemAssets.Instance.caterpillarSpecialQuestItem;
        }
    }

    public bool IsStackable()
    {
        return IsStackable(itemType);
    }

    public static bool IsStackable(GameItemType itemType)
    {
        switch (itemType)
        {
            case GameItemType.WeaponPistol:
            case GameItemType.WeaponRifle:
            case GameItemType.WeaponImba:
            case GameItemType.WeaponCaterpillar:
            case GameItemType.WeaponWatcher:return false;
            
            // Because default is grouped with the stackable types, None and any new type count as
            // stackable unless added to one of the false groups.
            default:
            case GameItemType.Crate:
            case GameItemType.Caterpillar_toxic:
            case GameItemType.Caterpillar_average:
            case GameItemType.Cockroach:
            case GameItemType.Armature:
            case GameItemType.Bottle:
            case GameItemType.MedKit_poison:
            case GameItemType.Caterpillar_flame:
            case GameItemType.HeartFruit:return true;

            // These three types return false like the weapons but are not weapons. Medkit_super,
            // for example, is non-stackable yet returns false from both IsWeapon and
            // IsQuestOrImportant.
            case GameItemType.Medkit_super:
            case GameItemType.Painter_specialDelivery:
            case GameItemType.Caterpillar_specialItem: return false;
        }
    }
    
    public bool IsWeapon()
    {
        return IsWeapon(itemType);
    }

    public static bool IsWeapon(GameItemType itemType)
    {
        switch (itemType)
        {
            // The same five types form the non-stackable weapon group in IsStackable, so a new
            // weapon type must be added in both places.
            case GameItemType.WeaponPistol:
            case GameItemType.WeaponRifle:
            case GameItemType.WeaponImba:
            case GameItemType.WeaponCaterpillar:
            case GameItemType.WeaponWatcher:
                return true;
            default: return false;
        }
    }
    
    /// <summary>
    /// Квестовые и прочие важные предметы.
    /// </summary>
    public bool IsQuestOrImportant()
    {
        return IsQuestOrImportant(itemType);
    }

    public static bool IsQuestOrImportant(GameItemType itemType)
    {
        switch (itemType)
        {
            // These two types are also in IsStackable's final non-stackable group, so a quest item
            // is never merged into a stack.
            case GameItemType.Painter_specialDelivery:
            case GameItemType.Caterpillar_specialItem:
                return true;
            default:
                return false;
        }
    }
}
