/*
 * Shows one dialogue step. ShowDialogue opens the panel and locks movement and look through
 * FPSInputs. It then builds one answer button per player line and remembers the NPC. A click sends
 * that button's index to the NPC's OnOptionSelected. CloseDialogue destroys the buttons, unlocks
 * input and hides the panel. Calling ShowDialogue again while the panel is open replaces the
 * earlier buttons.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections.Generic;
using UnityEngine.Events;

public class DialogueUI : MonoBehaviour
{
    
    // Панель диалога
    public GameObject dialoguePanel;

    // Текст NPC
    public TextMeshProUGUI npcLineText;

    // Контейнер для вариантов фраз игрока
    public GameObject playerOptionsContainer;
    // Префаб кнопки для фразы игрока
    public GameObject playerOptionButtonPrefab; 
    public List<GameObject> playerAnswerButtons = new List<GameObject>();


    private FPSInputs _fpsInput;
    private NPCDialogue currentNPC;
    

    void Awake()
    {
        // Выключаем панель при старте
        dialoguePanel.SetActive(false);
        // Found once and reused by every show and close call.
        _fpsInput = FindObjectOfType<FPSInputs>();
    }

    public void ShowDialogue(string npcLine, List<string> playerLines, NPCDialogue npc)
    {
        // Включаем панель и блокируем управление
        dialoguePanel.SetActive(true);
        _fpsInput.LockInput();
        _fpsInput.LockFPSLook();
        currentNPC = npc;

        // Удаление старых кнопок
        foreach (GameObject btn in playerAnswerButtons)
        {
            Destroy(btn);
        }
        playerAnswerButtons.Clear();
        // Создание новых кнопок
        for (int i = 0; i < playerLines.Count; i++)
        {
            GameObject btnObj = Instantiate(playerOptionButtonPrefab, playerOptionsContainer.transform);

            // Устанавливаем текст
            TMP_Text txt = btnObj.GetComponentInChildren<TextMeshProUGUI>();
            txt.text = playerLines[i];

            // Добавляем листенер
            Button btn = btnObj.GetComponent<Button>();
            // The lambda captures this per-iteration copy; capturing i would give every button the
            // final value, playerLines.Count.
            int optionIndex = i; // замыкание
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(() => OnPlayerAnswerClicked(optionIndex));
            Debug.Log($"{btn.interactable}");
            playerAnswerButtons.Add(btnObj);
        }

        // Вставляем реплику NPC
        npcLineText.text = npcLine;
        currentNPC = npc;
    }

    void OnPlayerAnswerClicked(int optionIndex)
    {
        // A click with no NPC set does nothing.
        if (currentNPC != null)
        {
            currentNPC.OnOptionSelected(optionIndex);
            Debug.Log("Ckicked");
        }
    }

    public void CloseDialogue()
    {
        
        foreach (GameObject btn in playerAnswerButtons)
        {
            Destroy(btn);
        }

        playerAnswerButtons.Clear();
        // Выключаем панель и разблокируем управление
        _fpsInput.UnlockFPSLook();
        _fpsInput.UnlockInput();
        dialoguePanel.SetActive(false);
    }
}
