/*
 * Drives the inventory screen through simulated key presses, drags and clicks, and checks both the
 * UI icons and the PlayerInventory slot array. Each test starts the game, adds items in code,
 * opens the screen with I, and steps one frame after each action before asserting. The helpers
 * look up slots and icons again on every call, so each check sees the icons that exist after the
 * last step rather than ones kept from before. Slot indexes in the UI and in the inventory's slot
 * array are compared as the same positions throughout.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

/// <summary>The inventory screen's slots and icons as the player handles them.</summary>
public class InventoryTests : GameTest
{
    /// <summary>
    /// Returns the slots in hierarchy order. The tests treat index n here as slot n of the
    /// inventory's slot array, as the move test checks with the same GameItem object.
    /// </summary>
    private static UI_ItemSlot[] Slots()
    {
        return ItemTests.Hud("UI_DragDrop/UI_Inventory/UI_ItemContainer").GetComponentsInChildren<UI_ItemSlot>();
    }

    /// <summary>
    /// Returns null for an empty slot, which is how the tests check that a slot was cleared.
    /// </summary>
    private static UI_Item Icon(int slot)
    {
        return Slots()[slot].GetComponentInChildren<UI_Item>();
    }

    /// <summary>
    /// The text of the count label. For a single item the crafting test expects an empty string.
    /// </summary>
    private static string CountText(UI_Item icon)
    {
        return icon.transform.Find("CountItem").GetComponent<TextMeshProUGUI>().text;
    }

    /// <summary>
    /// Reads the model rather than the UI. An empty slot has no item, so the null-conditional and
    /// the coalescing operator give 0.
    /// </summary>
    private static int Amount(int slot)
    {
        return ItemTests.Inventory().GetInventorySlotArray()[slot].GetItem()?.amount ?? 0;
    }

    [Fact]
    public void TheInventoryKeyOpensTheScreenWhereAnIconDraggedToAnotherSlotMovesThere()
    {
        StartGame();
        PlayerInventory inventory = ItemTests.Inventory();
        GameItem bottles = Item(GameItem.GameItemType.Bottle, 3);
        inventory.AddItemMergeAmount(bottles);
        FPSInputs inputs = Object.FindObjectOfType<FPSInputs>();
        GameObject screen = ItemTests.Hud("UI_DragDrop").gameObject;
        Assert.False(screen.activeSelf);

        ItemTests.Press("I");
        Assert.True(screen.activeSelf);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(inputs.IsInputLocked);
        UI_ItemSlot[] slots = Slots();
        // The screen must build exactly 14 slots.
        Assert.Equal(14, slots.Length);
        Assert.Equal("3", CountText(Icon(0)));

        // The drag ends over slot 5. After a step the icon is there, slot 0 is empty, and slot 5
        // holds the same bottles object that was added, not a copy.
        EngineHost.Drag(Icon(0).gameObject, slots[5].gameObject, new Vector2(500f, 300f));
        EngineHost.Step();
        Assert.Null(Icon(0));
        Assert.NotNull(Icon(5));
        Assert.Same(bottles, inventory.GetInventorySlotArray()[5].GetItem());

        ItemTests.Press("I");
        Assert.False(screen.activeSelf);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(inputs.IsInputLocked);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void TwoItemsOnTheCraftingSlotsGiveTheRecipeOutputThatTakenConsumesThem()
    {
        StartGame();
        PlayerInventory inventory = ItemTests.Inventory();
        // Two bottles go to slot 0 and one heart fruit to slot 1. These are the two recipe inputs
        // dragged below.
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.Bottle, 2));
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.HeartFruit));
        ItemTests.Press("I");
        Transform crafting = ItemTests.Hud("UI_DragDrop/UI_CraftingSystem");
        Transform output = crafting.Find("OutputSlot");

        EngineHost.Drag(Icon(0).gameObject, crafting.Find("CraftingSlot0").gameObject, Vector2.zero);
        EngineHost.Step();
        // With only one input placed, no output icon appears.
        Assert.Null(output.GetComponentInChildren<UI_Item>());
        EngineHost.Drag(Icon(1).gameObject, crafting.Find("CraftingSlot1").gameObject, Vector2.zero);
        EngineHost.Step();
        // Each whole stack left the inventory once placed. The output icon's label must equal the
        // recipe output's display text.
        Assert.Empty(inventory.GetItemList());
        UI_Item made = output.GetComponentInChildren<UI_Item>();
        Assert.Equal("Хиляка", made.transform.Find("TextItem").GetComponent<TextMeshProUGUI>().text);

        // Taking the output into slot 3 stores a poison medkit there and uses one of each input.
        // The single fruit leaves CraftingSlot1 empty, and the two bottles drop to one, whose
        // count label is empty.
        EngineHost.Drag(made.gameObject, Slots()[3].gameObject, Vector2.zero);
        EngineHost.Step();
        Assert.Equal(GameItem.GameItemType.MedKit_poison, inventory.GetInventorySlotArray()[3].GetItem().itemType);
        Assert.Null(output.GetComponentInChildren<UI_Item>());
        Assert.Null(crafting.Find("CraftingSlot1").GetComponentInChildren<UI_Item>());
        Assert.Equal("", CountText(crafting.Find("CraftingSlot0").GetComponentInChildren<UI_Item>()));

        // A crate next to the remaining bottle matches no recipe, so CraftingSlot1 holds it but no
        // output appears.
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.Crate));
        EngineHost.Step();
        EngineHost.Drag(Icon(0).gameObject, crafting.Find("CraftingSlot1").gameObject, Vector2.zero);
        EngineHost.Step();
        Assert.NotNull(crafting.Find("CraftingSlot1").GetComponentInChildren<UI_Item>());
        Assert.Null(output.GetComponentInChildren<UI_Item>());
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void RightClickSplitsAStackAndAHalfDraggedOntoTheOtherMergesBack()
    {
        StartGame();
        PlayerInventory inventory = ItemTests.Inventory();
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.Bottle, 5));
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.Medkit_super));
        ItemTests.Press("I");

        // Splitting 5 bottles leaves 3 in slot 0 and puts 2 in slot 2, the first free slot,
        // because slot 1 holds the medkit.
        EngineHost.Click(Icon(0).gameObject, PointerEventData.InputButton.Right);
        EngineHost.Step();
        Assert.Equal(3, Amount(0));
        Assert.Equal(2, Amount(2));

        // Dropping bottles onto a different item type changes nothing: the 2 stay in slot 2 and
        // the medkit stays in slot 1.
        EngineHost.Drag(Icon(2).gameObject, Icon(1).gameObject, Vector2.zero);
        EngineHost.Step();
        Assert.Equal(2, Amount(2));
        Assert.Equal(GameItem.GameItemType.Medkit_super, inventory.GetInventorySlotArray()[1].GetItem().itemType);

        // Dropping onto the same type merges the stacks, 3 + 2 = 5 in slot 0, and slot 2 is left
        // empty.
        EngineHost.Drag(Icon(2).gameObject, Icon(0).gameObject, Vector2.zero);
        EngineHost.Step();
        Assert.Equal(5, Amount(0));
        Assert.Null(Icon(2));
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void UsingOneOfTwoSplitMedkitStacksTakesOneMedkit()
    {
        StartGame();
        PlayerInventory inventory = ItemTests.Inventory();
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.MedKit_poison, 4));
        ItemTests.Press("I");
        // Four poison medkits split into 2 in slot 0 and 2 in slot 1.
        EngineHost.Click(Icon(0).gameObject, PointerEventData.InputButton.Right);
        EngineHost.Step();
        Assert.Equal(2, Amount(1));

        // Clicking the slot 1 stack uses one medkit. Slot 0 goes from 2 to 1 while slot 1 stays at
        // 2, so both stacks remain, holding 3 in total.
        EngineHost.Click(Icon(1).gameObject);
        EngineHost.Step();
        Assert.Equal(1, Amount(0));
        Assert.Equal(2, Amount(1));
        Assert.Equal(2, inventory.GetItemList().Count);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void LeftClickUsesAnItemOnlyWhenItHelpsAndNeverAfterADrag()
    {
        StartGame();
        PlayerInventory inventory = ItemTests.Inventory();
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.Medkit_super));
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.WeaponPistol));
        // Firing once before opening the screen leaves the pistol below full ammo, so the pistol
        // item has a use.
        ItemTests.Press("Mouse0");
        ItemTests.Press("I");

        // At full health the super medkit is not used and its icon stays. The pistol item is
        // consumed and the ammo text goes back to 10.
        EngineHost.Click(Icon(0).gameObject);
        EngineHost.Step();
        Assert.NotNull(Icon(0));
        EngineHost.Click(Icon(1).gameObject);
        EngineHost.Step();
        Assert.Null(Icon(1));
        Assert.Equal("10", ItemTests.Hud("AmmoText").GetComponent<TextMeshProUGUI>().text);

        // 30 damage makes the medkit useful. A drag that ends on the icon itself must not count as
        // a use, so the icon survives, and only the plain click after it uses the medkit and
        // brings health to 100.
        Object.FindObjectOfType<PlayerHandleHealth>().TakeDamage(30f, Vector3.zero, Vector3.zero, DamageType.Ragdoll);
        EngineHost.Drag(Icon(0).gameObject, Icon(0).gameObject, Vector2.zero);
        EngineHost.Step();
        Assert.NotNull(Icon(0));
        EngineHost.Click(Icon(0).gameObject);
        EngineHost.Step();
        Assert.Null(Icon(0));
        Assert.Equal("100", ItemTests.Hud("HealthText").GetComponent<TextMeshProUGUI>().text);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void ASameTypeDropOnACraftingSlotAddsOneAndItsIconDraggedBackReturnsIt()
    {
        StartGame();
        PlayerInventory inventory = ItemTests.Inventory();
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.Armature, 3));
        ItemTests.Press("I");
        Transform slot = ItemTests.Hud("UI_DragDrop/UI_CraftingSystem/CraftingSlot0");

        // The whole stack of 3 armatures moves onto the crafting slot, leaving the inventory list
        // empty.
        EngineHost.Drag(Icon(0).gameObject, slot.gameObject, Vector2.zero);
        EngineHost.Step();
        Assert.Empty(inventory.GetItemList());
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.Armature, 2));
        EngineHost.Step();
        // Dropping a same-type stack of 2 onto the crafting icon moves just one: 1 stays in slot 0
        // and the crafting count becomes 3 + 1 = 4.
        EngineHost.Drag(Icon(0).gameObject, slot.GetComponentInChildren<UI_Item>().gameObject, Vector2.zero);
        EngineHost.Step();
        Assert.Equal(1, Amount(0));
        Assert.Equal("4", CountText(slot.GetComponentInChildren<UI_Item>()));

        // Dragging the crafting icon back to slot 5 returns all 4 there and empties the crafting
        // slot.
        EngineHost.Drag(slot.GetComponentInChildren<UI_Item>().gameObject, Slots()[5].gameObject, Vector2.zero);
        EngineHost.Step();
        Assert.Equal(4, Amount(5));
        Assert.Null(slot.GetComponentInChildren<UI_Item>());
        Assert.Empty(EngineHost.Exceptions);
    }
}
