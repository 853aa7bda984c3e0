/*
 * Drives the game scene frame by frame through EngineHost to check sprite enemies, their spawner,
 * flyers and snipers, caterpillar drops and level hazards. Each test builds its actors in code.
 * SpritePrefab builds an enemy prefab whose fields are set inside the build, so every instance
 * starts with them. Spawner and the other setups keep an object inactive while EngineHost.Set
 * fills its fields, then activate it so the component wakes with them. Results are read from the
 * HUD health text, the PulseRhythm amplitude, LevelManager's kill count and object positions.
 * Every test ends by requiring that no step threw.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.Universal;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>Sprite enemies, ranged ones, caterpillars and hazards.</summary>
public class EnemyTests : GameTest
{
    /// <summary>
    /// Three distinct sprites shared by every prefab SpritePrefab builds, so Assert.Same on the
    /// renderer's sprite tells which pose an enemy shows.
    /// </summary>
    private static readonly Sprite Walk = GameScene.BlankSprite();
    private static readonly Sprite Hurt = GameScene.BlankSprite();
    private static readonly Sprite Dead = GameScene.BlankSprite();

    /// <summary>
    /// Follows one walker through its life: two pistol hits (15 health less 10 a shot leaves 5,
    /// then dead) with one swing at the player in between.
    /// </summary>
    [Fact]
    public void ASpawnedSpriteEnemyChasesStrikesSlowsAndDiesToPistolShots()
    {
        StartGame();
        PulseRhythm pulse = Spawn<PulseRhythm>();
        Transform player = GameObject.FindWithTag("Player").transform;
        TextMeshProUGUI health = GameObject.Find("HealthText").GetComponent<TextMeshProUGUI>();
        Transform point = new GameObject("SpawnPoint").transform;
        point.position = new Vector3(0f, 0f, 8f);
        // A start count of 1, a cap of 6 and a single point, so exactly one walker appears on the
        // first step.
        Spawner(new[] { point }, 1, 6, SpritePrefab("Walker", SpriteEnemyKind.Walker));
        EngineHost.Step();
        SpriteEnemy enemy = Object.FindObjectOfType<SpriteEnemy>();
        // With a point given, the walker stands on it rather than at a position chosen around the
        // player.
        GuardTests.AssertNear(new Vector3(0f, 0f, 8f), enemy.transform.position, 0.1f);

        // The first bullet hurts it and knocks it back before it comes on again.
        Hold(1, "Mouse0");
        // Waits at most 30 frames and stops on the first frame its health leaves the starting 15.
        for (int i = 0; i < 30 && enemy.Health == 15f; i++)
        {
            EngineHost.Step();
        }
        float hitAt = enemy.transform.position.z;
        // 15 - 10 = 5, so one pistol bullet deals 10.
        Assert.Equal(5f, enemy.Health);
        Assert.Same(Hurt, enemy.GetComponentInChildren<SpriteRenderer>().sprite);
        EngineHost.Run(0.1f);
        // Within 0.1 s it is pushed 0.1 to 0.5 m further along +z, the direction the bullet flew.
        Assert.InRange(enemy.transform.position.z - hitAt, 0.1f, 0.5f);

        // It reaches the player and its swing lands once: damage, a slower step and a weaker pulse.
        float amplitude = pulse.Amplitude01;
        // Amplitude is read just before each step, so after the loop it holds the value from the
        // frame before the hit, and the difference below is that hit's drop alone.
        for (int i = 0; i < 300 && health.text == "100"; i++)
        {
            amplitude = pulse.Amplitude01;
            EngineHost.Step();
        }
        // 100 to 88: one swing deals 12.
        Assert.Equal("88", health.text);
        Assert.InRange(amplitude - pulse.Amplitude01, 0.035f, 0.045f);
        float z = player.position.z;
        // With the slow on, 11 frames of walking backwards cover 0.7 m, checked to two decimals.
        Hold(11, "S");
        Assert.Equal(-0.7f, player.position.z - z, 2);
        // Still 88 after those frames, so the swing that landed did not hit again.
        Assert.Equal("88", health.text);

        // The second bullet kills it: the kill counts, the death pose shows, the corpse goes.
        EngineHost.Run(0.5f);
        // After half a second it has come on again, and this bullet takes its remaining 5 health.
        Hold(1, "Mouse0");
        EngineHost.Run(0.1f);
        Assert.True(enemy.IsDead);
        // The kill counts in LevelManager.CarryKillCount.
        Assert.Equal(1, LevelManager.CarryKillCount);
        Assert.Same(Dead, enemy.GetComponentInChildren<SpriteRenderer>().sprite);
        // The corpse keeps its death sprite, then is destroyed within 2.5 s; the == null check
        // relies on Unity's equality for destroyed objects.
        EngineHost.Run(2.5f);
        Assert.True(enemy == null);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>
    /// A walker placed 4 m out reaches the player unaided and must follow when the player retreats
    /// instead of staying at the spot where it struck.
    /// </summary>
    [Fact]
    public void ASpriteEnemyFollowsThePlayerWhoBacksOutOfItsReach()
    {
        StartGame();
        TextMeshProUGUI health = GameObject.Find("HealthText").GetComponent<TextMeshProUGUI>();
        SpriteEnemy enemy = Object.Instantiate(SpritePrefab("Walker", SpriteEnemyKind.Walker), new Vector3(0f, 0f, 4f), Quaternion.identity);
        // Waits at most 100 frames for the first swing to land.
        for (int i = 0; i < 100 && health.text == "100"; i++)
        {
            EngineHost.Step();
        }
        Assert.Equal("88", health.text);

        // The player backs off 3 m; once its swing is over it comes on again.
        float struckAt = enemy.transform.position.z;
        Hold(50, "S");
        EngineHost.Run(1f);
        // Its z fell by 2 to 5 m, so it moved after the retreating player.
        Assert.InRange(struckAt - enemy.transform.position.z, 2f, 5f);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>
    /// A start count of 3 against a cap of 2 gives only two enemies, and with no points they are
    /// placed around the player.
    /// </summary>
    [Fact]
    public void TheSpawnerRingsThePlayerUpToItsCapRefillsAndStopsOnceThePlayerIsDead()
    {
        StartGame();
        Transform player = GameObject.FindWithTag("Player").transform;
        Spawner(new Transform[0], 3, 2, SpritePrefab("Walker", SpriteEnemyKind.Walker));
        EngineHost.Step();
        SpriteEnemy[] enemies = Object.FindObjectsOfType<SpriteEnemy>();
        Assert.Equal(2, enemies.Length);
        // The player's pivot is at its capsule's middle, so one unit down is its feet; each enemy
        // stands 8 to 14 m from there, on the ground at y = 0.
        Assert.All(enemies, e => Assert.InRange(Vector3.Distance(e.transform.position, player.position - Vector3.up), 8f, 14f));
        Assert.All(enemies, e => Assert.Equal(0f, e.transform.position.y));

        // 50 damage against 15 health kills the first. With a 3 s interval, 4 s is long enough to
        // refill back to 2.
        enemies[0].TakeDamage(50f, Vector3.zero, enemies[0].transform.position, DamageType.Ragdoll);
        EngineHost.Run(4f);
        Assert.Equal(2, Object.FindObjectsOfType<SpriteEnemy>().Length);

        // 200 damage kills the player. After the second enemy dies, one enemy is left even after 8
        // s, more than two intervals, so spawning has stopped.
        player.GetComponent<PlayerHandleHealth>().TakeDamage(200f, Vector3.zero, player.position, DamageType.Ragdoll);
        enemies[1].TakeDamage(50f, Vector3.zero, enemies[1].transform.position, DamageType.Ragdoll);
        EngineHost.Run(8f);
        Assert.Single(Object.FindObjectsOfType<SpriteEnemy>());
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>
    /// A Flyer carrying SpriteFlyer with an enemy bullet prefab and a 3 s fire interval, starting
    /// 24 m out.
    /// </summary>
    [Fact]
    public void AFlyerClosesToFiringRangeItsShotSlowsThePlayerAndItBacksOffWhenRushed()
    {
        StartGame();
        PulseRhythm pulse = Spawn<PulseRhythm>();
        Transform player = GameObject.FindWithTag("Player").transform;
        SpriteEnemy flyer = Object.Instantiate(SpritePrefab("Flyer", SpriteEnemyKind.Flyer, go =>
        {
            SpriteFlyer gun = go.AddComponent<SpriteFlyer>();
            EngineHost.Set(gun, "bulletPrefab", EnemyBullet());
            EngineHost.Set(gun, "fireInterval", 3f);
        }), new Vector3(0f, 0f, 24f), Quaternion.identity);

        // It flies in to 18 m, hovering 2.8 m up, and fires; the hit slows the player and the pulse.
        float amplitude = pulse.Amplitude01;
        // Steps until one frame's amplitude drop passes 0.03, which marks its bullet hitting;
        // amplitude again holds the value from before the step.
        for (int i = 0; i < 300 && amplitude - pulse.Amplitude01 < 0.03f; i++)
        {
            amplitude = pulse.Amplitude01;
            EngineHost.Step();
        }
        Assert.InRange(amplitude - pulse.Amplitude01, 0.035f, 0.045f);
        // It holds between 17 and 18.1 m, hovering at 2.8 to two decimals.
        Assert.InRange(flyer.transform.position.z, 17f, 18.1f);
        Assert.Equal(2.8f, flyer.transform.position.y, 2);
        // Forward steps are slowed the same way: 11 frames cover 0.7 m.
        EngineHost.Run(0.3f);
        float z = player.position.z;
        Hold(11, "W");
        Assert.Equal(0.7f, player.position.z - z, 2);

        // Rushed closer than 8 m, it backs off instead of coming to blows.
        float held = flyer.transform.position.z;
        // After 200 frames of rushing forward its z has grown by 2 to 10 m, so it retreated.
        Hold(200, "W");
        Assert.InRange(flyer.transform.position.z - held, 2f, 10f);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>
    /// A Runner-kind sniper at speed 6. The Environment-layer ledge is a 4 × 3 × 4 box centred at
    /// (11.6, 1.5, 0), so its top face lies at y = 1.5 + 1.5 = 3 and spans x 9.6 to 13.6.
    /// </summary>
    [Fact]
    public void ASniperClimbsToHighGroundAboveThePlayerAndFiresOnlyFromThere()
    {
        StartGame();
        var ledge = new GameObject("Ledge");
        ledge.layer = LayerMask.NameToLayer("Environment");
        ledge.transform.position = new Vector3(11.6f, 1.5f, 0f);
        ledge.AddComponent<BoxCollider>().size = new Vector3(4f, 3f, 4f);
        SpriteEnemy sniper = Object.Instantiate(SpritePrefab("Sniper", SpriteEnemyKind.Runner, go =>
        {
            EngineHost.Set(go.AddComponent<SpriteSniper>(), "bulletPrefab", EnemyBullet());
        }, 6f), new Vector3(0f, 0f, 16f), Quaternion.identity);
        EngineHost.Step();
        // After one step its agent heads for (10, 3, 0), on that top face 0.4 m in from its x =
        // 9.6 side.
        GuardTests.AssertNear(new Vector3(10f, 3f, 0f), sniper.Agent.destination, 0.01f);

        // Waits at most 200 frames for any Bullet to exist.
        for (int i = 0; i < 200 && Object.FindObjectOfType<Bullet>() == null; i++)
        {
            EngineHost.Step();
        }
        Bullet shot = Object.FindObjectOfType<Bullet>();
        // The first bullet appears only once it stands 2.4 to 3 up on the ledge.
        Assert.InRange(sniper.transform.position.y, 2.4f, 3f);
        // The shot aims at the player's pivot raised 0.85, within 2 degrees of the bullet's
        // velocity.
        Vector3 aim = GameObject.FindWithTag("Player").transform.position + Vector3.up * 0.85f;
        Assert.InRange(Vector3.Angle(shot.GetComponent<Rigidbody>().velocity, aim - shot.transform.position), 0f, 2f);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>
    /// The nest stays inactive while its children and fields are set, so CaterpillarSpawner wakes
    /// with them. Equal min and max intervals make the rate exactly one drop a second.
    /// </summary>
    [Fact]
    public void CaterpillarsDropWhileThePlayerIsInTheZoneUpToTheCap()
    {
        StartGame();
        var nest = new GameObject("CaterpillarNest");
        nest.SetActive(false);
        Transform drop = new GameObject("CaterSpawn").transform;
        drop.SetParent(nest.transform, false);
        drop.position = new Vector3(0f, 8f, 8f);
        var zone = new GameObject("Spawn trigger");
        zone.transform.SetParent(nest.transform, false);
        zone.transform.position = new Vector3(0f, 1.5f, 8f);
        // The trigger zone, centred at (0, 1.5, 8) with size 6 × 3 × 6, covers x -3..3, y 0..3 and
        // z 5..11; the player starts outside it, so nothing drops in the first 2 s.
        zone.AddComponent<BoxCollider>().size = new Vector3(6f, 3f, 6f);
        CaterpillarSpawner spawner = nest.AddComponent<CaterpillarSpawner>();
        EngineHost.Set(spawner, "caterSpawn", drop);
        EngineHost.Set(spawner, "maxAlive", 2);
        EngineHost.Set(spawner, "minSpawnInterval", 1f);
        EngineHost.Set(spawner, "maxSpawnInterval", 1f);
        // Each caterpillar has an agent, a 0.6 m capsule resting on its pivot, 5 health and no
        // ragdoll bodies.
        EngineHost.Set(spawner, "caterpillarPrefab", EngineHost.Prefab("Caterpillar", go =>
        {
            go.AddComponent<NavMeshAgent>();
            CapsuleCollider body = go.AddComponent<CapsuleCollider>();
            body.height = 0.6f;
            body.center = new Vector3(0f, 0.3f, 0f);
            HandleEnemyLifeDeath life = go.AddComponent<HandleEnemyLifeDeath>();
            life._enemyHPMax = 5f;
            EngineHost.Set(life, "_ragdollBodies", new Rigidbody[0]);
        }));
        nest.SetActive(true);

        EngineHost.Run(2f);
        Assert.Null(GameObject.Find("Caterpillar(Clone)"));

        // The player walks in: one drops at once, AI off while it falls, on once it lands.
        Hold(60, "W");
        // After 60 frames forward the player is inside, and the first caterpillar dropped from y =
        // 8 is still falling.
        GameObject first = GameObject.Find("Caterpillar(Clone)");
        Assert.InRange(first.transform.position.y, 1f, 7.9f);
        Assert.False(first.GetComponent<NavMeshAgent>().enabled);
        EngineHost.Run(1f);
        // It comes to rest on the ground at y = 0 with its agent enabled again.
        Assert.Equal(0f, first.transform.position.y, 3);
        Assert.True(first.GetComponent<NavMeshAgent>().enabled);

        // One more a second later, then no more than two alive.
        EngineHost.Run(3f);
        // Counted by their NpcGroundDrop components: three more seconds at one a second still
        // leave 2, the cap.
        Assert.Equal(2, Object.FindObjectsOfType<NpcGroundDrop>().Length);

        // Out of the zone, no more come even when there is room, also after the spawner was
        // switched off and on again while the player stood in it.
        spawner.enabled = false;
        // The spawner is switched off and on while the player stands inside.
        EngineHost.Step();
        spawner.enabled = true;
        EngineHost.Step();
        // 60 frames backwards take the player out. Destroying the first caterpillar frees a slot,
        // yet 3 s later only one is alive.
        Hold(60, "S");
        Object.Destroy(first);
        EngineHost.Run(3f);
        Assert.Single(Object.FindObjectsOfType<NpcGroundDrop>());

        // A hit kills the one left: the kill counts and it lies as a dead body.
        GameObject last = Object.FindObjectOfType<NpcGroundDrop>().gameObject;
        // 10 damage against 5 health kills it.
        last.GetComponent<HandleEnemyLifeDeath>().TakeDamage(10f, Vector3.forward, last.transform.position, DamageType.Ragdoll);
        Assert.Equal(1, LevelManager.CarryKillCount);
        Assert.Equal(LayerMask.NameToLayer("Dead Body"), last.layer);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>
    /// An acid pool, a rock fall, a bounce pad and a breakable crate, each built with Hazard. The
    /// pool is activated only after its 1 s activeDuration is set.
    /// </summary>
    [Fact]
    public void HazardsBurnThePlayerDropRocksBounceEnemiesAndBreakIntoDebris()
    {
        StartGame();
        TextMeshProUGUI health = GameObject.Find("HealthText").GetComponent<TextMeshProUGUI>();
        GameObject pool = Hazard("AcidPool", new Vector3(0f, 0f, 0f), new Vector3(3f, 0.5f, 3f), typeof(DecalProjector));
        pool.SetActive(false);
        EngineHost.Set(pool.AddComponent<HazardPool>(), "activeDuration", 1f);
        pool.SetActive(true);
        GameObject rocks = Hazard("RockFallZone", new Vector3(0f, 1f, 3f), new Vector3(4f, 2f, 1f));
        Rigidbody rock = Hazard("Rock", new Vector3(0f, 6f, 4f), Vector3.one, typeof(Rigidbody)).GetComponent<Rigidbody>();
        // The rock is solid and kinematic until the fall zone releases it. The zone at (0, 1, 3),
        // sized 4 × 2 × 1, spans z 2.5 to 3.5.
        rock.GetComponent<BoxCollider>().isTrigger = false;
        rock.isKinematic = true;
        EngineHost.Set(rocks.AddComponent<FallingTrigger>(), "_bodies", new[] { rock });
        GameObject pad = Hazard("BouncePad", new Vector3(8.5f, 0.25f, 11.9f), new Vector3(1.5f, 0.5f, 1.5f), typeof(AudioSource));
        BouncePoint bounce = pad.AddComponent<BouncePoint>();
        EngineHost.Set(bounce, "audioSource", pad.GetComponent<AudioSource>());
        EngineHost.Set(bounce, "bounceSound", GameScene.Clip("boing"));
        // The pad plays the boing clip through its own AudioSource, whose one-shots are counted
        // below.
        EngineHost.Set(bounce, "usePlatformUp", false);

        // Standing in the acid burns 15 a second until the pool fades away.
        EngineHost.Run(1f);
        // The player stands in the pool: 15 burned in 1 s takes 100 to 85.
        Assert.Equal("85", health.text);
        EngineHost.Run(2f);
        // Two seconds later the pool is destroyed and health stays at 85.
        Assert.True(pool == null);
        Assert.Equal("85", health.text);

        // An enemy that steps on the pad on its way to the player is thrown back off it.
        SpriteEnemy enemy = Object.Instantiate(SpritePrefab("Walker", SpriteEnemyKind.Walker), new Vector3(10f, 0f, 14f), Quaternion.identity);
        // The walker starts at (10, 0, 14), and its way to the player crosses the pad at (8.5,
        // 0.25, 11.9).
        AudioSource boing = pad.GetComponent<AudioSource>();
        // Waits at most 100 frames for the pad's first sound.
        for (int i = 0; i < 100 && EngineHost.OneShotCount(boing) == 0; i++)
        {
            EngineHost.Step();
        }
        float before = enemy.transform.position.z;
        EngineHost.Run(0.3f);
        Assert.Equal(1, EngineHost.OneShotCount(boing));
        // One bounce only, and within 0.3 s the walker is thrown 2 to 5 m back along +z.
        Assert.InRange(enemy.transform.position.z - before, 2f, 5f);

        // Walking into the zone brings the rock down.
        Hold(30, "W");
        EngineHost.Run(0.5f);
        // The rock has lost its kinematic flag and dropped from y = 6 to at most 5.
        Assert.False(rock.isKinematic);
        Assert.InRange(rock.position.y, 0f, 5f);

        // A crate breaks on the second hit into its debris, once, though more of the volley lands
        // in the same frame.
        GameObject crate = Hazard("Crate", new Vector3(-5f, 0.5f, 5f), Vector3.one, typeof(Rigidbody));
        // The crate has 15 HP (_lHP), and its debris prefab holds one plank child.
        crate.GetComponent<BoxCollider>().isTrigger = false;
        crate.GetComponent<Rigidbody>().isKinematic = true;
        DestractableObject breakable = crate.AddComponent<DestractableObject>();
        EngineHost.Set(breakable, "_lHP", 15f);
        EngineHost.Set(breakable, "_destroyedObj", EngineHost.Prefab("CrateDebris", d => new GameObject("Plank").transform.SetParent(d.transform)).transform);
        breakable.TakeDamage(10f, Vector3.forward, crate.transform.position, DamageType.Ragdoll);
        // The first 10 leaves it at 5 and hands its body to physics.
        Assert.False(crate.GetComponent<Rigidbody>().isKinematic);
        // The second hit breaks it at -5. The third lands in the same frame on the already broken
        // crate.
        breakable.TakeDamage(10f, Vector3.forward, crate.transform.position, DamageType.Ragdoll);
        breakable.TakeDamage(10f, Vector3.forward, crate.transform.position, DamageType.Ragdoll);
        EngineHost.Step();
        Assert.True(crate == null);
        // Only one debris instance exists, placed at the crate's x of -5.
        Assert.Single(Array.FindAll(Object.FindObjectsOfType<GameObject>(), d => d.name == "CrateDebris(Clone)"));
        Assert.Equal(-5f, GameObject.Find("CrateDebris(Clone)").transform.position.x, 1);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>A scene object with a trigger box and the given components.</summary>
    private static GameObject Hazard(string name, Vector3 position, Vector3 size, params Type[] components)
    {
        // The constructor adds the listed components first. The box is added last as a trigger, so
        // callers that need a solid body clear isTrigger themselves.
        var go = new GameObject(name, components);
        go.transform.position = position;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = size;
        return go;
    }

    /// <summary>
    /// Gravity is off so the bullet flies straight; its body is light (0.05 mass) with a 0.1 radius
    /// sphere.
    /// </summary>
    private static GameObject EnemyBullet()
    {
        return EngineHost.Prefab("EnemyBullet", go =>
        {
            Rigidbody body = go.AddComponent<Rigidbody>();
            body.useGravity = false;
            body.mass = 0.05f;
            go.AddComponent<SphereCollider>().radius = 0.1f;
            go.AddComponent<Bullet>();
        });
    }

    /// <summary>
    /// A sprite enemy prefab: agent, trigger body, a sprite visual with its poses, 15 health, and a
    /// reach of 2.2 from its feet to the chest of the player, whose pivot is at the capsule's middle.
    /// </summary>
    private static SpriteEnemy SpritePrefab(string name, SpriteEnemyKind kind, Action<GameObject> parts = null, float speed = 2.6f)
    {
        // The capsule, 2.2 tall and centred 1.1 up, stands on the pivot. Fields are set inside the
        // build, and parts runs last so any extra component finds the SpriteEnemy already there.
        return EngineHost.Prefab(name, go =>
        {
            go.AddComponent<NavMeshAgent>();
            CapsuleCollider body = go.AddComponent<CapsuleCollider>();
            body.isTrigger = true;
            body.height = 2.2f;
            body.radius = 0.7f;
            body.center = new Vector3(0f, 1.1f, 0f);
            GameObject visual = new GameObject("Visual");
            visual.transform.SetParent(go.transform, false);
            visual.AddComponent<SpriteRenderer>();
            SpriteEnemy enemy = go.AddComponent<SpriteEnemy>();
            EngineHost.Set(enemy, "kind", kind);
            EngineHost.Set(enemy, "health", 15f);
            EngineHost.Set(enemy, "moveSpeed", speed);
            EngineHost.Set(enemy, "attackRange", 2.2f);
            EngineHost.Set(enemy, "moveSprite", Walk);
            EngineHost.Set(enemy, "hurtSprite", Hurt);
            EngineHost.Set(enemy, "deathSprite", Dead);
            parts?.Invoke(go);
        }).GetComponent<SpriteEnemy>();
    }

    /// <summary>
    /// The object stays inactive while its fields are set, so the spawner wakes with its points,
    /// kinds, counts and 3 s interval.
    /// </summary>
    private static SpriteEnemySpawner Spawner(Transform[] points, int startCount, int maxAlive, params SpriteEnemy[] kinds)
    {
        var go = new GameObject("SpriteEnemySpawner");
        go.SetActive(false);
        SpriteEnemySpawner spawner = go.AddComponent<SpriteEnemySpawner>();
        EngineHost.Set(spawner, "points", points);
        EngineHost.Set(spawner, "kinds", kinds);
        EngineHost.Set(spawner, "startCount", startCount);
        EngineHost.Set(spawner, "maxAlive", maxAlive);
        EngineHost.Set(spawner, "interval", 3f);
        go.SetActive(true);
        return spawner;
    }
}
