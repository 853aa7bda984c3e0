/*
 * A projectile that rises along its own up axis until it is launchHeight above its starting
 * height, then homes toward a target. It turns gradually toward either a followed Transform or a
 * fixed position. When it comes within 0.5 units, it spawns anomalyPrefab, passes its owner to
 * that object's ImbaExplosion if it has one, and destroys itself. The two SetTarget overloads
 * choose between a moving target and a fixed one.
 */
using UnityEngine;

public class ImbaBullet : MonoBehaviour
{
    [Header("Настройки полета")]
    [Tooltip("Точка в сцене. Если задана, пуля летит к ней, даже если точка двигается.")]
    [SerializeField] private Transform targetPoint;
    public Vector3 targetPosition;
    public float launchHeight = 10f;
    public float speed = 10f;
    public float rotationSpeed = 5f;

    [Header("Финал")]
    public GameObject anomalyPrefab;

    /// <summary>
    /// The default enum value is Launching, so every bullet starts by climbing.
    /// </summary>
    private State _currentState;
    private float _startY;
    private BaseWeapon _owner;

    void Start()
    {
        // The starting height is taken at the first frame, so it reflects any move made between
        // spawning and Start.
        _startY = transform.position.y;
    }

    void Update()
    {
        if (_currentState == State.Launching)
        {
            // Translate moves in local space, while the switch below checks world height.
            transform.Translate(Vector3.up * speed * Time.deltaTime);
            
            if (transform.position.y > _startY + launchHeight)
            {
                _currentState = State.Homing;
            }
        }
        else if (_currentState == State.Homing)
        {
            Vector3 dir = AimPoint - transform.position;
            // The 0.5 arrival radius also stops LookRotation from receiving a near-zero direction.
            if (dir.magnitude < 0.5f)
            {
                SpawnAnomaly();
                return;
            }

            Quaternion lookRot = Quaternion.LookRotation(dir);
            // Each frame the bullet turns only a fraction, rotationSpeed × deltaTime, toward the
            // target and keeps moving along its current forward.
            transform.rotation = Quaternion.Slerp(transform.rotation, lookRot, rotationSpeed * Time.deltaTime);
            
            transform.position += transform.forward * speed * Time.deltaTime;
        }
    }

    private void SpawnAnomaly()
    {
        if (anomalyPrefab) 
        {
            ImbaExplosion explosion = Instantiate(anomalyPrefab, transform.position, Quaternion.identity).GetComponent<ImbaExplosion>();
            if (explosion != null)
                explosion.SetOwner(_owner);
        }
        Destroy(gameObject);
    }

    private Vector3 AimPoint
    {
        get
        {
            if (targetPoint != null)
                return targetPoint.position;
            return targetPosition;
        }
    }

    public void SetOwner(BaseWeapon owner)
    {
        _owner = owner;
    }

    public void SetTarget(Transform target)
    {
        targetPoint = target;
        // The position is copied too, so if the target is later destroyed, AimPoint falls back to
        // where that target was when it was set.
        if (target != null)
            targetPosition = target.position;
    }

    public void SetTarget(Vector3 target)
    {
        targetPoint = null;
        targetPosition = target;
    }

    private enum State
    {
        Launching,
        Homing
    }
}
