/*
 * Adds one to this mark's quest objective the first time it is erased; a call with no QuestManager
 * adds nothing and does not use up the mark.
 */
using UnityEngine;

public class GraffitiQuestMark : MonoBehaviour
{
    public string questID = "004";
    public string objectiveId = "graffiti";

    private bool _marked;

    public void MarkErased()
    {
        if (_marked || QuestManager.Instance == null)
        {
            return;
        }

        _marked = true;
        QuestManager.Instance.AddObjectiveProgress(questID, objectiveId, 1);
    }
}
