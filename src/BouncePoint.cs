/*
 * Launches anything knockbackable that touches its trigger, plays a sound, and bobs a bone up and
 * back down. The force direction comes from one of two modes. The bone animation is a chain of
 * coroutines that restarts on each new bounce.
 */
using System.Collections;
using UnityEngine;

public class BouncePoint : MonoBehaviour
{
    [Header("Аудио")]
    [SerializeField] private AudioSource audioSource;
    [SerializeField] private AudioClip bounceSound;
    [SerializeField] private Transform bounceArea;

    [Header("Настройки силы")]
    [SerializeField] private float bounceForce = 20f;
    [SerializeField] private float pushBackForce = 15f; // Сила толчка от центра
    [SerializeField] private float stunDuration = 0.4f;
    [Header("Кость")]
    [SerializeField] private Transform bone;

    [Header("Режим работы")]
    [Tooltip("Если включено, толкает вверх относительно Платформы. Если выключено - от центра объекта.")]
    [SerializeField] private bool usePlatformUp = true;
    [SerializeField] private float boneMoveY = 0.15f;
    [SerializeField] private float boneMoveDuration = 0.08f;
    [SerializeField] private float boneReturnDuration = 0.18f;

    private Vector3 _boneRestLocalPosition;
    private Coroutine _boneRoutine;

    private void Awake()
    {
        if (bone != null) _boneRestLocalPosition = bone.localPosition;
    }

    private void OnTriggerEnter(Collider other)
    {
        // The search includes parents, so a hit on any child collider of a character still reaches
        // its knockback component.
        IKnockbackable target = other.GetComponentInParent<IKnockbackable>();

        if (target != null)
        {
            Vector3 finalForce;

            if (usePlatformUp)
            {
                // Вариант 1: Абсолютно вертикально вверх от платформы
                finalForce = transform.up * bounceForce;
            }
            else
            {
                // Вариант 2: От центра платформы к игроку + подбрасывание
                Vector3 directionFromCenter = (other.transform.position - transform.position).normalized;
                
                // Добавляем немного вертикального импульса к направлению "от центра"
                // Это предотвратит скольжение по ровной поверхности
                Vector3 directionWithLift = (directionFromCenter + Vector3.up * 0.5f).normalized;
                
                // Example: for a target one unit along +X, (1,0,0) plus (0,0.5,0) normalizes to
                // about (0.894,0.447,0). At the default force of 20, that gives roughly
                // (17.9,8.9,0).
                finalForce = directionWithLift * bounceForce;
            }

            target.ApplyKnockback(finalForce, stunDuration);
            PlayBounceEffects();
            PlayBoneBounce();
        }
    }

    private void PlayBounceEffects()
    {
        if (audioSource && bounceSound) audioSource.PlayOneShot(bounceSound);
    }

    private void PlayBoneBounce()
    {
        if (bone == null) return;
        // Stopping the running routine lets a new bounce start over. MoveBone reads the bone's
        // current position, so the restart carries on from wherever the bone was instead of
        // jumping.
        if (_boneRoutine != null) StopCoroutine(_boneRoutine);
        _boneRoutine = StartCoroutine(BounceBone());
    }

    private IEnumerator BounceBone()
    {
        Vector3 raisedPosition = _boneRestLocalPosition + Vector3.up * boneMoveY;
        yield return MoveBone(raisedPosition, boneMoveDuration);
        yield return MoveBone(_boneRestLocalPosition, boneReturnDuration);
        _boneRoutine = null;
    }

    private IEnumerator MoveBone(Vector3 targetLocalPosition, float duration)
    {
        Vector3 startPosition = bone.localPosition;
        float elapsed = 0f;
        // The clamp keeps a zero duration from dividing by zero below.
        duration = Mathf.Max(0.01f, duration);

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // SmoothStep clamps its input, so once elapsed passes duration, t stays at 1.
            float t = Mathf.SmoothStep(0f, 1f, elapsed / duration);
            bone.localPosition = Vector3.Lerp(startPosition, targetLocalPosition, t);
            yield return null;
        }

        // This final snap makes the bone land exactly on the target despite uneven frame steps.
        bone.localPosition = targetLocalPosition;
    }
}
