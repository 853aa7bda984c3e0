using UnityEngine;

/// <summary>
/// Keys that force the status of one quest for testing. They bypass progress counting.
/// </summary>
public class QuestDebugger : MonoBehaviour
{
    public string questID = "001";

    void Update()
    {
        // Нажмите F5, чтобы принудительно ЗАПУСТИТЬ квест
        if (Input.GetKeyDown(KeyCode.F5))
        {
            // Starting this way still triggers the HUD notice, unless the quest was already
            // Started.
            QuestManager.Instance.SetQuestStatus(questID, QuestStatus.Started);
            Debug.Log("DEBUG: Квест принудительно СТАРТОВАН");
        }

        // Нажмите F6, чтобы принудительно ЗАВЕРШИТЬ квест
        if (Input.GetKeyDown(KeyCode.F6))
        {
            QuestManager.Instance.SetQuestStatus(questID, QuestStatus.Completed);
            Debug.Log("DEBUG: Квест принудительно ЗАВЕРШЕН");
        }

        // Нажмите F7, чтобы СБРОСИТЬ квест (для тестов с повторным получением)
        if (Input.GetKeyDown(KeyCode.F7))
        {
            // Only the status is reset. Progress that was counted before stays in QuestManager.
            QuestManager.Instance.SetQuestStatus(questID, QuestStatus.None);
            Debug.Log("DEBUG: Квест СБРОШЕН");
        }
    }
}
