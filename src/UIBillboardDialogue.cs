using UnityEngine;

/// <summary>
/// Разворачивает объект лицом к камере диалога.
/// </summary>
public class UIBillboardDialogue : MonoBehaviour
{
    private Camera _cam;

    private void Start()
    {
        _cam = FindObjectOfType<DialogueOrbitalCamera>().GetComponent<Camera>();
    }

    private void LateUpdate()
    {
        if (_cam != null)
            transform.LookAt(transform.position + _cam.transform.forward);
    }
}
