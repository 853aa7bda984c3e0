/*
 * Holds a quest's ID, title and description as an asset made from the editor's create menu.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewQuest", menuName = "Quest System/Quest")]
public class QuestScriptableObject : ScriptableObject
{
    public string questID;
    public string questTitle;
    [TextArea]
    public string questDescription;
}
