/*
 * Makes a damaging area. While not fading, each non-trigger collider staying in its trigger hurts
 * the IDamageable on it or its parents, at damagePerSecond scaled by the frame time. Unless marked
 * fixed, the pool counts down activeDuration and then fades its DecalProjector to nothing over
 * fadeDuration. It stops the bubbles when the fade starts and destroys itself when the fade ends.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class HazardPool : MonoBehaviour
{
    [Header("Damage Settings")]
    [SerializeField] private float damagePerSecond = 15;
    [SerializeField] private DamageType damageType;

    [Header("Life Cycle")]
    [SerializeField] private float activeDuration = 5f;
    [SerializeField] private float fadeDuration = 1.5f;
    [SerializeField] private bool _fixedPool = false;

    private DecalProjector _projector;
    private float _timer;
    private bool _isFading = false;

    [Header("Effects")]
    [SerializeField] private ParticleSystem _bubblesEffect;

    private void Awake()
    {
        _projector = GetComponent<DecalProjector>();
        _timer = activeDuration;
        // Without an inspector reference, the first ParticleSystem on this object or its children
        // is used.
        if (_bubblesEffect == null) _bubblesEffect = GetComponentInChildren<ParticleSystem>();
    }

    private void Update()
    {
        if (_fixedPool) return;

        _timer -= Time.deltaTime;
        // The _isFading check stops a second fade coroutine from starting on later frames.
        if (_timer <= 0 && !_isFading)
        {
            StartCoroutine(FadeAndDestroy());
        }
    }

    private IEnumerator FadeAndDestroy()
    {
        _isFading = true;
        
        float startOpacity = _projector.fadeFactor;
        float elapsed = 0f;

        if(_bubblesEffect != null)
        {
            var e = _bubblesEffect.emission;
            // Only new emission stops; the bubbles already alive play out.
            e.enabled = false;
        }
        
        while (elapsed < fadeDuration)
        {
            elapsed += Time.deltaTime;
            // The fade runs from the current opacity; with fadeDuration 1.5, the fadeFactor is
            // half its starting value after 0.75 seconds.
            _projector.fadeFactor = Mathf.Lerp(startOpacity, 0f, elapsed / fadeDuration);
            yield return null;
        }

        Destroy(gameObject);
    }

    private void OnTriggerStay(Collider other)
    {
        // A fading pool no longer deals damage.
        if (_isFading) return;
        if (other == null) return;

        if (other.isTrigger)
            return;

        // Colliders with a FieldOfViewReaction are skipped.
        if (other.GetComponent<FieldOfViewReaction>() != null)
            return;

        IDamageable target = other.GetComponentInParent<IDamageable>();

        if (target != null)
        {
            // In a physics callback, Time.deltaTime equals the fixed timestep, so the default 15
            // per second gives 0.3 damage per 0.02-second step.
            target.TakeDamage(damagePerSecond * Time.deltaTime, Vector3.zero, transform.position, damageType);
        }
    }
}
