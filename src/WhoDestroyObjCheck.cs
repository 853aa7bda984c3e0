/*
 * Logs this object's name and the call stack at the moment it is destroyed.
 */
using UnityEngine;

public class WhoDestroyObjCheck : MonoBehaviour
{
    private void OnDestroy()
    {
        Debug.LogWarning("Меня (" + gameObject.name + ") уничтожили!", gameObject);
        Debug.Log(new System.Diagnostics.StackTrace().ToString());
    }
}
