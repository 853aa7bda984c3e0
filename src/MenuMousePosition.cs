/*
 * Moves this object toward the world point under the mouse, at a fixed depth from the main camera,
 * smoothing the motion with SmoothDamp each frame.
 */
using UnityEngine;

public class MenuMousePosition : MonoBehaviour
{
    [Header("Настройки")]
    [SerializeField] private float _distanceFromCamera = 10f;
    [SerializeField] private float _smoothSpeed = 0.125f;      
    private Vector3 _currentVelocity;

    private void Update()
    {
        Vector3 mousePos = Input.mousePosition;
        // Sets the depth so ScreenToWorldPoint returns a point _distanceFromCamera units in front
        // of the camera.
        mousePos.z = _distanceFromCamera;
        
        Vector3 worldTargetPos = Camera.main.ScreenToWorldPoint(mousePos);

        // _smoothSpeed is used as SmoothDamp's smooth time, roughly the seconds taken to catch up.
        transform.position = Vector3.SmoothDamp(transform.position, worldTargetPos, ref _currentVelocity, _smoothSpeed);
    }
}
