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
        EngineHost.Hold("E");
        EngineHost.Step();
        EngineHost.Run(0.5f);
    }

    private static int Count(string name)
    {
        return Object.FindObjectsOfType<GameObject>().Count(g => g.name == name);
    }

    [Fact]
    public void CountedItemsWaitForTheirQuestAndTheLastOneCompletesIt()
    {
        DialogueScene.Start(() =>
        {
            foreach (float z in new[] { 2f, 2.8f })
            {
                QuestCountingItem stone = Prop("Stone", z).AddComponent<QuestCountingItem>();
                stone.questID = "003";
                stone.targetAmountTotal = 2;
            }
        });

        PressE();
        Assert.Equal(2, Count("Stone"));

        QuestManager.Instance.SetQuestStatus("003", QuestStatus.Started);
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
            foreach (GameItem.GameItemType type in new[] { GameItem.GameItemType.Armature, GameItem.GameItemType.Bottle })
            {
                GameObject visual = DialogueScene.Marker("Slot" + type, booth.transform.position);
                visual.SetActive(false);
                visuals.Add(visual);
                requirements.Add(new BoothQuestController.QuestItemRequirement { name = type.ToString(), itemType = type, visualObject = visual });
            }
            EngineHost.Set(booth, "_requiredItems", requirements);
            EngineHost.Set(booth, "_allyGuardPrefab", EngineHost.Prefab("Ally"));
            EngineHost.Set(booth, "_spawnPoints", new[]
            {
                DialogueScene.Marker("AllyPoint1", new Vector3(5f, 0f, 0f)).transform,
                DialogueScene.Marker("AllyPoint2", new Vector3(-5f, 0f, 0f)).transform
            });
        });
        PlayerInventory inventory = PlayerInventory.Instance;

        PressE();
        Assert.False(visuals[0].activeSelf);

        inventory.AddItemMergeAmount(DialogueScene.Item(GameItem.GameItemType.Armature));
        PressE();
        Assert.False(inventory.HasItem(GameItem.GameItemType.Armature, 1));
        Assert.True(visuals[0].activeSelf);
        Assert.False(visuals[1].activeSelf);
        Assert.Equal(0, Count("Ally(Clone)"));

        inventory.AddItemMergeAmount(DialogueScene.Item(GameItem.GameItemType.Bottle, 2));
        PressE();
        Assert.True(visuals[1].activeSelf);
        Assert.True(inventory.HasItem(GameItem.GameItemType.Bottle, 1));
        Assert.False(inventory.HasItem(GameItem.GameItemType.Bottle, 2));
        Assert.Equal(2, Count("Ally(Clone)"));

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
                harpoon.transform.SetParent(fishObject.transform, true);
                HarpoonTether tether = harpoon.AddComponent<HarpoonTether>();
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
        Assert.InRange(Vector3.Distance(new Vector3(0f, 1.6f, 2f), line.GetPosition(0)), 0f, 0.001f);
        Assert.InRange(Vector3.Distance(fish.transform.position, line.GetPosition(line.positionCount - 1)), 0f, 0.001f);

        PressE();
        Assert.False(tethers[0].IsAttached);
        Assert.False(line.enabled);
        Assert.True(tethers[1].IsAttached);
        Assert.False(fish.IsCompleted);
        Assert.Equal(1, EngineHost.OneShotCount(growl));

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
            EngineHost.Set(loadout, "items", new List<GameItem.GameItemType> { GameItem.GameItemType.Bottle, GameItem.GameItemType.None, GameItem.GameItemType.Bottle });
        });
        QuestManager quests = QuestManager.Instance;

        Hold(1, "F5");
        Assert.Equal(QuestStatus.Started, quests.GetQuestStatus("002"));
        Hold(1, "F6");
        Assert.Equal(QuestStatus.Completed, quests.GetQuestStatus("002"));
        Hold(1, "F7");
        Assert.Equal(QuestStatus.None, quests.GetQuestStatus("002"));

        Hold(1, "Q");
        EngineHost.Step();
        Vector3 player = GameObject.FindWithTag("Player").transform.position;
        Assert.InRange(Vector3.Distance(new Vector3(20f, 1f, 30f), player), 0f, 0.1f);
        Assert.Single(PlayerInventory.Instance.GetItemList());
        Assert.Equal(2, PlayerInventory.Instance.GetItemList()[0].amount);
    }
}
