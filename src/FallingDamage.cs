/*
 * Damages this object's IDamageable when a collision's vertical relative velocity exceeds
 * damageThreshold, unless the other object's layer is in falloffLayerExceptions; each hit also
 * shakes the player camera and plays the fall sound.
 */
using UnityEngine;

public class FallingDamage : MonoBehaviour
{
    [Header("Settings")]
    [SerializeField] private float damageThreshold = 10f;
    [SerializeField] private float damageMultiplier = 5f;
    [SerializeField] private LayerMask falloffLayerExceptions;

    [Header("Тряска")]
    [SerializeField] private float shakeDuration = 0.3f;
    [SerializeField] private float shakeMagnitude = 3f;

    private Rigidbody _rb;
    private IDamageable _health;
    private PlayerCamera _playerCamera;

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        _health = GetComponent<IDamageable>();
        _playerCamera = FindObjectOfType<PlayerCamera>();
    }

    private void OnCollisionEnter(Collision collision)
    {
        float velocityY = collision.relativeVelocity.y;

        // The collided layer's bit is tested against the mask, so layers in it never cause damage;
        // only a positive y above the threshold counts.
        if ((falloffLayerExceptions.value & (1 << collision.gameObject.layer)) == 0 && velocityY > damageThreshold)
        {
            CalculateDamage(velocityY);
        }
    }

    private void CalculateDamage(float speed)
    {
        // Only the speed above the threshold is scaled and rounded: threshold 10, multiplier 5 and
        // speed 14 give 20 damage.
        float damage = Mathf.Round((speed - damageThreshold) * damageMultiplier);

        Debug.Log($"Удар! Скорость: {speed:F1}. Урон: {damage:F1}");

        if (_playerCamera != null)
            _playerCamera.StartShake(shakeDuration, shakeMagnitude);

        if (AudioManager.Instance != null)
            AudioManager.Instance.PlayFallDamage();

        // An IDamageable on this same object is required, as _health is used without a null check.
        _health.TakeDamage(damage, Vector3.zero, transform.position, DamageType.Ragdoll);
    }
}
