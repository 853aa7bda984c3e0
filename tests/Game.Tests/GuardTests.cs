/*
 * Checks guards, allies and brawlers built in code the way the level holds them, with behaviour
 * trees assembled from MBT nodes, while EngineHost steps the game scene. Guard creates a guard
 * under a post, with its sight volume, alert sign, model and optional health, weapon and tree. The
 * post stays inactive until every part, including the caller's extras, is attached, so all parts
 * wake together. PatrolTree and AllyTree build the node graphs handed to Guard, and Brawler and
 * Press add the brawler encounter on top. Tests read GuardAI's public fields, the alert text,
 * Animator bools, fired animation events, the kill count and positions.
 */
using System;
using MBT;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>Guards (GuardAI run by its behaviour tree), their deaths, allies and brawlers.</summary>
public class GuardTests : GameTest
{
    /// <summary>
    /// A guard 16 m behind the player patrols, sees the player, closes in and shoots, then loses
    /// the player behind a wall.
    /// </summary>
    [Fact]
    public void AGuardPatrolsSpotsThePlayerClosesInShootsAndChasesWhereItLostThem()
    {
        StartGame();
        Transform player = GameObject.FindWithTag("Player").transform;
        // The wall spans x 0.8 to 3.2 and z -3.1 to -0.7. It is on the Environment layer, which
        // the guard's obstructionMask tests, so stepping right puts it between guard and player.
        Wall(new Vector3(2f, 1.5f, -1.9f), new Vector3(2.4f, 3f, 2.4f));
        // This path is a decoy: its waypoint is 24.4 m from the post at z -16, against 6 m for the
        // next path, which NearestPatrolPath picks.
        Path(new Vector3(20f, 0f, -30f));
        Path(new Vector3(0f, 0f, -10f), new Vector3(0f, 0f, 10f));
        GuardAI guard = Guard(new Vector3(0f, 0f, -16f), 100f, PatrolTree);
        Animator model = guard.GetComponentInChildren<Animator>();
        var spotted = new System.Collections.Generic.List<bool>();
        System.Action<bool> onSpotted = spotted.Add;
        // Records every spotted-state change the HUD event reports.
        HudStatusEvents.OnPlayerSpottedChanged += onSpotted;

        // It walks the nearer path at patrol speed, unaware of the player 16 m ahead.
        EngineHost.Run(0.9f);
        // 2.7 m covered along the path in 0.9 s.
        AssertNear(new Vector3(0f, 0f, -13.3f), guard.transform.position, 0.05f);
        // The sight box reaches 0.5 to 12.5 m ahead, so from z -13.3 it ends at -0.8, short of the
        // player.
        Assert.False(guard.isTargetVisible);
        Assert.Equal("", guard._alertText.text);

        // The player comes into its sight volume: it runs in, stops within range and plays the shot.
        for (int i = 0; i < 60 && !model.GetBool("Shoot"); i++)
        {
            // At most 60 frames until the Animator's Shoot bool is set.
            EngineHost.Step();
        }
        Assert.True(guard.isTargetVisible);
        Assert.Equal("!", guard._alertText.text);
        Assert.True(guard.agent.isStopped);
        // It stopped at least 9 m away and no farther than maxAttackRange.
        Assert.InRange(Vector3.Distance(guard.transform.position, player.position), 9f, guard.maxAttackRange);
        HudStatusEvents.OnPlayerSpottedChanged -= onSpotted;
        // Exactly one change, to spotted.
        Assert.Equal(new[] { true }, spotted);

        // The clip's event fires the pistol: a bullet leaves the muzzle toward the player.
        EngineHost.FireAnimationEvent(model, "OnAnimationShootEvent");
        // The animation event is fired by hand; the pistol then leaves a Bullet at its fire point.
        Bullet shot = Object.FindObjectOfType<Bullet>();
        Vector3 velocity = shot.GetComponent<Rigidbody>().velocity;
        // 30 m/s, aimed at the player's pivot raised 0.5, within 5 degrees.
        Assert.Equal(30f, velocity.magnitude, 2);
        Assert.InRange(Vector3.Angle(velocity, player.position + Vector3.up * 0.5f - shot.transform.position), 0f, 5f);

        // The player steps behind a wall: the guard runs to where it last saw them.
        Hold(20, "D");
        // 20 frames of moving right take the player out of sight.
        Assert.False(guard.isTargetVisible);
        Assert.True(guard.IsChaseActive);
        Assert.Equal("?", guard._alertText.text);
        Assert.Equal(guard.chaseSpeed, guard.agent.speed);
        Vector3 lastSeen = guard.lastKnownTargetPosition;
        // The last sighting lies at x 0.5 to 1.2, near the wall's 0.8 edge, and the agent's
        // destination is that point dropped to y = 0.
        Assert.InRange(lastSeen.x, 0.5f, 1.2f);
        AssertNear(new Vector3(lastSeen.x, 0f, lastSeen.z), guard.agent.destination, 0.01f);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>
    /// Noise reaches guards in earshot, even one without HandleEnemyLifeDeath, until a shout starts
    /// a chase, after which noise is ignored.
    /// </summary>
    [Fact]
    public void GuardsHearNoiseUnlessChasingAndAnswerAShoutWithAChase()
    {
        StartGame();
        Transform player = GameObject.FindWithTag("Player").transform;
        GuardAI listener = Guard(new Vector3(-10f, 0f, 0f), 100f);
        // Null health gives this guard no HandleEnemyLifeDeath; neither guard has a tree.
        GuardAI unhurtable = Guard(new Vector3(-10f, 0f, 3f), null);
        EngineHost.Step();

        // A guard without health hears it too.
        Object.Instantiate(NoisePrefab(), new Vector3(-8f, 0.5f, 1f), Quaternion.identity);
        // The NoiseSphere trigger's position is stored exactly as lastNoisePosition.
        EngineHost.Run(0.2f);
        Assert.True(listener.hasHeardNoise);
        Assert.Equal(new Vector3(-8f, 0.5f, 1f), listener.lastNoisePosition);
        Assert.True(unhurtable.hasHeardNoise);

        // A guard facing the player sees them and its tree shouts; the listener in earshot gives chase.
        GuardAI shouter = Guard(new Vector3(0f, 0f, -8f), 100f, go =>
        {
            // The shouter at (0, 0, -8) faces +z, so its sight box spans z -7.5 to 4.5 and holds
            // the player at once.
            IsPlayerVisible sees = go.AddComponent<IsPlayerVisible>();
            sees.child = go.AddComponent<ShoutForHelp>();
            return sees;
        });
        EngineHost.Run(0.1f);
        Assert.True(shouter.isTargetVisible);
        Assert.Equal("HELP!", shouter._alertText.text);
        // The listener, 12.8 m from the shouter, answers: it chases, clears its heard noise, shows
        // OMW! and takes the player's exact position.
        Assert.True(listener.IsChaseActive);
        Assert.False(listener.hasHeardNoise);
        Assert.Equal("OMW!", listener._alertText.text);
        Assert.Equal(player.position, listener.lastKnownTargetPosition);

        // While it chases, new noise is ignored.
        Object.Instantiate(NoisePrefab(), new Vector3(-12f, 0.5f, 0f), Quaternion.identity);
        EngineHost.Run(0.2f);
        // This noise, 2 m from the chasing listener, sets no flag.
        Assert.False(listener.hasHeardNoise);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>
    /// A guard with 10 health and one kinematic ragdoll body dies to a single pistol bullet.
    /// </summary>
    [Fact]
    public void AGuardShotDeadStopsItsTreeFallsAsARagdollDropsItsPistolAndCountsTheKill()
    {
        StartGame();
        Rigidbody head = null;
        GuardAI guard = Guard(new Vector3(0f, 0f, 6f), 10f, PatrolTree, go =>
        {
            head = Child("Head", go.transform, new Vector3(0f, 1.8f, 0f)).gameObject.AddComponent<Rigidbody>();
            head.isKinematic = true;
            head.gameObject.AddComponent<SphereCollider>().radius = 0.2f;
            // The head is the only ragdoll body, so its kinematic flag shows whether the ragdoll
            // was released.
            EngineHost.Set(go.GetComponent<HandleEnemyLifeDeath>(), "_ragdollBodies", new[] { head });
        });
        EngineHost.Step();
        Assert.Equal(0, LevelManager.CarryKillCount);

        // One pistol bullet in its back.
        Hold(1, "Mouse0");
        // The guard stands at z 6 facing +z, the way the player shoots, so the bullet lands in its
        // back; 10 damage meets 10 health.
        EngineHost.Run(0.3f);
        Assert.Equal(1, LevelManager.CarryKillCount);
        Assert.False(guard.GetComponent<MonoBehaviourTree>().enabled);
        Assert.False(guard.GetComponent<MBTExecutor>().enabled);
        Assert.False(guard.enabled);
        Assert.False(guard.agent.enabled);
        Assert.False(guard.GetComponent<CapsuleCollider>().enabled);
        Assert.False(guard.GetComponentInChildren<FieldOfViewReaction>().enabled);
        Assert.Equal(LayerMask.NameToLayer("Dead Body"), guard.gameObject.layer);
        Assert.False(head.isKinematic);

        // The pistol is left behind as a pickup.
        ItemPickable dropped = Object.FindObjectOfType<ItemPickable>();
        // The dropped weapon is unparented from the hand, keeps its NPCWeapon and becomes a
        // trigger pickup holding WeaponPistol.
        Assert.Null(dropped.transform.parent);
        Assert.NotNull(dropped.GetComponent<NPCWeapon>());
        Assert.Equal(GameItem.GameItemType.WeaponPistol, dropped.GetItem().itemType);
        Assert.True(dropped.GetComponent<BoxCollider>().isTrigger);

        // Later hits on the body count nothing more.
        guard.GetComponent<HandleEnemyLifeDeath>().TakeDamage(10f, Vector3.forward, guard.transform.position, DamageType.Ragdoll);
        // A hit on the dead body leaves the count at 1.
        Assert.Equal(1, LevelManager.CarryKillCount);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>
    /// One guard is knocked on by an unseen hit, a neutral one turns hostile when hurt, and a third
    /// is splatted down to a decal.
    /// </summary>
    [Fact]
    public void AHitFromBehindKnocksTheGuardOnAndSendsItAfterTheShooterAndASplatLeavesOnlyADecal()
    {
        StartGame();
        GuardAI guard = Guard(new Vector3(0f, 0f, 6f), 100f);
        GuardAI neutral = Guard(new Vector3(6f, 0f, 6f), 100f);
        neutral.IsNeutral = true;
        GameObject decal = EngineHost.Prefab("BloodDecal");
        // This guard's _deathSprite is the BloodDecal prefab left behind by a splat death.
        GuardAI splatted = Guard(new Vector3(-6f, 0f, 6f), 100f, null, go => EngineHost.Set(go.GetComponent<HandleEnemyLifeDeath>(), "_deathSprite", decal));
        EngineHost.Step();

        // Unseen, it guesses the shot came from 16 m back along its flight and hunts there; with
        // nothing between them, the chase then follows the player.
        guard.GetComponent<HandleEnemyLifeDeath>().TakeDamage(30f, Vector3.forward * 10f, new Vector3(0f, 1.4f, 5.6f), DamageType.Ragdoll);
        // The hit travels along +z, so the guard looks 16 m back the other way: 6 - 16 = -10 on z.
        Assert.Equal(new Vector3(0f, 0f, -10f), guard.lastKnownTargetPosition);
        Assert.True(guard.IsChaseActive);
        Assert.Equal("!", guard._alertText.text);
        EngineHost.Run(0.3f);
        // The force of 10 along +z carries it 0.7 to 1.1 m on within 0.3 s.
        Assert.InRange(guard.transform.position.z, 6.7f, 7.1f);
        // Then its last known point becomes the player's own position, (0, 1, 0).
        Assert.Equal(new Vector3(0f, 1f, 0f), guard.lastKnownTargetPosition);

        // A neutral guard that is hurt turns hostile and goes for the player.
        neutral.GetComponent<HandleEnemyLifeDeath>().TakeDamage(10f, Vector3.zero, neutral.transform.position, DamageType.Ragdoll);
        // 10 of 100 health leaves the neutral guard alive.
        Assert.False(neutral.IsNeutral);
        Assert.True(neutral.IsChaseActive);
        Assert.Equal(GameObject.FindWithTag("Player").transform, neutral.currentTarget);

        // 200 Splat damage against 100 health. After a step the guard is destroyed and the decal
        // sits at its x and z, lifted 0.01.
        splatted.GetComponent<HandleEnemyLifeDeath>().TakeDamage(200f, Vector3.forward * 10f, new Vector3(-6f, 1f, 5.6f), DamageType.Splat);
        EngineHost.Step();
        Assert.True(splatted == null);
        GameObject left = GameObject.Find("BloodDecal(Clone)");
        AssertNear(new Vector3(-6f, 0.01f, 6f), left.transform.position, 0.01f);
        // Only the splat death counts; the other two guards took just 30 and 10 of their 100.
        Assert.Equal(1, LevelManager.CarryKillCount);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>
    /// An ally running AllyTree starts between two AllyTarget guards: near is 8.5 m away, far 12.8
    /// m.
    /// </summary>
    [Fact]
    public void AnAllyChasesTheNearestLivingTargetMovesOnWhenItDiesAndStopsWhenNoneIsLeft()
    {
        StartGame();
        new GameObject("Targets").AddComponent<AllyTargetList>();
        GuardAI near = Guard(new Vector3(-6f, 0f, 10f), 10f, null, go => go.AddComponent<AllyTarget>());
        GuardAI far = Guard(new Vector3(8f, 0f, 14f), 10f, null, go => go.AddComponent<AllyTarget>());
        GuardAI ally = Guard(new Vector3(0f, 0f, 4f), 100f, AllyTree, go =>
        {
            go.tag = "Ally";
            AllyUnit unit = go.AddComponent<AllyUnit>();
            // The AllyUnit is wired to this guard's own blackboard and GuardAI.
            unit.blackboard = go.GetComponent<Blackboard>();
            unit.aiController = go.GetComponent<GuardAI>();
        });
        Blackboard board = ally.GetComponent<Blackboard>();

        EngineHost.Run(2f);
        // After 2 s, both the blackboard's mission target and GuardAI's target are the nearer
        // guard, and ChaseBlind has closed to 1.5 to 2.1 m.
        Assert.Same(near.transform, board.GetVariable<TransformVariable>("MissionTargetTransform").Value);
        Assert.Same(near.transform, ally.currentTarget);
        Assert.InRange(Vector3.Distance(ally.transform.position, near.transform.position), 1.5f, 2.1f);

        // 50 damage kills the 10-health target; within 1 s the ally retargets the far one and
        // heads for its spot.
        near.GetComponent<HandleEnemyLifeDeath>().TakeDamage(50f, Vector3.forward, near.transform.position, DamageType.Ragdoll);
        EngineHost.Run(1f);
        Assert.Same(far.transform, ally.currentTarget);
        AssertNear(new Vector3(8f, 0f, 14f), ally.agent.destination, 0.01f);

        // With no live target left, the Selector falls through to StopNavMeshAgent: the agent is
        // stopped, its path cleared and its target null.
        far.GetComponent<HandleEnemyLifeDeath>().TakeDamage(50f, Vector3.forward, far.transform.position, DamageType.Ragdoll);
        EngineHost.Run(1f);
        Assert.Null(ally.currentTarget);
        Assert.True(ally.agent.isStopped);
        Assert.False(ally.agent.hasPath);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>
    /// TacticalAdvance forms the whole tree; the mission variable exists, but the list holds no
    /// target.
    /// </summary>
    [Fact]
    public void AnAllyLeftWithNoTargetStandsInsteadOfAdvancingTactically()
    {
        StartGame();
        new GameObject("Targets").AddComponent<AllyTargetList>();
        GuardAI ally = Guard(new Vector3(0f, 0f, 4f), 100f, go =>
        {
            go.GetComponent<Blackboard>().AddVariable<TransformVariable>("MissionTargetTransform");
            return go.AddComponent<TacticalAdvance>();
        }, go =>
        {
            AllyUnit unit = go.AddComponent<AllyUnit>();
            unit.blackboard = go.GetComponent<Blackboard>();
            unit.aiController = go.GetComponent<GuardAI>();
        });

        EngineHost.Run(1f);
        Assert.Null(ally.currentTarget);
        // It is still at its start, (0, 0, 4).
        AssertNear(new Vector3(0f, 0f, 4f), ally.transform.position, 0.01f);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>While its mission target lives, chase it blind; else stop.</summary>
    private static Node AllyTree(GameObject go)
    {
        // The variable is added before the nodes that refer to it by name.
        go.GetComponent<Blackboard>().AddVariable<TransformVariable>("MissionTargetTransform");
        IsTargetAlive alive = go.AddComponent<IsTargetAlive>();
        alive.targetTransform = new TransformReference("MissionTargetTransform");
        ChaseBlind chase = go.AddComponent<ChaseBlind>();
        chase.targetToChase = new TransformReference("MissionTargetTransform");
        chase.speed = new FloatReference(5f);
        alive.child = chase;
        // The Selector tries the alive check, with its chase, first; when that fails it runs
        // StopNavMeshAgent.
        return Composite<Selector>(go, alive, go.AddComponent<StopNavMeshAgent>());
    }

    /// <summary>
    /// A 50-health NPC, two 20-health brawlers beside it, a path for the NPC toward z 30 and no
    /// escape path.
    /// </summary>
    [Fact]
    public void RousedBrawlersChaseAndPunchAndOnceBeatenTheNpcHandsOverTheItem()
    {
        StartGame();
        TextMeshProUGUI health = GameObject.Find("HealthText").GetComponent<TextMeshProUGUI>();
        GuardAI npc = Guard(new Vector3(0f, 0f, 12f), 50f);
        BrawlerMelee[] brawlers = { Brawler(new Vector3(-1.5f, 0f, 10.5f)), Brawler(new Vector3(1.5f, 0f, 10.5f)) };
        BrawlerPressEncounter press = Press(npc, brawlers, Path(new Vector3(0f, 0f, 30f)), null);
        // Unprovoked for 0.5 s, the brawlers stay exactly where they were placed.
        EngineHost.Run(0.5f);
        Assert.Equal(new Vector3(-1.5f, 0f, 10.5f), brawlers[0].transform.position);
        Assert.False(brawlers[0].IsAggro);

        // A shot at one rouses the gang; each runs at the player and swings.
        brawlers[0].GetComponent<HandleEnemyLifeDeath>().TakeDamage(10f, Vector3.forward, brawlers[0].transform.position + Vector3.up, DamageType.Ragdoll);
        // One hit on one brawler rouses both.
        Assert.All(brawlers, b => Assert.True(b.IsAggro));
        Animator fists = brawlers[1].GetComponentInChildren<Animator>();
        for (int i = 0; i < 200 && !fists.GetBool("Shoot"); i++)
        {
            // At most 200 frames until the second brawler's Shoot bool is set, by then within 1.8
            // m of the origin.
            EngineHost.Step();
        }
        Assert.InRange(Vector3.Distance(brawlers[1].transform.position, Vector3.zero), 0f, 1.8f);
        // The attack window is opened and closed by hand 0.1 s apart; the fist hitbox deals 15,
        // taking 100 to 85.
        EngineHost.FireAnimationEvent(fists, "EnableAttackCollider");
        EngineHost.Run(0.1f);
        EngineHost.FireAnimationEvent(fists, "DisableAttackCollider");
        Assert.Equal("85", health.text);

        // Both fall; the NPC waits for the player and hands the item over, then walks its path.
        foreach (BrawlerMelee brawler in brawlers)
        {
            // 50 damage kills each 20-health brawler.
            brawler.GetComponent<HandleEnemyLifeDeath>().TakeDamage(50f, Vector3.forward, brawler.transform.position, DamageType.Ragdoll);
        }
        EngineHost.Run(0.5f);
        // No item appears until the player comes; 105 frames forward bring the player to the NPC.
        Assert.Null(Object.FindObjectOfType<ItemPickable>());
        Hold(105, "W");
        ItemPickable item = Object.FindObjectOfType<ItemPickable>();
        Assert.Equal(GameItem.GameItemType.Painter_specialDelivery, item.GetItem().itemType);
        Assert.True(item.GetComponent<Collider>().enabled);
        EngineHost.Run(1f);
        // Then the NPC walks its path and reaches z 13 to 16 within 1 s.
        Assert.InRange(npc.transform.position.z, 13f, 16f);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>
    /// The NPC dies first; the escape path runs from (-20, 0, 12) to (-20, 0, 30).
    /// </summary>
    [Fact]
    public void WhenTheNpcDiesFirstTheNearestBrawlerStealsTheItemAndTheGangEscapes()
    {
        StartGame();
        GuardAI npc = Guard(new Vector3(0f, 0f, 12f), 50f);
        BrawlerMelee[] brawlers = { Brawler(new Vector3(-1.5f, 0f, 10.5f)), Brawler(new Vector3(3f, 0f, 10.5f)) };
        Press(npc, brawlers, null, Path(new Vector3(-20f, 0f, 12f), new Vector3(-20f, 0f, 30f)));
        EngineHost.Run(0.2f);

        // 80 damage against 50 health.
        npc.GetComponent<HandleEnemyLifeDeath>().TakeDamage(80f, Vector3.forward, npc.transform.position, DamageType.Ragdoll);
        EngineHost.Step();
        ItemPickable item = Object.FindObjectOfType<ItemPickable>();
        // The item's collider is off, so the player cannot take it.
        Assert.False(item.GetComponent<Collider>().enabled);
        EngineHost.Run(1f);
        Assert.True(item == null);
        // Brawler 0 is the nearer of the two to the NPC, 2.1 m against 3.4 m. The item is gone
        // within 1 s, and brawler 0 is already on its way toward x -20.
        Assert.InRange(brawlers[0].transform.position.x, -18f, -3f);
        // The other brawler's agent is sent to the first escape waypoint.
        Assert.Equal(new Vector3(-20f, 0f, 12f), brawlers[1].GetComponent<NavMeshAgent>().destination);
        Assert.Empty(EngineHost.Exceptions);
    }

    /// <summary>A brawler: a guard with BrawlerMelee and a fist hitbox on its model.</summary>
    private static BrawlerMelee Brawler(Vector3 position)
    {
        // A 20-health guard without a tree. Its fist trigger, a 0.6 m cube, sits 1.2 up and 0.8
        // ahead under Model.
        return Guard(position, 20f, null, go =>
        {
            go.tag = "Brawler";
            go.AddComponent<BrawlerMelee>();
            GameObject fist = Child("Fist", go.transform.Find("Model"), new Vector3(0f, 1.2f, 0.8f)).gameObject;
            BoxCollider box = fist.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(0.6f, 0.6f, 0.6f);
            fist.AddComponent<BrawlerAttackHitbox>();
        }).GetComponent<BrawlerMelee>();
    }

    /// <summary>
    /// The encounter stays inactive while its fields are set, so it wakes with them. The drop
    /// prefab is a trigger pickup holding Painter_specialDelivery.
    /// </summary>
    private static BrawlerPressEncounter Press(GuardAI npc, BrawlerMelee[] brawlers, PatrolPaths npcPath, PatrolPaths escape)
    {
        var go = new GameObject("BrawlerPress");
        go.SetActive(false);
        BrawlerPressEncounter press = go.AddComponent<BrawlerPressEncounter>();
        EngineHost.Set(press, "victim", npc.GetComponent<HandleEnemyLifeDeath>());
        EngineHost.Set(press, "brawlers", brawlers);
        EngineHost.Set(press, "victimPatrolPath", npcPath);
        EngineHost.Set(press, "escapePath", escape);
        EngineHost.Set(press, "dropItemPrefab", EngineHost.Prefab("PainterDelivery", item =>
        {
            item.AddComponent<BoxCollider>().isTrigger = true;
            item.AddComponent<ItemPickable>().SetItem(new GameItem { itemType = GameItem.GameItemType.Painter_specialDelivery, amount = 1 });
        }));
        go.SetActive(true);
        return press;
    }

    /// <summary>
    /// The noise source is a trigger sphere tagged NoiseSphere.
    /// </summary>
    private static GameObject NoisePrefab()
    {
        return EngineHost.Prefab("NoiseSphere", go =>
        {
            go.tag = "NoiseSphere";
            go.AddComponent<SphereCollider>().isTrigger = true;
            go.AddComponent<NoiseSphere>();
        });
    }

    /// <summary>
    /// The Environment layer is the one Guard puts in obstructionMask, so a wall blocks sight.
    /// </summary>
    private static void Wall(Vector3 center, Vector3 size)
    {
        var wall = new GameObject("Wall");
        wall.layer = LayerMask.NameToLayer("Environment");
        wall.transform.position = center;
        wall.AddComponent<BoxCollider>().size = size;
    }

    /// <summary>
    /// Waypoints become child transforms, in the given order, before PatrolPaths is added.
    /// </summary>
    private static PatrolPaths Path(params Vector3[] waypoints)
    {
        var path = new GameObject("PatrolPath");
        foreach (Vector3 point in waypoints)
        {
            Child("Waypoint", path.transform, point);
        }
        return path.AddComponent<PatrolPaths>();
    }

    /// <summary>
    /// A guard as the level holds it, under a post that picks the nearest patrol path: agent, body,
    /// health, the sight volume, the alert sign, a model with its Animator and NPCAnimator. An armed
    /// guard has a pistol in the hand under the spine and its tree under a Root, with a blackboard
    /// holding "Target"; unarmed NPCs have neither. Without health it has no HandleEnemyLifeDeath.
    /// Extra parts are added before the guard wakes.
    /// </summary>
    private static GuardAI Guard(Vector3 position, float? health, Func<GameObject, Node> tree = null, Action<GameObject> parts = null)
    {
        // The post stays inactive until the end, so every component, including those from tree and
        // parts, wakes at once with its fields set.
        var post = new GameObject("GuardPost");
        post.SetActive(false);
        post.transform.position = position;
        post.AddComponent<NearestPatrolPath>();
        var go = new GameObject("Guard");
        go.transform.SetParent(post.transform, false);
        go.tag = "Guard";
        // The Guards layer matches the guardMask set below.
        go.layer = LayerMask.NameToLayer("Guards");
        go.AddComponent<NavMeshAgent>();
        go.AddComponent<Rigidbody>();
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        // A capsule 2 tall centred 1 up spans y 0 to 2 above the pivot.
        body.center = Vector3.up;
        body.height = 2f;
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        if (health != null)
        {
            HandleEnemyLifeDeath life = go.AddComponent<HandleEnemyLifeDeath>();
            life._enemyHPMax = health.Value;
            EngineHost.Set(life, "_ragdollBodies", new Rigidbody[0]);
        }

        Transform spine = Child("Spine", go.transform, new Vector3(0f, 1.2f, 0f));
        GameObject sign = Child("AlertSign", go.transform, new Vector3(0f, 2.4f, 0f)).gameObject;
        sign.AddComponent<TextMeshPro>();
        GameObject model = Child("Model", go.transform, Vector3.zero).gameObject;
        model.AddComponent<Animator>();
        model.AddComponent<NPCAnimator>();
        // The sight box, 6 × 3 × 12 and centred 6.5 ahead, reaches from 0.5 to 12.5 m in front of
        // the guard.
        GameObject sight = Child("FieldOfView", go.transform, new Vector3(0f, 1f, 6.5f)).gameObject;
        BoxCollider cone = sight.AddComponent<BoxCollider>();
        cone.isTrigger = true;
        cone.size = new Vector3(6f, 3f, 12f);

        GuardAI guard = go.AddComponent<GuardAI>();
        EngineHost.Set(guard, "_alertSign", sign);
        EngineHost.Set(guard, "_rotationSpeed", 8);
        EngineHost.Set(guard, "_spineBone", spine);
        EngineHost.Set(guard, "bulletPrefab", GameScene.BulletPrefab());
        guard.eyePosition = Child("Eye", go.transform, new Vector3(0f, 1.6f, 0f));
        guard.obstructionMask = LayerMask.GetMask("Environment");
        guard.guardMask = LayerMask.GetMask("Guards");
        EngineHost.Set(sight.AddComponent<FieldOfViewReaction>(), "_patrolBehaviour", guard);

        // Only a guard with a tree is armed: it gets a weapon handler holding the pistol prefab,
        // an executor, a blackboard with Target, and a Root over the tree.
        if (tree != null)
        {
            NPCWeaponHandler hands = go.AddComponent<NPCWeaponHandler>();
            EngineHost.Set(hands, "_rightHandSocket", Child("RightHand", spine, new Vector3(0.3f, 0f, 0.3f)));
            EngineHost.Set(hands, "_weaponPrefab", EngineHost.Prefab("GuardPistol", w =>
            {
                EngineHost.Set(w.AddComponent<NPCWeapon>(), "_firePoint", Child("FirePoint", w.transform, new Vector3(0f, 0f, 0.4f)));
            }));
            go.AddComponent<MBTExecutor>();
            go.AddComponent<Blackboard>().AddVariable<TransformVariable>("Target");
            go.AddComponent<Root>().child = tree(go);
        }
        // parts runs after all of this, still before activation.
        parts?.Invoke(go);
        post.SetActive(true);
        return guard;
    }

    /// <summary>On sight: attack config and shoot; unseen and not chasing: patrol; else check and chase the last known position.</summary>
    private static Node PatrolTree(GameObject go)
    {
        // The Selector tries sight first, then patrol, then the check-and-chase sequence.
        IsPlayerVisible visible = go.AddComponent<IsPlayerVisible>();
        visible.abort = Abort.Both;
        visible.child = Composite<Sequence>(go, go.AddComponent<SetAttackConfig>(), go.AddComponent<ShootAction>());
        return Composite<Selector>(go, visible, go.AddComponent<SetPatrolConfig>(),
            Composite<Sequence>(go, go.AddComponent<SetCheckingConfig>(), go.AddComponent<MoveToLastKnownPlayerPosition>()));
    }

    /// <summary>
    /// Adds composite T and appends the children in the order given, which is the order the
    /// composite takes them in.
    /// </summary>
    private static T Composite<T>(GameObject go, params Node[] children) where T : Composite
    {
        T composite = go.AddComponent<T>();
        composite.children.AddRange(children);
        return composite;
    }

    /// <summary>Asserts that the two points lie within the tolerance of each other.</summary>
    internal static void AssertNear(Vector3 expected, Vector3 actual, float tolerance)
    {
        // Compares by distance rather than exact equality, and reports both vectors on failure.
        Assert.True(Vector3.Distance(expected, actual) <= tolerance, "Expected " + expected + ", got " + actual);
    }

    private static Transform Child(string name, Transform parent, Vector3 localPosition)
    {
        // Parented with worldPositionStays false, then placed by its local position.
        Transform child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = localPosition;
        return child;
    }
}
