/*
 * Keeps a two-slot crafting grid and derives one output item from what the slots hold. Every slot
 * write goes through SetItem. SetItem takes the item from its previous holder, stores it, rebuilds
 * the output from the recipe table and raises OnGridChanged. Taking the output away through
 * RemoveItem(GameItem) uses up one unit from each slot and rebuilds the output again. This keeps
 * the grid and the output in step.
 */
using System;
using System.Collections.Generic;
using static GameItem;

public class CraftingSystem : IItemHolder
{
    /// <summary>
    /// Any recipe with more non-None ingredients than this can never match, because the list built
    /// from the grid is never longer.
    /// </summary>
    public const int GRID_SIZE = 2;

    public event EventHandler OnGridChanged;

    private GameItem[] itemArray;
    private GameItem outputGameItem;

    /// <summary>
    /// Maps each output type to its ingredient types. None entries are skipped when matching, and
    /// ingredient order does not matter.
    /// </summary>
    private Dictionary<GameItemType, GameItemType[]> recipeDictionary;

    public CraftingSystem()
    {
        itemArray = new GameItem[GRID_SIZE];

        recipeDictionary = new Dictionary<GameItemType, GameItemType[]>();

        recipeDictionary[GameItemType.WeaponPistol] = new GameItemType[]
        {
            GameItemType.Armature,
            GameItemType.Bottle
        };

        recipeDictionary[GameItemType.WeaponRifle] = new GameItemType[]
        {
            GameItemType.Armature,
            GameItemType.Cockroach
        };
        recipeDictionary[GameItemType.WeaponCaterpillar] = new GameItemType[]
        {
            GameItemType.Armature,
            GameItemType.Caterpillar_average
        };

        recipeDictionary[GameItemType.MedKit_poison] = new GameItemType[]
        {
            GameItemType.HeartFruit,
            GameItemType.Bottle
        };
    }

    public bool IsEmpty(int x)
    {
        return itemArray[x] == null;
    }

    public GameItem GetItem(int x)
    {
        return itemArray[x];
    }

    /// <summary>
    /// A null item clears the slot. The output is rebuilt before the event fires, so listeners that
    /// call GetOutputGameItem already see the new result.
    /// </summary>
    public void SetItem(int x, GameItem item)
    {
        if (item != null)
        {
            item.RemoveFromItemHolder();
            item.SetItemHolder(this);   // ставим владельца — колбэк
        }

        itemArray[x] = item;
        CreateOutputGameItem();
        OnGridChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only the count changes here, never the type, so the output is not rebuilt.
    /// </summary>
    public void IncreaseItemAmount(int x)
    {
        GetItem(x).amount++;
        OnGridChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// An empty slot is skipped. When a stack reaches 0, the slot is cleared through RemoveItem,
    /// which also rebuilds the output.
    /// </summary>
    public void DecreaseItemAmount(int x)
    {
        if (GetItem(x) != null)
        {
            GetItem(x).amount--;
            if (GetItem(x).amount == 0)
            {
                RemoveItem(x);
            }
            OnGridChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Taking the output item completes a craft. One unit of each ingredient is used up, and the
    /// output is then derived from what remains.
    /// </summary>
    public void RemoveItem(GameItem item)
    {
        if (item == outputGameItem)
        {
            ConsumeCraftingRecipeItems();
            CreateOutputGameItem();
            OnGridChanged?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            for (int i = 0; i < GRID_SIZE; i++)
            {
                if (GetItem(i) == item)
                {
                    RemoveItem(i);
                }
            }
        }
    }

    public void RemoveItem(int x)
    {
        SetItem(x, null);
    }

    /// <summary>
    /// An empty slot takes the item itself. A slot holding the same type only has its amount raised
    /// by one. A different type is refused with false.
    /// </summary>
    public bool TryAddItem(GameItem item, int x)
    {
        if (IsEmpty(x))
        {
            SetItem(x, item);
            return true;
        }
        else
        {
            if (item.itemType == GetItem(x).itemType)
            {
                IncreaseItemAmount(x);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Compares the occupied slots with each recipe as a multiset. Example: slots Bottle and
    /// Armature give [Bottle, Armature]. The pistol recipe has the same count, and each type is
    /// found and struck from a copy, so WeaponPistol is returned. A lone Armature matches no
    /// two-item recipe and gives None.
    /// </summary>
    private GameItemType GetRecipeOut()
    {
        List<GameItemType> list = new List<GameItemType>();
        for (int i = 0; i < GRID_SIZE; i++)
        {
            if (!IsEmpty(i))
            {
                list.Add(GetItem(i).itemType);
            }
        }
        
        foreach (GameItemType gt in recipeDictionary.Keys)
        {
            GameItemType[] recipe = recipeDictionary[gt];

            List<GameItemType> recipeList = new List<GameItemType>();
            foreach (GameItemType gtType in recipe)
            {
                if (gtType != GameItemType.None)
                {
                    recipeList.Add(gtType);
                }
            }

            if (list.Count == recipeList.Count)
            {
                // Works on a copy, so striking matched types leaves the stored recipe untouched
                // and repeated types are counted.
                List<GameItemType> tempList = new List<GameItemType>(recipeList);
                bool same = true;
                foreach (GameItemType gtType in list)
                {
                    if (tempList.Contains(gtType))
                    {
                        tempList.Remove(gtType);
                    }
                    else
                    {
                        same = false;
                        break;
                    }
                }
                if (same)
                {
                    return gt;
                }
            }
        }

        return GameItemType.None;
    }

    private void CreateOutputGameItem()
    {
        GameItemType outputGameItemType = GetRecipeOut();
        if (outputGameItemType != GameItemType.None)
        {
            outputGameItem = new GameItem
            {
                itemType = outputGameItemType,
                amount = 1,
                itemName = GetName(outputGameItemType)
            };
            // Владелец — сам CraftingSystem
            outputGameItem.SetItemHolder(this);
        }
        else
        {
            outputGameItem = null;
        }
    }

    public GameItem GetOutputGameItem()
    {
        return outputGameItem;
    }

    public void ConsumeCraftingRecipeItems()
    {
        for (int i = 0; i < GRID_SIZE; i++)
        {
            DecreaseItemAmount(i);
        }
    }

    // IItemHolder реализация (через слоты нельзя добавлять в сам крафт)
    public void AddItem(GameItem item) { }
    public bool CanAddItem() => false;
}
