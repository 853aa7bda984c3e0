using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Stores quest status and counters in memory, keyed by quest ID string.
/// </summary>
public class QuestManager : MonoBehaviour
{
    // Делаем его единственным глобально доступным (Singleton)
    public static QuestManager Instance { get; private set; }

    // Словарь для хранения статусов квестов. Ключ - строка (ID), значение - статус.
    private Dictionary<string, QuestStatus> questStatuses = new Dictionary<string, QuestStatus>();

    // Словарь для хранения прогресса (например, 5/10 для квеста со шлифовальными машинками)
    private Dictionary<string, int> questProgress = new Dictionary<string, int>();
    private Dictionary<string, int> objectiveProgress = new Dictionary<string, int>();

    private void Awake()
    {
        // Гарантируем, что существует только один QuestManager
        if (Instance != null && Instance != this)
        {
            // The newest manager wins: the earlier instance's whole GameObject is destroyed.
            Destroy(Instance.gameObject);
        }
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void SetQuestStatus(string questID, QuestStatus newStatus)
    {
        QuestStatus previousStatus = GetQuestStatus(questID);

        if (questStatuses.ContainsKey(questID))
        {
            questStatuses[questID] = newStatus;
        }
        else
        {
            questStatuses.Add(questID, newStatus);
        }
        Debug.Log($"Quest '{questID}' status changed to: {newStatus}");

        // The HUD notice fires only on the change into Started, never when Started is set again.
        if (newStatus == QuestStatus.Started && previousStatus != QuestStatus.Started)
        {
            HudStatusEvents.NotifyQuestOrImportantItemReceived();
        }
    }

    public QuestStatus GetQuestStatus(string questID)
    {
        if (questStatuses.TryGetValue(questID, out QuestStatus status))
        {
            return status;
        }
        // Если квеста нет в словаре, по умолчанию он 'None' (не начат)
        return QuestStatus.None;
    }

    // === ЛОГИКА ПОИНТОВ ===

    // Увеличивает прогресс (например, нашел еще одну машинку)
    public void AddQuestProgress(string questID, int amountToAdd, int targetAmount)
    {
        if (GetQuestStatus(questID) != QuestStatus.Started)
        {
            return; // Не считаем, если квест не активен
        }

        // Заводим счётчик, если квеста ещё нет в списке
        if (!questProgress.ContainsKey(questID))
        {
            // Progress persists across calls and is not cleared when the status changes.
            questProgress[questID] = 0;
        }

        questProgress[questID] += amountToAdd;
        Debug.Log($"Квест {questID}: Прогресс {questProgress[questID]}/{targetAmount}");

        // Если прогресс достиг цели — сдаем квест
        if (questProgress[questID] >= targetAmount)
        {
            SetQuestStatus(questID, QuestStatus.Completed);
            Debug.Log($"Квест {questID} ВЫПОЛНЕН!");
        }
    }

    public int AddObjectiveProgress(string questID, string objectiveId, int amountToAdd)
    {
        // Objectives are counted apart from quest progress under a combined key such as
        // "004:graffiti". No status check is made and nothing is completed here.
        string key = $"{questID}:{objectiveId}";
        if (!objectiveProgress.ContainsKey(key))
        {
            objectiveProgress[key] = 0;
        }

        objectiveProgress[key] += amountToAdd;
        Debug.Log($"Квест {questID}, цель {objectiveId}: {objectiveProgress[key]}");
        return objectiveProgress[key];
    }

    public int GetObjectiveProgress(string questID, string objectiveId)
    {
        string key = $"{questID}:{objectiveId}";
        if (objectiveProgress.TryGetValue(key, out int value))
        {
            return value;
        }

        // Objectives never counted read as zero.
        return 0;
    }
}
