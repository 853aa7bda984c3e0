using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Grows a trigger sphere from radius 0.5 up to maxSize, holds it there for holdAtMaxDuration
/// seconds, then destroys itself. With growthSpeed 18 and maxSize 250, growth takes about 13.9 s,
/// so the whole life is about 22 s.
/// </summary>
public class ImbaExplosion : MonoBehaviour
{
    [Header("VFX Settings")]
    public ParticleSystem contactParticles;
    public int raysPerFrame = 10;

    [Header("Эффекты соприкосновения")]
    public GameObject surfaceContactVFX; // Или ссылка на систему частиц

    [Header("Cloud Settings")]
    public float spreadAmount = 0.3f;
    public int particlesPerHit = 15;  // Сколько частиц "лопается" при попадании
    public float minLifetime = 3.0f;
    public float maxLifetime = 6.0f;
    public float particleSpeed = 2f;

    public LayerMask collisionLayer;

    [Header("Расширение")]
    public float maxSize = 250f;
    public float growthSpeed = 18f;
    [SerializeField] private float holdAtMaxDuration = 8f; // Сколько секунд держим диаметр (остановка роста + звук), потом Destroy

    [Header("Поглощение")]
    public LayerMask environmentLayer;
    // OnTriggerStay для коллайдера, который наложился на зону ДО появления шара,
    // не вызывается. Поэтому помимо триггер-событий периодически сверяемся с активными
    // перекрытиями и поглощаем ВСЕ объекты Environment, которые шар накрывает целиком —
    // даже те, что были уже под ним при его появлении.
    public float contactCheckRate = 0.1f;

    private SphereCollider _collider;
    private AudioSource _audioSource;
    // Объекты, которых шар коснулся (наложился) за свою жизнь, но ещё не поглотил.
    private readonly HashSet<Collider> _overlaps = new HashSet<Collider>();
    // IDamageable (игрок/враги), уже получившие урон от шара — урон наносится только один раз.
    private readonly HashSet<IDamageable> _damaged = new HashSet<IDamageable>();
    private float _timer;
    private float _holdTimer;
    private BaseWeapon _owner;

    public void SetOwner(BaseWeapon owner)
    {
        _owner = owner;
    }

    private float _currentRadius = 0.5f;
    public float damageableDamage = 9999f;

    /// <summary>
    /// Needs a SphereCollider and an AudioSource on the same object. The collider radius stays at
    /// 0.5 while the transform scale equals the diameter, so the world radius matches
    /// _currentRadius.
    /// </summary>
    void Start()
    {
        _collider = GetComponent<SphereCollider>();
        _audioSource = GetComponent<AudioSource>();
        _collider.isTrigger = true;
        _collider.radius = 0.5f;

        // Громкость стартует с нуля и растёт вместе с радиусом.
        _audioSource.volume = 0;
        _audioSource.loop = true; // Чтобы звук продолжался, пока бомба живет
        _audioSource.Play();
        // An empty mask falls back to the "Environment" layer, so scenery is still consumed when
        // the inspector leaves it unset.
        if (environmentLayer.value == 0)
            environmentLayer = LayerMask.GetMask("Environment");
    }

    void Update()
    {
        // Пока не достигнут максимальный размер — растим шар.
        if (_currentRadius < maxSize)
        {
            _currentRadius += growthSpeed * Time.deltaTime;


            // Применяем размер
            float diameter = _currentRadius * 2f;
            transform.localScale = new Vector3(diameter, diameter, diameter);

            // Volume and audible range follow the radius. At radius 125 of 250 the volume is half
            // of maxVolume, and the sound fades out 30 units beyond the current shell.
            _audioSource.volume = Mathf.Lerp(0f, maxVolume, (_currentRadius) / maxSize);
            _audioSource.minDistance = _currentRadius * 0.8f;
            _audioSource.maxDistance = _currentRadius + 30f;
            UpdateAudio();
            SpawnSurfaceParticles();
        }
        else
        {
            // Держим максимальный размер «поглощения и звука» заданное время, потом уничтожаем
            _currentRadius = maxSize;
            float diameter = _currentRadius * 2f;
            transform.localScale = new Vector3(diameter, diameter, diameter);
            UpdateAudio();
            // The hold time only starts counting once growth has stopped.
            _holdTimer += Time.deltaTime;
            if (_holdTimer >= holdAtMaxDuration)
                Destroy(gameObject);
        }

        _timer += Time.deltaTime;
        // This depends on frame rate: it runs on the first frame after 0.1 s has passed, so
        // roughly ten times a second.
        if (_timer > contactCheckRate)
        {
            SpawnSurfaceParticles();
            ConsumeOverlaps();
            _timer = 0;
        }
    }

    void OnTriggerEnter(Collider other)
    {
        // Trigger colliders and the sphere's own children never enter the overlap set.
        if (other.isTrigger || other.transform.IsChildOf(transform)) return;
        _overlaps.Add(other);
        TryConsume(other);
    }

    // Вышел из шара до поглощения — больше не сверяем.
    void OnTriggerExit(Collider other)
    {
        _overlaps.Remove(other);
    }

    // Проверка «полностью внутри шара», а не «задел краем», — поэтому повторяется периодически.
    void ConsumeOverlaps()
    {
        // Destroyed colliders compare equal to null in Unity and are dropped here.
        _overlaps.RemoveWhere(overlap => overlap == null);
        // Проход по копии: TryConsume может менять тот же HashSet.
        Collider[] batch = new Collider[_overlaps.Count];
        _overlaps.CopyTo(batch);
        for (int i = 0; i < batch.Length; i++)
            TryConsume(batch[i]);
    }

    void TryConsume(Collider other)
    {
        if (other == null) return;

        IDamageable damageable = other.GetComponentInParent<IDamageable>();
        // Add returns false for a target that was already hit, so each IDamageable is damaged only
        // once per explosion, even if several of its colliders overlap.
        if (damageable != null && _damaged.Add(damageable))
        {
            // Урон с отбрасыванием от центра шара.
            Vector3 closest = other.ClosestPoint(transform.position);
            Vector3 d = other.transform.position - transform.position;
            // A target sitting at the centre has no direction away from it, so it is pushed
            // straight up instead.
            if (d.sqrMagnitude < 0.001f) d = Vector3.up;
            damageable.TakeDamage(damageableDamage, d.normalized * 8f, closest, DamageType.Ragdoll);
            // Hits on the player still deal damage but are not counted for the owner.
            if (_owner != null && !(damageable is PlayerHandleHealth))
                _owner.RegisterHit();
        }

        // Only colliders on environmentLayer are consumed. Damageable targets stay in the set and
        // are checked again, but they are never damaged twice.
        if (!IsEnvironment(other.gameObject) || !IsEngulfed(other.bounds)) return;

        _overlaps.Remove(other);
        Destroy(other.gameObject);
    }

    bool IsEnvironment(GameObject target)
    {
        // Tests the collider's layer bit (layers 0 to 31) against the mask.
        return (environmentLayer.value & (1 << target.layer)) != 0;
    }

    // Проверяет по границам (Bounds) — работает с любыми коллайдерами (Box, Capsule, Mesh).
    bool IsEngulfed(Bounds bounds)
    {
        // A collider is consumed when the centre of its bounds lies within the world radius. With
        // radius 10 and a bounds centre 9 away, it passes even if the box extends past the shell.
        float radius = WorldRadius();
        float sqrRadius = radius * radius;
        Vector3 center = transform.position;
        if ((bounds.ClosestPoint(center) - center).sqrMagnitude > sqrRadius) return false;
        return (bounds.center - center).sqrMagnitude <= sqrRadius;
    }

    // Реальный мировой радиус с учётом масштаба.
    float WorldRadius()
    {
        // Before Start assigns the collider, the tracked radius is used directly.
        if (_collider == null) return _currentRadius;
        Vector3 scale = transform.lossyScale;
        // For example, radius 0.5 times scale 20 gives a world radius of 10.
        return _collider.radius * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
    }

    void SpawnSurfaceEffects()
    {
        int contactRays = 30; // Больше точек для плотного контакта
        for (int i = 0; i < contactRays; i++)
        {
            Vector3 dir = Random.onUnitSphere;
            if (Physics.Raycast(transform.position, dir, out RaycastHit hit, _currentRadius, collisionLayer))
            {
                float dist = hit.distance;
                float normalizedRadius = _currentRadius - 0.5f;
            }
        }
    }

    void CreateEffectAt(Vector3 position, Vector3 normal)
    {
        if (surfaceContactVFX == null) return;

        Quaternion rotation = Quaternion.LookRotation(normal);
        GameObject vfx = Instantiate(surfaceContactVFX, position, rotation);
        // Lifted 0.05 along the normal so it does not clip into the surface, and removed after 2
        // s.
        vfx.transform.position += normal * 0.05f;
        Destroy(vfx, 2f);
    }

    void SpawnSurfaceParticles()
    {
        if (contactParticles == null) return;

        for (int i = 0; i < raysPerFrame; i++)
        {
            // Each ray leaves the centre in a random direction and reaches 0.5 past the shell, so
            // it catches surfaces just before the sphere meets them. One call can emit up to
            // raysPerFrame times particlesPerHit particles, which is 150 with the defaults.
            Vector3 dir = Random.onUnitSphere;

            // Стреляем лучом ИЗ центра наружу, чуть дальше поверхности шара.
            if (Physics.Raycast(transform.position, dir, out RaycastHit hit, _currentRadius + 0.5f, collisionLayer))
            { 
                // Отладка: рисуем луч в Scene View, чтобы видеть попадания
                Debug.DrawRay(transform.position, dir * hit.distance, Color.green, 0.1f);
                
                // Частицы в точке попадания для создания эффекта "облака"
                for (int p = 0; p < particlesPerHit; p++)
                {
                    var emitParams = new ParticleSystem.EmitParams();
                    // Spawned 0.1 off the surface with up to 0.05 of jitter, so particles do not
                    // start inside the geometry.
                    emitParams.position = hit.point + (hit.normal * 0.1f) + (Random.insideUnitSphere * 0.05f);
                    
                    // Создаем разброс векторов скорости вокруг нормали
                    Vector3 randomSpread = Random.insideUnitSphere * spreadAmount;
                    // Direction stays close to the surface normal, and spreadAmount widens the
                    // cone. Speed is 1 to 3 per particle.
                    Vector3 velocity = (hit.normal + randomSpread).normalized * Random.Range(1f, 3f);
                    
                    emitParams.velocity = velocity;
                    emitParams.startLifetime = Random.Range(minLifetime, maxLifetime);
                    emitParams.startSize = Random.Range(0.1f, 0.4f);
                    emitParams.rotation = Random.Range(0f, 360f);
                    
                    contactParticles.Emit(emitParams, 1);
                }
            }
            else
            {
                Debug.DrawRay(transform.position, dir * (_currentRadius + 0.5f), Color.red, 0.1f);
            }
        }
    }

    private void UpdateAudio()
    {
        _audioSource.volume = Mathf.Lerp(0f, maxVolume, (_currentRadius) / maxSize);
        _audioSource.minDistance = _currentRadius * 0.8f;
        _audioSource.maxDistance = _currentRadius + 30f; // Запас над текущим радиусом.
    }
    [Header("Аудио")]
    public float maxVolume = 1f; // Настрой громче/тише
}
