/*
 * Runs a slot-filling quest. Each interaction moves matching items from the player's inventory
 * into the listed slots and shows each slot's visual. Once every slot is filled, it spawns one
 * ally at each spawn point, and after that interaction only logs a message.
 */
using System.Collections.Generic;
using UnityEngine;

public class BoothQuestController : MonoBehaviour, Iinteractable
{
    [System.Serializable]
    public class QuestItemRequirement
    {
        public string name; // "Энергоблок" или "Плата"
        public GameItem.GameItemType itemType;
        public GameObject visualObject; // То, что будет вставлено в щель
        public bool isDelivered = false;
    }

    [Header("Квест")]
    [SerializeField] private List<QuestItemRequirement> _requiredItems;
    
    [Header("Награда")]
    [SerializeField] private GameObject _allyGuardPrefab; // Префаб твоего союзника
    [SerializeField] private Transform[] _spawnPoints; 

    private bool _isQuestCompleted = false;

    private void Interact(PlayerInventory playerInventory) 
    {
        if (_isQuestCompleted)
        {
            Debug.Log("Квест уже выполнен!");
            return;
        }

        // Пробуем вставить предметы
        bool anythingHappened = false;
        
            // Each requirement takes one unit per pass, so a player holding items for three
            // unfilled slots fills all three in one interaction. Slots that are already filled are
            // skipped and never charged twice.
            foreach (var req in _requiredItems)
            {
                if (req.isDelivered || !playerInventory.HasItem(req.itemType, 1)) continue;

                playerInventory.RemoveItemAmount(req.itemType, 1);
                req.visualObject.SetActive(true);
                req.isDelivered = true;
                anythingHappened = true;
            }

        // With an empty requirement list nothing is ever delivered, so the completion check is
        // never reached.
        if (anythingHappened)
        {
            CheckQuestCompletion();
        }
        else
        {
            Debug.Log("У вас нет нужных предметов или все уже установлено.");
        }
    }

    private void CheckQuestCompletion()
    {
        foreach (var req in _requiredItems)
        {
            if (!req.isDelivered) return; // Хоть один не вставлен — выходим
        }
        
        CompleteQuest();
    }

    private void CompleteQuest()
    {
        _isQuestCompleted = true;
        Debug.Log("ВСЕ СИСТЕМЫ АКТИВНЫ! Вызываю подкрепление...");
        
        // If the prefab is null, nothing spawns, but the quest still counts as completed.
        foreach (Transform spawnPoint in _spawnPoints)
        {
            if (_allyGuardPrefab != null)
            {
                Instantiate(_allyGuardPrefab, spawnPoint.position, spawnPoint.rotation);
            }
        }
    }
    public Transform GetTransform()
    {
        return this.transform;
    }
    /// <summary>
    /// This is the interface entry point; it forwards to the inventory overload using the player
    /// inventory singleton.
    /// </summary>
    public void Interact()
    {
        Interact(PlayerInventory.Instance);
    }
}
