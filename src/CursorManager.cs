using UnityEngine;

/// <summary>
/// Owns the cursor lock. Several systems (dialogue, inventory, pause, menus) ask for the cursor at
/// once, so unlock requests are counted: the cursor stays unlocked while any request holds it, and
/// each lock request releases one. ForceLock drops them all.
/// </summary>
public class CursorManager : MonoBehaviour
{
    public static CursorManager Instance { get; private set; }

    private int _unlockRequests;

    public bool IsCursorUnlocked => _unlockRequests > 0;

    private void Awake()
    {
        Instance = this;
        Apply();
    }

    private void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
    }

    public void RequestUnlockCursor()
    {
        _unlockRequests++;
        Apply();
    }

    public void RequestLockCursor()
    {
        _unlockRequests = Mathf.Max(0, _unlockRequests - 1);
        Apply();
    }

    public void ForceLock()
    {
        _unlockRequests = 0;
        Apply();
    }

    private void Apply()
    {
        Cursor.lockState = IsCursorUnlocked ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = IsCursorUnlocked;
    }
}
