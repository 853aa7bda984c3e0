using UnityEngine;
using TMPro;
using System.Collections.Generic; // Для списков

/// <summary>
/// Spawns one clickable node per keyword of a stage. Picking two different nodes looks up a combo
/// in the dialogue table and, if it is found, switches to the target stage.
/// </summary>
public class MindMapController : MonoBehaviour
{
    [Header("Ссылки")]
    public GameObject nodePrefab; // Префаб кружка со словом
    public Transform container;   // Где спавним (Can_Node)
    public LineRenderer lineRenderer; // Новая линия
    
    private NPCDialogue _npcDialogue; // Ссылка на того, кто открыл карту
    private string _currentStage;     // ID текущей стадии (напр. "1"), чтобы знать какие слова брать
    private List<string> _selectedKeywords = new List<string>(); // Список выбранных на данный момент
    private List<GameObject> _spawnedNodes = new List<GameObject>();

    // Запуск карты для указанной стадии диалога
    public void StartMindMap(NPCDialogue dialogue, string stageId) 
    {
        _npcDialogue = dialogue;
        _currentStage = stageId;
        _selectedKeywords.Clear();
        lineRenderer.positionCount = 0;

        // Получаем список слов: stage1_Keywords
        string keyWordStr = "Player_" + dialogue.npcKey + "_Stage" + stageId + "_Keywords";
        // With stage "1" the key becomes "Player_<npcKey>_Stage1_Keywords". The value is a
        // comma-separated list.
        string keywordsStr = DialogueManager.Instance.GetText(keyWordStr);

        if (dialogue.IsNotFound(keywordsStr, keyWordStr))
        {
            Debug.LogError("Нет ключевых слов для созвездия!");
            return;
        }

        // Old nodes are removed only after the list is found, so on a missing list the previous
        // nodes stay. Every entry is trimmed and used as both id and label, and an empty entry
        // still spawns a node.
        string[] words = keywordsStr.Split(','); // "Дом, Дорога, Трава"

        // Спавним кружочки в случайных точках
        ClearOldNodes();
        foreach (string word in words)
        {
            GameObject node = Instantiate(nodePrefab, container);

            // A random point within 0.8 local units of the container.
            node.transform.localPosition = Random.insideUnitSphere * 0.8f;
            node.GetComponent<MindMapNode>().Setup(word.Trim(), word.Trim(), this);
            _spawnedNodes.Add(node);
        }
    }


    // Этот метод срабатывает, когда игрок ткнул в слово
    public void OnNodeClicked(MindMapNode node) 
    {
        // 1. Проверяем, не выбирали ли мы это слово уже
        if (_selectedKeywords.Contains(node.keywordID)) return;

        // 2. Добавляем в список выбранных
        _selectedKeywords.Add(node.keywordID);

        // 3. Рисуем линию между словом A и словом B
        UpdateLineVisuals();

        // 4. Если выбрали 2 слова, проверяем результат!
        if (_selectedKeywords.Count == 2)
        {
            // Repeat clicks are ignored, so the pair checked here is always two different
            // keywords.
            CheckCombination();
        }
    }


    /// <summary>
    /// String sort compares by the current culture, so the word order in the table keys must match
    /// that comparison.
    /// </summary>
    private void CheckCombination() 
    {
    // 1. Сортируем выбранные слова по алфавиту.
    // Это критически важно! Чтобы А+Б было равно Б+А. 
    // В таблице мы будем писать комбо всегда в алфавитном порядке.
    _selectedKeywords.Sort(); 
        
    // 2. Склеиваем слова в одну строку для поиска ключа.
    // Пример: "Дом" + "Река" -> "Дом_Река"
    string comboString = string.Join("_", _selectedKeywords);
        
    // Формируем путь к ячейке в словаре
    // Пример ключа: "Player_Kaveyris_Stage1_Combo_Дом_Река_TargetStage"
    string dictionaryKey = "Player_" + _npcDialogue.npcKey + "_Stage" + _currentStage + "_Combo_" + comboString;
    // The value must be an integer string, since it goes through int.Parse, which throws
    // otherwise.
    string targetKey = dictionaryKey + "_TargetStage";
    
    // 3. Ищем этот ключ в словаре DialogueManager
    string targetStage = DialogueManager.Instance.GetText(targetKey);

    // 4. Проверяем результат
    if (!_npcDialogue.IsNotFound(targetStage, targetKey))
    {
        // ПОЛУЧИЛОСЬ! Мысли сошлись!
        Debug.Log("Сработало! Переход на: " + targetStage);
        
        // 5. Забираем кусок из ячейки .._Line, чтобы герой его прокомментировал
        // Пример: "Дом" + "Река" -> "Ваш дом стоит у реки"
        string lineKey = dictionaryKey + "_Line";
        string comboLine = DialogueManager.Instance.GetText(lineKey);
        Debug.Log("Герой говорит: " + comboLine);

        // 6. Закрываем карту
        ClearOldNodes(); // Удаляем кружочки
        
        // 7. Переключаем NPCDialogue на новую стадию
        _npcDialogue.ShowStage(int.Parse(targetStage)); 
    }
    else
    {
        // НЕ ПОЛУЧИЛОСЬ.
        Debug.Log("Мысли путаются... (Нет рецепта)");
        
        // Сбрасываем выбор
        _selectedKeywords.Clear();
        // After a miss the nodes stay on screen and the player can start a new pair.
        lineRenderer.positionCount = 0;
    }
    }
    
    private void UpdateLineVisuals() 
    {
        // Одна точка линии на каждое выбранное слово, в порядке выбора
        lineRenderer.positionCount = _selectedKeywords.Count;
        for (int i = 0; i < _selectedKeywords.Count; i++)
        {
            string keyword = _selectedKeywords[i];
            GameObject node = _spawnedNodes.Find(n => n.GetComponent<MindMapNode>().keywordID == keyword);
            lineRenderer.SetPosition(i, node.transform.position);
        }
    }
    
    private void ClearOldNodes() 
    {
        foreach (var node in _spawnedNodes)
        {
            Destroy(node);
        }
        _spawnedNodes.Clear();
    }
}
