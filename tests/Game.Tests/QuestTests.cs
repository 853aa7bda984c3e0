using UnityEngine;
using Xunit;

public class QuestTests : GameTest
{
    [Fact]
    public void ProgressAddedBeforeTheStartDoesNotCount()
    {
        QuestManager quests = Spawn<QuestManager>();

        quests.AddQuestProgress("003", 1, 2);
        quests.SetQuestStatus("003", QuestStatus.Started);
        quests.AddQuestProgress("003", 1, 2);
        Assert.Equal(QuestStatus.Started, quests.GetQuestStatus("003"));
    }

    [Fact]
    public void AnObjectiveNeverCountedReadsZero()
    {
        QuestManager quests = Spawn<QuestManager>();

        Assert.Equal(0, quests.GetObjectiveProgress("004", "graffiti"));
    }
}
