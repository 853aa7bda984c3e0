using Xunit;

/// <summary>The inventory's own refusal of a new item it has no room for.</summary>
public class InventoryRuleTests : GameTest
{
    [Fact]
    public void AFullInventoryAddsNoNewItem()
    {
        var inventory = new PlayerInventory(_ => { }, 2);
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.Bottle, 3));
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.WeaponPistol));

        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.WeaponRifle));
        Assert.Equal(2, inventory.GetItemList().Count);
    }
}
