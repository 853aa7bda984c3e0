/*
 * Tests the world quests and puzzles through DialogueScene and the engine host. Each test builds
 * its props inside DialogueScene.Start's setup, then drives input by pressing E at what the player
 * faces, holding keys, or choosing dialogue options. Assertions read QuestManager status, the
 * PlayerInventory, counts of live objects by name, and the state of the spawned clones. Covered
 * here: counted pickups, the item booth, harpoon tethers, debug keys, the pipes puzzle and its
 * rolling reward, the turret quiz guarding an acid wall, and the node puzzle whose trap summons a
 * ghost granny. PressE and Count are shared by most tests, and TurretScene is shared by the two
 * turret tests.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

/// <summary>The quests and puzzles a player works through in the world.</summary>
public class QuestJobTests : GameTest
{
    /// <summary>A solid box of one unit at eye height, where the player's look meets it.</summary>
    private static GameObject Prop(string name, float z, float x = 0f)
    {
        GameObject go = DialogueScene.Marker(name, new Vector3(x, 1.6f, z));
        go.AddComponent<BoxCollider>();
        return go;
    }

    private static void PressE()
    {
        // E is held for a single step, then half a second runs so that destroys, spawns and
        // animations settle before the test asserts.
        EngineHost.Hold("E");
        EngineHost.Step();
        EngineHost.Run(0.5f);
    }

    private static int Count(string name)
    {
        // FindObjectsOfType skips inactive objects, so only live ones count; spawned copies are
        // matched by the "(Clone)" suffix that Instantiate appends.
        return Object.FindObjectsOfType<GameObject>().Count(g => g.name == name);
    }

    [Fact]
    public void CountedItemsWaitForTheirQuestAndTheLastOneCompletesIt()
    {
        DialogueScene.Start(() =>
        {
            // Two stones sit one behind the other on the player's line, both for quest "003",
            // which needs 2.
            foreach (float z in new[] { 2f, 2.8f })
            {
                QuestCountingItem stone = Prop("Stone", z).AddComponent<QuestCountingItem>();
                stone.questID = "003";
                stone.targetAmountTotal = 2;
            }
        });

        // While the quest has not started, pressing E takes nothing and both stones remain.
        PressE();
        Assert.Equal(2, Count("Stone"));

        QuestManager.Instance.SetQuestStatus("003", QuestStatus.Started);
        // Once started, each press takes the stone in front; the first leaves the quest Started,
        // and the second reaches the total of 2 and completes it.
        PressE();
        Assert.Equal(1, Count("Stone"));
        Assert.Equal(QuestStatus.Started, QuestManager.Instance.GetQuestStatus("003"));
        PressE();
        Assert.Equal(0, Count("Stone"));
        Assert.Equal(QuestStatus.Completed, QuestManager.Instance.GetQuestStatus("003"));
    }

    [Fact]
    public void TheBoothTakesEachRequiredItemOnceAndCallsAlliesWhenAllAreIn()
    {
        BoothQuestController booth = null;
        var visuals = new List<GameObject>();
        DialogueScene.Start(() =>
        {
            booth = Prop("Booth", 2f).AddComponent<BoothQuestController>();
            var requirements = new List<BoothQuestController.QuestItemRequirement>();
            // One requirement per item type, each with a hidden slot visual placed at the booth
            // that shows once that item is handed in.
            foreach (GameItem.GameItemType type in new[] { GameItem.GameItemType.Armature, GameItem.GameItemType.Bottle })
            {
                GameObject visual = DialogueScene.Marker("Slot" + type, booth.transform.position);
                visual.SetActive(false);
                visuals.Add(visual);
                requirements.Add(new BoothQuestController.QuestItemRequirement { name = type.ToString(), itemType = type, visualObject = visual });
            }
            // The booth's required items, ally prefab and spawn points are private fields, so they
            // are set through EngineHost.Set.
            EngineHost.Set(booth, "_requiredItems", requirements);
            EngineHost.Set(booth, "_allyGuardPrefab", EngineHost.Prefab("Ally"));
            EngineHost.Set(booth, "_spawnPoints", new[]
            {
                DialogueScene.Marker("AllyPoint1", new Vector3(5f, 0f, 0f)).transform,
                DialogueScene.Marker("AllyPoint2", new Vector3(-5f, 0f, 0f)).transform
            });
        });
        PlayerInventory inventory = PlayerInventory.Instance;

        // With an empty inventory a press fills no slot.
        PressE();
        Assert.False(visuals[0].activeSelf);

        // The single Armature is taken and its slot shown, but with Bottle still missing no ally
        // spawns.
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.Armature));
        PressE();
        Assert.False(inventory.HasItem(GameItem.GameItemType.Armature, 1));
        Assert.True(visuals[0].activeSelf);
        Assert.False(visuals[1].activeSelf);
        Assert.Equal(0, Count("Ally(Clone)"));

        // Of two Bottles only one is taken (one left, not two); with every slot filled, two allies
        // spawn, one for each spawn point.
        inventory.AddItemMergeAmount(Item(GameItem.GameItemType.Bottle, 2));
        PressE();
        Assert.True(visuals[1].activeSelf);
        Assert.True(inventory.HasItem(GameItem.GameItemType.Bottle, 1));
        Assert.False(inventory.HasItem(GameItem.GameItemType.Bottle, 2));
        Assert.Equal(2, Count("Ally(Clone)"));

        // A further press with a Bottle still held takes nothing and spawns no more allies, so
        // each requirement is filled only once.
        PressE();
        Assert.Equal(2, Count("Ally(Clone)"));
        Assert.True(inventory.HasItem(GameItem.GameItemType.Bottle, 1));
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void ReleasingEveryHarpoonFreesTheFish()
    {
        FishHarpoonQuest fish = null;
        AudioSource growl = null;
        int freed = 0;
        var tethers = new List<HarpoonTether>();
        DialogueScene.Start(() =>
        {
            GameObject fishObject = DialogueScene.Marker("Fish", new Vector3(0f, 5f, 6f));
            foreach (float z in new[] { 2f, 2.6f })
            {
                GameObject harpoon = DialogueScene.Marker("Harpoon", new Vector3(0f, 1.6f, z));
                // worldPositionStays keeps the harpoons at eye height even though the fish sits at
                // y = 5.
                harpoon.transform.SetParent(fishObject.transform, true);
                HarpoonTether tether = harpoon.AddComponent<HarpoonTether>();
                // A radius of 0.2 keeps each press on one harpoon, since the two are 0.6 apart
                // along z.
                EngineHost.Set(tether, "interactRadius", 0.2f);
                tethers.Add(tether);
            }
            fish = fishObject.AddComponent<FishHarpoonQuest>();
            growl = fishObject.AddComponent<AudioSource>();
            EngineHost.Set(fish, "fishAudioSrc", growl);
            EngineHost.Set(fish, "fishGrowlClip", GameScene.Clip("growl"));
            var onAllReleased = new UnityEvent();
            onAllReleased.AddListener(() => freed++);
            EngineHost.Set(fish, "onAllReleased", onAllReleased);
        });
        LineRenderer line = tethers[0].GetComponent<LineRenderer>();

        // The first press frees the nearer harpoon and hides its line; the fish growls once as a
        // one-shot but stays uncompleted.
        PressE();
        Assert.False(tethers[0].IsAttached);
        Assert.False(line.enabled);
        Assert.True(tethers[1].IsAttached);
        Assert.False(fish.IsCompleted);
        Assert.Equal(1, EngineHost.OneShotCount(growl));

        // Freeing the last harpoon completes the fish and raises onAllReleased once.
        PressE();
        Assert.False(tethers[1].IsAttached);
        Assert.True(fish.IsCompleted);
        Assert.Equal(1, freed);
    }

    [Fact]
    public void DebugKeysForceTheQuestStatusAndTheLoadoutKeyTeleportsAndGivesItems()
    {
        DialogueScene.Start(() =>
        {
            new GameObject("QuestDebugger").AddComponent<QuestDebugger>().questID = "002";
            DebugTeleportLoadout loadout = new GameObject("Loadout").AddComponent<DebugTeleportLoadout>();
            EngineHost.Set(loadout, "point", DialogueScene.Marker("Point", new Vector3(20f, 1f, 30f)).transform);
            // The list holds Bottle, None, Bottle; the loadout assert below expects a single entry
            // of amount 2, so the two Bottles merge and None adds nothing.
            EngineHost.Set(loadout, "items", new List<GameItem.GameItemType> { GameItem.GameItemType.Bottle, GameItem.GameItemType.None, GameItem.GameItemType.Bottle });
        });
        QuestManager quests = QuestManager.Instance;

        // F5, F6 and F7 force quest "002" to Started, Completed and back to None, in that order.
        Hold(1, "F5");
        Assert.Equal(QuestStatus.Started, quests.GetQuestStatus("002"));
        Hold(1, "F6");
        Assert.Equal(QuestStatus.Completed, quests.GetQuestStatus("002"));
        Hold(1, "F7");
        Assert.Equal(QuestStatus.None, quests.GetQuestStatus("002"));

        // After Q, one more step lets the teleport land before the player's position is read; it
        // must end within 0.1 of the point.
        Hold(1, "Q");
        EngineHost.Step();
        Vector3 player = GameObject.FindWithTag("Player").transform.position;
        Assert.InRange(Vector3.Distance(new Vector3(20f, 1f, 30f), player), 0f, 0.1f);
        Assert.Single(PlayerInventory.Instance.GetItemList());
        Assert.Equal(2, PlayerInventory.Instance.GetItemList()[0].amount);
    }
    [Fact]
    public void TurningEveryPipeRightRaisesTheSlimesAndSendsTheRewardToItsPickupZone()
    {
        PipesQuest quest = null;
        ItemPickable pickable = null;
        DialogueScene.Start(() =>
        {
            GameObject pipes = DialogueScene.Marker("Pipes", Vector3.zero);
            AudioSource turnSound = pipes.AddComponent<AudioSource>();
            // Two pipes stand at x = 0 and x = 3, both at z = 2, under the Pipes parent that also
            // holds the shared turn sound.
            foreach (float x in new[] { 0f, 3f })
            {
                GameObject piece = Prop("Pipe", 2f, x);
                piece.transform.SetParent(pipes.transform, true);
                PipeInteracting pipe = piece.AddComponent<PipeInteracting>();
                pipe.pipeSource = turnSound;
                pipe.pipeTurnClip = GameScene.Clip("turn");
                // Only the pipe at x = 0 gets a saved correct rotation and starts turned 180°;
                // afterwards one press gives one correct pipe and a second press completes the
                // quest.
                if (x == 0f)
                {
                    EngineHost.Set(pipe, "hasSavedCorrectRotation", true);
                    piece.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                }
            }
            // With Pipes at the origin the slimes' local y is -2; at a rise speed of 4 they need
            // half a second to reach 0, well within the 1.5 s run after completion.
            GameObject slimes = DialogueScene.Marker("Slimes", new Vector3(0f, -2f, 10f));
            slimes.transform.SetParent(pipes.transform, true);

            // The reward starts as a kinematic body with a trigger collider, and its child pickup
            // has its collider and ItemPickable disabled until it reaches the zone.
            GameObject reward = DialogueScene.Marker("Reward", new Vector3(0f, 0.5f, 12f));
            Rigidbody body = reward.AddComponent<Rigidbody>();
            body.isKinematic = true;
            BoxCollider worldCollider = reward.AddComponent<BoxCollider>();
            worldCollider.isTrigger = true;
            GameObject pick = DialogueScene.Marker("RewardPickup", reward.transform.position);
            pick.transform.SetParent(reward.transform, true);
            BoxCollider pickCollider = pick.AddComponent<BoxCollider>();
            pickCollider.enabled = false;
            pickable = pick.AddComponent<ItemPickable>();
            PipeQuestReward mover = reward.AddComponent<PipeQuestReward>();
            // The reward moves from z = 12 toward the end marker at z = 6 and crosses the zone at
            // z = 8 on the way.
            EngineHost.Set(mover, "_weaponSpawnDirection", DialogueScene.Marker("RewardEnd", new Vector3(0f, 0f, 6f)).transform);

            GameObject zone = DialogueScene.Marker("RewardZone", new Vector3(0f, 0.5f, 8f));
            zone.AddComponent<BoxCollider>().isTrigger = true;
            // The zone script receives the body, the mover, both colliders and the pickable, and
            // switches them over when the reward enters.
            PipeQuestRewardTriggerZone zoneScript = zone.AddComponent<PipeQuestRewardTriggerZone>();
            EngineHost.Set(zoneScript, "rb", body);
            EngineHost.Set(zoneScript, "_moveScript", mover);
            EngineHost.Set(zoneScript, "_mainPickCollider", pickCollider);
            EngineHost.Set(zoneScript, "_worldCollider", worldCollider);
            EngineHost.Set(zoneScript, "_itemPickable", pickable);

            quest = pipes.AddComponent<PipesQuest>();
            EngineHost.Set(quest, "slimes", slimes.transform);
            EngineHost.Set(quest, "slimeRiseSpeed", 4f);
            var onCompleted = new UnityEvent();
            // Completing the quest starts the reward moving.
            onCompleted.AddListener(mover.StartMovingReward);
            EngineHost.Set(quest, "onCompleted", onCompleted);
        });
        Assert.False(pickable.enabled);

        PressE();
        Assert.Equal(1, quest.CorrectCount);
        Assert.False(quest.IsComplete);

        PressE();
        Assert.True(quest.IsComplete);
        // After 1.5 s the reward has reached the zone: the pickable is enabled, the body is no
        // longer kinematic and z lies between 6.5 and 9.
        EngineHost.Run(1.5f);
        Assert.Equal(0f, GameObject.Find("Slimes").transform.localPosition.y, 3);
        Assert.True(pickable.enabled);
        Assert.False(pickable.GetComponentInParent<Rigidbody>().isKinematic);
        Assert.InRange(pickable.transform.position.z, 6.5f, 9f);
    }

    private static TurretPathGuard TurretScene()
    {
        GameObject zone = DialogueScene.Marker("TurretZone", new Vector3(0f, 1f, 0f));
        BoxCollider zoneBox = zone.AddComponent<BoxCollider>();
        zoneBox.isTrigger = true;
        // An 8 × 4 × 8 box at (0, 1, 0) covers x and z from -4 to 4, so the player at the origin
        // starts inside.
        zoneBox.size = new Vector3(8f, 4f, 8f);
        PlayerTriggerZone trigger = zone.AddComponent<PlayerTriggerZone>();

        NPCDialogue npc = DialogueScene.Npc("Turret", new Vector3(0f, 1f, 2.5f));
        TurretPathGuard turret = npc.gameObject.AddComponent<TurretPathGuard>();
        EngineHost.Set(turret, "_triggerZone", trigger);
        // One required answer is set, for stage 1, option 1; the talk sequences below show which
        // choice indices pass.
        EngineHost.Set(turret, "_requiredAnswers", new[] { new TurretPathGuard.RequiredAnswer { stageId = 1, optionNumber = 1 } });
        EngineHost.Set(turret, "_shootPoint", DialogueScene.Marker("ShootPoint", new Vector3(0f, 2f, 3f)).transform);
        // Bullets ignore gravity, so they fly straight from the shoot point.
        EngineHost.Set(turret, "_bulletPrefab", EngineHost.Prefab("TurretBullet", go => go.AddComponent<Rigidbody>().useGravity = false));

        GameObject wallObject = DialogueScene.Marker("AcidWall", new Vector3(0f, 1f, 6f));
        wallObject.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 0.5f);
        wallObject.AddComponent<SpriteRenderer>();
        AcidPassWall wall = wallObject.AddComponent<AcidPassWall>();
        // The wall and the turret share the trigger zone and hold references to each other, wired
        // both ways here.
        EngineHost.Set(wall, "_triggerZone", trigger);
        EngineHost.Set(wall, "_turret", turret);
        EngineHost.Set(turret, "_passWall", wall);
        return turret;
    }

    [Fact]
    public void TheTurretQuizOpensTheWallForTheRightAnswersAndShootsWhileThePlayerStaysAfterWrongOnes()
    {
        TurretPathGuard turret = null;
        HandsDialogueUI ui = DialogueScene.Start(() => turret = TurretScene());
        Rigidbody player = GameObject.FindWithTag("Player").GetComponent<Rigidbody>();
        GameObject wall = GameObject.Find("AcidWall");

        DialogueScene.Talk();
        Assert.Equal("Пароль?", ui.npcLineText.text);
        // Choosing index 1 and then index 0 is a wrong answer: the turret turns hostile, closes
        // the dialogue and tints the wall red.
        DialogueScene.Choose(ui, 1);
        Assert.Equal("Мясо.. Так?", ui.npcLineText.text);
        DialogueScene.Choose(ui, 0);
        Assert.True(turret.IsHostile);
        Assert.False(turret.GetComponent<NPCDialogue>().IsDialogueOpen);
        Assert.Equal(Color.red, wall.GetComponent<SpriteRenderer>().color);
        // Over one second a hostile turret fires between 2 and 4 bullets.
        EngineHost.Run(1f);
        int shots = Count("TurretBullet(Clone)");
        Assert.InRange(shots, 2, 4);

        // Moving the player to z = -20, outside the zone, calms the turret, turns the wall white
        // and stops new bullets.
        player.position = new Vector3(0f, 1f, -20f);
        EngineHost.Run(1f);
        Assert.False(turret.IsHostile);
        Assert.Equal(Color.white, wall.GetComponent<SpriteRenderer>().color);
        Assert.Equal(shots, Count("TurretBullet(Clone)"));

        player.position = new Vector3(0f, 1f, 0f);
        // Back inside the zone, 0.2 s passes before talking again.
        EngineHost.Run(0.2f);
        DialogueScene.Talk();
        // Choosing index 0 twice passes: the wall collider and the turret component are disabled,
        // leaving the path open.
        DialogueScene.Choose(ui, 0);
        Assert.Equal("Рыба.. Так?", ui.npcLineText.text);
        DialogueScene.Choose(ui, 0);
        Assert.False(turret.IsHostile);
        Assert.False(wall.GetComponent<Collider>().enabled);
        Assert.False(turret.enabled);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void AnAllyEnteringTheZoneOpensThePathAndStopsAHostileTurretForGood()
    {
        TurretPathGuard turret = null;
        HandsDialogueUI ui = DialogueScene.Start(() => turret = TurretScene());
        DialogueScene.Talk();
        // Indices 0 then 1 are a wrong answer, leaving the turret hostile.
        DialogueScene.Choose(ui, 0);
        DialogueScene.Choose(ui, 1);
        Assert.True(turret.IsHostile);

        // The Ally-tagged body is created outside the zone and then moved inside at (2, 1, 1); its
        // kinematic Rigidbody and collider let the trigger register it.
        GameObject ally = DialogueScene.Marker("Ally", new Vector3(0f, 1f, -10f));
        ally.tag = "Ally";
        ally.AddComponent<Rigidbody>().isKinematic = true;
        ally.AddComponent<BoxCollider>();
        ally.transform.position = new Vector3(2f, 1f, 1f);
        EngineHost.Run(0.2f);
        // Shots are counted after the ally enters, and none are added over the next second, so the
        // turret stays stopped.
        int shots = Count("TurretBullet(Clone)");

        Assert.False(turret.IsHostile);
        Assert.False(turret.enabled);
        Assert.False(GameObject.Find("AcidWall").GetComponent<Collider>().enabled);
        EngineHost.Run(1f);
        Assert.Equal(shots, Count("TurretBullet(Clone)"));
    }
    [Fact]
    public void SolvingThePuzzleDissolvesTheTrapAndTheGrannyItCallsUpSummonsTheTarget()
    {
        PuzzleManager puzzle = null;
        GuardAI target = null;
        GameObject dissolving = null;
        HandsDialogueUI ui = DialogueScene.Start(() =>
        {
            // The target guard starts far away, at (20, 1, 20).
            target = DialogueScene.Guard("NPC_Target", new Vector3(20f, 1f, 20f));
            GameObject trapObject = DialogueScene.Marker("Trap", new Vector3(0f, 0f, 10f));
            PuzzleTrapController trap = trapObject.AddComponent<PuzzleTrapController>();
            trap.targetGuard = target;
            trap.trapDestination = DialogueScene.Marker("House", new Vector3(0f, 1f, 15f)).transform;
            trap.targetTeleportPoint = DialogueScene.Marker("TeleportPoint", new Vector3(10f, 1f, 10f)).transform;
            trap.blocker = DialogueScene.Marker("Blocker", new Vector3(0f, 1f, 12f)).AddComponent<UnityEngine.AI.NavMeshObstacle>();
            dissolving = DialogueScene.Marker("TrapWall", new Vector3(0f, 1f, 12f));
            // Gives the dissolve target a renderer with unit local bounds.
            dissolving.AddComponent<SkinnedMeshRenderer>().localBounds = new Bounds(Vector3.zero, Vector3.one);
            EngineHost.Set(trap, "_dissolveObjects", new List<GameObject> { dissolving });
            trap.grannySpawnPoint = DialogueScene.Marker("GrannyPoint", new Vector3(0f, 1f, 1.5f)).transform;
            // The ghost granny prefab carries a trigger-sized collider and an NPCDialogue keyed
            // "Granny" with an empty entry list.
            trap.ghostGrannyPrefab = EngineHost.Prefab("GhostGranny", go =>
            {
                go.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
                NPCDialogue npc = go.AddComponent<NPCDialogue>();
                npc.npcKey = "Granny";
                npc.dialogueEntries = new List<NPCDialogue.DialogueEntry>();
            });

            GameObject panel = DialogueScene.Marker("PuzzlePanel", new Vector3(0f, 1.6f, 3f));
            GameObject part = DialogueScene.Marker("Part01", panel.transform.position);
            part.transform.SetParent(panel.transform, true);
            // One node under Part01, plus a Lamp light under the panel that shows the puzzle's
            // state.
            DialogueScene.Marker("Node", panel.transform.position).AddComponent<PuzzleNode>().transform.SetParent(part.transform, true);
            DialogueScene.Marker("Lamp", panel.transform.position).AddComponent<Light>().transform.SetParent(panel.transform, true);
            puzzle = panel.AddComponent<PuzzleManager>();
            puzzle.trapController = trap;
            panel.AddComponent<PuzzleActivator>();
        });
        PuzzleNode node = Object.FindObjectOfType<PuzzleNode>();

        // E starts the puzzle: the static IsAnyPuzzleActive turns on and the interact prompt is
        // hidden.
        PressE();
        Assert.True(PuzzleManager.IsAnyPuzzleActive);
        Assert.False(node.IsPressed);
        Assert.False(GameObject.Find("CanvasUI").transform.Find("InteractPrompt").gameObject.activeSelf);

        // Clicking the only node solves the puzzle: the lamp turns green, the blocker obstacle is
        // disabled and the granny spawns at her spawn point.
        Hold(1, "Mouse0");
        Assert.True(node.IsPressed);
        Assert.Equal(new Color(0.2f, 1f, 0.35f), puzzle.GetComponentInChildren<Light>().color);
        Assert.False(GameObject.Find("Blocker").GetComponent<UnityEngine.AI.NavMeshObstacle>().enabled);
        Assert.Equal(new Vector3(0f, 1f, 1.5f), GameObject.Find("GhostGranny(Clone)").transform.position);
        // After two seconds the puzzle has ended and the trap wall is destroyed, which Unity's ==
        // null reports.
        EngineHost.Run(2f);
        Assert.False(PuzzleManager.IsAnyPuzzleActive);
        Assert.True(dissolving == null);

        DialogueScene.Talk();
        Assert.Equal("Внучек мой в доме.", ui.npcLineText.text);
        // The granny's first option sends the target to the teleport point and lures it to the
        // house, both with y = 0, and within two more seconds she is gone and the target is within
        // 2 of the lure.
        EngineHost.Click(ui.playerFingers[0].button.gameObject);
        Assert.Equal(new Vector3(10f, 0f, 10f), target.transform.position);
        Assert.Equal(new Vector3(0f, 0f, 15f), target.lurePosition);
        EngineHost.Run(2f);
        Assert.Null(GameObject.Find("GhostGranny(Clone)"));
        Assert.InRange(Vector3.Distance(target.lurePosition, target.transform.position), 0f, 2f);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void LeavingThePuzzleUnsolvedLeavesAHiddenNodeWhereItStands()
    {
        GameObject hidden = null;
        DialogueScene.Start(() =>
        {
            GameObject panel = Prop("PuzzlePanel", 3f);
            GameObject part = DialogueScene.Marker("Part01", panel.transform.position);
            part.transform.SetParent(panel.transform, true);
            // The hidden node is inactive, one unit to the right of the panel, and parented to
            // Part01, which sits at the panel's position.
            hidden = DialogueScene.Marker("HiddenNode", panel.transform.position + Vector3.right);
            hidden.SetActive(false);
            hidden.AddComponent<PuzzleNode>();
            hidden.transform.SetParent(part.transform, true);
            panel.AddComponent<PuzzleManager>();
            panel.AddComponent<PuzzleActivator>();
        });

        PressE();
        Assert.True(PuzzleManager.IsAnyPuzzleActive);
        // Escape leaves the puzzle unsolved; reactivating the node shows it still at local (1, 0,
        // 0), where it stood.
        Hold(1, "Escape");
        Assert.False(PuzzleManager.IsAnyPuzzleActive);
        hidden.SetActive(true);
        Assert.Equal(Vector3.right, hidden.transform.localPosition);
        Assert.Empty(EngineHost.Exceptions);
    }
}
