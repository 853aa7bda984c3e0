using UnityEngine;
using TMPro;

public class MindMapNode : MonoBehaviour
{
    public string keywordID; // То, что вернем NPCDialogue (например "Дом")
    public TextMeshProUGUI textMesh;
    
    private MindMapController _controller;

    /// <summary>
    /// Adds another listener on every call; it uses the first Button found on this object or its
    /// children.
    /// </summary>
    public void Setup(string id, string text, MindMapController ctrl) 
    {
        keywordID = id;
        textMesh.text = text;
        _controller = ctrl;
        
        // Подключаем клик. 
        // ВАЖНО: На префабе должен быть Button
        gameObject.GetComponentInChildren<UnityEngine.UI.Button>().onClick.AddListener(() => ClickingWord());
    }

    public void ClickingWord() {
        _controller.OnNodeClicked(this);
        Debug.Log("click" + keywordID);
    }
}
