/*
 * Builds the playable scene in code, in place of a saved scene file. Register ties the scene name
 * to Build, and Build makes the managers, the HUD canvas, the floor and the player in that order.
 * Player must come after Hud because it finds HUD objects by name under the canvas it is given.
 * Private serialized fields are filled through EngineHost.Set by name, so each string must match
 * the field's name in its component. Sounds are silent buffers of the right length, and sprites
 * are 1x1 textures.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// What the game scene holds, built as the editor would have saved it: the managers, the HUD, the
/// inventory panels, the player rig with its camera and pistol, and a floor. Fields the inspector
/// sets are set with EngineHost.Set. Missing art (sprites, sounds) is blank placeholders.
/// </summary>
public static class GameScene
{
    public const string SceneName = "GrayBox";

    public static void Register()
    {
        EngineHost.RegisterScene(SceneName, Build);
        // Both of these names get a builder that creates nothing.
        EngineHost.RegisterScene("gameMenu", () => { });
        EngineHost.RegisterScene("gameEndScene", () => { });
    }

    public static void Build()
    {
        Managers();
        Canvas hud = Hud();
        // Floor does not depend on the HUD, but Player needs the canvas returned above.
        Floor();
        Player(hud);
    }

    public static AudioClip Clip(string name, float seconds = 1f)
    {
        // The sample count is seconds times 44100, mono; the cast truncates. For example, 30 s of
        // ambient gives 1,323,000 samples and 0.2 s gives 8820.
        return AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);
    }

    public static Sprite BlankSprite()
    {
        // A 1x1 texture with its pivot at the centre.
        return Sprite.Create(new Texture2D(1, 1), new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f));
    }

    public static GameObject Managers()
    {
        var go = new GameObject("Managers");
        AudioManager audio = go.AddComponent<AudioManager>();
        EngineHost.Set(audio, "_ambientSource", go.AddComponent<AudioSource>());
        EngineHost.Set(audio, "_effectsSource", go.AddComponent<AudioSource>());
        EngineHost.Set(audio, "_musicSource", go.AddComponent<AudioSource>());
        // Each clip is named after its field without the leading underscore, so "_pickupClip"
        // becomes "pickupClip".
        foreach (string clip in new[] { "_playerHitClip", "_fallDamageClip", "_emptyInteractClip", "_pickupClip", "_winClip" })
        {
            EngineHost.Set(audio, clip, Clip(clip.TrimStart('_')));
        }

        LevelManager level = go.AddComponent<LevelManager>();
        EngineHost.Set(level, "_audioManager", audio);
        EngineHost.Set(level, "_defaultAmbient", Clip("ambient", 30f));
        // An empty array, so the level starts with no spawners.
        EngineHost.Set(level, "_spawnControllers", new SpriteEnemySpawner[0]);
        go.AddComponent<CursorManager>();
        go.AddComponent<DialogueManager>();
        go.AddComponent<QuestManager>();

        UIItemAssets assets = go.AddComponent<UIItemAssets>();
        // Type.GetFields() with no flags returns only public fields. Each public Sprite field gets
        // its own blank sprite, and other field types are left unset.
        foreach (var field in typeof(UIItemAssets).GetFields())
        {
            if (field.FieldType == typeof(Sprite))
            {
                field.SetValue(assets, BlankSprite());
            }
        }
        return go;
    }

    public static GameObject Floor()
    {
        var floor = new GameObject("Floor");
        floor.layer = LayerMask.NameToLayer("Environment");
        // The box is 1 unit tall and centred at -0.5, so its top surface is at y = 0. It covers
        // 200 by 200 around the origin.
        floor.transform.position = new Vector3(0f, -0.5f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        return floor;
    }

    public static GameObject Ui(string name, Transform parent, params Type[] components)
    {
        // Creating the object with a RectTransform lets UI layout apply. SetParent with
        // worldPositionStays false keeps local values, and a null parent leaves the object at the
        // root.
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        foreach (Type t in components)
        {
            go.AddComponent(t);
        }
        return go;
    }

    public static TextMeshProUGUI Text(string name, Transform parent)
    {
        return Ui(name, parent).AddComponent<TextMeshProUGUI>();
    }

    /// <summary>The HUD canvas "CanvasUI": health, ammo, weapon sliders, prompt and the level panels.</summary>
    public static Canvas Hud()
    {
        GameObject canvasObject = Ui("CanvasUI", null, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        Transform canvas = canvasObject.transform;
        Text("HealthText", canvas);
        // The ammo readout starts hidden.
        Text("AmmoText", canvas).gameObject.SetActive(false);

        Transform sliders = Ui("WeaponSliders", canvas).transform;
        // Seven sliders, each holding a hidden "Timer" image.
        for (int i = 0; i < 7; i++)
        {
            GameObject slider = Ui("WeaponSlider" + i, sliders, typeof(Slider));
            Ui("Timer", slider.transform, typeof(Image)).SetActive(false);
        }

        Text("InteractPrompt", canvas).gameObject.SetActive(false);

        LevelUI levelUI = canvasObject.AddComponent<LevelUI>();
        // Each panel object is named after its field without the underscore. It starts inactive
        // and is handed to the LevelUI field of that name.
        foreach (string panel in new[] { "_pauseMenu", "_setupPanel", "_infoPanel", "_choosePanel", "_gameOverPanel", "_missionCompleteUI", "_successExitPanel", "_failedExitPanel" })
        {
            GameObject panelObject = Ui(panel.TrimStart('_'), canvas, typeof(Image));
            panelObject.SetActive(false);
            EngineHost.Set(levelUI, panel, panelObject);
        }

        Inventory(canvas);
        // Returns the Canvas that was added when canvasObject was created.
        return canvasObject.GetComponent<Canvas>();
    }

    /// <summary>An inventory icon as the UI_Item prefab holds it.</summary>
    public static Transform ItemIconPrefab()
    {
        // The builder receives the prefab's root object and adds the icon's parts to it.
        return EngineHost.Prefab("pfUI_Item", go =>
        {
            go.AddComponent<RectTransform>();
            go.AddComponent<CanvasGroup>();
            go.AddComponent<UI_Item>();
            Ui("ItemImage", go.transform, typeof(Image));
            Text("CountItem", go.transform);
            Text("TextItem", go.transform);
        }).transform;
    }

    private static void Inventory(Transform canvas)
    {
        // This single icon prefab is given to both the inventory and the crafting panel.
        Transform icon = ItemIconPrefab();

        GameObject dragDrop = Ui("UI_DragDrop", canvas);
        GameObject inventoryPanel = Ui("UI_Inventory", dragDrop.transform, typeof(Image));
        Transform container = Ui("UI_ItemContainer", inventoryPanel.transform).transform;
        // A hidden slot with an Image and a UI_ItemSlot inside the item container.
        Ui("UI_itemSlot", container, typeof(Image), typeof(UI_ItemSlot)).SetActive(false);
        InventoryUI inventoryUI = inventoryPanel.AddComponent<InventoryUI>();
        EngineHost.Set(inventoryUI, "_dragDropUI", dragDrop);
        EngineHost.Set(inventoryUI, "pfUI_Item", icon);

        GameObject crafting = Ui("UI_CraftingSystem", dragDrop.transform, typeof(Image));
        // The panel gets one slot per CraftingSystem.GRID_SIZE. UI_CraftingSystem.Awake gives each
        // slot its array index as its x.
        var slots = new UI_CraftingItemSlot[CraftingSystem.GRID_SIZE];
        for (int i = 0; i < slots.Length; i++)
        {
            slots[i] = Ui("CraftingSlot" + i, crafting.transform, typeof(Image)).AddComponent<UI_CraftingItemSlot>();
        }
        UI_CraftingSystem craftingUI = crafting.AddComponent<UI_CraftingSystem>();
        EngineHost.Set(craftingUI, "pfUI_Item", icon);
        EngineHost.Set(craftingUI, "_slots", slots);
        // Recipe output icons are drawn under this slot.
        EngineHost.Set(craftingUI, "_outputSlot", Ui("OutputSlot", crafting.transform, typeof(Image)).transform);

        // The drag icon sits directly under the canvas, beside UI_DragDrop rather than inside it.
        GameObject drag = Ui("UI_ItemDrag", canvas, typeof(CanvasGroup), typeof(UI_ItemDrag));
        Ui("ItemImage", drag.transform, typeof(Image));
        Text("Text", drag.transform);
    }

    /// <summary>The player rig: body, camera, pistol and the player's own components.</summary>
    public static GameObject Player(Canvas hud, Vector3 position = default)
    {
        Transform canvas = hud.transform;
        var player = new GameObject("Player");
        player.tag = "Player";
        player.layer = LayerMask.NameToLayer("Player");
        // The capsule is 2 tall and centred on the object, so lifting it by one puts its bottom at
        // position.y. With the default position that is the floor's top. FPSInputs' ground ray, 2
        // * 0.5 + 0.2 = 1.2 long, then reaches the floor.
        player.transform.position = position + Vector3.up;
        Rigidbody body = player.AddComponent<Rigidbody>();
        // Physics must not tip or spin the body. Yaw is set through the orientation by
        // PlayerCamera.
        body.constraints = RigidbodyConstraints.FreezeRotation;
        CapsuleCollider capsule = player.AddComponent<CapsuleCollider>();
        capsule.height = 2f;
        capsule.radius = 0.5f;

        // PlayerCamera turns this child and FPSInputs moves along its forward and right. The
        // camera is also a child of the player, so PlayerCamera leaves the player's own rotation
        // alone.
        Transform orientation = new GameObject("Orientation").transform;
        orientation.SetParent(player.transform, false);
        FPSInputs inputs = player.AddComponent<FPSInputs>();
        EngineHost.Set(inputs, "orientation", orientation);

        var cameraObject = new GameObject("Main Camera");
        cameraObject.tag = "MainCamera";
        cameraObject.transform.SetParent(player.transform, false);
        // The camera sits 0.6 above the body centre, 1.6 above the feet.
        cameraObject.transform.localPosition = new Vector3(0f, 0.6f, 0f);
        Camera camera = cameraObject.AddComponent<Camera>();
        cameraObject.AddComponent<AudioListener>();
        PlayerCamera playerCamera = cameraObject.AddComponent<PlayerCamera>();
        playerCamera.orientation = orientation;

        PlayerHandleHealth health = player.AddComponent<PlayerHandleHealth>();
        // Transform.Find returns null when no such child exists, and .gameObject would then throw.
        // This needs Hud to have built HealthText.
        EngineHost.Set(health, "healthUI", canvas.Find("HealthText").gameObject);
        EngineHost.Set(health, "playerMaxHealth", 100f);
        EngineHost.Set(health, "_poisonCap", 50f);
        player.AddComponent<PlayerAcidState>();

        InventoryManager inventory = player.AddComponent<InventoryManager>();
        Transform dragDrop = canvas.Find("UI_DragDrop");
        // Passing true lets GetComponentInChildren find components on inactive objects as well.
        EngineHost.Set(inventory, "_inventoryUI", dragDrop.GetComponentInChildren<InventoryUI>(true));
        EngineHost.Set(inventory, "_uiCraftingSystem", dragDrop.GetComponentInChildren<UI_CraftingSystem>(true));
        EngineHost.Set(inventory, "_fpsInputs", inputs);
        EngineHost.Set(inventory, "_uiDragDrop", dragDrop.gameObject);
        EngineHost.Set(inventory, "_uiInventory", dragDrop.Find("UI_Inventory").gameObject);

        PlayerInteraction interaction = player.AddComponent<PlayerInteraction>();
        EngineHost.Set(interaction, "distanceToInteract", 3f);
        EngineHost.Set(interaction, "keyToInteract", KeyCode.E);
        EngineHost.Set(interaction, "interactUI", canvas.Find("InteractPrompt").gameObject);
        EngineHost.Set(interaction, "lookCamera", camera);

        WeaponArmory armory = player.AddComponent<WeaponArmory>();
        // The pistol is parented to the camera, so it follows pitch as well as yaw.
        EngineHost.Set(armory, "_weapons", new List<BaseWeapon> { Pistol(cameraObject.transform, playerCamera, canvas.Find("AmmoText").GetComponent<TextMeshProUGUI>()) });
        return player;
    }

    public static Pistol Pistol(Transform holder, PlayerCamera playerCamera, TextMeshProUGUI ammoText)
    {
        var weapon = new GameObject("Pistol");
        weapon.transform.SetParent(holder, false);
        // Offset right, down and forward of the camera.
        weapon.transform.localPosition = new Vector3(0.3f, -0.2f, 0.5f);
        Transform muzzle = new GameObject("Muzzle").transform;
        muzzle.SetParent(weapon.transform, false);
        // The muzzle is 0.3 ahead of the pistol and is used as the bullet spawn point.
        muzzle.localPosition = new Vector3(0f, 0f, 0.3f);

        Pistol pistol = weapon.AddComponent<Pistol>();
        pistol.weaponID = "pistol";
        pistol.weaponType = GameItem.GameItemType.WeaponPistol;
        pistol.isUnlocked = true;
        EngineHost.Set(pistol, "audioSource", weapon.AddComponent<AudioSource>());
        EngineHost.Set(pistol, "shootSound", Clip("shoot", 0.2f));
        EngineHost.Set(pistol, "emptySound", Clip("empty", 0.2f));
        EngineHost.Set(pistol, "playerCamera", playerCamera);
        EngineHost.Set(pistol, "_ammoUI", ammoText);
        // Each call to Pistol builds a new bullet prefab.
        EngineHost.Set(pistol, "bulletPrefab", BulletPrefab());
        EngineHost.Set(pistol, "spawnPoint", muzzle);
        return pistol;
    }

    public static GameObject BulletPrefab()
    {
        return EngineHost.Prefab("Bullet", go =>
        {
            Rigidbody body = go.AddComponent<Rigidbody>();
            // With no gravity, a bullet flies straight along its launch velocity.
            body.useGravity = false;
            body.mass = 0.5f;
            // Continuous dynamic detection keeps a fast sphere of radius 0.05 from passing through
            // colliders between physics steps.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            go.AddComponent<SphereCollider>().radius = 0.05f;
            Bullet bullet = go.AddComponent<Bullet>();
            bullet._bulletDamage = 10f;
            bullet._bulletImpactForce = 2f;
        });
    }
}
