/*
 * Turns the player camera into a falling object when the player dies. It detaches, drops under
 * gravity with a random spin, bounces once off the ground, settles, then eases back to a level
 * rotation. StartDeathEffect is started by the static death event, FixedUpdate moves the camera,
 * and StabilizeCamera finishes the levelling.
 */
using System.Collections;
using UnityEngine;

public class PlayerDeathCamera : MonoBehaviour
{
    [Header("Настройки Падения Камеры")]
    [Tooltip("Скорость падения камеры.")]
    [SerializeField] private float fallSpeed = 5f;
    [Tooltip("Высота над полом, на которой остановится камера.")]
    [SerializeField] private float groundOffset = 0.5f;
    [Tooltip("Сила 'отскока' камеры от пола.")]
    [SerializeField] private float bounceForce = 0.7f;
    [Tooltip("Сила вращения камеры при падении/отскоке.")]
    [SerializeField] private float rollForce = 5f;
    [Tooltip("Как быстро камера успокаивается после падения.")]
    [SerializeField] private float damping = 0.9f;
    [Tooltip("Насколько быстро камера выравнивается после падения.")]
    [SerializeField] private float stabilizeSpeed = 2f;

    private bool isFalling = false;
    private bool hasBounced = false;
    private Vector3 currentVelocity = Vector3.zero;
    private Vector3 currentAngularVelocity = Vector3.zero;

    private void OnEnable()
    {
        // The event is static, so this handler must be removed in OnDisable, or the event keeps a
        // reference to this component.
        PlayerHandleHealth.OnPlayerDeath += StartDeathEffect;
    }

    private void OnDisable()
    {
        PlayerHandleHealth.OnPlayerDeath -= StartDeathEffect;
    }

    private void StartDeathEffect()
    {
        // Unity's overloaded null check is true for a destroyed component that is still
        // subscribed.
        if (this == null) return;

        this.isFalling = true;
        this.hasBounced = false;

        PlayerCamera playerCamera = GetComponent<PlayerCamera>();
        if (playerCamera != null)
        {
            playerCamera.enabled = false;
        }

        // SetCamera copies a position onto its object every Update, which would overwrite the
        // fall. It is switched off along with the player camera before the camera is detached.
        SetCamera setCamera = GetComponentInParent<SetCamera>();
        if (setCamera != null)
        {
            setCamera.enabled = false;
        }

        transform.SetParent(null);

        currentVelocity = Vector3.down * fallSpeed;
        currentAngularVelocity = Random.insideUnitSphere * rollForce;
    }

    private void FixedUpdate()
    {
        if (!isFalling) return;

        currentVelocity += Physics.gravity * Time.fixedDeltaTime;
        transform.position += currentVelocity * Time.fixedDeltaTime;
        transform.Rotate(currentAngularVelocity * Time.fixedDeltaTime, Space.World);

        // Ground is checked only while moving down or standing still, so the upward bounce is not
        // caught again at once by the same floor.
        if (currentVelocity.y <= 0)
        {
            RaycastHit hit;
            // The ray reaches just past groundOffset, hits any layer and ignores triggers.
            if (Physics.Raycast(transform.position, Vector3.down, out hit, groundOffset + 0.1f, ~0, QueryTriggerInteraction.Ignore))
            {
                if (transform.position.y - hit.point.y <= groundOffset)
                {
                    transform.position = new Vector3(transform.position.x, hit.point.y + groundOffset, transform.position.z);

                    if (!hasBounced)
                    {
                        // On first contact the velocity is mirrored off the surface and shrunk.
                        // Falling at 10 onto a flat floor gives 10 × 0.7 × 0.9 = 6.3 upward.
                        currentVelocity = Vector3.Reflect(currentVelocity, hit.normal) * bounceForce;
                        currentVelocity *= damping;
                        currentAngularVelocity *= damping;
                        hasBounced = true;
                    }
                    else
                    {
                        // A second contact ends the motion and hands over to the levelling
                        // coroutine.
                        currentVelocity = Vector3.zero;
                        currentAngularVelocity = Vector3.zero;
                        isFalling = false;
                        StartCoroutine(StabilizeCamera());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Keeps the yaw and removes pitch and roll over 1 / stabilizeSpeed seconds, which is 0.5 s at
    /// the default of 2.
    /// </summary>
    private IEnumerator StabilizeCamera()
    {
        Quaternion startRotation = transform.rotation;
        Quaternion targetRotation = Quaternion.Euler(new Vector3(0, transform.rotation.eulerAngles.y, 0));

        float timer = 0f;
        while (timer < 1f)
        {
            timer += Time.deltaTime * stabilizeSpeed;
            transform.rotation = Quaternion.Slerp(startRotation, targetRotation, timer);
            yield return null;
        }
        transform.rotation = targetRotation;
        Debug.Log("Camera death effect finished.");
    }
}
