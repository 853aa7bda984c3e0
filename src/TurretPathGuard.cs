/*
 * Guards a passage with a turret that questions the player through dialogue. Each chosen option is
 * stored by stage. A TurretEvaluate dialogue action compares the stored choices with the required
 * answers. A match calms the turret and opens the pass wall; a mismatch makes it hostile, which
 * closes the dialogue and lets Update fire at the player while the trigger zone holds them.
 * Leaving the zone clears answers, hostility and dialogue, and an ally entering opens the wall or,
 * without a wall, shuts the turret down for good.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// NPC-турель у выхода из тоннеля.
/// Отвечает на диалог (ответы складываются через {Answers}).
/// При правильных ответах открывает проход. При неправильных — шлёт пули
/// в игрока, пока тот в зоне.
/// </summary>
public class TurretPathGuard : MonoBehaviour
{
    [Header("Диалог")]
    [SerializeField] private NPCDialogue _dialogue;
    [SerializeField] private PlayerTriggerZone _triggerZone;
    [SerializeField] private RequiredAnswer[] _requiredAnswers;

    [SerializeField] private string _answerSeparator = "> ";
    [SerializeField] private AcidPassWall _passWall;

    [Header("Стрельба")]
    [SerializeField] private Transform _shootPoint;
    [SerializeField] private GameObject _bulletPrefab;
    [SerializeField] private float _bulletSpeed = 30f;
    [SerializeField] private float _fireRate = 2f;

    [Header("Отключение")]
    [SerializeField] private LookAtPlayerBone _lookAt;
    [SerializeField] private ParticleSystem _disableBurst;
    [SerializeField] private GameObject _disableBurstPrefab;
    [SerializeField] private int _disableBurstCount = 48;

    [Serializable]
    public struct RequiredAnswer
    {
        public int stageId;
        public int optionNumber;
    }

    /// <summary>
    /// Maps stage id to chosen option number. Choosing again in a stage overwrites the earlier
    /// choice.
    /// </summary>
    private readonly Dictionary<int, int> _answers = new Dictionary<int, int>();
    private Transform _player;
    private float _nextFireTime;
    /// <summary>
    /// Set once by DisablePermanently and never cleared. The zone handlers and OnDialogueAction
    /// return early while it is set.
    /// </summary>
    private bool _disabled;

    public bool IsHostile { get; private set; }
    public event Action<bool> HostileChanged;

    /// <summary>
    /// Missing references fall back to components on this object. The trigger zone is then also
    /// searched among the children, inactive ones included.
    /// </summary>
    private void Awake()
    {
        if (_dialogue == null)
        {
            _dialogue = GetComponent<NPCDialogue>();
        }

        if (_lookAt == null)
        {
            _lookAt = GetComponent<LookAtPlayerBone>();
        }

        if (_triggerZone == null)
        {
            _triggerZone = GetComponent<PlayerTriggerZone>();
        }

        if (_triggerZone == null)
        {
            _triggerZone = GetComponentInChildren<PlayerTriggerZone>(true);
        }
    }

    private void OnEnable()
    {
        if (_dialogue != null)
        {
            _dialogue.OptionChosen += OnOptionChosen;
            _dialogue.DialogueAction += OnDialogueAction;
        }

        if (_triggerZone != null)
        {
            _triggerZone.OnPlayerEnter += OnPlayerEnterZone;
            _triggerZone.OnPlayerExit += OnPlayerExitZone;
            _triggerZone.OnAllyEnter += OnAllyEnterZone;
        }
    }

    private void OnDisable()
    {
        if (_dialogue != null)
        {
            _dialogue.OptionChosen -= OnOptionChosen;
            _dialogue.DialogueAction -= OnDialogueAction;
        }

        if (_triggerZone != null)
        {
            _triggerZone.OnPlayerEnter -= OnPlayerEnterZone;
            _triggerZone.OnPlayerExit -= OnPlayerExitZone;
            _triggerZone.OnAllyEnter -= OnAllyEnterZone;
        }
    }

    /// <summary>
    /// Fires only while hostile, not disabled and with the player inside the zone. ShootAtPlayer
    /// applies the fire-rate limit itself.
    /// </summary>
    private void Update()
    {
        if (_disabled || !IsHostile)
        {
            return;
        }

        if (_triggerZone == null || !_triggerZone.HasPlayer)
        {
            return;
        }

        ShootAtPlayer();
    }

    /// <summary>Турель выключена навсегда: диалог закрыт, выстрелов нет, слежение отключено.</summary>
    public void DisablePermanently()
    {
        if (_disabled)
        {
            return;
        }

        // The flag is set before StopHostile and the rest. With the early return above, repeated
        // calls do nothing.
        _disabled = true;
        StopHostile();

        if (_dialogue != null)
        {
            if (_dialogue.IsDialogueOpen)
            {
                _dialogue.EndDialogue();
            }

            // The dialogue is reset and disabled after being closed, so it cannot reopen on this
            // turret.
            _dialogue.ResetToStart();
            _dialogue.enabled = false;
        }

        if (_lookAt != null)
        {
            _lookAt.SnapToRest();
            _lookAt.enabled = false;
        }

        PlayDisableBurst();
        // Disabling this component also runs OnDisable, which removes the zone and dialogue
        // handlers.
        enabled = false;
    }

    private void OnPlayerEnterZone()
    {
        if (_disabled)
        {
            return;
        }

        ResolvePlayer();
        if (_lookAt != null)
        {
            _lookAt.FollowTarget();
        }
    }

    private void OnPlayerExitZone()
    {
        if (_disabled)
        {
            return;
        }

        StopHostile();
        // Forgetting the answers means a player who leaves must answer every stage again on
        // return.
        _answers.Clear();

        if (_dialogue != null)
        {
            _dialogue.ResetToStart();
        }

        if (_lookAt != null)
        {
            _lookAt.ReturnToRest();
        }
    }

    /// <summary>
    /// Ответы подставляются через {Answers}.
    /// Если {Answers} нет, но в стадии есть TurretEvaluate — добавляем ответы в начало строки.
    /// </summary>
    public string ApplyAnswersToLine(int stageId, string npcLine)
    {
        // Example: stored answers {1:2, 3:1} whose texts are Yes and Left join as "Yes> Left". A
        // line "You said: {Answers}" becomes "You said: Yes> Left". A line without the
        // placeholder, on a stage that offers TurretEvaluate, gets "Yes> Left" and a newline in
        // front.
        string joined = BuildJoinedAnswers();
        if (string.IsNullOrEmpty(npcLine))
        {
            npcLine = "";
        }

        if (npcLine.Contains("{Answers}"))
        {
            return npcLine.Replace("{Answers}", joined);
        }

        if (!string.IsNullOrEmpty(joined) && StageHasEvaluate(stageId))
        {
            return joined + "\n" + npcLine;
        }

        return npcLine;
    }

    /// <summary>
    /// Stage ids are sorted, so answers read in stage order whatever order they were chosen in. A
    /// key whose text is not found is left out. No answers, no dialogue or no DialogueManager give
    /// an empty string.
    /// </summary>
    private string BuildJoinedAnswers()
    {
        if (_dialogue == null || _answers.Count == 0 || DialogueManager.Instance == null)
        {
            return "";
        }

        List<int> stageIds = new List<int>(_answers.Keys);
        stageIds.Sort();

        List<string> parts = new List<string>();
        for (int i = 0; i < stageIds.Count; i++)
        {
            int stageId = stageIds[i];
            int optionNumber = _answers[stageId];
            string key = $"Player_{_dialogue.npcKey}_Stage{stageId}_Option{optionNumber}";
            string text = DialogueManager.Instance.GetText(key);
            if (!_dialogue.IsNotFound(text, key))
            {
                parts.Add(text);
            }
        }

        return string.Join(_answerSeparator, parts);
    }

    /// <summary>
    /// Probes options 1, 2, 3 and onward, returning true as soon as one option's event is
    /// TurretEvaluate. Only the first missing event key ends the loop, so an option after a gap is
    /// never checked.
    /// </summary>
    private bool StageHasEvaluate(int stageId)
    {
        if (_dialogue == null || DialogueManager.Instance == null)
        {
            return false;
        }

        for (int option = 1; ; option++)
        {
            string eventKey = $"Player_{_dialogue.npcKey}_Stage{stageId}_Option{option}_Event";
            string eventName = DialogueManager.Instance.GetText(eventKey);
            if (_dialogue.IsNotFound(eventName, eventKey))
            {
                break;
            }

            if (eventName == "TurretEvaluate")
            {
                return true;
            }
        }

        return false;
    }

    private void OnOptionChosen(int stageId, int optionNumber)
    {
        _answers[stageId] = optionNumber;
    }

    /// <summary>
    /// An ally in the zone opens the wall if one is assigned; otherwise the turret is shut down.
    /// </summary>
    private void OnAllyEnterZone()
    {
        if (_disabled)
        {
            return;
        }

        if (_passWall != null)
        {
            _passWall.OpenPath();
            return;
        }

        DisablePermanently();
    }

    /// <summary>
    /// TurretEvaluate chooses between calm with an open wall and hostile. TurretHostile and
    /// TurretCalm set the mood directly, and any other action is ignored.
    /// </summary>
    private void OnDialogueAction(string action)
    {
        if (_disabled || string.IsNullOrEmpty(action))
        {
            return;
        }

        if (action == "TurretEvaluate")
        {
            if (AnswersMatch())
            {
                StopHostile();
                if (_passWall != null)
                {
                    _passWall.OpenPath();
                }
            }
            else
            {
                BeginHostile();
            }
        }
        else if (action == "TurretHostile")
        {
            BeginHostile();
        }
        else if (action == "TurretCalm")
        {
            StopHostile();
        }
    }

    /// <summary>
    /// No required answers means any choices pass. Otherwise each required stage must have been
    /// answered with exactly its option, and answers for other stages are ignored. Example:
    /// required {2:3} passes with stored {1:1, 2:3} and fails with {1:1}.
    /// </summary>
    private bool AnswersMatch()
    {
        if (_requiredAnswers == null || _requiredAnswers.Length == 0)
        {
            return true;
        }

        for (int i = 0; i < _requiredAnswers.Length; i++)
        {
            RequiredAnswer required = _requiredAnswers[i];
            if (!_answers.TryGetValue(required.stageId, out int chosen))
            {
                return false;
            }

            if (chosen != required.optionNumber)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Raises HostileChanged on each call, even when already hostile, and closes an open dialogue.
    /// </summary>
    private void BeginHostile()
    {
        if (_disabled)
        {
            return;
        }

        IsHostile = true;
        HostileChanged?.Invoke(true);

        if (_dialogue != null && _dialogue.IsDialogueOpen)
        {
            _dialogue.EndDialogue();
        }
    }

    /// <summary>
    /// Has no _disabled check, so DisablePermanently can use it. It raises HostileChanged(false) on
    /// every call.
    /// </summary>
    private void StopHostile()
    {
        IsHostile = false;
        HostileChanged?.Invoke(false);
    }

    private void ShootAtPlayer()
    {
        if (_shootPoint == null || _bulletPrefab == null)
        {
            return;
        }

        if (Time.time < _nextFireTime)
        {
            return;
        }

        ResolvePlayer();
        if (_player == null)
        {
            return;
        }

        // Aims 0.9 units above the player's transform position. A target within 0.1 units of the
        // muzzle (squared length under 0.01) is skipped, because LookRotation needs a nonzero
        // direction.
        Vector3 target = _player.position + Vector3.up * 0.9f;
        Vector3 dir = target - _shootPoint.position;
        if (dir.sqrMagnitude < 0.01f)
        {
            return;
        }

        Quaternion rot = Quaternion.LookRotation(dir.normalized, Vector3.up);
        GameObject bullet = Instantiate(_bulletPrefab, _shootPoint.position, rot);
        if (bullet.TryGetComponent<Rigidbody>(out var rb))
        {
            // Velocity is set only when the bullet has a Rigidbody; the spawn rotation already
            // faces the target.
            rb.velocity = dir.normalized * _bulletSpeed;
        }

        // The interval is 1 / fireRate with the rate floored at 0.1. A rate of 2 gives a shot
        // every 0.5 s; a rate of 0 gives one every 10 s.
        _nextFireTime = Time.time + 1f / Mathf.Max(0.1f, _fireRate);
    }

    /// <summary>
    /// Finds the first FPSInputs in the scene and caches its transform. If none is found, _player
    /// stays null and a later call tries again.
    /// </summary>
    private void ResolvePlayer()
    {
        if (_player != null)
        {
            return;
        }

        FPSInputs fps = FindObjectOfType<FPSInputs>();
        if (fps != null)
        {
            _player = fps.transform;
        }
    }

    /// <summary>
    /// Uses the first source available: a scene burst, then a prefab, then a built-in effect. The
    /// scene burst plays where it stands, detached but keeping its world position. The computed
    /// position is used only by the prefab and the built-in burst.
    /// </summary>
    private void PlayDisableBurst()
    {
        Vector3 position = transform.position;
        if (_shootPoint != null)
        {
            position = _shootPoint.position;
        }

        if (_disableBurst != null)
        {
            _disableBurst.transform.SetParent(null, true);
            _disableBurst.Play(true);
            return;
        }

        if (_disableBurstPrefab != null)
        {
            GameObject inst = Instantiate(_disableBurstPrefab, position, Quaternion.identity);
            if (inst.TryGetComponent<ParticleSystem>(out var ps))
            {
                ps.Play(true);
            }

            Destroy(inst, 3f);
            return;
        }

        CreateDefaultBurst(position);
    }

    /// <summary>
    /// Стандартный огненный взрыв при выключении турели.
    /// Уничтожается по окончании (Stop Action → Destroy).
    /// </summary>
    private void CreateDefaultBurst(Vector3 position)
    {
        GameObject go = new GameObject("TurretDisableBurst");
        go.transform.position = position;

        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // Added to an active object, the system already plays on awake, and Unity refuses a new
        // duration while it plays.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        // Sets up one burst of _disableBurstCount particles at time 0 with no continuous emission,
        // each particle living 0.25 to 0.7 s. The Destroy stop action removes the GameObject once
        // the particles are gone.
        var main = ps.main;
        main.duration = 0.2f;
        main.loop = false;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.7f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 9f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.45f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1f, 0.85f, 0.35f),
            new Color(1f, 0.35f, 0.08f));
        main.gravityModifier = 0.35f;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.stopAction = ParticleSystemStopAction.Destroy;
        main.maxParticles = _disableBurstCount;

        var emission = ps.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)_disableBurstCount) });

        var shape = ps.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.2f;

        var colorMod = ps.colorOverLifetime;
        colorMod.enabled = true;
        // Colour runs from bright orange to dark red while alpha falls from 1 to 0 over each
        // particle's life.
        Gradient grad = new Gradient();
        grad.SetKeys(
            new[]
            {
                new GradientColorKey(new Color(1f, 0.75f, 0.2f), 0f),
                new GradientColorKey(new Color(0.35f, 0.08f, 0.04f), 1f),
            },
            new[]
            {
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(0f, 1f),
            });
        colorMod.color = grad;

        var sizeMod = ps.sizeOverLifetime;
        sizeMod.enabled = true;
        sizeMod.size = new ParticleSystem.MinMaxCurve(
            1f,
            AnimationCurve.EaseInOut(0f, 1f, 1f, 0.15f));

        var renderer = go.GetComponent<ParticleSystemRenderer>();
        // Tries the URP particle shader first, then the built-in one. If neither is found, the
        // renderer keeps its default material.
        Shader shader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (shader == null)
        {
            shader = Shader.Find("Particles/Standard Unlit");
        }

        if (shader != null)
        {
            renderer.material = new Material(shader);
            renderer.material.SetColor("_BaseColor", new Color(1f, 0.55f, 0.15f, 1f));
        }

        ps.Play(true);
    }
}
