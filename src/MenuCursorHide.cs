/*
 * Keeps the system cursor hidden and unlocked while this component is enabled, and restores that
 * state in LateUpdate whenever other code changes it.
 */
using UnityEngine;

public class MenuCursorHide : MonoBehaviour
{
    private void OnEnable()
    {
        HideIcon();
    }

    private void LateUpdate()
    {
        if (Cursor.visible || Cursor.lockState != CursorLockMode.None)
        {
            HideIcon();
        }
    }

    private static void HideIcon()
    {
        Cursor.visible = false;
        Cursor.lockState = CursorLockMode.None;
    }
}
