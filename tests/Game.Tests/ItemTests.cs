/*
 * Plays the started game through the input host and the HUD: looking at and using interactables,
 * walking into pickups, carrying and placing crates, shaking or shooting a heart tree, breaking a
 * stele, and pickups that are refused. The static helpers build objects with the parts a scene
 * would give them (colliders, bodies, pickable items) and find the inventory, the effects audio
 * source and HUD children. Other test classes reuse Inventory, Hud and Press. Objects are placed a
 * few units along +z from the origin, where the tests expect them ahead of the player.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>Interaction, pickups, crates, the heart tree and the stele, in the started game.</summary>
public class ItemTests : GameTest
{

    /// <summary>
    /// The inventory owned by the first InventoryManager that FindObjectOfType finds.
    /// </summary>
    internal static PlayerInventory Inventory()
    {
        return Object.FindObjectOfType<InventoryManager>().GetInventory();
    }

    /// <summary>
    /// The second AudioSource on the audio manager, the one whose one-shots the tests count and
    /// read.
    /// </summary>
    internal static AudioSource Effects()
    {
        return AudioManager.Instance.GetComponents<AudioSource>()[1];
    }

    /// <summary>
    /// The path is relative to the LevelUI transform. Transform.Find returns null when nothing
    /// matches.
    /// </summary>
    internal static Transform Hud(string path)
    {
        return Object.FindObjectOfType<LevelUI>().transform.Find(path);
    }

    /// <summary>
    /// Holds the key for one step, which is the frame in which the press is read.
    /// </summary>
    internal static void Press(string key)
    {
        EngineHost.Hold(key);
        EngineHost.Step();
    }

    /// <summary>One frame of mouse movement or wheel, then one more for what reads the new view.</summary>
    internal static void Look(float mouseY, float scroll = 0f)
    {
        // No keys are passed, so only the mouse Y and wheel values act in this frame.
        EngineHost.Hold(new string[0], 0f, mouseY, scroll);
        EngineHost.Step();
        EngineHost.Step();
    }

    /// <summary>A pickup as a scene holds it: a box collider and the ItemPickable with its item.</summary>
    internal static ItemPickable Pickable(GameItem.GameItemType type, Vector3 position, int amount = 1, bool trigger = false)
    {
        // The GameObject is named after the item type, which the tree helpers match by name.
        // Non-trigger pickups are used with E while looked at, and trigger ones are collected by
        // walking into them.
        var go = new GameObject(type.ToString());
        go.transform.position = position;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = new Vector3(0.5f, 0.5f, 0.5f);
        box.isTrigger = trigger;
        ItemPickable pickable = go.AddComponent<ItemPickable>();
        pickable.item = Item(type, amount);
        return pickable;
    }

    /// <summary>Starts the game scene with something more on the player, added as the scene holds it (before Awake).</summary>
    private static void StartWithOnPlayer<T>() where T : Component
    {
        // Adds the component inside the start callback, then runs 0.1 s so the level has started
        // before the test goes on.
        StartLevel(() => GameObject.FindWithTag("Player").AddComponent<T>());
        EngineHost.Run(0.1f);
    }

    [Fact]
    public void LookingAtAnInteractableShowsThePromptAndTheKeyUsesIt()
    {
        StartGame();
        GameObject prompt = Hud("InteractPrompt").gameObject;
        // The bottle sits at eye height 1.6, two units ahead, so a single step is enough for the
        // prompt to show.
        ItemPickable bottle = Pickable(GameItem.GameItemType.Bottle, new Vector3(0f, 1.6f, 2f));
        EngineHost.Set(bottle.gameObject.AddComponent<InteractSound>(), "interactSound", GameScene.Clip("clink"));
        EngineHost.Step();
        Assert.True(prompt.activeSelf);

        // The count is taken before the press, because E must add exactly two one-shots to the
        // effects source.
        int played = EngineHost.OneShotCount(Effects());
        Press("E");
        Assert.True(Inventory().HasItem(GameItem.GameItemType.Bottle, 1));
        Assert.Equal(played + 2, EngineHost.OneShotCount(Effects()));
        EngineHost.Step();
        // The bottle is destroyed one step after the press. Unity's overloaded == reports a
        // destroyed object as null, which Assert.Null would not see.
        Assert.True(bottle == null);
        Assert.False(prompt.activeSelf);

        // E with nothing in view plays the empty interact clip.
        Press("E");
        Assert.Equal("emptyInteractClip", EngineHost.LastOneShot(Effects()).name);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void WalkingIntoAPickupStoresItWithItsSoundAndHudIconAndAnAmmoCrateRefillsThePistol()
    {
        StartGame();
        // The status icons object is inactive while its field is set, so the component wakes with
        // the pickup icon already assigned.
        GameObject statusIcons = GameScene.Ui("StatusIcons", Object.FindObjectOfType<LevelUI>().transform);
        statusIcons.SetActive(false);
        GameObject pickedIcon = GameScene.Ui("PickedUpIcon", statusIcons.transform);
        EngineHost.Set(statusIcons.AddComponent<StatusIconsUI>(), "_pickedUpItemUI", pickedIcon);
        statusIcons.SetActive(true);
        TextMeshProUGUI ammo = Hud("AmmoText").GetComponent<TextMeshProUGUI>();
        // One shot brings the ammo to 9, so the later refill to 10 can be seen.
        Press("Mouse0");
        EngineHost.Run(0.5f);
        Assert.Equal("9", ammo.text);

        // Both are triggers on the walking line: the fruit, amount 2, at z 1.5 and the refill
        // crate at z 3.
        ItemPickable fruit = Pickable(GameItem.GameItemType.HeartFruit, new Vector3(0f, 1f, 1.5f), 2, true);
        ItemPickable crate = Pickable(GameItem.GameItemType.Cockroach, new Vector3(0f, 1f, 3f), 1, true);
        EngineHost.Set(crate, "refillAllWeaponAmmo", true);
        // Walks one frame at a time for at most 10 frames and stops as soon as the fruit is gone,
        // so the crate further on is not reached yet.
        for (int i = 0; i < 10 && fruit != null; i++)
        {
            Hold(1, "W");
        }
        Assert.True(fruit == null);
        Assert.True(pickedIcon.activeSelf);
        Assert.Equal("pickupClip", EngineHost.LastOneShot(Effects()).name);
        // The fruit is stored as a single stack of 2.
        Assert.Equal(2, Inventory().GetItemList().Single().amount);

        // 15 more frames reach the crate. Its refill flag brings the ammo back to 10, and its own
        // item type is not stored.
        Hold(15, "W");
        Assert.True(crate == null);
        Assert.Equal("10", ammo.text);
        Assert.False(Inventory().HasItem(GameItem.GameItemType.Cockroach, 1));
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>A crate as a scene holds it: box, body, mesh and renderer.</summary>
    internal static MovableCrate Crate(Vector3 position)
    {
        var go = new GameObject("Crate");
        go.transform.position = position;
        go.AddComponent<BoxCollider>();
        go.AddComponent<Rigidbody>();
        // Gives the renderer a mesh to draw, even though the mesh is empty.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        go.AddComponent<MeshRenderer>();
        return go.AddComponent<MovableCrate>();
    }

    [Fact]
    public void AnInteractedCrateIsCarriedWithAGhostAndPlacedTurnedWhereThePlayerLooks()
    {
        StartWithOnPlayer<CrateCarrier>();
        // A crate at z 2.5 with the default unit box, so its centre is at 0.5 and its bottom rests
        // on the ground.
        MovableCrate crate = Crate(new Vector3(0f, 0.5f, 2.5f));
        EngineHost.Run(0.5f);
        // Looking down by 2.5 puts the crate in view, which the prompt check confirms.
        Look(-2.5f);
        Assert.True(Hud("InteractPrompt").gameObject.activeSelf);
        // Records each held-state change. The handler is removed again before the check, so it
        // does not outlive the test on the static event.
        var held = new System.Collections.Generic.List<bool>();
        System.Action<bool> onHeld = held.Add;
        HudStatusEvents.OnHeldItemChanged += onHeld;

        // Taking the crate hides its renderer at once. A step later a ghost shows where it would
        // go, between 4.2 and 4.6 in z, and the prompt is hidden while carrying.
        Press("E");
        Assert.False(crate.GetComponent<Renderer>().enabled);
        EngineHost.Step();
        GameObject ghost = GameObject.Find("CrateGhost");
        Assert.NotNull(ghost);
        Assert.InRange(ghost.transform.position.z, 4.2f, 4.6f);
        Assert.False(Hud("InteractPrompt").gameObject.activeSelf);

        // Two units of wheel must turn the placement to 30 degrees about y. E then shows the crate
        // at the ghost's distance on the ground and hides the ghost.
        Look(0f, 2f);
        Press("E");
        Assert.True(crate.GetComponent<Renderer>().enabled);
        Assert.False(ghost.activeSelf);
        Assert.InRange(crate.transform.position.z, 4.2f, 4.6f);
        Assert.Equal(0.5f, crate.transform.position.y, 2);
        Assert.Equal(30f, crate.transform.eulerAngles.y, 1);
        HudStatusEvents.OnHeldItemChanged -= onHeld;
        // Exactly one true, on taking, then one false, on placing.
        Assert.Equal(new[] { true, false }, held);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>A heart tree with its trigger zone and fruits (a body with a pickable child) hanging on it, built before it wakes.</summary>
    internal static HeartTree Tree(Vector3 position, float fruitHeight)
    {
        var go = new GameObject("HeartTree");
        // Built inactive so the zone and fruits exist before HeartTree wakes on activation.
        go.SetActive(false);
        go.transform.position = position;
        GameObject zone = new GameObject("TriggerZone");
        zone.transform.SetParent(go.transform, false);
        // The zone is a 6 by 4 by 6 box around the tree.
        zone.AddComponent<BoxCollider>().size = new Vector3(6f, 4f, 6f);
        for (int i = 0; i < 3; i++)
        {
            var fruit = new GameObject("Fruit" + i);
            fruit.transform.SetParent(go.transform, false);
            // i - 1 puts the fruits at local x -1, 0 and 1, so Fruit1 hangs in the middle.
            fruit.transform.localPosition = new Vector3(i - 1f, fruitHeight, 0f);
            fruit.AddComponent<Rigidbody>().isKinematic = true;
            var pickable = new GameObject("Pickable");
            pickable.transform.SetParent(fruit.transform, false);
            pickable.AddComponent<SphereCollider>().radius = 0.2f;
            pickable.AddComponent<ItemPickable>().item = Item(GameItem.GameItemType.HeartFruit);
        }
        HeartTree tree = go.AddComponent<HeartTree>();
        go.SetActive(true);
        return tree;
    }

    private static Rigidbody[] FallenFruits()
    {
        // A fallen fruit has been detached from the tree, so it is a root-level body whose name
        // starts with "Fruit". Fruits still hanging have the tree as their parent.
        return Object.FindObjectsOfType<Rigidbody>().Where(b => b.name.StartsWith("Fruit") && b.transform.parent == null).ToArray();
    }

    [Fact]
    public void TheInteractKeyInTheHeartTreeZoneDropsAFruitPickable()
    {
        StartGame();
        // With the tree at z 4.5, ten frames of walking bring the player into its zone. E then
        // drops fruit, which after 1.5 s lies near the ground, between 0 and 0.3 in y, and keeps
        // its pickable child.
        Tree(new Vector3(0f, 0f, 4.5f), 3.5f);
        Hold(10, "W");
        Press("E");
        EngineHost.Run(1.5f);
        Rigidbody[] fallen = FallenFruits();
        Assert.NotEmpty(fallen);
        Assert.All(fallen, f => Assert.InRange(f.position.y, 0f, 0.3f));
        Assert.All(fallen, f => Assert.NotNull(f.GetComponentInChildren<ItemPickable>()));
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void OutsideItsZoneTheTreeKeepsItsFruitsButAShotKnocksOneDown()
    {
        StartGame();
        // At z 6, five frames of walking leave the player outside the zone while the prompt still
        // shows, so E drops nothing. The tree's x of 0.3 puts Fruit1 at world x 0.3, the nearest
        // to the centre, and that is the one the shot must knock down.
        Tree(new Vector3(0.3f, 0f, 6f), 1.4f);
        Hold(5, "W");
        Assert.True(Hud("InteractPrompt").gameObject.activeSelf);
        Press("E");
        EngineHost.Run(0.5f);
        Assert.Empty(FallenFruits());

        Press("Mouse0");
        EngineHost.Run(1f);
        Assert.Equal("Fruit1", FallenFruits().Single().name);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void TheSteleBreaksApartOnceItsWatchedPickablesAreTaken()
    {
        StartGame();
        // Two pickups line up along the view, the near one at z 1.5 and the far one at z 2.5. Each
        // press of E takes the nearer one that is left.
        ItemPickable near = Pickable(GameItem.GameItemType.Armature, new Vector3(0f, 1.6f, 1.5f));
        ItemPickable far = Pickable(GameItem.GameItemType.Bottle, new Vector3(0f, 1.6f, 2.5f));
        var stele = new GameObject("Stele");
        // The stele stays inactive until its fields are set by name, so BreakStella wakes with its
        // pieces, the watched objects and a count of 2.
        stele.SetActive(false);
        stele.transform.position = new Vector3(5f, 1f, 2f);
        var piece = new GameObject("Piece");
        piece.transform.SetParent(stele.transform, false);
        piece.transform.localPosition = new Vector3(0.5f, 0.5f, 0f);
        piece.AddComponent<BoxCollider>();
        Rigidbody body = piece.AddComponent<Rigidbody>();
        body.isKinematic = true;
        BreakStella breaking = stele.AddComponent<BreakStella>();
        breaking._clipSource = stele.AddComponent<AudioSource>();
        breaking._destroyClip = GameScene.Clip("crumble");
        EngineHost.Set(breaking, "breakPieces", new System.Collections.Generic.List<Rigidbody> { body });
        EngineHost.Set(breaking, "holdingObjects", new System.Collections.Generic.List<GameObject> { near.gameObject, far.gameObject });
        EngineHost.Set(breaking, "neededItemCount", 2);
        stele.SetActive(true);

        Press("E");
        EngineHost.Step();
        // After one of the two items is taken, the piece stays kinematic.
        Assert.True(body.isKinematic);
        Press("E");
        EngineHost.Step();
        // The second pickup reaches the count: the piece is released, the crumble clip plays on
        // the stele's source, and the component disables itself.
        Assert.False(body.isKinematic);
        Assert.Equal("crumble", EngineHost.LastOneShot(breaking._clipSource).name);
        Assert.False(breaking.enabled);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void PickupsThatWouldDoNothingStayInTheWorld()
    {
        StartGame();
        PlayerInventory inventory = Inventory();
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.MedKit_poison));
        // The bottle check below depends on this poison medkit and these 13 super medkits filling
        // every slot.
        for (int i = 0; i < 13; i++)
        {
            inventory.AddItemMergeAmount(Item(GameItem.GameItemType.Medkit_super));
        }
        GameObject prompt = Hud("InteractPrompt").gameObject;
        ItemPickable medkits = Pickable(GameItem.GameItemType.MedKit_poison, new Vector3(0f, 1.6f, 2f), 2);
        EngineHost.Step();
        Assert.True(prompt.activeSelf);
        // Even with no free slot, poison medkits merge into the existing stack (1 + 2 = 3) and the
        // pickup is destroyed.
        Press("E");
        EngineHost.Step();
        Assert.True(medkits == null);
        Assert.True(inventory.HasItem(GameItem.GameItemType.MedKit_poison, 3));

        ItemPickable bottle = Pickable(GameItem.GameItemType.Bottle, new Vector3(0f, 1.6f, 2f));
        EngineHost.Step();
        // A new type with no free slot gets no prompt. E plays the empty clip and the bottle stays
        // in the world.
        Assert.False(prompt.activeSelf);
        Press("E");
        EngineHost.Step();
        Assert.False(bottle == null);
        Assert.Equal("emptyInteractClip", EngineHost.LastOneShot(Effects()).name);

        // A refill crate at the player's own position is not collected while ammo is full. After
        // one shot it is collected on the next step and the ammo text is back at 10.
        ItemPickable crate = Pickable(GameItem.GameItemType.Cockroach, new Vector3(0f, 1f, 0f), 1, true);
        EngineHost.Set(crate, "refillAllWeaponAmmo", true);
        EngineHost.Run(0.2f);
        Assert.False(crate == null);
        Press("Mouse0");
        EngineHost.Step();
        Assert.True(crate == null);
        Assert.Equal("10", Hud("AmmoText").GetComponent<TextMeshProUGUI>().text);
    }

    [Fact]
    public void QPutsTheCarriedCrateBackWhereABlockedSpotRefusedIt()
    {
        StartWithOnPlayer<CrateCarrier>();
        MovableCrate crate = Crate(new Vector3(0f, 0.5f, 2.5f));
        EngineHost.Run(0.5f);
        Look(-2.5f);
        Press("E");
        // The wall is placed on the ghost's spot after the crate is taken, so the ghost still
        // shows but placing there is refused.
        var wall = new GameObject("Wall");
        wall.transform.position = new Vector3(0f, 1.2f, 4.5f);
        wall.AddComponent<BoxCollider>().size = new Vector3(2f, 1.8f, 1f);
        EngineHost.Step();
        Assert.True(GameObject.Find("CrateGhost").activeSelf);

        Press("E");
        Assert.False(crate.GetComponent<Renderer>().enabled);
        // Q puts the crate back at exactly its starting position with its renderer and collider
        // enabled, and leaves no active CrateGhost.
        Press("Q");
        Assert.True(crate.GetComponent<Renderer>().enabled);
        Assert.True(crate.GetComponent<Collider>().enabled);
        Assert.Equal(new Vector3(0f, 0.5f, 2.5f), crate.transform.position);
        Assert.Null(GameObject.Find("CrateGhost"));
    }
}
