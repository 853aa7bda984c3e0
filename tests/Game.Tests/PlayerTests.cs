/*
 * Tests the player controller in the started game scene through simulated frames. Hold and Look
 * feed keys or mouse deltas to EngineHost and step the engine, and the tests then read transforms,
 * HUD text, audio sources and component flags. Ladders, hazard surfaces, walls, doors, lifts and
 * zones are built from trigger or solid boxes by Box, and wired to their components' private
 * fields with the Add helper's name and value pairs. The log handler is removed in a finally
 * block. Several tests end by checking that no exception was recorded.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;

/// <summary>The player in the started game scene: moving, looking, climbing, damage, healing and the places that move them.</summary>
public class PlayerTests : GameTest
{
    /// <summary>
    /// Looked up again on every use, like the other scene lookups here, so it never holds a
    /// destroyed player.
    /// </summary>
    private static FPSInputs Player => Object.FindObjectOfType<FPSInputs>();

    private static string HealthText => GameObject.Find("HealthText").GetComponent<TextMeshProUGUI>().text;

    /// <summary>The scene's AudioManager sources in the order GameScene adds them: ambient, effects, music.</summary>
    private static AudioSource Source(int index)
    {
        return AudioManager.Instance.GetComponents<AudioSource>()[index];
    }

    /// <summary>
    /// Parents first with worldPositionStays false and then sets the world position, so center is
    /// always in world space even under a moved parent. For example, the lift's Riders box sits at
    /// (20, 1.2, 20) whatever the platform's position.
    /// </summary>
    private static GameObject Box(string name, Vector3 center, Vector3 size, bool trigger, Transform parent = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.position = center;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return go;
    }

    /// <summary>
    /// Holds no keys, only the mouse deltas, for exactly one step.
    /// </summary>
    private static void Look(float mouseX, float mouseY)
    {
        EngineHost.Hold(new string[0], mouseX, mouseY);
        EngineHost.Step();
    }

    [Fact]
    public void AxesMoveMouseLooksSpaceJumpsLocksStopThemAndEscapePausesAndResumes()
    {
        StartGame(0.5f);
        Transform player = Player.transform;
        Transform camera = Camera.main.transform;
        Transform orientation = camera.GetComponent<PlayerCamera>().orientation;

        // 400 degrees per unit of mouse a second, 0.02 s a frame: 11.25 turns right by 90, 2.5 up by 20.
        Look(11.25f, 2.5f);
        // Yaw turns both the orientation and the camera, and pitch turns only the camera. Pitching
        // up 20 degrees reads as 340 because eulerAngles wraps into 0 to 360.
        Assert.Equal(90f, orientation.eulerAngles.y, 1);
        Assert.Equal(90f, camera.eulerAngles.y, 1);
        Assert.Equal(340f, camera.eulerAngles.x, 1);
        Assert.Equal(0f, orientation.eulerAngles.x, 1);

        Vector3 start = player.position;
        // Facing +x after the turn, 11 frames of W move about 1 m along x and none along z, so
        // walking follows the orientation's yaw.
        Hold(11, "W");
        Assert.InRange(player.position.x - start.x, 0.95f, 1.05f);
        Assert.InRange(player.position.z - start.z, -0.01f, 0.01f);

        // One Space frame lifts the player to 1.5 to 2.5 m within 10 frames. After 60 more frames
        // it is back at the standing height of about 1.
        Hold(1, "Space");
        Hold(10);
        Assert.InRange(player.position.y, 1.5f, 2.5f);
        Hold(60);
        Assert.InRange(player.position.y, 0.95f, 1.05f);

        // The inventory locks input and look, closing it unlocks them.
        Hold(1, "I");
        start = player.position;
        // W and a full 90-degree mouse turn together, while the inventory is open: neither the
        // position nor the yaw changes.
        EngineHost.Hold(new[] { "W" }, 11.25f, 0f);
        EngineHost.Step();
        Hold(10, "W");
        Assert.Equal(start, player.position);
        Assert.Equal(90f, orientation.eulerAngles.y, 1);
        Hold(1, "I");
        // Facing +x, D strafes toward -z, so z drops by about 1 m after the inventory is closed.
        Hold(11, "D");
        Assert.InRange(start.z - player.position.z, 0.95f, 1.05f);

        Hold(1, "Escape");
        Assert.True(LevelManager.Instance.IsPaused);
        // The empty frame releases Escape, so the next Escape is a new press rather than a held
        // key.
        Hold(1);
        Hold(1, "Escape");
        Assert.False(LevelManager.Instance.IsPaused);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void TheCursorStaysUnlockedWhileAnyRequestHoldsItAndForceLockDropsThemAll()
    {
        // A new CursorManager locks and hides the cursor.
        CursorManager cursor = Spawn<CursorManager>();
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(Cursor.visible);

        // Two unlock requests and one lock leave one unlock request, so the cursor stays free and
        // visible.
        cursor.RequestUnlockCursor();
        cursor.RequestUnlockCursor();
        cursor.RequestLockCursor();
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.True(Cursor.visible);

        // ForceLock drops every unlock request at once, however many there are.
        cursor.ForceLock();
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.False(cursor.IsCursorUnlocked);

        // A lock with nothing to release is not kept for a later unlock.
        cursor.RequestLockCursor();
        cursor.RequestUnlockCursor();
        Assert.True(cursor.IsCursorUnlocked);
    }

    [Fact]
    public void ALadderClimbsAtTheStairSpeedWithStepSoundsAndItsTopLetsThePlayerStepOff()
    {
        StartGame(0.5f);
        FPSInputs inputs = Player;
        AudioClip up = GameScene.Clip("up");
        // The ladder trigger spans y 0 to 5. The LadderTop trigger at its top spans y 4 to 5.
        Add<Ladder>(Box("Ladder", new Vector3(0f, 2.5f, 0f), new Vector3(2f, 5f, 2f), true));
        GameObject top = Box("LadderTop", new Vector3(0f, 4.5f, 0f), new Vector3(2f, 1f, 2f), true);
        top.AddComponent<LadderTopPoint>();
        // A solid stair box with up and down clips and the ladder top. Its clips replace the clip
        // on source 0, the ambient source.
        Add<StairAmbientTrigger>(Box("Stairs", new Vector3(0f, 2.5f, 0f), new Vector3(3f, 5f, 3f), false),
            "upClip", up, "downClip", GameScene.Clip("down"), "ladderTop", top.transform);

        // After 26 frames of W the player is climbing: y is 1.7 to 1.8, z stays near 0, and the up
        // clip plays on the ambient source.
        Hold(26, "W");
        Vector3 p = inputs.transform.position;
        Assert.True(inputs.playerOnLadder);
        Assert.InRange(p.y, 1.7f, 1.8f);
        Assert.InRange(p.z, -0.01f, 0.01f);
        Assert.Same(up, Source(0).clip);
        Assert.True(Source(0).isPlaying);

        // Without input the player stays at the same height on the ladder, and the step sound
        // stops.
        Hold(2);
        float y = inputs.transform.position.y;
        Hold(10);
        Assert.Equal(y, inputs.transform.position.y, 3);
        Assert.False(Source(0).isPlaying);

        // The climb speed starts at 1.5 on the first W frame and is 3 after 50 more.
        EngineHost.Hold("W");
        EngineHost.Step();
        Assert.Equal(1.5f, inputs.LadderVerticalSpeed);
        Hold(50, "W");
        Assert.Equal(3f, inputs.LadderVerticalSpeed);
        // Past z 0.5 the player has stepped off forward at the top. 1 s later the ambient source
        // is back on the level's main ambient.
        Assert.True(inputs.transform.position.z > 0.5f);
        EngineHost.Run(1f);
        Assert.Same(LevelManager.Instance.GetMainAmbient(), Source(0).clip);
        Assert.True(Source(0).isPlaying);

        // After stepping off, the player is no longer on the ladder and ends at the standing
        // height of about 1.
        Hold(10, "W");
        Hold(100);
        Assert.False(inputs.playerOnLadder);
        Assert.InRange(inputs.transform.position.y, 0.95f, 1.05f);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void DamageShowsOnTheHudAndCameraAndDeathHidesWeaponsLocksInputAndDropsTheCamera()
    {
        StartGame(0.1f);
        Transform canvas = GameObject.Find("CanvasUI").transform;
        var corners = new Dictionary<string, Image>();
        foreach (string corner in new[] { "L_T_Corner", "R_T_Corner", "L_B_Corner", "R_B_Corner" })
        {
            corners[corner] = GameScene.Ui(corner, canvas, typeof(Image)).GetComponent<Image>();
        }
        // AngleHitsUI needs the four corner images under CanvasUI. PlayerDeathCamera is added to
        // the main camera before any damage.
        canvas.gameObject.AddComponent<AngleHitsUI>();
        Camera.main.gameObject.AddComponent<PlayerDeathCamera>();
        Transform camera = Camera.main.transform;
        PlayerHandleHealth health = Player.GetComponent<PlayerHandleHealth>();

        // Pushed toward -x: the hit came from the player's right.
        health.TakeDamage(30f, new Vector3(-5f, 0f, 0f), Vector3.zero, DamageType.Ragdoll);
        // 100 - 30 shows as 70. The hit clip plays once on source 1, the effects source, and the
        // camera is shaken off its rest position (0, 0.6, 0).
        EngineHost.Step();
        Assert.Equal("70", HealthText);
        Assert.Equal("playerHitClip", EngineHost.LastOneShot(Source(1)).name);
        // Only the right-hand corners light up, which matches the push direction.
        Assert.NotEqual(new Vector3(0f, 0.6f, 0f), camera.localPosition);
        Assert.True(corners["R_T_Corner"].enabled && corners["R_B_Corner"].enabled);
        Assert.False(corners["L_T_Corner"].enabled || corners["L_B_Corner"].enabled);
        // After 50 frames the shake and the corner have both worn off.
        Hold(50);
        Assert.Equal(new Vector3(0f, 0.6f, 0f), camera.localPosition);
        Assert.False(corners["R_T_Corner"].enabled);

        // The remaining 70 health kills the player: the HUD shows 0, input and look are locked,
        // and the PlayerCamera stops.
        health.TakeDamage(70f, Vector3.zero, Vector3.zero, DamageType.Ragdoll);
        Assert.Equal("0", HealthText);
        // GameObject.Find skips inactive objects, so this passes whether the pistol was destroyed
        // or deactivated.
        Assert.Null(GameObject.Find("Pistol"));
        Assert.True(Player.IsInputLocked && Player.IsLookLocked);
        Assert.False(camera.GetComponent<PlayerCamera>().enabled);
        // After 3 s the camera is unparented and lies at 0.5 m.
        EngineHost.Run(3f);
        Assert.Null(camera.parent);
        Assert.Equal(0.5f, camera.position.y, 2);

        // Damage after death keeps the HUD at 0, not a negative value.
        health.TakeDamage(10f, Vector3.zero, Vector3.zero, DamageType.Ragdoll);
        Assert.Equal("0", HealthText);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void ALandingFasterThanTheThresholdHurtsByTheSpeedOverIt()
    {
        StartGame(0.1f);
        FPSInputs inputs = Player;
        FallingDamage falling = Add<FallingDamage>(inputs.gameObject);
        // FallingDamage logs "Удар! Скорость: 14.0. Урон: 20.0".
        var landings = new List<float[]>();
        System.Action<LogType, string> onLog = (type, line) =>
        {
            // Takes the two numbers out of each landing log line, speed first and damage second.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(line, @"^Удар! Скорость: ([\d.,]+)\. Урон: ([\d.,]+)$");
            if (m.Success)
            {
                landings.Add(new[] { float.Parse(m.Groups[1].Value), float.Parse(m.Groups[2].Value) });
            }
        };
        EngineHost.Logged += onLog;
        try
        {
            // From 3 m the landing is at about 7.7 m/s, from 10 m at about 14.
            inputs.GetComponent<Rigidbody>().position = new Vector3(0f, 4f, 0f);
            EngineHost.Run(2f);
            Assert.Empty(landings);
            Assert.Equal("100", HealthText);

            // A 10 m drop lands at about 14 m/s and logs exactly one landing.
            inputs.GetComponent<Rigidbody>().position = new Vector3(0f, 11f, 0f);
            EngineHost.Run(2f);
            float speed = Assert.Single(landings)[0], damage = landings[0][1];
            Assert.InRange(speed, 13.5f, 14.5f);
            // Damage is (speed - 10) × 5, within 1. At 14 m/s that is 20, and the HUD rounds 100 -
            // 20 to "80".
            Assert.InRange(damage, (speed - 10f) * 5f - 1f, (speed - 10f) * 5f + 1f);
            Assert.Equal((100f - damage).ToString("F0"), HealthText);

            // With the Environment layer in the exceptions, the same 10 m drop adds no log entry.
            EngineHost.Set(falling, "falloffLayerExceptions", (LayerMask)(1 << LayerMask.NameToLayer("Environment")));
            inputs.GetComponent<Rigidbody>().position = new Vector3(0f, 11f, 0f);
            EngineHost.Run(2f);
            Assert.Single(landings);
        }
        finally
        {
            EngineHost.Logged -= onLog;
        }
    }

    [Fact]
    public void PoisonMedkitsLowerTheCeilingAndMakeThePlayerAcidASuperMedkitRestoresBoth()
    {
        StartGame(0.1f);
        FPSInputs inputs = Player;
        PlayerAcidState acid = inputs.GetComponent<PlayerAcidState>();
        // The status icon starts active and should follow the acid state: shown on poisoning,
        // hidden on cure.
        GameObject icon = GameScene.Ui("AcidIcon", GameObject.Find("CanvasUI").transform, typeof(Image));
        Add<StatusIconsUI>(new GameObject("StatusIcons"), "_acidPlayerStateUI", icon);
        PlayerInventory inventory = inputs.GetComponent<InventoryManager>().GetInventory();
        var poison = new GameItem { itemType = GameItem.GameItemType.MedKit_poison, amount = 2 };
        var super = new GameItem { itemType = GameItem.GameItemType.Medkit_super, amount = 1 };
        inventory.AddItemMergeAmount(poison);
        inventory.AddItemMergeAmount(super);

        // UI_Item uses an item with a left click through PlayerInventory.UseItem.
        inventory.UseItem(poison);
        // One poison medkit leaves 50 health, makes the player acid, shows the icon and uses one
        // of the two kits.
        Assert.Equal("50", HealthText);
        Assert.True(acid.IsAcid);
        Assert.True(icon.activeSelf);
        Assert.True(inventory.HasItem(GameItem.GameItemType.MedKit_poison, 1));
        Assert.False(inventory.HasItem(GameItem.GameItemType.MedKit_poison, 2));

        // The 20 damage gives the super medkit something to heal. It restores 100, ends the acid
        // state and is used up.
        inputs.GetComponent<PlayerHandleHealth>().TakeDamage(20f, Vector3.zero, Vector3.zero, DamageType.Ragdoll);
        inventory.UseItem(super);
        Assert.Equal("100", HealthText);
        Assert.False(acid.IsAcid);
        Assert.False(icon.activeSelf);
        Assert.False(inventory.HasItem(GameItem.GameItemType.Medkit_super, 1));

        // At full health without poison a super medkit is kept.
        inventory.AddItemMergeAmount(super = new GameItem { itemType = GameItem.GameItemType.Medkit_super, amount = 1 });
        // With nothing to heal or cure, UseItem leaves the item in the inventory.
        inventory.UseItem(super);
        Assert.True(inventory.HasItem(GameItem.GameItemType.Medkit_super, 1));
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void FiveUnbrokenSecondsOnAHazardSurfaceMakeThePlayerAcid()
    {
        StartGame(0.1f);
        FPSInputs inputs = Player;
        PlayerAcidState acid = inputs.GetComponent<PlayerAcidState>();
        // A solid slab on the HazardSurfaces layer, spanning z -0.5 to 3.5, with its top at y 0.
        GameObject hazard = Box("Slime", new Vector3(0f, -0.05f, 1.5f), new Vector3(2f, 0.1f, 4f), false);
        hazard.layer = LayerMask.NameToLayer("HazardSurfaces");

        // 4 s, then a walk back and forward, then 4.5 s: the player is still not acid, so the 4 s
        // before the walk did not add to the count. Another 0.6 s passes the five-second mark.
        EngineHost.Run(4f);
        Hold(11, "S");
        Hold(11, "W");
        EngineHost.Run(4.5f);
        Assert.False(acid.IsAcid);
        EngineHost.Run(0.6f);
        Assert.True(acid.IsAcid);

        // Cured while still standing there, the player counts the five seconds again.
        PlayerHandleHealth health = inputs.GetComponent<PlayerHandleHealth>();
        // The damage makes the super medkit usable, since at full health without poison it is
        // kept. Curing restarts the count: 4.5 s later the player is not acid, and at 5.1 s it is
        // again.
        health.TakeDamage(10f, Vector3.zero, Vector3.zero, DamageType.Ragdoll);
        Assert.True(health.TryHeal(GameItem.GameItemType.Medkit_super));
        EngineHost.Run(4.5f);
        Assert.False(acid.IsAcid);
        EngineHost.Run(0.6f);
        Assert.True(acid.IsAcid);
    }

    [Fact]
    public void AnAcidPlayerOpensTheAcidWallAlsoAfterTheAcidStateWasSwitchedOffAndOn()
    {
        StartGame(0.1f);
        FPSInputs inputs = Player;
        PlayerAcidState acid = inputs.GetComponent<PlayerAcidState>();
        // A solid wall at z 4 and, in front of it, a trigger zone spanning z 2 to 3, passed to the
        // wall as its _triggerZone.
        GameObject wall = Box("AcidWall", new Vector3(0f, 1f, 4f), new Vector3(4f, 2f, 0.5f), false);
        Add<AcidPassWall>(wall, "_triggerZone",
            Box("AcidZone", new Vector3(0f, 1f, 2.5f), new Vector3(4f, 2f, 1f), true).AddComponent<PlayerTriggerZone>());

        // Switching PlayerAcidState off and on first checks that the wall still reacts after that
        // cycle.
        acid.enabled = false;
        acid.enabled = true;
        // A poison medkit used through TryHeal returns true and makes the player acid.
        Assert.True(inputs.GetComponent<PlayerHandleHealth>().TryHeal(GameItem.GameItemType.MedKit_poison));
        Assert.True(acid.IsAcid);
        // 20 frames of W reach the zone. The acid player's entry switches off the wall's collider.
        Hold(20, "W");
        Assert.False(wall.GetComponent<Collider>().enabled);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void OutOfBoundsFadesMovesThePlayerToTheNearestResetPointAndReopens()
    {
        StartGame(0.1f);
        Transform player = Player.transform;
        GameObject iris = GameScene.Ui("TeleportingImage", GameObject.Find("CanvasUI").transform, typeof(Image));
        iris.GetComponent<Image>().material = new Material(Shader.Find("UI/Default"));
        var zone = new GameObject("OutOfBounds");
        // A solid edge box under the zone, spanning z 3 to 5.
        Box("Edge", new Vector3(0f, 1f, 4f), new Vector3(4f, 4f, 2f), false, zone.transform);
        Volume volume = zone.AddComponent<Volume>();
        var near = new GameObject("Near").transform;
        near.position = new Vector3(0f, 1f, -3f);
        var far = new GameObject("Far").transform;
        far.position = new Vector3(30f, 1f, 30f);
        // The far point is listed first. From about z 2, the near point at z -3 is about 5 m away
        // and the far one about 40 m, so picking near shows the choice is by distance, not by
        // order.
        Add<OutOfBoundsReset>(zone, "volume", volume, "resetPoints", new[] { far, near });
        Assert.False(volume.enabled);

        // Walking into the edge turns on the volume and the iris while the player is still past z
        // 2.
        Hold(28, "W");
        Hold(5);
        Assert.True(volume.enabled && volume.weight > 0f);
        Assert.True(iris.activeSelf);
        Assert.True(player.position.z > 2f);

        // By 0.4 s the player is at the near point's z of -3.
        EngineHost.Run(0.4f);
        Assert.Equal(-3f, player.position.z, 2);
        // By 0.5 s more the volume and iris are off and the iris is fully open, with _Close at 0.
        EngineHost.Run(0.5f);
        Assert.False(volume.enabled);
        Assert.False(iris.activeSelf);
        Assert.Equal(0f, iris.GetComponent<Image>().material.GetFloat("_Close"));
        Assert.Equal(-3f, player.position.z, 2);
    }

    [Fact]
    public void ATeleportDoorMovesThePlayerOntoALiftThatCarriesItToTheOtherStop()
    {
        StartGame(0.1f);
        Transform player = Player.transform;
        var lift = new GameObject("Lift");
        lift.transform.position = new Vector3(20f, 0f, 20f);
        GameObject platform = Box("Platform", new Vector3(20f, 0.1f, 20f), new Vector3(4f, 0.2f, 4f), false, lift.transform);
        // A trigger above the platform, spanning y 0.2 to 2.2, holding a LiftTrigger, probably for
        // carrying whatever rides the platform.
        Box("Riders", new Vector3(20f, 1.2f, 20f), new Vector3(4f, 2f, 4f), true, platform.transform).AddComponent<LiftTrigger>();
        var upper = new GameObject("Upper").transform;
        upper.position = new Vector3(20f, 5.1f, 20f);
        var lower = new GameObject("Lower").transform;
        lower.position = new Vector3(20f, 0.1f, 20f);
        AudioSource liftSource = lift.AddComponent<AudioSource>();
        // The platform starts at the lower stop, y 0.1. The upper stop is 5 m higher.
        Lift liftScript = Add<Lift>(lift, "liftUpperPoint", upper, "liftLowerPoint", lower, "liftPlatform", platform.transform,
            "liftSource", liftSource, "_arrived", GameScene.Clip("arrived"));
        LiftButton button = Add<LiftButton>(Box("LiftButton", new Vector3(22f, 1f, 20f), new Vector3(0.2f, 0.2f, 0.2f), false),
            "_lift", liftScript);

        var destination = new GameObject("DoorExit").transform;
        // The door's destination, on the lift platform, turned 90 degrees.
        destination.SetPositionAndRotation(new Vector3(20f, 1.2f, 20f), Quaternion.Euler(0f, 90f, 0f));
        Add<TeleportDoor>(Box("Door", new Vector3(0f, 1f, 2f), new Vector3(2f, 2f, 0.2f), false), "destination", destination);

        // One E frame at the door puts the player exactly on the destination. The camera and
        // orientation take its 90-degree yaw.
        Hold(1, "E");
        Assert.Equal(destination.position, player.position);
        Assert.Equal(90f, Camera.main.transform.eulerAngles.y, 1);
        Assert.Equal(90f, Camera.main.GetComponent<PlayerCamera>().orientation.eulerAngles.y, 1);

        // Ten idle frames let the player settle on the platform before the button is pressed.
        Hold(10);
        // The lift is moving at 0.5 s and has stopped by 2.5 s with the platform at 5.1.
        button.Interact();
        EngineHost.Run(0.5f);
        Assert.True(liftScript.IsMoving);
        EngineHost.Run(2f);
        Assert.False(liftScript.IsMoving);
        Assert.Equal(5.1f, platform.transform.position.y, 3);
        // The player is carried up with the platform: starting at 1.2 and rising 5, it ends at
        // about 6.2.
        Assert.InRange(player.position.y, 6.15f, 6.25f);
        Assert.Equal("arrived", EngineHost.LastOneShot(liftSource).name);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void WalkingInAPatrolZoneLeavesGrowingNoiseSpheres()
    {
        StartGame(0.1f);
        // The prefab carries the NoiseSphere tag, a trigger sphere and the NoiseSphere component.
        GameObject noisePrefab = EngineHost.Prefab("NoiseSphere", go =>
        {
            go.tag = "NoiseSphere";
            go.AddComponent<SphereCollider>().isTrigger = true;
            go.AddComponent<NoiseSphere>();
        });
        Add<PlayerNoiseMaker>(Player.gameObject, "noiseSpherePrefab", noisePrefab);
        // The patrol zone spans z -1 to 4.
        Box("PatrolZone", new Vector3(0f, 1f, 1.5f), new Vector3(10f, 4f, 5f), true).tag = "PatrolZone";

        // Standing still in the zone for 1 s makes no spheres.
        EngineHost.Run(1f);
        Assert.Empty(Object.FindObjectsOfType<NoiseSphere>());

        // Walking in the zone leaves one sphere, whose radius has already grown past 0. By 0.6 s
        // later it is gone. FindObjectsOfType skips inactive objects, so a deactivated sphere
        // would also count as gone.
        Hold(30, "W");
        NoiseSphere[] spheres = Object.FindObjectsOfType<NoiseSphere>();
        Assert.Single(spheres);
        Assert.True(spheres[0].GetComponent<SphereCollider>().radius > 0f);
        EngineHost.Run(0.6f);
        Assert.Empty(Object.FindObjectsOfType<NoiseSphere>());

        // Out of the zone walking is silent.
        Hold(60, "W");
        // 60 more frames of W, about 5.5 m at roughly 1 m per 11 frames, take the player past the
        // zone's far edge at z 4, so no new spheres appear.
        Assert.Empty(Object.FindObjectsOfType<NoiseSphere>());
    }
}
