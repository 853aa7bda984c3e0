/*
 * Holds display data for one inventory slot: item name, amount, index, stack flag and image, with
 * the label built once in the constructor as the name, then x, then the amount.
 */
using UnityEngine;
using System;

[Serializable]
public class InventorySlot : MonoBehaviour
{
    public string invItemName;
    public int invAmount;
    public string invUiText;
    public UnityEngine.UI.Image invUiImage;
    public int invSlotIndex;
    public bool invStackable;

    public InventorySlot(string name, int amount, int index, bool stack)
    {
        invItemName = name;
        invAmount = amount;
        invSlotIndex = index;
        invUiText = $"{invItemName} x{invAmount}";
        invStackable = stack;
    }
}
