/*
 * Adds progress to quest 003 both before and after starting it, and expects the quest still to
 * read Started afterwards.
 */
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
}
