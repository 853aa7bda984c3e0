using UnityEngine;

/// <summary>
/// A pickup that counts toward a quest total. It is only used up while its quest is Started.
/// </summary>
public class QuestCountingItem : MonoBehaviour, Iinteractable
{
    [Header("Настройки")]
    public string questID; // Например "search" (поиск), или "graffiti"
    public int targetAmountTotal; // Сколько всего нужно (например, 3)

    public Transform GetTransform()
    {
        return transform;
    }

    public void Interact()
    {
        // Если квест активен, начисляем поинт
        if (QuestManager.Instance.GetQuestStatus(questID) == QuestStatus.Started)
        {
            // Передаем 1 (сколько добавить) и targetAmountTotal (сколько нужно всего)
            QuestManager.Instance.AddQuestProgress(questID, 1, targetAmountTotal);
            HudStatusEvents.NotifyQuestOrImportantItemReceived();

            // Уничтожаем камень (чтобы его нельзя было найти дважды)
            Destroy(gameObject);
        }
        else
        {
            // The item stays in the world so it can still be collected once the quest starts.
            Debug.Log("Зачем мне этот камень? У меня нет задания на него.");
        }
    }
}
