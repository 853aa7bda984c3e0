using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The scene pieces the dialogue and quest tests add to the game scene.</summary>
internal static class DialogueScene
{
    /// <summary>
    /// Starts the game scene with more objects built into it, before the player rig (so their
    /// Update runs first), with the hands dialogue panel on the HUD canvas.
    /// </summary>
    internal static HandsDialogueUI Start(Action build)
    {
        // Filled in by the builder callback, so the caller gets the panel only after the scene has
        // been registered, started and run.
        HandsDialogueUI ui = null;
        EngineHost.RegisterScene(GameScene.SceneName, () =>
        {
            GameScene.Managers();
            Canvas hud = GameScene.Hud();
            GameScene.Floor();
            // The panel is built under the HUD canvas before build() runs, so anything the test
            // builds already has a dialogue panel in the scene.
            ui = HandsUi(hud.transform);
            build();
            GameScene.Player(hud);
        });
        EngineHost.Start(GameScene.SceneName);
        // A tenth of a second lets the first frames run before any test step, so the components
        // have started when the test acts.
        EngineHost.Run(0.1f);
        return ui;
    }

    /// <summary>The two hands: the NPC line on one finger, three answer fingers.</summary>
    private static HandsDialogueUI HandsUi(Transform canvas)
    {
        GameObject root = GameScene.Ui("HandsDialogueUI", canvas);
        // Both hands are plain UI children of the panel root; the tests read
        // playerHand.gameObject.activeSelf to see whether the answers are showing.
        RectTransform npcHand = GameScene.Ui("NpcHand", root.transform).GetComponent<RectTransform>();
        RectTransform playerHand = GameScene.Ui("PlayerHand", root.transform).GetComponent<RectTransform>();
        var fingers = new List<HandsDialogueUI.PlayerFinger>();
        for (int i = 0; i < 3; i++)
        {
            // The Button sits on the finger object itself. EngineHost.Click looks for a click
            // handler from the target up its parents, so the click is handled right on the finger.
            GameObject finger = GameScene.Ui("Finger" + i, playerHand, typeof(Image), typeof(Button));
            fingers.Add(new HandsDialogueUI.PlayerFinger
            {
                button = finger.GetComponent<Button>(),
                fingerImage = finger.GetComponent<Image>(),
                textComp = GameScene.Text("Answer" + i, finger.transform)
            });
        }
        // The panel's fields are set right after AddComponent, still inside the scene builder and
        // before the first frame is run.
        HandsDialogueUI ui = root.AddComponent<HandsDialogueUI>();
        ui.npcHand = npcHand;
        ui.playerHand = playerHand;
        ui.npcLineText = GameScene.Text("NpcLine", npcHand);
        ui.playerFingers = fingers;
        return ui;
    }

    /// <summary>A talking NPC with a body the player's look can hit.</summary>
    internal static NPCDialogue Npc(string key, Vector3 position)
    {
        var go = new GameObject(key);
        go.transform.position = position;
        // A 1×2×1 box gives the NPC a body the player's look can hit; without a collider, pressing
        // interact would reach nothing.
        go.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        NPCDialogue npc = go.AddComponent<NPCDialogue>();
        // The key is also the object's name. In the missing-key test it is "Nobody", and its line
        // key reads "Nobody_Stage1_Line".
        npc.npcKey = key;
        // Starts empty; quest tests add entries that pick a start stage from a quest's status.
        npc.dialogueEntries = new List<NPCDialogue.DialogueEntry>();
        return npc;
    }

    /// <summary>Presses the interact key and lets the line turn over.</summary>
    internal static void Talk()
    {
        // The held key needs one Step to be seen, then half a second for the line to turn over on
        // the panel.
        EngineHost.Hold("E");
        EngineHost.Step();
        EngineHost.Run(0.5f);
    }

    /// <summary>Clicks an answer finger (0 is the first) and lets the next line turn over.</summary>
    internal static void Choose(HandsDialogueUI ui, int option)
    {
        // Click uses Input.mousePosition and does nothing when the finger cannot be hit (inactive,
        // or under a disabled Canvas or a non-blocking CanvasGroup). Its result is ignored here,
        // so a missed click shows only in the later assertions.
        EngineHost.Click(ui.playerFingers[option].button.gameObject);
        EngineHost.Run(0.5f);
    }

    internal static string Answer(HandsDialogueUI ui, int option)
    {
        HandsDialogueUI.PlayerFinger finger = ui.playerFingers[option];
        // A finger that is not interactable reads as no answer (null). That is how the tests tell
        // an unused third finger from an offered one.
        return finger.button.interactable ? finger.textComp.text : null;
    }

    internal static GameObject Marker(string name, Vector3 position)
    {
        // A bare positioned object used as a point, a parent, an eye or a zone holder.
        var go = new GameObject(name);
        go.transform.position = position;
        return go;
    }

    /// <summary>A guard as the level holds one: body, agent, alert sign, health that ragdolls.</summary>
    internal static GuardAI Guard(string name, Vector3 position)
    {
        return Guard(Marker(name, position));
    }

    internal static GuardAI Guard(GameObject go)
    {
        // Kinematic, so physics does not move the guard's body; the 2-unit capsule is what look
        // and trigger checks can hit.
        go.AddComponent<Rigidbody>().isKinematic = true;
        go.AddComponent<CapsuleCollider>().height = 2f;
        GameObject alert = new GameObject("AlertSign");
        alert.transform.SetParent(go.transform, false);
        // The alert sign is a 3D TextMeshPro child; setting its text reports a TextChanged to the
        // host.
        alert.AddComponent<TextMeshPro>();
        GuardAI guard = go.AddComponent<GuardAI>();
        // Set writes a private field by the name given, so the string has to match the field name
        // in GuardAI exactly.
        EngineHost.Set(guard, "_alertSign", alert);
        HandleEnemyLifeDeath life = go.AddComponent<HandleEnemyLifeDeath>();
        life._enemyHPMax = 100f;
        // An empty ragdoll array: when the guard dies there are no bodies to switch over.
        EngineHost.Set(life, "_ragdollBodies", new Rigidbody[0]);
        return guard;
    }

}

public class DialogueTests : GameTest
{
    [Fact]
    public void TalkingShowsTheLineAndAnswersAndTheEndGivesControlBack()
    {
        NPCDialogue npc = null;
        HandsDialogueUI ui = DialogueScene.Start(() => npc = DialogueScene.Npc("NPC2", new Vector3(0f, 1f, 2f)));
        FPSInputs player = UnityEngine.Object.FindObjectOfType<FPSInputs>();

        DialogueScene.Talk();
        // After Talk the NPC line shows, two answers are offered, the third finger is disabled,
        // and input is locked with a free cursor so the answers can be clicked.
        Assert.Equal("Стой. Ты кто?", ui.npcLineText.text);
        Assert.Equal("Свой.", DialogueScene.Answer(ui, 0));
        Assert.Equal("Никто.", DialogueScene.Answer(ui, 1));
        Assert.Null(DialogueScene.Answer(ui, 2));
        Assert.True(player.IsInputLocked);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);

        DialogueScene.Choose(ui, 0);
        Assert.Equal("Принеси мне тару.", ui.npcLineText.text);
        Assert.Equal("Принесу.", DialogueScene.Answer(ui, 0));
        Assert.Null(DialogueScene.Answer(ui, 1));

        // The second choice ends the talk. The panel hides, input unlocks and the cursor is locked
        // again.
        DialogueScene.Choose(ui, 0);
        Assert.False(npc.IsDialogueOpen);
        Assert.False(ui.playerHand.gameObject.activeSelf);
        Assert.False(player.IsInputLocked);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void QuestDialogueStartsTheQuestRefusesAHandInWithoutTheItemsAndRewardsTheDelivery()
    {
        GameObject reward = EngineHost.Prefab("Reward");
        GameObject rewardPoint = null;
        HandsDialogueUI ui = DialogueScene.Start(() =>
        {
            NPCDialogue npc = DialogueScene.Npc("NPC2", new Vector3(0f, 1f, 2f));
            // Once quest "001" is Started, this entry makes a talk with the NPC begin at stage 3
            // instead of the default stage.
            npc.dialogueEntries.Add(new NPCDialogue.DialogueEntry { questID = "001", requiredStatus = QuestStatus.Started, startStageID = 3 });
            QuestDeliveryNPC delivery = npc.gameObject.AddComponent<QuestDeliveryNPC>();
            delivery.questID = "001";
            // The delivery asks for 2 bottles; the test gives one bottle at a time to check both
            // the refusal and the acceptance.
            delivery.requiredItems = new List<QuestDeliveryNPC.DeliveryRequirement>
            {
                new QuestDeliveryNPC.DeliveryRequirement { itemType = GameItem.GameItemType.Bottle, amount = 2 }
            };
            rewardPoint = DialogueScene.Marker("RewardPoint", new Vector3(3f, 0f, 3f));
            delivery.rewardPrefabs = new List<GameObject> { reward };
            delivery.rewardSpawnPoints = new List<Transform> { rewardPoint.transform };
        });

        DialogueScene.Talk();
        // Two choices through the opening talk start the quest, as the next assertion checks.
        DialogueScene.Choose(ui, 0);
        DialogueScene.Choose(ui, 0);
        Assert.Equal(QuestStatus.Started, QuestManager.Instance.GetQuestStatus("001"));

        // With 1 bottle of the 2 needed, the hand-in is refused and the inventory still holds that
        // bottle.
        PlayerInventory.Instance.AddItemMergeAmount(Item(GameItem.GameItemType.Bottle));
        DialogueScene.Talk();
        Assert.Equal("Принёс тару?", ui.npcLineText.text);
        DialogueScene.Choose(ui, 0);
        Assert.Equal("Без тары не приходи.", ui.npcLineText.text);
        Assert.True(PlayerInventory.Instance.HasItem(GameItem.GameItemType.Bottle, 1));
        DialogueScene.Choose(ui, 0);

        // The second bottle makes 2. The delivery takes them, so HasItem(Bottle, 1) turns false.
        PlayerInventory.Instance.AddItemMergeAmount(Item(GameItem.GameItemType.Bottle));
        DialogueScene.Talk();
        DialogueScene.Choose(ui, 0);
        Assert.Equal("Спасибо. Держи награду.", ui.npcLineText.text);
        Assert.False(PlayerInventory.Instance.HasItem(GameItem.GameItemType.Bottle, 1));
        // The reward has not spawned while the thanks line shows; it appears only after the next
        // choice, at the reward point's position.
        Assert.Null(GameObject.Find("Reward(Clone)"));

        DialogueScene.Choose(ui, 0);
        Assert.Equal(QuestStatus.Completed, QuestManager.Instance.GetQuestStatus("001"));
        Assert.Equal(rewardPoint.transform.position, GameObject.Find("Reward(Clone)").transform.position);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void AMissingKeyReadsAsTheNotFoundMarkerAndAStageWithoutALineEndsTheTalk()
    {
        NPCDialogue npc = null;
        HandsDialogueUI ui = DialogueScene.Start(() => npc = DialogueScene.Npc("Nobody", new Vector3(0f, 1f, 2f)));

        // A missing key reads back as the key wrapped in "#…_NOT_FOUND#". A stage without a line
        // ends the talk at once, so input is never left locked.
        Assert.Equal("#Nobody_Stage1_Line_NOT_FOUND#", DialogueManager.Instance.GetText("Nobody_Stage1_Line"));
        DialogueScene.Talk();
        Assert.False(npc.IsDialogueOpen);
        Assert.False(ui.playerHand.gameObject.activeSelf);
        Assert.False(UnityEngine.Object.FindObjectOfType<FPSInputs>().IsInputLocked);
    }
    [Fact]
    public void AStageWithKeywordsOpensTheMindMapAndAPairThatFormsAComboJumpsToItsStage()
    {
        MindMapController map = null;
        HandsDialogueUI ui = DialogueScene.Start(() =>
        {
            DialogueScene.Npc("Thinker", new Vector3(0f, 1f, 2f));
            // The container marker is where node instances are placed; its child count is how the
            // test sees whether the nodes are still there.
            map = new GameObject("MindMap").AddComponent<MindMapController>();
            map.container = DialogueScene.Marker("Can_Node", new Vector3(0f, 1.6f, 1f)).transform;
            map.lineRenderer = map.gameObject.AddComponent<LineRenderer>();
            map.nodePrefab = EngineHost.Prefab("Node", go =>
            {
                go.AddComponent<Button>();
                // Each node instance gets a Button and a MindMapNode with a text child; the test
                // keys nodes by that text.
                go.AddComponent<MindMapNode>().textMesh = GameScene.Text("Word", go.transform);
            });
        });

        DialogueScene.Talk();
        Assert.Equal("О чём думаешь?", ui.npcLineText.text);
        var nodes = new Dictionary<string, MindMapNode>();
        foreach (MindMapNode node in map.container.GetComponentsInChildren<MindMapNode>())
        {
            nodes[node.textMesh.text] = node;
        }
        // A SortedSet compares the words regardless of the order the nodes were spawned in.
        Assert.Equal(new[] { "Дом", "Мост", "Река" }, new SortedSet<string>(nodes.Keys));

        // The first picked node puts one point on the line, at the node's position.
        EngineHost.Click(nodes["Мост"].gameObject);
        Assert.Equal(1, map.lineRenderer.positionCount);
        Assert.Equal(nodes["Мост"].transform.position, map.lineRenderer.GetPosition(0));
        // Picking a second word that forms no combo clears the line but leaves all 3 nodes in the
        // container.
        EngineHost.Click(nodes["Дом"].gameObject);
        Assert.Equal(0, map.lineRenderer.positionCount);
        Assert.Equal(3, map.container.childCount);

        // A pair that forms a combo keeps both points, in click order. Half a second later the
        // nodes are gone and the combo's stage line shows.
        EngineHost.Click(nodes["Река"].gameObject);
        EngineHost.Click(nodes["Дом"].gameObject);
        Assert.Equal(2, map.lineRenderer.positionCount);
        Assert.Equal(nodes["Река"].transform.position, map.lineRenderer.GetPosition(0));
        Assert.Equal(nodes["Дом"].transform.position, map.lineRenderer.GetPosition(1));
        EngineHost.Run(0.5f);
        Assert.Equal(0, map.container.childCount);
        Assert.Equal("Верно, дом у реки.", ui.npcLineText.text);

        DialogueScene.Choose(ui, 0);
        Assert.Equal("Иди.", ui.npcLineText.text);
        Assert.Empty(EngineHost.Exceptions);
    }
    [Fact]
    public void TheTargetWalksUpToTalkAndTheEndOfTheTalkSendsItToTheAlarmThatCallsGuards()
    {
        GuardAI target = null;
        HandsDialogueUI ui = DialogueScene.Start(() =>
        {
            target = DialogueScene.Guard("NPC_Target", new Vector3(0f, 1f, 6f));
            target.IsTarget = true;
            // The eye is placed 1.6 above the body and then parented with world position kept.
            target.eyePosition = DialogueScene.Marker("Eye", new Vector3(0f, 2.6f, 6f)).transform;
            target.eyePosition.SetParent(target.transform, true);
            GameObject view = DialogueScene.Marker("ViewField", new Vector3(0f, 1f, 2f));
            view.transform.SetParent(target.transform, true);
            BoxCollider viewBox = view.AddComponent<BoxCollider>();
            viewBox.isTrigger = true;
            // A 4×3×10 trigger centred at z=2, between the player's side and the target at z=6,
            // stands in for the target's view.
            viewBox.size = new Vector3(4f, 3f, 10f);
            EngineHost.Set(view.AddComponent<FieldOfViewReaction>(), "_patrolBehaviour", target);
            target.gameObject.AddComponent<NPCDialogue>().npcKey = "Target";
            target.GetComponent<NPCDialogue>().dialogueEntries = new List<NPCDialogue.DialogueEntry>();
            target.gameObject.AddComponent<TargetForceDialogue>();

            GuardAlarmButton button = DialogueScene.Marker("AlarmButton", new Vector3(8f, 1f, 6f)).AddComponent<GuardAlarmButton>();
            // The prefab builder runs Guard on each instance, so every called guard has the full
            // guard setup.
            EngineHost.Set(button, "guardPrefab", EngineHost.Prefab("AlarmGuard", go => DialogueScene.Guard(go)));
            EngineHost.Set(target.gameObject.AddComponent<TargetAlarmRunner>(), "alarmButton", button);
        });
        Transform player = GameObject.FindWithTag("Player").transform;

        // No Talk here: within a second the target walks up to within 2.3 units of the player and
        // opens the talk itself.
        EngineHost.Run(1f);
        Assert.InRange(Vector3.Distance(player.position, target.transform.position), 0f, 2.3f);
        Assert.Equal("Ты кто такой?", ui.npcLineText.text);
        Assert.True(target.GetComponent<NPCDialogue>().IsDialogueOpen);

        DialogueScene.Choose(ui, 0);
        Assert.False(target.GetComponent<NPCDialogue>().IsDialogueOpen);
        Assert.True(target.GetComponent<TargetAlarmRunner>().IsRunningToAlarm);
        // Two seconds let the target run to the button at x=8. The test expects exactly 2 spawned
        // guards, each hostile and aimed at the player.
        EngineHost.Run(2f);
        Assert.True(GameObject.Find("AlarmButton").GetComponent<GuardAlarmButton>().IsPressed);
        GuardAI[] called = Array.FindAll(UnityEngine.Object.FindObjectsOfType<GuardAI>(), g => g.name == "AlarmGuard(Clone)");
        Assert.Equal(2, called.Length);
        Assert.All(called, g => Assert.False(g.IsNeutral));
        Assert.All(called, g => Assert.Same(player, g.currentTarget));
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void APoisonedGlassKillsTheTargetThroughItsDrinkClipEvents()
    {
        GuardAI target = null;
        GlassPoison glass = null;
        Animator animator = null;
        DialogueScene.Start(() =>
        {
            GameObject table = DialogueScene.Marker("Table", new Vector3(0f, 1f, 2f));
            glass = DialogueScene.Marker("Glass", new Vector3(0f, 1.6f, 2f)).AddComponent<GlassPoison>();
            glass.gameObject.AddComponent<BoxCollider>().size = Vector3.one * 0.3f;
            glass.transform.SetParent(table.transform, true);
            // itemPosition sits at the glass's starting point; ReturnGlass must put the glass back
            // under it at local zero.
            DialogueScene.Marker("itemPosition", glass.transform.position).transform.SetParent(table.transform, true);
            GameObject zone = DialogueScene.Marker("DrinkZone", new Vector3(5f, 1f, 2f));
            zone.AddComponent<BoxCollider>().isTrigger = true;
            zone.AddComponent<TargetGlassDrink>();
            zone.transform.SetParent(table.transform, true);

            target = DialogueScene.Guard("NPC_Target", new Vector3(5f, 1f, 10f));
            target.IsTarget = true;
            GameObject model = DialogueScene.Marker("Model", target.transform.position);
            model.transform.SetParent(target.transform, true);
            animator = model.AddComponent<Animator>();
            EngineHost.DeclareAnimatorState(animator, "Blend Tree");
            // The drink clip is declared with 2 seconds; the test fires its events by hand rather
            // than waiting for them.
            EngineHost.DeclareAnimatorState(animator, "Target-DrinkPoison", 2f);
            // ItemPlacing is one unit above the model; TakeGlass moves the glass under it.
            DialogueScene.Marker("ItemPlacing", model.transform.position + Vector3.up).transform.SetParent(model.transform, true);
        });
        PlayerInventory.Instance.AddItemMergeAmount(Item(GameItem.GameItemType.Caterpillar_specialItem));

        // Talking with the special item in hand poisons the glass and uses up the item, leaving
        // the inventory empty.
        DialogueScene.Talk();
        Assert.True(glass.IsPoisoned);
        Assert.Empty(PlayerInventory.Instance.GetItemList());

        // Sending the target to the table's drink zone at x=5 makes it stop its patrol and play
        // the drink state within 3 seconds.
        target.agent.SetDestination(new Vector3(5f, 1f, 2f));
        EngineHost.Run(3f);
        Assert.True(target.HoldPatrol);
        Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("Target-DrinkPoison"));

        EngineHost.FireAnimationEvent(animator, "TakeGlass");
        Assert.Equal("ItemPlacing", glass.transform.parent.name);
        EngineHost.FireAnimationEvent(animator, "ReturnGlass");
        Assert.Equal(Vector3.zero, glass.transform.localPosition);
        Assert.Equal("itemPosition", glass.transform.parent.name);
        // The last event kills the target through its health component and disables its GuardAI.
        EngineHost.FireAnimationEvent(animator, "DieFromPoison");
        Assert.True(target.GetComponent<HandleEnemyLifeDeath>()._isDead);
        Assert.False(target.enabled);
        Assert.Empty(EngineHost.Exceptions);
    }
    private static List<BrawlerMelee> Brawlers()
    {
        PainterQuestDirector director = new GameObject("PainterDirector").AddComponent<PainterQuestDirector>();
        director.itemDropPrefab = EngineHost.Prefab("PainterItem");
        var brawlers = new List<BrawlerMelee>();
        foreach (float x in new[] { -2f, 2f })
        {
            // Two guards at x=−2 and x=2; only the first gets a dialogue, and the encounter speaks
            // through the name "Brawler".
            GuardAI guard = DialogueScene.Guard(x < 0f ? "Brawler" : "Brawler2", new Vector3(x, 1f, 14f));
            guard.gameObject.AddComponent<BrawlerQuestCarrier>();
            brawlers.Add(guard.gameObject.AddComponent<BrawlerMelee>());
        }
        brawlers[0].gameObject.AddComponent<NPCDialogue>().npcKey = "Brawler";
        brawlers[0].GetComponent<NPCDialogue>().dialogueEntries = new List<NPCDialogue.DialogueEntry>();

        // The zone at z=10 is where MeetBrawlers moves the player to trigger the encounter.
        GameObject zone = DialogueScene.Marker("BrawlersEncounter", new Vector3(0f, 1f, 10f));
        zone.AddComponent<BoxCollider>().isTrigger = true;
        BrawlersEncounter encounter = zone.AddComponent<BrawlersEncounter>();
        EngineHost.Set(encounter, "speakerName", "Brawler");
        EngineHost.Set(encounter, "brawlerMelees", brawlers);
        return brawlers;
    }

    /// <summary>Starts the painter's quest and walks the player into the brawlers' zone.</summary>
    private static void MeetBrawlers()
    {
        QuestManager.Instance.SetQuestStatus("004", QuestStatus.Started);
        // One Step lets the quest status be seen before the player is moved into the zone; half a
        // second then lets the talk open.
        EngineHost.Step();
        GameObject.FindWithTag("Player").GetComponent<Rigidbody>().position = new Vector3(0f, 1f, 10f);
        EngineHost.Run(0.5f);
    }

    [Fact]
    public void ThreateningTheBrawlersMakesTheCarrierOfThePaintersItemDropIt()
    {
        List<BrawlerMelee> brawlers = null;
        HandsDialogueUI ui = DialogueScene.Start(() => brawlers = Brawlers());
        MeetBrawlers();
        // Which brawler carries the item is not fixed by the test, so it is found by HasItem.
        BrawlerQuestCarrier carrier = Array.Find(UnityEngine.Object.FindObjectsOfType<BrawlerQuestCarrier>(), b => b.HasItem);
        Assert.Equal("Чего надо?", ui.npcLineText.text);

        DialogueScene.Choose(ui, 0);
        Assert.True(carrier.HasDropped);
        // The dropped item appears 0.6 units above its carrier, and neither brawler turns
        // aggressive.
        Assert.Equal(carrier.transform.position + Vector3.up * 0.6f, GameObject.Find("PainterItem(Clone)").transform.position);
        Assert.All(brawlers, b => Assert.False(b.IsAggro));
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void ProvokingTheBrawlersSetsThemAllOnThePlayer()
    {
        List<BrawlerMelee> brawlers = null;
        HandsDialogueUI ui = DialogueScene.Start(() => brawlers = Brawlers());
        MeetBrawlers();
        Transform player = GameObject.FindWithTag("Player").transform;

        // The second answer sets every brawler on the player, ends any further talk and drops
        // nothing. Within a second both close to within 1.9 units.
        DialogueScene.Choose(ui, 1);
        Assert.All(brawlers, b => Assert.True(b.IsAggro));
        Assert.All(brawlers, b => Assert.Same(player, b.GetComponent<GuardAI>().currentTarget));
        Assert.False(brawlers[0].GetComponent<NPCDialogue>().CanTalk());
        Assert.Null(GameObject.Find("PainterItem(Clone)"));
        EngineHost.Run(1f);
        Assert.All(brawlers, b => Assert.InRange(Vector3.Distance(player.position, b.transform.position), 0f, 1.9f));
    }
    [Fact]
    public void AfterATalkTheNpcMovesToThePointNearestThePlayerOnceThePlayerLeaves()
    {
        NPCDialogue npc = null;
        HandsDialogueUI ui = DialogueScene.Start(() =>
        {
            GameObject root = DialogueScene.Marker("NPC2Root", new Vector3(0f, 1f, 2f));
            BoxCollider zone = root.AddComponent<BoxCollider>();
            zone.isTrigger = true;
            // An 8×4×8 trigger around the NPC; relocation happens when the player leaves it.
            zone.size = new Vector3(8f, 4f, 8f);
            npc = DialogueScene.Npc("NPC2", root.transform.position);
            npc.transform.SetParent(root.transform, true);
            RelocateOnTriggerExit relocate = root.AddComponent<RelocateOnTriggerExit>();
            relocate.relocationPoints = new List<Transform>
            {
                DialogueScene.Marker("Here", root.transform.position).transform,
                DialogueScene.Marker("East", new Vector3(20f, 1f, 2f)).transform,
                DialogueScene.Marker("West", new Vector3(-40f, 1f, 2f)).transform
            };
            EngineHost.Set(relocate, "laterStageIds", new[] { 5 });
        });
        Rigidbody player = GameObject.FindWithTag("Player").GetComponent<Rigidbody>();

        // Leaving before any talk does not move the NPC.
        player.position = new Vector3(-30f, 1f, 0f);
        EngineHost.Run(0.2f);
        Assert.Equal(new Vector3(0f, 1f, 2f), npc.transform.position);

        player.position = new Vector3(0f, 1f, 0f);
        EngineHost.Run(0.2f);
        DialogueScene.Talk();
        DialogueScene.Choose(ui, 1);
        player.position = new Vector3(-30f, 1f, 0f);
        EngineHost.Run(0.2f);
        // After the talk the player stands at (−30,1,0). West at (−40,1,2) is about 10.2 away,
        // Here about 30 and East about 50, so the NPC goes West and takes stage 5.
        Assert.Equal(new Vector3(-40f, 1f, 2f), npc.transform.position);
        Assert.Equal(5, npc.defaultStageID);
    }

    [Fact]
    public void ANearestPointNpcTakesThePointNearestThePlayerAndAnotherAfterEachTalk()
    {
        NPCDialogue npc = null;
        HandsDialogueUI ui = DialogueScene.Start(() =>
        {
            npc = DialogueScene.Npc("NPC2", new Vector3(30f, 1f, 30f));
            EngineHost.Set(npc.gameObject.AddComponent<NpcPlayerNearestTeleport>(), "points", new List<Transform>
            {
                DialogueScene.Marker("Near", new Vector3(0f, 1f, 2f)).transform,
                DialogueScene.Marker("Far", new Vector3(6f, 1f, 0f)).transform
            });
        });
        // At start the NPC placed at (30,1,30) is moved to Near, the point nearest the player.
        Assert.Equal(new Vector3(0f, 1f, 2f), npc.transform.position);

        DialogueScene.Talk();
        DialogueScene.Choose(ui, 1);
        // After the talk it moves to the other point, Far, and two more seconds leave it there.
        Assert.Equal(new Vector3(6f, 1f, 0f), npc.transform.position);
        EngineHost.Run(2f);
        Assert.Equal(new Vector3(6f, 1f, 0f), npc.transform.position);
    }
}
