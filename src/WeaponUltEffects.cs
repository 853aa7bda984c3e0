/*
 * Slows enemy NavMeshAgents while any grenade launcher ult is active. Callers pair BeginEnemySlow
 * with EndEnemySlow, and a counter lets overlapping ults share one slow. While the count is above
 * zero, Update rescans the scene each frame: it slows newly found agents from their own recorded
 * speed and restores agents that are no longer found. The last EndEnemySlow, or destroying the
 * component, puts every recorded speed back.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Замедление врагов во время ульты гранатомёта.
/// </summary>
public class WeaponUltEffects : MonoBehaviour
{
    public static WeaponUltEffects Instance { get; private set; }

    [Header("Гранатомет")]
    [SerializeField]
    private float slowSpeedMultiplier = 0.4f;
    private float _slowMul = 0.4f;

    private int _slowCount;
    private readonly List<EnemyUltState> _states = new List<EnemyUltState>(64);
    private readonly List<EnemyUltState> _scratch = new List<EnemyUltState>(64);

    private Transform _player;

    /// <summary>
    /// Returns the live instance if there is one, otherwise any instance in the scene. Failing
    /// both, it adds one to the Player-tagged object, or to a new empty object when there is no
    /// player.
    /// </summary>
    public static WeaponUltEffects EnsureExists()
    {
        if (Instance != null)
        {
            return Instance;
        }

        WeaponUltEffects existing = Object.FindObjectOfType<WeaponUltEffects>();
        if (existing != null)
        {
            return existing;
        }

        GameObject player = GameObject.FindGameObjectWithTag("Player");
        if (player == null)
        {
            player = new GameObject("WeaponUltEffects");
        }

        // Unity's null test, not ??, since a missing component can come back as a fake null.
        WeaponUltEffects own = player.GetComponent<WeaponUltEffects>();
        return own != null ? own : player.AddComponent<WeaponUltEffects>();
    }

    void Awake()
    {
        if (Instance != null && Instance != this)
        {
            // Only the duplicate component is removed; its GameObject stays.
            Destroy(this);
            return;
        }

        Instance = this;
        ResolvePlayer();
    }

    void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }

        ClearAllEffects();
    }

    void Update()
    {
        if (_slowCount <= 0)
        {
            return;
        }

        ResolvePlayer();
        RefreshEnemyCache();
        ApplySlow();
    }

    public void BeginEnemySlow(float speedMultiplier)
    {
        // The latest call sets the multiplier for every slowed enemy, clamped to 0.05..1, so a
        // later 0.2 overrides an earlier 0.5.
        _slowMul = Mathf.Clamp(speedMultiplier, 0.05f, 1f);
        _slowCount++;
        // Only the first of several overlapping begins applies at once; later ones take effect
        // through Update.
        if (_slowCount == 1)
        {
            RefreshEnemyCache();
            ApplySlow();
        }
    }

    public void EndEnemySlow()
    {
        // Extra EndEnemySlow calls cannot push the count below zero.
        _slowCount = Mathf.Max(0, _slowCount - 1);
        if (_slowCount == 0)
        {
            RestoreSpeeds();
        }
    }

    private void ResolvePlayer()
    {
        if (_player != null)
        {
            return;
        }

        GameObject playerObj = GameObject.FindGameObjectWithTag("Player");
        if (playerObj != null)
        {
            _player = playerObj.transform;
        }
    }

    private void RefreshEnemyCache()
    {
        // _scratch collects the enemies found this frame, while states already in _states keep
        // their recorded BaseSpeed.
        _scratch.Clear();

        SpriteEnemy[] spriteEnemies = Object.FindObjectsOfType<SpriteEnemy>();
        for (int i = 0; i < spriteEnemies.Length; i++)
        {
            SpriteEnemy sprite = spriteEnemies[i];
            if (sprite == null || !sprite.isActiveAndEnabled)
            {
                continue;
            }

            EnemyUltState state = FindOrCreate(sprite.transform, sprite.Agent, sprite);
            _scratch.Add(state);
        }

        // A tagged enemy may keep its agent or SpriteEnemy on a parent. States are keyed by the
        // agent's transform, and Contains prevents a duplicate when the SpriteEnemy pass already
        // added that transform.
        GameObject[] taggedEnemies = GameObject.FindGameObjectsWithTag("Enemy");
        for (int i = 0; i < taggedEnemies.Length; i++)
        {
            GameObject enemy = taggedEnemies[i];
            if (enemy == null)
            {
                continue;
            }

            NavMeshAgent agent = enemy.GetComponent<NavMeshAgent>();
            if (agent == null)
            {
                agent = enemy.GetComponentInParent<NavMeshAgent>();
            }

            if (agent == null)
            {
                continue;
            }

            SpriteEnemy sprite = enemy.GetComponent<SpriteEnemy>();
            if (sprite == null)
            {
                sprite = enemy.GetComponentInParent<SpriteEnemy>();
            }
            EnemyUltState state = FindOrCreate(agent.transform, agent, sprite);
            if (!_scratch.Contains(state))
            {
                _scratch.Add(state);
            }
        }

        for (int i = _states.Count - 1; i >= 0; i--)
        {
            EnemyUltState state = _states[i];
            // Enemies that were destroyed or are no longer found get their speed back before their
            // state is dropped.
            if (state.Transform == null || !_scratch.Contains(state))
            {
                RestoreSpeed(state);
                _states.RemoveAt(i);
            }
        }

        for (int i = 0; i < _scratch.Count; i++)
        {
            if (!_states.Contains(_scratch[i]))
            {
                _states.Add(_scratch[i]);
            }
        }
    }

    private EnemyUltState FindOrCreate(Transform transform, NavMeshAgent agent, SpriteEnemy sprite)
    {
        for (int i = 0; i < _states.Count; i++)
        {
            if (_states[i].Transform == transform)
            {
                _states[i].Agent = agent;
                _states[i].Sprite = sprite;
                return _states[i];
            }
        }

        // _scratch is searched too, so a transform seen twice in one refresh reuses the state just
        // made. A new state is stored only when the caller adds it.
        for (int i = 0; i < _scratch.Count; i++)
        {
            if (_scratch[i].Transform == transform)
            {
                _scratch[i].Agent = agent;
                _scratch[i].Sprite = sprite;
                return _scratch[i];
            }
        }

        return new EnemyUltState
        {
            Transform = transform,
            Agent = agent,
            Sprite = sprite
        };
    }

    private void ApplySlow()
    {
        float multiplier = _slowMul > 0f ? _slowMul : slowSpeedMultiplier;
        for (int i = 0; i < _states.Count; i++)
        {
            EnemyUltState state = _states[i];
            if (state.Agent == null || !state.Agent.enabled)
            {
                continue;
            }

            // A BaseSpeed of -1 marks a speed not yet recorded. It is read only once, so repeated
            // frames do not compound the slow: 3.5 times 0.4 gives 1.4 every frame, never 0.56.
            if (state.BaseSpeed < 0f)
            {
                state.BaseSpeed = state.Agent.speed;
            }

            state.Agent.speed = Mathf.Max(0.05f, state.BaseSpeed * multiplier);
        }
    }

    private void RestoreSpeeds()
    {
        for (int i = 0; i < _states.Count; i++)
        {
            RestoreSpeed(_states[i]);
        }
    }

    private void RestoreSpeed(EnemyUltState state)
    {
        if (state == null || state.Agent == null || state.BaseSpeed < 0f)
        {
            return;
        }

        // A disabled agent keeps its current speed, but its record is still cleared.
        if (state.Agent.enabled)
        {
            state.Agent.speed = state.BaseSpeed;
        }

        state.BaseSpeed = -1f;
    }

    private void ClearAllEffects()
    {
        _slowCount = 0;
        RestoreSpeeds();
        _states.Clear();
    }

    private class EnemyUltState
    {
        public Transform Transform;
        public NavMeshAgent Agent;
        public SpriteEnemy Sprite;
        public float BaseSpeed = -1f;
    }
}
