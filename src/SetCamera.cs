/*
 * Each frame, copies cameraPosition's world position onto this object.
 */
using UnityEngine;

public class SetCamera : MonoBehaviour
{
    public Transform cameraPosition;
    private void Update()
    {
        this.transform.position = cameraPosition.position;
    }
}
