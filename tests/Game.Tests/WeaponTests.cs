/*
 * Starts the game scene with extra weapons wired under the player's camera and drives them with
 * held keys, mouse buttons and the wheel. Checks ammo text, inventory counts, enemy health,
 * decals, sounds, post-process volumes and ult timing. StartArmed registers a scene builder that
 * lets a test add weapons after the scene's pistol before the list is written into the
 * WeaponArmory, so Alpha2 and the wheel reach them. Gun, Child, Enemy and Box build the pieces and
 * set private fields by name through EngineHost.Set. Give and Count change and read
 * PlayerInventory. The last test builds its own scene around a lone Weapon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>The player's weapons (W1-W11, W13, W14), fired from the game scene's player rig.</summary>
public class WeaponTests : GameTest
{
    /// <summary>Starts the game scene with more weapons after the pistol in the armory, as the scene would hold them.</summary>
    internal static void StartArmed(Action<Transform, List<BaseWeapon>> build)
    {
        GameScene.Register();
        // The lambda runs only when EngineHost.Start loads the scene. The locals that tests assign
        // inside build are therefore set by the time StartArmed returns.
        EngineHost.RegisterScene(GameScene.SceneName, () =>
        {
            GameScene.Build();
            GameObject player = GameObject.FindWithTag("Player");
            // The scene's pistol stays first. Weapons that build adds follow it, so the first one
            // added is what Alpha2 selects.
            var weapons = new List<BaseWeapon> { player.GetComponentInChildren<Pistol>() };
            build(player.transform.Find("Main Camera"), weapons);
            // Writing the whole list replaces the armory's weapons, so only the pistol and what
            // build added can be selected.
            EngineHost.Set(player.GetComponent<WeaponArmory>(), "_weapons", weapons);
        });
        EngineHost.Start(GameScene.SceneName);
        // 0.1 s of frames lets the scene's start-up run before any key is pressed.
        EngineHost.Run(0.1f);
    }

    /// <summary>A weapon held under the camera: a muzzle, its audio and the HUD ammo text.</summary>
    internal static T Gun<T>(Transform camera, GameItem.GameItemType type) where T : BaseWeapon
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(camera, false);
        // The gun sits right of, below and in front of the camera. Its muzzle adds another 0.3
        // along local z.
        go.transform.localPosition = new Vector3(0.3f, -0.2f, 0.5f);
        T gun = go.AddComponent<T>();
        gun.weaponID = typeof(T).Name;
        gun.weaponType = type;
        // Unlocked from the start, so switching to it needs no pickup.
        gun.isUnlocked = true;
        EngineHost.Set(gun, "audioSource", go.AddComponent<AudioSource>());
        EngineHost.Set(gun, "shootSound", GameScene.Clip("shoot", 0.2f));
        EngineHost.Set(gun, "emptySound", GameScene.Clip("empty", 0.2f));
        // Every gun writes to the scene's one AmmoText, so the assertions read the selected
        // weapon's count from a single place.
        EngineHost.Set(gun, "_ammoUI", Ammo());
        Transform muzzle = Child(go.transform, "Muzzle", new Vector3(0f, 0f, 0.3f));
        try
        {
            EngineHost.Set(gun, "spawnPoint", muzzle);
        }
        catch (ArgumentException)
        {
            // The shotgun (its barrels) and the watch have no muzzle field.
        }
        return gun;
    }

    internal static Transform Child(Transform parent, string name, Vector3 localPosition = default)
    {
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }

    internal static TextMeshProUGUI Ammo()
    {
        // Looked up by name under CanvasUI on every call, so it works after any scene start.
        return GameObject.Find("CanvasUI").transform.Find("AmmoText").GetComponent<TextMeshProUGUI>();
    }

    /// <summary>A sprite enemy holding its ground at the point.</summary>
    internal static SpriteEnemy Enemy(Vector3 position)
    {
        var go = new GameObject("Enemy");
        go.tag = "Enemy";
        go.transform.position = position;
        // The capsule centre is raised one unit, so the default 2-unit capsule reaches upward from
        // the enemy's position.
        go.AddComponent<CapsuleCollider>().center = Vector3.up;
        SpriteEnemy enemy = go.AddComponent<SpriteEnemy>();
        enemy.HasCustomMove = true;
        return enemy;
    }

    internal static GameObject Box(string name, Vector3 position, Vector3 size, string layer = "Environment")
    {
        var go = new GameObject(name);
        go.layer = LayerMask.NameToLayer(layer);
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    private static void Give(GameItem.GameItemType type, int amount)
    {
        // Merged into any stack of the same type.
        PlayerInventory.Instance.AddItemMergeAmount(new GameItem { itemType = type, amount = amount });
    }

    private static int Count(GameItem.GameItemType type)
    {
        // Sums every stack of the type and gives 0 when none is left.
        return PlayerInventory.Instance.GetItemList().Where(i => i.itemType == type).Sum(i => i.amount);
    }

    private static void Scroll(float y)
    {
        // No keys are held, only the wheel at y, and one step applies it.
        EngineHost.Hold(new string[0], scroll: y);
        EngineHost.Step();
    }

    private static GameObject BulletWithImpact(AudioClip hit)
    {
        GameObject prefab = GameScene.BulletPrefab();
        Bullet bullet = prefab.GetComponent<Bullet>();
        // One clip serves flesh, wall and glass hits, so Playing(hit) is true whatever surface the
        // bullet meets.
        bullet.fleshHitSound = bullet.wallHitSound = bullet.glassHitSound = hit;
        // Each bullet hole carries HitDecal, which the tests count to see where hits landed.
        EngineHost.Set(bullet, "_bulletHolePrefab", EngineHost.Prefab("BulletHole", go => go.AddComponent<HitDecal>()));
        return prefab;
    }

    private static bool Playing(AudioClip clip)
    {
        // Matches only sources whose clip is set and which are playing, so one-shots are not found
        // this way.
        return Object.FindObjectsOfType<AudioSource>().Any(s => s.clip == clip && s.isPlaying);
    }

    [Fact]
    public void DigitsAndWheelSwitchWeaponsAWeaponItemUnlocksOneAndAnotherReloads()
    {
        Pistol pistol = null;
        Pistol rifle = null;
        StartArmed((camera, weapons) =>
        {
            pistol = (Pistol)weapons[0];
            // A second Pistol under the camera is given the rifle weapon type and left locked, so
            // only a WeaponRifle pickup can enable it.
            rifle = GameScene.Pistol(camera, camera.GetComponent<PlayerCamera>(), Ammo());
            rifle.weaponType = GameItem.GameItemType.WeaponRifle;
            rifle.isUnlocked = false;
            weapons.Add(rifle);
        });

        // One frame of left click fires once, and 10 rounds become 9.
        Hold(1, "Mouse0");
        Assert.Equal("9", Ammo().text);
        // Alpha2 and one wheel step both point at the locked second slot, so the pistol must stay
        // equipped.
        Hold(1, "Alpha2");
        Scroll(1f);
        Assert.True(pistol.gameObject.activeSelf);
        Assert.False(rifle.gameObject.activeSelf);

        ItemPickable pickable = Spawn<ItemPickable>();
        pickable.SetItem(new GameItem { itemType = GameItem.GameItemType.WeaponRifle, amount = 1 });
        // The pickup unlocks and equips the weapon instead of storing the item, and the new weapon
        // shows its own full 10.
        Object.FindObjectOfType<InventoryManager>().PickUpItem(pickable);
        Assert.True(rifle.isUnlocked && rifle.gameObject.activeSelf);
        Assert.False(pistol.gameObject.activeSelf);
        Assert.Equal(0, Count(GameItem.GameItemType.WeaponRifle));
        Assert.Equal("10", Ammo().text);

        // Back on the pistol its 9 is still there, so each weapon keeps its own count.
        Scroll(-1f);
        Assert.True(pistol.gameObject.activeSelf);
        Assert.Equal("9", Ammo().text);

        // A spare pistol in the inventory reloads the pistol and is used up.
        var spare = new GameItem { itemType = GameItem.GameItemType.WeaponPistol, amount = 1 };
        PlayerInventory.Instance.AddItemMergeAmount(spare);
        PlayerInventory.Instance.UseItem(spare);
        Assert.Equal("10", Ammo().text);
        Assert.Equal(0, Count(GameItem.GameItemType.WeaponPistol));
    }

    [Fact]
    public void PistolBulletHurtsAnEnemyOnceWithAnImpactSoundAndADecal()
    {
        AudioClip flesh = GameScene.Clip("flesh");
        StartArmed((camera, weapons) => EngineHost.Set(weapons[0], "bulletPrefab", BulletWithImpact(flesh)));
        SpriteEnemy enemy = Enemy(new Vector3(0.3f, 1.4f, 6f));

        // Health 20 and a single decal show that one bullet hit the enemy once, and no Bullet
        // remains afterwards.
        Hold(1, "Mouse0");
        EngineHost.Run(0.4f);
        Assert.Equal(20f, enemy.Health);
        Assert.True(Playing(flesh));
        Assert.Single(Object.FindObjectsOfType<HitDecal>());
        Assert.Empty(Object.FindObjectsOfType<Bullet>());
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void GlassTakesDamageAndLetsTheBulletOnAndAPickableIsKnockedAway()
    {
        StartArmed((camera, weapons) => EngineHost.Set(weapons[0], "bulletPrefab", BulletWithImpact(GameScene.Clip("hit"))));
        // The fruit sits 3 units ahead at (0.3, 1.4), the line the targets in these tests use.
        // Gravity is off, so only the bullet can move it.
        GameObject fruit = Box("Fruit", new Vector3(0.3f, 1.4f, 3f), Vector3.one * 0.4f, "Default");
        fruit.AddComponent<Rigidbody>().useGravity = false;
        fruit.AddComponent<ItemPickable>().SetItem(new GameItem { itemType = GameItem.GameItemType.HeartFruit, amount = 1 });

        Hold(1, "Mouse0");
        EngineHost.Run(0.3f);
        // The fruit must survive and move off along +z faster than 0.5. It is then removed so the
        // next shot reaches the glass.
        Assert.True(fruit != null);
        Assert.True(fruit.GetComponent<Rigidbody>().velocity.z > 0.5f);
        Object.Destroy(fruit);

        GameObject glass = Box("Pane", new Vector3(0.3f, 1.4f, 4f), new Vector3(2f, 2f, 0.1f), "Default");
        glass.tag = "Glass";
        glass.AddComponent<Rigidbody>().isKinematic = true;
        EngineHost.Set(glass.AddComponent<DestractableObject>(), "_lHP", 100f);
        GameObject wall = Box("Wall", new Vector3(0f, 1.4f, 9f), new Vector3(4f, 4f, 0.5f));
        // 0.3 s lets the fruit's removal and the new colliders take effect before the next shot.
        EngineHost.Run(0.3f);
        Hold(1, "Mouse0");
        EngineHost.Run(0.4f);
        // The pane going from kinematic to dynamic shows it was damaged. Two decals, exactly one
        // of them under the wall, show the bullet carried on through the pane into the wall.
        Assert.False(glass.GetComponent<Rigidbody>().isKinematic);
        Assert.Equal(2, Object.FindObjectsOfType<HitDecal>().Length);
        Assert.Single(wall.GetComponentsInChildren<HitDecal>());
    }

    [Fact]
    public void RifleChargesARoachAndReleasesWithTheBarrelBonusAndScopes()
    {
        BarrelGun rifle = null;
        Volume scope = null;
        StartArmed((camera, weapons) =>
        {
            rifle = Gun<BarrelGun>(camera, GameItem.GameItemType.WeaponRifle);
            EngineHost.Set(rifle, "bulletPrefab", GameScene.BulletPrefab());
            scope = rifle.gameObject.AddComponent<Volume>();
            EngineHost.Set(rifle, "scopeVolume", scope);
            WeaponRifleExtend barrel = rifle.gameObject.AddComponent<WeaponRifleExtend>();
            EngineHost.Set(barrel, "_barrelSegments", Enumerable.Range(0, 4).Select(i => Child(rifle.transform, "Segment" + i).gameObject).ToList());
            EngineHost.Set(rifle, "_rifleExtender", barrel);
            weapons.Add(rifle);
        });
        // Two cockroaches are the rifle's ammo, shown as 2 once it is selected.
        Give(GameItem.GameItemType.Cockroach, 2);
        SpriteEnemy enemy = Enemy(new Vector3(0.3f, 1.4f, 8f));

        Hold(1, "Alpha2");
        Assert.Equal("2", Ammo().text);
        EngineHost.Step();
        // Ten frames of holding only charge the shot, and health still reads 30.
        Hold(10, "Mouse0");
        Assert.Equal(30f, enemy.Health);
        // A frame with no key releases the button and fires, and 0.4 s lets the bullet arrive.
        Hold(1);
        EngineHost.Run(0.4f);
        // Four barrel segments out: 10 damage * (1 + 4 * 0.25).
        Assert.Equal(10f, enemy.Health);
        // The shot used one cockroach: 2 becomes 1 in both the inventory and the HUD.
        Assert.Equal(1, Count(GameItem.GameItemType.Cockroach));
        Assert.Equal("1", Ammo().text);

        // Right mouse scopes: after 0.3 s the scope volume is on and the main camera's field of
        // view is 17.
        Hold(1, "Mouse1");
        EngineHost.Run(0.3f);
        Assert.True(scope.enabled);
        Assert.Equal(17f, Camera.main.fieldOfView);
        // While scoped, Alpha1 must not switch away, so the rifle stays active.
        Hold(1, "Alpha1");
        Assert.True(rifle.gameObject.activeSelf);
    }

    [Fact]
    public void ShotgunFiresPelletsPerBarrelAndItsUltAddsDamageAndFadesTheBurstVolume()
    {
        WeaponShotgunRage shotgun = null;
        Volume burst = null;
        StartArmed((camera, weapons) =>
        {
            shotgun = Gun<WeaponShotgunRage>(camera, GameItem.GameItemType.None);
            EngineHost.Set(shotgun, "bulletPrefab", GameScene.BulletPrefab());
            // Left and right barrel points. The first volley puts eight pellets across them.
            Child(shotgun.transform, "BulletSpawnPointL", new Vector3(-0.1f, 0f, 0.3f));
            Child(shotgun.transform, "BulletSpawnPointR", new Vector3(0.1f, 0f, 0.3f));
            burst = shotgun.gameObject.AddComponent<Volume>();
            EngineHost.Set(shotgun, "damageBurstVolume", burst);
            // With _shotFill 0.5 the second shot fills the bar, and that shot's pellets must
            // already carry the ult's damage.
            EngineHost.Set(shotgun, "_shotFill", 0.5f);
            EngineHost.Set(shotgun, "_sliderLockDuration", 1f);
            weapons.Add(shotgun);
        });

        Hold(1, "Alpha2");
        Hold(1, "Mouse0");
        ShotgunBullet[] first = Object.FindObjectsOfType<ShotgunBullet>();
        Assert.Equal(8, first.Length);
        Assert.All(first, p => Assert.Equal(8f, p._bulletDamage));
        Assert.False(burst.enabled);

        EngineHost.Run(0.5f);
        Hold(1, "Mouse0");
        // Except(first) keeps only the second volley's pellets, each doing 14 damage instead of 8.
        ShotgunBullet[] second = Object.FindObjectsOfType<ShotgunBullet>().Except(first).ToArray();
        Assert.Equal(8, second.Length);
        Assert.All(second, p => Assert.Equal(14f, p._bulletDamage));
        // 0.6 s later the burst volume is fully on. After another second, past the 1 s lock, it is
        // off with weight 0.
        EngineHost.Run(0.6f);
        Assert.True(burst.enabled);
        Assert.Equal(1f, burst.weight);
        EngineHost.Run(1f);
        Assert.False(burst.enabled);
        Assert.Equal(0f, burst.weight);
    }

    [Fact]
    public void BowReleasedOnTheBeatSticksAnArrowThatBlastsForPerfectDamageAndItsUltWidensTheWindow()
    {
        WeaponBowSadness bow = null;
        StartArmed((camera, weapons) =>
        {
            new GameObject("Pulse").AddComponent<PulseRhythm>();
            bow = Gun<WeaponBowSadness>(camera, GameItem.GameItemType.None);
            EngineHost.Set(bow, "drawPoint", Child(bow.transform, "Draw", new Vector3(0f, 0f, 0.1f)));
            EngineHost.Set(bow, "bulletPrefab", EngineHost.Prefab("bowBullet", go =>
            {
                go.AddComponent<Rigidbody>();
                go.AddComponent<SphereCollider>().radius = 0.05f;
                go.AddComponent<BowBullet>();
            }));
            EngineHost.Set(bow, "_shotFill", 1f);
            EngineHost.Set(bow, "_sliderLockDuration", 1f);
            weapons.Add(bow);
        });
        PulseRhythm pulse = PulseRhythm.Instance;
        SpriteEnemy enemy = Enemy(new Vector3(0.3f, 1.4f, 6f));

        Hold(1, "Alpha2");
        // 45 frames of drawing, then single held frames until the beat is within 0.02, so the
        // release lands on the beat.
        Hold(45, "Mouse0");
        while (pulse.BeatDistance > 0.02f)
        {
            Hold(1, "Mouse0");
        }
        // This release is graded Perfect. With _shotFill 1 the shot also fills the bar, and the
        // good window is widened to 0.28 while the ult runs.
        Hold(1);
        Assert.Equal(PulseHitGrade.Perfect, bow.LastPulseGrade);
        Assert.Equal(0.28f, pulse.GoodWindow, 3);
        // Half a second later the enemy is untouched: the arrow has stuck but has not blasted yet.
        EngineHost.Run(0.5f);
        Assert.Equal(30f, enemy.Health);
        EngineHost.Run(1.2f);
        // 30 - 10 x 1.55 = 14.5, so the perfect blast dealt 1.55 times 10. The 1 s lock has
        // passed, and the window is back to 0.16.
        Assert.Equal(30f - 10f * 1.55f, enemy.Health, 3);
        Assert.Equal(0.16f, pulse.GoodWindow, 3);
    }

    [Fact]
    public void LaserPiercesEnemiesLeavesADamagingSphereAtTheWallAndItsUltWaveKnocksBack()
    {
        StartArmed((camera, weapons) =>
        {
            WeaponLaser laser = Gun<WeaponLaser>(camera, GameItem.GameItemType.None);
            EngineHost.Set(laser, "bulletPrefab", EngineHost.Prefab("Laser", go => go.AddComponent<LaserBullet>()));
            EngineHost.Set(laser, "laserSpherePrefab", EngineHost.Prefab("LaserSphere", go =>
            {
                go.AddComponent<SphereCollider>().radius = 0.6f;
                go.AddComponent<LaserSphereHazard>();
            }));
            EngineHost.Set(laser, "_shotFill", 1f);
            weapons.Add(laser);
        });
        // Two enemies stand on the beam's line at z 14 and 17. A third is beside the wall at x
        // 1.2, and a fourth is behind the player at z -4 for the ult wave.
        SpriteEnemy near = Enemy(new Vector3(0.3f, 1.4f, 14f));
        SpriteEnemy far = Enemy(new Vector3(0.3f, 1.4f, 17f));
        SpriteEnemy byWall = Enemy(new Vector3(1.2f, 1.4f, 24f));
        SpriteEnemy behind = Enemy(new Vector3(0f, 1f, -4f));
        Box("Wall", new Vector3(0f, 1.4f, 24f), new Vector3(6f, 4f, 0.5f));

        Hold(1, "Alpha2");
        Hold(1, "Mouse0");
        // Both enemies on the line take a hit of no more than 5, so the beam passed through the
        // first one. The enemy behind is pushed beyond z -5.
        EngineHost.Run(1f);
        Assert.InRange(near.Health, 15f, 20f);
        Assert.InRange(far.Health, 15f, 20f);
        Assert.True(behind.transform.position.z < -5f);
        LaserSphereHazard sphere = Object.FindObjectOfType<LaserSphereHazard>();
        // The sphere is left where the beam met the wall at z 24.
        Assert.InRange(sphere.transform.position.z, 23.5f, 24.5f);

        float before = byWall.Health;
        // The sphere deals about 20 health per second: 18 to 22 over one second.
        EngineHost.Run(1f);
        Assert.InRange(before - byWall.Health, 18f, 22f);
        // Frames of two physics steps each keep the same damage per second.
        before = byWall.Health;
        EngineHost.Run(0.16f, 0.04f);
        // 20 per second over 0.16 s is 3.2, inside the 2.9 to 3.5 range.
        Assert.InRange(before - byWall.Health, 2.9f, 3.5f);
        // After another 4.4 s the sphere has expired.
        EngineHost.Run(4.4f);
        Assert.Null(Object.FindObjectOfType<LaserSphereHazard>());
    }

    [Fact]
    public void ALaserSphereWhoseBulletIsGoneWithoutLeavingItRunsOutItsLife()
    {
        GameObject bullet = new GameObject("Bullet");
        LaserSphereHazard sphere = Spawn<LaserSphereHazard>();
        sphere.Initialize(null, 20f, 0.5f, false);
        // BindFollow ties the sphere to the bullet's transform, and null is passed as Initialize's
        // first argument.
        sphere.BindFollow(bullet.transform);
        EngineHost.Run(1f);
        // While the bullet exists, the sphere lives past one second.
        Assert.True(sphere != null);

        Object.Destroy(bullet);
        // Once the bullet is destroyed without releasing the sphere, the sphere must end on its
        // own within a second.
        EngineHost.Run(1f);
        Assert.True(sphere == null);
    }

    [Fact]
    public void GrenadeBlastKillsOnContactAndItsUltBaitsAndSlowsEnemiesForItsTime()
    {
        AudioClip boom = GameScene.Clip("boom");
        StartArmed((camera, weapons) =>
        {
            WeaponGrenade launcher = Gun<WeaponGrenade>(camera, GameItem.GameItemType.None);
            EngineHost.Set(launcher, "bulletPrefab", EngineHost.Prefab("Grenade", go => go.AddComponent<GrenadeLauncherBullet>()));
            // explosionSound is boom, so Playing(boom) shows that the blast went off.
            EngineHost.Set(launcher, "explosionPrefab", EngineHost.Prefab("Explosion", go =>
                EngineHost.Set(go.AddComponent<GrenadeExplosion>(), "explosionSound", boom)));
            EngineHost.Set(launcher, "ultBaitPrefab", EngineHost.Prefab("Bait", go =>
                EngineHost.Set(go.AddComponent<GrenadeUltBait>(), "lifeTime", 2f)));
            // With _shotFill 1 every shot fills the bar and starts the ult, with a 1 s lock.
            EngineHost.Set(launcher, "_shotFill", 1f);
            EngineHost.Set(launcher, "_sliderLockDuration", 1f);
            weapons.Add(launcher);
        });
        Transform player = GameObject.FindWithTag("Player").transform;
        SpriteEnemy target = Enemy(new Vector3(0.3f, 1.4f, 3f));
        // The roamer is far from the blast, so only the bait changes its target and its speed.
        SpriteEnemy roamer = Enemy(new Vector3(20f, 1f, 20f));

        Hold(1, "Alpha2");
        Hold(1, "Mouse0");
        // On the firing frame the roamer already targets the bait and moves at 0.4 times its 2.6
        // speed.
        Assert.Equal(GrenadeUltBait.Active.transform, roamer.TargetPlayer);
        Assert.Equal(2.6f * 0.4f, roamer.Agent.speed, 3);
        EngineHost.Run(0.5f);
        // The target 3 units ahead is dead 0.5 s later.
        Assert.True(target.IsDead);
        Assert.True(Playing(boom));

        EngineHost.Run(0.6f);
        // At 1.1 s the slow is over and the speed is back to 2.6, but the bait, which lives 2 s,
        // still holds the roamer.
        Assert.Equal(2.6f, roamer.Agent.speed, 3);
        Assert.Equal(GrenadeUltBait.Active.transform, roamer.TargetPlayer);

        // A second ult while the first bait lives: the new bait keeps the enemies once the old one goes.
        GrenadeUltBait first = GrenadeUltBait.Active;
        Hold(1, "Mouse0");
        Hold(1);
        // The second shot replaces the first bait, which is gone by the next frame, and the roamer
        // switches to the new one.
        Assert.True(first == null);
        Assert.Equal(GrenadeUltBait.Active.transform, roamer.TargetPlayer);
        // Two seconds later the new bait is gone and the roamer targets the player again.
        EngineHost.Run(2f);
        Assert.Null(GrenadeUltBait.Active);
        Assert.Equal(player, roamer.TargetPlayer);
    }

    [Fact]
    public void UltSlowsAreCountedAndSpeedsComeBackAfterTheLastEnd()
    {
        SpriteEnemy enemy = Enemy(Vector3.zero);
        WeaponUltEffects effects = WeaponUltEffects.EnsureExists();
        effects.BeginEnemySlow(0.5f);
        // Two slows are begun, and the test expects 2.6 x 0.05 while both run.
        effects.BeginEnemySlow(0.01f);
        EngineHost.Step();
        Assert.Equal(2.6f * 0.05f, enemy.Agent.speed, 3);
        // Ending one still leaves the other counted, so the speed stays slowed.
        effects.EndEnemySlow();
        Assert.Equal(2.6f * 0.05f, enemy.Agent.speed, 3);
        // A third End, one more than were begun, must still leave the speed restored to 2.6.
        effects.EndEnemySlow();
        effects.EndEnemySlow();
        Assert.Equal(2.6f, enemy.Agent.speed, 3);
    }

    [Fact]
    public void ImbaGunRefusesUnderARoofElseItsBulletRisesHomesAndEngulfsWhatIsAtTheTarget()
    {
        ImbaWeapon imba = null;
        StartArmed((camera, weapons) =>
        {
            imba = Gun<ImbaWeapon>(camera, GameItem.GameItemType.WeaponImba);
            GameObject anomaly = EngineHost.Prefab("Anomaly", go =>
            {
                go.AddComponent<SphereCollider>();
                go.AddComponent<AudioSource>();
                go.AddComponent<Rigidbody>().isKinematic = true;
                ImbaExplosion explosion = go.AddComponent<ImbaExplosion>();
                explosion.maxSize = 4f;
                explosion.growthSpeed = 20f;
            });
            EngineHost.Set(imba, "bulletPrefab", EngineHost.Prefab("ImbaBullet", go =>
            {
                ImbaBullet bullet = go.AddComponent<ImbaBullet>();
                // With launchHeight 3 the bullet is expected to be above y 2 after 0.1 s.
                bullet.launchHeight = 3f;
                bullet.speed = 20f;
                bullet.anomalyPrefab = anomaly;
            }));
            Transform target = new GameObject("ImbaTarget").transform;
            // The target is 40 units ahead. The statue and crate sit 2 units to either side of it.
            target.position = new Vector3(0f, 1f, 40f);
            EngineHost.Set(imba, "targetPoint", target);
            weapons.Add(imba);
        });
        GameObject statue = Box("Statue", new Vector3(-2f, 1f, 40f), Vector3.one, "Default");
        EngineHost.Set(statue.AddComponent<DestractableObject>(), "_destroyedObj", EngineHost.Prefab("Rubble").transform);
        GameObject crate = Box("Crate", new Vector3(2f, 0.5f, 40f), Vector3.one);
        // A roof at y 5 over the player makes the gun refuse to fire.
        GameObject roof = Box("Roof", new Vector3(0f, 5f, 0f), new Vector3(6f, 0.2f, 6f));
        AudioSource audio = imba.GetComponent<AudioSource>();

        Hold(1, "Alpha2");
        // Under the roof no bullet spawns, the empty sound plays and the ammo stays at 10.
        Hold(1, "Mouse0");
        Assert.Empty(Object.FindObjectsOfType<ImbaBullet>());
        Assert.Equal("empty", EngineHost.LastOneShot(audio).name);
        Assert.Equal("10", Ammo().text);

        // Object.Destroy takes effect at the end of the frame, so one step runs before the next
        // shot.
        Object.Destroy(roof);
        EngineHost.Step();
        Hold(1, "Mouse0");
        ImbaBullet flying = Object.FindObjectOfType<ImbaBullet>();
        Assert.Equal("9", Ammo().text);
        EngineHost.Run(0.1f);
        Assert.True(flying.transform.position.y > 2f);
        // Four seconds later both objects near the target are gone, the statue leaving its rubble,
        // while the scene's Floor remains.
        EngineHost.Run(4f);
        Assert.True(statue == null && crate == null);
        Assert.NotNull(GameObject.Find("Rubble(Clone)"));
        Assert.True(GameObject.Find("Floor") != null);
    }

    [Fact]
    public void CaterpillarGunMountsAndSwapsVariantsOnItsClipEventsFiresThemAndUnequipsWhenOut()
    {
        CatterpillarGun gun = null;
        Animator animator = null;
        Renderer body = null;
        StartArmed((camera, weapons) =>
        {
            gun = Gun<CatterpillarGun>(camera, GameItem.GameItemType.WeaponCaterpillar);
            animator = Child(gun.transform, "Model").gameObject.AddComponent<Animator>();
            EngineHost.Set(gun, "_weaponAnimator", animator);
            // Each state lasts 0.5 s, which is what the 0.5 s and 0.6 s runs below wait out.
            foreach (string state in new[] { "Idle", "Equip", "Swap", "Unequip" })
            {
                EngineHost.DeclareAnimatorState(animator, state, 0.5f);
            }
            GameObject caterpillar = Child(gun.transform, "Caterpillar").gameObject;
            body = caterpillar.AddComponent<MeshRenderer>();
            body.sharedMaterial = new Material(Shader.Find("Standard"));
            caterpillar.AddComponent<ColorChanger>();
            EngineHost.Set(gun, "switchBullet", GameScene.Clip("switch"));
            EngineHost.Set(gun, "_averageBullet", EngineHost.Prefab("AverageBullet", go => go.AddComponent<SphereCollider>()));
            EngineHost.Set(gun, "_toxicBullet", EngineHost.Prefab("ToxicBullet", go => go.AddComponent<SphereCollider>()));
            weapons.Add(gun);
        });
        // Two average caterpillars and one toxic: the ammo text shows the count for whichever
        // variant is mounted.
        Give(GameItem.GameItemType.Caterpillar_average, 2);
        Give(GameItem.GameItemType.Caterpillar_toxic, 1);

        Hold(1, "Alpha2");
        // ApplyVariant, fired by hand as the clip's event, mounts the variant: the body is shown
        // in the average color and the ammo reads 2.
        EngineHost.FireAnimationEvent(animator, "ApplyVariant");
        Assert.True(body.gameObject.activeSelf);
        Assert.Equal(new Color(0.45f, 0.8f, 0.3f), body.material.color);
        Assert.Equal("2", Ammo().text);
        EngineHost.Run(0.5f);
        EngineHost.FireAnimationEvent(animator, "OnSwapFinished");

        // The wheel starts the swap, but the color changes only when ApplyVariant fires again.
        Scroll(1f);
        Assert.Equal(new Color(0.45f, 0.8f, 0.3f), body.material.color);
        EngineHost.FireAnimationEvent(animator, "ApplyVariant");
        Assert.Equal(new Color(0.6f, 0.2f, 0.8f), body.material.color);
        Assert.Equal("1", Ammo().text);
        EngineHost.Run(0.5f);

        // Firing the single toxic round spawns a ToxicBullet, uses up the item and leaves 0. 0.6 s
        // later, past the 0.5 s Unequip state, the body is hidden.
        Hold(1, "Mouse0");
        Assert.NotNull(GameObject.Find("ToxicBullet(Clone)"));
        Assert.Equal(0, Count(GameItem.GameItemType.Caterpillar_toxic));
        Assert.Equal("0", Ammo().text);
        EngineHost.Run(0.6f);
        Assert.False(body.gameObject.activeSelf);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void WatchChargeDrainsWhileHeldTurnsItsScreenOffAndRefillsWhenHolstered()
    {
        Renderer screen = null;
        StartArmed((camera, weapons) =>
        {
            TargetWatch watch = Gun<TargetWatch>(camera, GameItem.GameItemType.WeaponWatcher);
            // maxAmmo 3 is the charge shown when the watch is selected.
            EngineHost.Set(watch, "maxAmmo", 3);
            screen = Child(watch.transform, "Cube").gameObject.AddComponent<MeshRenderer>();
            weapons.Add(watch);
        });

        Hold(1, "Alpha2");
        Assert.Equal("3", Ammo().text);
        // Held out, the watch drains its charge: 2 after 1.5 s, 0 after 3.5 s, at which point the
        // screen renderer turns off.
        EngineHost.Run(1.5f);
        Assert.Equal("2", Ammo().text);
        Assert.True(screen.enabled);
        EngineHost.Run(2f);
        Assert.Equal("0", Ammo().text);
        Assert.False(screen.enabled);

        // Holstering with Alpha1 and drawing again refills the charge to 3 and turns the screen
        // back on.
        Hold(1, "Alpha1");
        Hold(1, "Alpha2");
        Assert.Equal("3", Ammo().text);
        Assert.True(screen.enabled);
    }

    [Fact]
    public void ShotsAndHitsFillTheWeaponSliderAndAFullBarRunsTheUltForItsTime()
    {
        Pistol pistol = null;
        StartArmed((camera, weapons) =>
        {
            pistol = (Pistol)weapons[0];
            EngineHost.Set(pistol, "_shotFill", 0.3f);
            EngineHost.Set(pistol, "_sliderLockDuration", 1f);
        });
        // WeaponSlider0 is the first slot's bar. Its Timer child is shown while the ult runs.
        Transform bar = GameObject.Find("WeaponSlider0").transform;
        GameObject timer = bar.Find("Timer").gameObject;
        // An enemy in line lets the shots hit, so hits add to the fill too.
        Enemy(new Vector3(0.3f, 1.4f, 6f));

        Hold(1, "Mouse0");
        EngineHost.Run(0.5f);
        // One shot plus its hit gives 0.45 with _shotFill 0.3.
        Assert.Equal(0.45f, bar.GetComponent<Slider>().value, 3);
        Hold(1, "Mouse0");
        EngineHost.Run(0.5f);
        // The third shot fills the bar, shows the timer and starts the ult. After 1.1 s, past the
        // 1 s lock, the bar is empty and both are off again.
        Hold(1, "Mouse0");
        Assert.Equal(1f, bar.GetComponent<Slider>().value);
        Assert.True(timer.activeSelf && pistol.IsUltActive);
        EngineHost.Run(1.1f);
        Assert.Equal(0f, bar.GetComponent<Slider>().value);
        Assert.False(timer.activeSelf || pistol.IsUltActive);
    }

    [Fact]
    public void AShotWaitsOutTheCooldownADryClickIsEmptyOnceAndRoundsRegenerateAfterThePause()
    {
        Pistol pistol = null;
        StartArmed((camera, weapons) =>
        {
            pistol = (Pistol)weapons[0];
            EngineHost.Set(pistol, "maxAmmo", 2);
        });
        int empties = 0;
        pistol.OnWeaponEmpty += _ => empties++;

        // Three held frames give only one shot because the cooldown holds back the rest, leaving 1
        // of 2.
        Hold(3, "Mouse0");
        Assert.Equal("1", Ammo().text);
        EngineHost.Run(0.5f);
        Hold(1, "Mouse0");
        Assert.Equal("0", Ammo().text);
        EngineHost.Run(0.5f);
        // Two dry clicks follow: this Hold(2) and the Hold(1) 0.3 s later. OnWeaponEmpty counts
        // one over both, while the pistol's source plays four one-shots in all.
        Hold(2, "Mouse0");
        EngineHost.Run(0.3f);
        Hold(1, "Mouse0");
        Assert.Equal(1, empties);
        Assert.Equal(4, EngineHost.OneShotCount(pistol.GetComponent<AudioSource>()));

        // Regen waits a second after the last shot, then brings one round per 1.5 s.
        EngineHost.Run(1.5f);
        // About 2.3 s have passed since the last live round (0.5 + 0.3 + 1.5, plus a few frames).
        // That is short of the 1 + 1.5 = 2.5 s the first regenerated round needs, and one more
        // second passes it.
        Assert.Equal("0", Ammo().text);
        EngineHost.Run(1f);
        Assert.Equal("1", Ammo().text);
        Hold(1, "Mouse0");
        Assert.Equal("0", Ammo().text);
    }

    [Fact]
    public void SlimeShotDissolvesGraffitiOnTheWayAndOnTheWallCountingEachForTheQuest()
    {
        Texture2D texture = new Texture2D(100, 100);
        StartArmed((camera, weapons) => EngineHost.Set(weapons[0], "bulletPrefab", EngineHost.Prefab("Slime", go =>
        {
            go.AddComponent<Rigidbody>().useGravity = false;
            go.AddComponent<SphereCollider>().radius = 0.05f;
            // Where the slime lands, it leaves a Puddle copy.
            EngineHost.Set(go.AddComponent<BulletSpilling>(), "_surfacePrefab", EngineHost.Prefab("Puddle"));
        })));
        // The wall 8 units ahead holds a sprite graffiti. The trigger box at z 4 holds a mesh
        // graffiti that the shot passes through.
        GameObject wall = Box("GraffitiWall", new Vector3(0.3f, 1.4f, 8f), new Vector3(3f, 3f, 0.2f));
        wall.AddComponent<GraffitiQuestMark>();
        Transform sprite = Child(wall.transform, "Sprite");
        sprite.gameObject.AddComponent<SpriteRenderer>().sprite = Sprite.Create(texture, new Rect(0f, 0f, 100f, 100f), new Vector2(0.5f, 0.5f));
        sprite.gameObject.AddComponent<SlimeDissolve>();
        GameObject tag = Box("GraffitiMesh", new Vector3(0.3f, 1.4f, 4f), new Vector3(1f, 1f, 0.2f), "Default");
        tag.GetComponent<BoxCollider>().isTrigger = true;
        tag.AddComponent<MeshRenderer>();
        tag.AddComponent<SkinnedMeshDissolve>();
        tag.AddComponent<GraffitiQuestMark>();

        Hold(1, "Mouse0");
        EngineHost.Run(0.5f);
        Assert.NotNull(GameObject.Find("Puddle(Clone)"));
        // 0.5 s after the shot a puddle exists but neither graffiti is gone yet. 2 s more and both
        // are destroyed, each adding 1 to quest 004's graffiti objective.
        Assert.True(wall != null && tag != null);
        EngineHost.Run(2f);
        Assert.True(wall == null && tag == null);
        Assert.Equal(2, QuestManager.Instance.GetObjectiveProgress("004", "graffiti"));
    }

    [Fact]
    public void StandaloneGunFiresPerClickLocksWhenOutUntilRepairedAndSwaysWithMouseAndSteps()
    {
        Weapon gun = null;
        Transform holder = null;
        // No GameScene.Register or Build here. The scene holds only a cursor manager, a camera
        // with a swaying holder, the gun and a HUD text.
        EngineHost.RegisterScene(GameScene.SceneName, () =>
        {
            new GameObject("Cursor").AddComponent<CursorManager>();
            Transform camera = new GameObject("Main Camera", typeof(Camera)).transform;
            camera.tag = "MainCamera";
            holder = Child(camera, "Holder", new Vector3(0.3f, -0.2f, 0.5f));
            holder.gameObject.AddComponent<WeaponSway>();
            gun = Child(holder, "Gun").gameObject.AddComponent<Weapon>();
            EngineHost.Set(gun, "maxAmmo", 2);
            // The shell's z velocity must equal this force of 20.
            EngineHost.Set(gun, "_bulletFlyForce", 20f);
            EngineHost.Set(gun, "_bulletType", EngineHost.Prefab("Shell", go => go.AddComponent<Rigidbody>().useGravity = false));
            EngineHost.Set(gun, "_bulletSpawnPosition", Child(gun.transform, "Muzzle", Vector3.forward * 0.3f));
            EngineHost.Set(gun, "_ammoUI", GameScene.Text("GunAmmo", GameScene.Ui("Hud", null, typeof(Canvas)).transform));
            EngineHost.Set(gun, "audioSource", gun.gameObject.AddComponent<AudioSource>());
            EngineHost.Set(gun, "emptySound", GameScene.Clip("empty"));
        });
        EngineHost.Start(GameScene.SceneName);
        EngineHost.Run(0.1f);
        int locks = 0;
        gun.OnWeaponEmpty += _ => locks++;
        TextMeshProUGUI ammo = GameObject.Find("GunAmmo").GetComponent<TextMeshProUGUI>();

        Hold(1, "Mouse0");
        Assert.Equal("1", ammo.text);
        Assert.Equal(20f, GameObject.Find("Shell(Clone)").GetComponent<Rigidbody>().velocity.z, 3);
        // Each empty Hold releases the button, so the next press is a new click: one more shot,
        // then two dry clicks.
        for (int i = 0; i < 3; i++)
        {
            Hold(1);
            Hold(1, "Mouse0");
        }
        Assert.Equal("0", ammo.text);
        // OnWeaponEmpty fires once, and only two Rigidbodies exist, the two shells, so the dry
        // clicks spawn nothing.
        Assert.Equal(1, locks);
        Assert.Equal(2, Object.FindObjectsOfType<Rigidbody>().Length);
        Assert.Equal("empty", EngineHost.LastOneShot(gun.GetComponent<AudioSource>()).name);
        // RepairAndReload refills the gun to its maxAmmo of 2.
        gun.RepairAndReload();
        Assert.Equal("2", ammo.text);

        float rest = holder.localPosition.y;
        // A mouse move of 5 on x must turn the holder's yaw past 0.5 degrees within one frame.
        EngineHost.Hold(new string[0], mouseX: 5f);
        EngineHost.Step();
        Assert.True(holder.localRotation.eulerAngles.y > 0.5f);
        float swing = 0f;
        // Over forty frames of W, the holder must at some point bob more than 0.03 from its
        // resting height.
        for (int i = 0; i < 40; i++)
        {
            Hold(1, "W");
            swing = Mathf.Max(swing, Mathf.Abs(holder.localPosition.y - rest));
        }
        Assert.True(swing > 0.03f);
    }
}
