/*
 * Spawns a short-lived ring that grows outward from a point and pushes away each knockback-capable
 * target it reaches, once per target. Spawn creates the GameObject, replaces serialized defaults
 * only with positive arguments and builds a cylinder ring as the visual. Each Update advances a
 * normalized time t, interpolates the radius from startRadius to maxRadius, rescales and fades the
 * ring, then runs one overlap-sphere pass. When t reaches 1 the object destroys itself after that
 * frame's pass.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Расширяющаяся кольцевая волна, отбрасывает врагов с постоянной силой.
/// Игрок игнорируется. Создаётся через <see cref="Spawn"/>.
/// </summary>
public class LaserUltWave : MonoBehaviour
{
    [SerializeField] private float duration = 0.4f;
    [SerializeField] private float maxRadius = 12f;
    [SerializeField] private float startRadius = 0.6f;
    [SerializeField] private float knockbackForce = 28f;
    [SerializeField] private float knockbackDuration = 0.35f;
    [SerializeField] private float visualHeight = 0.15f;
    [SerializeField] private LayerMask hitMask = ~0;

    private float _elapsed;
    private float _radius;
    /// <summary>
    /// The overlap sphere is solid rather than a thin shell, so a target stays inside the query on
    /// every later frame; this set is what limits each target to a single push.
    /// </summary>
    private readonly HashSet<IKnockbackable> _hit = new HashSet<IKnockbackable>();
    private Transform _visual;

    public static LaserUltWave Spawn(Vector3 origin, float maxRadius, float knockbackForce, float knockbackDuration,
        float duration, Material visualMaterial = null)
    {
        var waveObj = new GameObject("LaserUltWave");
        waveObj.transform.position = origin;

        var wave = waveObj.AddComponent<LaserUltWave>();
        // A zero or negative argument keeps the serialized value, e.g. passing 0 for duration
        // leaves 0.4 s.
        if (maxRadius > 0f)
        {
            wave.maxRadius = maxRadius;
        }

        if (knockbackForce > 0f)
        {
            wave.knockbackForce = knockbackForce;
        }

        if (knockbackDuration > 0f)
        {
            wave.knockbackDuration = knockbackDuration;
        }

        if (duration > 0f)
        {
            wave.duration = duration;
        }

        wave.BuildVisual(visualMaterial);
        return wave;
    }

    private void BuildVisual(Material visualMaterial)
    {
        var ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        ring.name = "WaveRing";
        // The ring is only visual, so the primitive's default collider is removed to keep it out
        // of collisions and physics queries.
        Destroy(ring.GetComponent<Collider>());

        _visual = ring.transform;
        _visual.SetParent(transform, false);
        _visual.localPosition = Vector3.up * 0.05f;
        _visual.localRotation = Quaternion.identity;
        // The cylinder primitive is one unit across at scale 1, so an x/z scale equal to the
        // diameter gives the wanted radius.
        _visual.localScale = new Vector3(startRadius * 2f, visualHeight, startRadius * 2f);

        var mesh = ring.GetComponent<MeshRenderer>();
        if (mesh != null)
        {
            if (visualMaterial != null)
            {
                mesh.sharedMaterial = visualMaterial;
            }
            else
            {
                // Reading mesh.material gives the renderer its own material instance, which Update
                // later destroys on the last frame.
                mesh.material.color = new Color(0.35f, 0.85f, 1f, 0.35f);
            }
        }
    }

    private void Update()
    {
        // The 0.05 s floor keeps a zero duration from dividing by zero. With duration 0.4 s and
        // 0.1 s elapsed, t = 0.25 and radius = 0.6 + 0.25 × (12 − 0.6) = 3.45.
        float dur = Mathf.Max(0.05f, duration);
        _elapsed += Time.deltaTime;
        float t = Mathf.Clamp01(_elapsed / dur);
        _radius = Mathf.Lerp(startRadius, maxRadius, t);

        if (_visual != null)
        {
            float scale = _radius * 2f;
            _visual.localScale = new Vector3(scale, visualHeight, scale);
            var mesh = _visual.GetComponent<MeshRenderer>();
            if (mesh != null && mesh.material != null)
            {
                var c = mesh.material.color;
                // Alpha follows t from 0.45 down to 0.05, whatever alpha the material started
                // with.
                c.a = Mathf.Lerp(0.45f, 0.05f, t);
                mesh.material.color = c;
                // The renderer's own copy goes with the wave on its last frame.
                if (t >= 1f)
                {
                    Destroy(mesh.material);
                }
            }
        }

        // This runs after the radius update, so the query uses this frame's radius. On the final
        // frame that radius is the full maxRadius.
        ApplyWaveFront();

        if (t >= 1f)
        {
            Destroy(gameObject);
        }
    }

    private void ApplyWaveFront()
    {
        float radius = _radius;
        // QueryTriggerInteraction.Collide makes trigger colliders count as hits as well.
        Collider[] hits = Physics.OverlapSphere(transform.position, radius, hitMask, QueryTriggerInteraction.Collide);
        for (int i = 0; i < hits.Length; i++)
        {
            Collider c = hits[i];
            if (c == null)
            {
                continue;
            }

            if (c.GetComponent<FieldOfViewReaction>() != null)
            {
                continue;
            }

            var target = c.GetComponentInParent<IKnockbackable>();
            // A collider with no IKnockbackable on itself or its parents is skipped, and so is the
            // FPSInputs implementation.
            if (target == null || target is FPSInputs)
            {
                continue;
            }

            // HashSet.Add returns false for a target already pushed. This also covers a target
            // with several colliders in the sphere.
            if (!_hit.Add(target))
            {
                continue;
            }

            Transform victim = c.transform;
            var mb = target as MonoBehaviour;
            if (mb != null)
            {
                victim = mb.transform;
            }

            // The push is horizontal and has the same strength at any distance. If the target sits
            // within about 0.03 units of the centre, its own forward vector is used instead.
            Vector3 dir = victim.position - transform.position;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.001f)
            {
                dir = victim.forward;
            }

            dir.Normalize();
            target.ApplyKnockback(dir * knockbackForce, knockbackDuration);
        }
    }
}
