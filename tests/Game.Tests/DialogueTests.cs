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
        HandsDialogueUI ui = null;
        EngineHost.RegisterScene(GameScene.SceneName, () =>
        {
            GameScene.Managers();
            Canvas hud = GameScene.Hud();
            GameScene.Floor();
            ui = HandsUi(hud.transform);
            build();
            GameScene.Player(hud);
        });
        EngineHost.Start(GameScene.SceneName);
        EngineHost.Run(0.1f);
        return ui;
    }

    /// <summary>The two hands: the NPC line on one finger, three answer fingers.</summary>
    private static HandsDialogueUI HandsUi(Transform canvas)
    {
        GameObject root = GameScene.Ui("HandsDialogueUI", canvas);
        RectTransform npcHand = GameScene.Ui("NpcHand", root.transform).GetComponent<RectTransform>();
        RectTransform playerHand = GameScene.Ui("PlayerHand", root.transform).GetComponent<RectTransform>();
        var fingers = new List<HandsDialogueUI.PlayerFinger>();
        for (int i = 0; i < 3; i++)
        {
            GameObject finger = GameScene.Ui("Finger" + i, playerHand, typeof(Image), typeof(Button));
            fingers.Add(new HandsDialogueUI.PlayerFinger
            {
                button = finger.GetComponent<Button>(),
                fingerImage = finger.GetComponent<Image>(),
                textComp = GameScene.Text("Answer" + i, finger.transform)
            });
        }
        HandsDialogueUI ui = root.AddComponent<HandsDialogueUI>();
        ui.npcHand = npcHand;
        ui.playerHand = playerHand;
        ui.npcLineText = GameScene.Text("NpcLine", npcHand);
        ui.npcFingerTransform = ui.npcLineText.rectTransform;
        ui.playerFingers = fingers;
        return ui;
    }

    /// <summary>A talking NPC with a body the player's look can hit.</summary>
    internal static NPCDialogue Npc(string key, Vector3 position)
    {
        var go = new GameObject(key);
        go.transform.position = position;
        go.AddComponent<BoxCollider>().size = new Vector3(1f, 2f, 1f);
        NPCDialogue npc = go.AddComponent<NPCDialogue>();
        npc.npcKey = key;
        npc.dialogueEntries = new List<NPCDialogue.DialogueEntry>();
        return npc;
    }

    /// <summary>Presses the interact key and lets the line turn over.</summary>
    internal static void Talk()
    {
        EngineHost.Hold("E");
        EngineHost.Step();
        EngineHost.Run(0.5f);
    }

    /// <summary>Clicks an answer finger (0 is the first) and lets the next line turn over.</summary>
    internal static void Choose(HandsDialogueUI ui, int option)
    {
        EngineHost.Click(ui.playerFingers[option].button.gameObject);
        EngineHost.Run(0.5f);
    }

    internal static string Answer(HandsDialogueUI ui, int option)
    {
        HandsDialogueUI.PlayerFinger finger = ui.playerFingers[option];
        return finger.button.interactable ? finger.textComp.text : null;
    }

    internal static GameObject Marker(string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        return go;
    }

    /// <summary>A guard as the level holds one: body, agent, alert sign, health that ragdolls.</summary>
    internal static GuardAI Guard(string name, Vector3 position)
    {
        GameObject go = Marker(name, position);
        go.AddComponent<Rigidbody>().isKinematic = true;
        go.AddComponent<CapsuleCollider>().height = 2f;
        GameObject alert = Marker("AlertSign", position + Vector3.up * 1.5f);
        alert.transform.SetParent(go.transform, true);
        alert.AddComponent<TextMeshPro>();
        GuardAI guard = go.AddComponent<GuardAI>();
        EngineHost.Set(guard, "_alertSign", alert);
        HandleEnemyLifeDeath life = go.AddComponent<HandleEnemyLifeDeath>();
        life._enemyHPMax = 100f;
        EngineHost.Set(life, "_ragdollBodies", new Rigidbody[0]);
        return guard;
    }

    internal static GameItem Item(GameItem.GameItemType type, int amount = 1)
    {
        return new GameItem { itemType = type, amount = amount };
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
            npc.dialogueEntries.Add(new NPCDialogue.DialogueEntry { questID = "001", requiredStatus = QuestStatus.Started, startStageID = 3 });
            QuestDeliveryNPC delivery = npc.gameObject.AddComponent<QuestDeliveryNPC>();
            delivery.questID = "001";
            delivery.requiredItems = new List<QuestDeliveryNPC.DeliveryRequirement>
            {
                new QuestDeliveryNPC.DeliveryRequirement { itemType = GameItem.GameItemType.Bottle, amount = 2 }
            };
            rewardPoint = DialogueScene.Marker("RewardPoint", new Vector3(3f, 0f, 3f));
            delivery.rewardPrefabs = new List<GameObject> { reward };
            delivery.rewardSpawnPoints = new List<Transform> { rewardPoint.transform };
        });

        DialogueScene.Talk();
        DialogueScene.Choose(ui, 0);
        DialogueScene.Choose(ui, 0);
        Assert.Equal(QuestStatus.Started, QuestManager.Instance.GetQuestStatus("001"));

        PlayerInventory.Instance.AddItemMergeAmount(DialogueScene.Item(GameItem.GameItemType.Bottle));
        DialogueScene.Talk();
        Assert.Equal("Принёс тару?", ui.npcLineText.text);
        DialogueScene.Choose(ui, 0);
        Assert.Equal("Без тары не приходи.", ui.npcLineText.text);
        Assert.True(PlayerInventory.Instance.HasItem(GameItem.GameItemType.Bottle, 1));
        DialogueScene.Choose(ui, 0);

        PlayerInventory.Instance.AddItemMergeAmount(DialogueScene.Item(GameItem.GameItemType.Bottle));
        DialogueScene.Talk();
        DialogueScene.Choose(ui, 0);
        Assert.Equal("Спасибо. Держи награду.", ui.npcLineText.text);
        Assert.False(PlayerInventory.Instance.HasItem(GameItem.GameItemType.Bottle, 1));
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
            map = new GameObject("MindMap").AddComponent<MindMapController>();
            map.container = DialogueScene.Marker("Can_Node", new Vector3(0f, 1.6f, 1f)).transform;
            map.lineRenderer = map.gameObject.AddComponent<LineRenderer>();
            map.nodePrefab = EngineHost.Prefab("Node", go =>
            {
                go.AddComponent<Button>();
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
        Assert.Equal(new[] { "Дом", "Мост", "Река" }, new SortedSet<string>(nodes.Keys));

        EngineHost.Click(nodes["Мост"].gameObject);
        Assert.Equal(1, map.lineRenderer.positionCount);
        Assert.Equal(nodes["Мост"].transform.position, map.lineRenderer.GetPosition(0));
        EngineHost.Click(nodes["Дом"].gameObject);
        Assert.Equal(0, map.lineRenderer.positionCount);
        Assert.Equal(3, map.container.childCount);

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
}
