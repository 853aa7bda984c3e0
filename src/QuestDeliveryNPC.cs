/*
 * Checks and takes the items a player must hand to an NPC for one quest, and spawns rewards once
 * that quest is Completed. TryDeliverQuest checks every item amount and the optional graffiti
 * count before removing anything, so a failed check leaves the inventory untouched. Completion is
 * not set here: Update polls the quest status and spawns the rewards and the delivered item once,
 * guarded by _rewardsSpawned. Start marks an already completed quest as spawned so that no rewards
 * appear.
 */
using System.Collections.Generic;
using UnityEngine;

public class QuestDeliveryNPC : MonoBehaviour
{
    [System.Serializable]
    public class DeliveryRequirement 
    {
        public GameItem.GameItemType itemType;
        public int amount = 1;
    }

    [Header("Настройки сдачи квеста")]
    public string questID;
    
    public List<DeliveryRequirement> requiredItems;

    public Transform placeForDeliveredItem;
    
    public GameObject deliveredItem;
    
    [Header("Дополнительная цель")]
    public string graffitiObjectiveId;
    /// <summary>
    /// Zero or below turns the graffiti check off.
    /// </summary>
    public int requiredGraffiti;

    [Header("Награда")]
    public List<GameObject> rewardPrefabs; 
    /// <summary>
    /// Paired by index with rewardPrefabs, and only the shorter count spawns: 3 prefabs with 2
    /// points produce 2 rewards.
    /// </summary>
    public List<Transform> rewardSpawnPoints; 

    private bool _rewardsSpawned = false; 

    private void Start()
    {
        if (QuestManager.Instance.GetQuestStatus(questID) == QuestStatus.Completed)
        {
            _rewardsSpawned = true; 
        }
    }

    private void Update()
    {
        if (!_rewardsSpawned && QuestManager.Instance.GetQuestStatus(questID) == QuestStatus.Completed)
        {
            SpawnRewards();
            SpawnDeliveredItem();
        }
    }

    public bool TryDeliverQuest()
    {
        // An already completed quest counts as delivered, and nothing is removed.
        if (QuestManager.Instance.GetQuestStatus(questID) == QuestStatus.Completed)
        {
            Debug.Log("Уже всё выполнено");
            return true;
        }

        PlayerInventory playerInv = FindObjectOfType<InventoryManager>().GetInventory();
        if (playerInv == null) return false;

        foreach (var req in requiredItems)
        {
            if (!playerInv.HasItem(req.itemType, req.amount))
            {
                Debug.Log($"Не хватает предмета: {req.itemType}");
                return false;
            }
        }

        if (requiredGraffiti > 0)
        {
            if (QuestManager.Instance.GetObjectiveProgress(questID, graffitiObjectiveId) < requiredGraffiti)
            {
                Debug.Log($"Граффити стёрто {QuestManager.Instance.GetObjectiveProgress(questID, graffitiObjectiveId)}/{requiredGraffiti}");
                return false;
            }
        }

        // Items are removed only after every check has passed.
        foreach (var req in requiredItems)
        {
            playerInv.RemoveItemAmount(req.itemType, req.amount);
        }

        Debug.Log("Предметы переданы NPC. Ждем завершения диалога для награды.");
        return true; 
    }
    
    private void SpawnRewards()
    {
        // Set before spawning so that the Update poll does not spawn the rewards again.
        _rewardsSpawned = true;
        if (rewardPrefabs != null && rewardSpawnPoints != null)
        {
            int spawnCount = Mathf.Min(rewardPrefabs.Count, rewardSpawnPoints.Count);
            for (int i = 0; i < spawnCount; i++)
            {
                if (rewardPrefabs[i] != null && rewardSpawnPoints[i] != null)
                {
                    Instantiate(rewardPrefabs[i], rewardSpawnPoints[i].position, Quaternion.identity);
                }
            }
        }
    }
    
    private void SpawnDeliveredItem()
    {
        if (deliveredItem != null && placeForDeliveredItem != null)
        {
            Instantiate(deliveredItem, placeForDeliveredItem.position, Quaternion.identity);
        }
    }
}
