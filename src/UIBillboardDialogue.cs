using UnityEngine;

/// <summary>
/// Разворачивает объект лицом к камере диалога.
/// </summary>
public class UIBillboardDialogue : MonoBehaviour
{
    private Camera _cam;

    private void Start()
    {
        // With no dialogue camera in the scene the billboard stays as it is.
        DialogueOrbitalCamera orbital = FindObjectOfType<DialogueOrbitalCamera>();
        if (orbital != null)
            _cam = orbital.GetComponent<Camera>();
    }

    private void LateUpdate()
    {
        if (_cam != null)
            transform.LookAt(transform.position + _cam.transform.forward);
    }
}
