using UnityEngine;
using Xunit;

public class QuestTests : GameTest
{
    [Fact]
    public void CountedProgressCompletesTheStartedQuestAtItsTarget()
    {
        QuestManager quests = Spawn<QuestManager>();
        int notices = 0;
        System.Action onNotice = () => notices++;
        HudStatusEvents.OnQuestOrImportantItemReceived += onNotice;
        try
        {
            quests.AddQuestProgress("003", 1, 2);
            Assert.Equal(QuestStatus.None, quests.GetQuestStatus("003"));

            quests.SetQuestStatus("003", QuestStatus.Started);
            quests.SetQuestStatus("003", QuestStatus.Started);
            Assert.Equal(1, notices);

            quests.AddQuestProgress("003", 1, 2);
            Assert.Equal(QuestStatus.Started, quests.GetQuestStatus("003"));
            quests.AddQuestProgress("003", 1, 2);
            Assert.Equal(QuestStatus.Completed, quests.GetQuestStatus("003"));
        }
        finally
        {
            HudStatusEvents.OnQuestOrImportantItemReceived -= onNotice;
        }
    }

    [Fact]
    public void ObjectivesAreCountedApartFromQuestProgress()
    {
        QuestManager quests = Spawn<QuestManager>();

        Assert.Equal(0, quests.GetObjectiveProgress("004", "graffiti"));
        Assert.Equal(2, quests.AddObjectiveProgress("004", "graffiti", 2));
        Assert.Equal(2, quests.GetObjectiveProgress("004", "graffiti"));
        Assert.Equal(0, quests.GetObjectiveProgress("004", "other"));
        Assert.Equal(QuestStatus.None, quests.GetQuestStatus("004"));
    }
}
