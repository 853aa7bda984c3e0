/*
 * Spawns a hit mark made of a URP decal and a particle burst. Spawn places the prefab just off the
 * surface, facing into it with a random roll. Apply then picks the visual for the surface type,
 * crops the decal to the chosen sprite, swaps the particle sprite, fires the burst and schedules
 * destruction.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

public class HitDecal : MonoBehaviour
{
    [System.Serializable]
    public class SurfaceVisual
    {
        public Sprite decalSprite;
        public Sprite particleSprite;
    }

    [SerializeField] private SurfaceVisual _flesh;
    [SerializeField] private SurfaceVisual _environment;
    [SerializeField] private SurfaceVisual _glass;
    [SerializeField] private float _decalSize = 0.35f;
    [SerializeField] private float _lifetime = 20f;
    [SerializeField] private int _particleBurst = 10;

    private DecalProjector _projector;
    private ParticleSystem _particles;

    private void Awake()
    {
        _projector = GetComponent<DecalProjector>();
        _particles = GetComponentInChildren<ParticleSystem>();
        // Stopped and cleared so nothing plays before Apply sets the sprite and the burst.
        if (_particles != null) _particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }

    public static void Spawn(HitDecal prefab, HitSurfaceType type, Vector3 point, Vector3 normal, Transform parent)
    {
        if (prefab == null) return;

        // The projector's forward axis points into the surface, with a random spin around that
        // axis.
        Quaternion rotation = Quaternion.LookRotation(-normal) * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
        Vector3 position = point + normal * 0.08f;

        HitDecal instance = Instantiate(prefab, position, rotation);
        // Keeps the world pose while attaching the decal to the hit object.
        if (parent != null) instance.transform.SetParent(parent, true);

        instance.Apply(type);
    }

    public void Apply(HitSurfaceType type)
    {
        // Flesh and Glass have their own visuals, and every other type uses _environment.
        SurfaceVisual v = type == HitSurfaceType.Flesh ? _flesh
            : type == HitSurfaceType.Glass ? _glass
            : _environment;

        if (v != null)
        {
            ApplyDecalSprite(v.decalSprite);
            ApplyParticleSprite(v.particleSprite);
        }

        PlayBurst();

        // A lifetime of zero or less keeps the instance alive.
        if (_lifetime > 0f) Destroy(gameObject, _lifetime);
    }

    private void ApplyDecalSprite(Sprite sprite)
    {
        if (_projector == null || sprite == null || sprite.texture == null) return;

        Texture2D tex = sprite.texture;
        Rect r = sprite.textureRect;
        float w = tex.width;
        float h = tex.height;

        // Crops to the sprite's atlas rect. A 128x64 rect at (256,0) in a 1024x1024 texture gives
        // a scale of (0.125, 0.0625) and a bias of (0.25, 0).
        _projector.uvScale = new Vector2(r.width / w, r.height / h);
        _projector.uvBias = new Vector2(r.x / w, r.y / h);

        // For that rect, the aspect is 2, so the decal is 0.7 by 0.35 and keeps its depth. The Max
        // guards against dividing by zero.
        float aspect = r.width / Mathf.Max(r.height, 1f);
        _projector.size = new Vector3(_decalSize * aspect, _decalSize, _projector.size.z);
    }

    private void ApplyParticleSprite(Sprite sprite)
    {
        if (_particles == null || sprite == null) return;

        ParticleSystem.TextureSheetAnimationModule tsa = _particles.textureSheetAnimation;
        tsa.enabled = true;
        tsa.mode = ParticleSystemAnimationMode.Sprites;

        while (tsa.spriteCount > 0) tsa.RemoveSprite(0);
        // Earlier sprites are removed first, so only this one is shown.
        tsa.AddSprite(sprite);
    }

    private void PlayBurst()
    {
        if (_particles == null) return;

        ParticleSystem.EmissionModule em = _particles.emission;
        em.enabled = true;
        // A single burst at time 0, with the count cast to short.
        em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)_particleBurst) });

        // Clearing first removes particles left from an earlier play.
        _particles.Clear();
        _particles.Play();
    }
}
