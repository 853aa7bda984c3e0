using System.Linq;
using Xunit;

/// <summary>The inventory and crafting rules that pickups and the crafting panel rest on.</summary>
public class InventoryRuleTests : GameTest
{

    [Fact]
    public void StackablesMergeAndAFullInventoryRefusesNewItems()
    {
        var inventory = new PlayerInventory(_ => { }, 2);

        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.Bottle, 3));
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.Bottle, 2));
        Assert.Single(inventory.GetItemList());
        Assert.Equal(5, inventory.GetItemList()[0].amount);
        Assert.Equal("Тара", inventory.GetItemList()[0].itemName);

        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.WeaponPistol));
        GameItem rifle = Item(GameItem.GameItemType.WeaponRifle);
        Assert.False(inventory.CanAcceptItem(rifle));
        inventory.AddItemMergeAmount(rifle);
        Assert.Equal(2, inventory.GetItemList().Count);
        Assert.True(inventory.CanAcceptItem(Item(GameItem.GameItemType.Bottle)));

        inventory.RemoveItemAmount(GameItem.GameItemType.Bottle, 5);
        Assert.False(inventory.HasItem(GameItem.GameItemType.Bottle, 1));
        Assert.True(inventory.CanAddItem());
    }

    [Fact]
    public void RecipesIgnoreSlotOrderAndTakingTheOutputConsumesOneOfEach()
    {
        var inventory = new PlayerInventory(_ => { }, 4);
        GameItem bottles = Item(GameItem.GameItemType.Bottle, 2);
        inventory.AddItemMergeAmount(bottles);
        var crafting = new CraftingSystem();

        crafting.SetItem(0, bottles);
        Assert.Empty(inventory.GetItemList());
        Assert.Null(crafting.GetOutputGameItem());

        crafting.SetItem(1, Item(GameItem.GameItemType.Armature));
        GameItem output = crafting.GetOutputGameItem();
        Assert.Equal(GameItem.GameItemType.WeaponPistol, output.itemType);

        output.RemoveFromItemHolder();
        Assert.Equal(1, crafting.GetItem(0).amount);
        Assert.True(crafting.IsEmpty(1));
        Assert.Null(crafting.GetOutputGameItem());

        crafting.SetItem(1, Item(GameItem.GameItemType.HeartFruit));
        Assert.Equal(GameItem.GameItemType.MedKit_poison, crafting.GetOutputGameItem().itemType);
        crafting.SetItem(1, Item(GameItem.GameItemType.Crate));
        Assert.Null(crafting.GetOutputGameItem());
    }
}
