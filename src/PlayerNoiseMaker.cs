/*
 * Spawns a noise sphere prefab at the player's position every noiseInterval seconds. This happens
 * only while the player moves faster than walkingThreshold inside at least one trigger tagged
 * PatrolZone.
 */
using UnityEngine;

public class PlayerNoiseMaker : MonoBehaviour
{
    [Tooltip("Как часто спавнить сферу при ходьбе (в секундах)")]
    [SerializeField] private float noiseInterval = 0.5f;
    [Tooltip("Минимальная скорость, которая считается 'ходьбой'")]
    [SerializeField] private float walkingThreshold = 0.3f;
    [Header("Настройки шума")]
    [Tooltip("Префаб сферы шума")]
    [SerializeField] private GameObject noiseSpherePrefab;

    [Header("Ссылки")]
    [SerializeField] private Rigidbody playerRigidbody;

    private int _noiseZones;
    private float _noiseTimer;

    void Awake()
    {
        if (playerRigidbody == null)
        {
            playerRigidbody = GetComponent<Rigidbody>();
        }
    }

    void Update()
    {
        if (_noiseZones > 0)
        {
            if (playerRigidbody.velocity.magnitude > walkingThreshold)
            {
                // The timer only advances while moving and is not reset on stopping or leaving a
                // zone. With a 0.5 s interval, 0.3 s of walking, a pause, then 0.2 s more spawns a
                // sphere.
                _noiseTimer += Time.deltaTime;
                if (_noiseTimer >= noiseInterval)
                {
                    _noiseTimer = 0f;
                    SpawnNoise();
                }
            }
        }
    }

    void SpawnNoise()
    {
        Instantiate(noiseSpherePrefab, transform.position, Quaternion.identity);
    }

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("PatrolZone"))
        {
            // Zones are counted, so leaving one of two overlapping zones keeps the noise on.
            _noiseZones++;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("PatrolZone"))
        {
            // Clamped at zero, so an exit with no matching enter cannot make the count negative.
            _noiseZones = Mathf.Max(0, _noiseZones - 1);
        }
    }
}
