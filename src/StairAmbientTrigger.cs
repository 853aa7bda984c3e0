/*
 * While the player is inside this trigger zone, it swaps the level ambient for up or down stair
 * sounds and sets a ladder climb speed. Enter and exit events are counted per zone because several
 * player colliders can overlap it. A static counter shared by all zones stops the ambient only on
 * the first zone entered and restores the main ambient only when the last one is left. Update
 * picks the up or down clip and pauses when the player stops trying to move, and each clip resumes
 * from its own saved time. Reaching a bound LadderTopPoint restores the speed and switches the
 * zone off.
 */
using UnityEngine;
using UnityEngine.AI;

[RequireComponent(typeof(Collider))]
public class StairAmbientTrigger : MonoBehaviour
{
    [Header("Клипы")]
    [SerializeField] private AudioClip upClip;
    [SerializeField] private AudioClip downClip;

    [SerializeField] private float moveThreshold = 0.15f;
    [SerializeField] private float ambientVolume = 1f;

    [Header("Лестница")]
    [SerializeField] private Transform ladderTop;
    [SerializeField] private float ladderClimbSpeed = 1.5f;

    /// <summary>
    /// The number of zones the player is in across all instances. It is shared so that overlapping
    /// zones hand over without the ambient restarting.
    /// </summary>
    private static int _occupiedZones;

    private FPSInputs _player;
    /// <summary>
    /// Player colliders inside this zone. The zone is entered on 0→1 and left on 1→0.
    /// </summary>
    private int _overlaps;
    private AudioClip _activeClip;
    private float _upTime;
    private float _downTime;
    private float _lastPlayerY;
    private bool _hasLastPlayerY;
    private Collider _zoneCollider;
    private LadderTopPoint _ladderTopPoint;
    private bool _appliedLadderSpeed;

    private void Awake()
    {
        _zoneCollider = GetComponent<Collider>();

        if (_zoneCollider != null)
        {
            _zoneCollider.isTrigger = true;
        }
    }

    private void OnEnable()
    {
        BindLadderTop();
    }

    private void Update()
    {
        if (_overlaps <= 0 || _player == null || AudioManager.Instance == null)
        {
            return;
        }

        if (_player.playerOnLadder)
        {
            UpdateLadderClip();
            return;
        }

        // проверка ходьбы
        float speed = GetVerticalSpeed();

        // если игрок НЕ идет — выключаем
        if (!_player.IsTryingToMove)
        {
            Pause();
            return;
        }

        // Off the ladder, only a clear downward speed picks the down clip; level walking or going
        // up plays the up clip. Example: with threshold 0.15, a speed of −0.1 still plays the up
        // clip.
        if (speed < -moveThreshold)
        {
            Play(downClip, ref _downTime);
            return;
        }

        Play(upClip, ref _upTime);
    }

    private void UpdateLadderClip()
    {
        float speed = _player.LadderVerticalSpeed;

        // On the ladder, a speed within ±moveThreshold counts as standing still.
        if (!_player.IsTryingToMove || Mathf.Abs(speed) <= moveThreshold)
        {
            Pause();
            return;
        }

        if (speed < 0f)
        {
            Play(downClip, ref _downTime);
            return;
        }

        Play(upClip, ref _upTime);
    }

    private float GetVerticalSpeed()
    {
        float currentY = _player.transform.position.y;
        float positionSpeed = 0f;

        if (_hasLastPlayerY)
        {
            // Speed comes from the height change since the last frame. The first frame after
            // entering reports zero, and deltaTime is floored so the division never divides by
            // zero.
            positionSpeed = (currentY - _lastPlayerY) / Mathf.Max(Time.deltaTime, 0.0001f);
        }

        _lastPlayerY = currentY;
        _hasLastPlayerY = true;

        float slopeSpeed = _player.ClimbableSlopeVerticalSpeed;

        // The larger magnitude wins. Example: a slope speed of −0.3 against a position speed of
        // 0.1 returns −0.3.
        if (Mathf.Abs(slopeSpeed) > Mathf.Abs(positionSpeed))
        {
            return slopeSpeed;
        }

        return positionSpeed;
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!TryGetPlayer(other, out FPSInputs player))
        {
            return;
        }

        _player = player;
        _overlaps++;

        // Only the first overlapping collider applies the climb speed and claims a shared zone
        // slot.
        if (_overlaps != 1)
        {
            return;
        }

        _occupiedZones++;
        _player.SetLadderClimbSpeed(ladderClimbSpeed);
        _appliedLadderSpeed = true;

        if (AudioManager.Instance != null)
        {
            if (_occupiedZones == 1)
            {
                AudioManager.Instance.StopAmbient();
            }

            AudioManager.Instance.SetAmbientVolume(ambientVolume);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!TryGetPlayer(other, out _))
        {
            return;
        }

        // Clamped so a stray exit never drives the count negative.
        _overlaps = Mathf.Max(0, _overlaps - 1);

        if (_overlaps > 0)
        {
            return;
        }

        LeaveZone();
    }

    private void OnDisable()
    {
        UnbindLadderTop();

        // Disabling while occupied counts as leaving, so the shared count and the climb speed do
        // not stay applied.
        if (_overlaps <= 0)
        {
            return;
        }

        _overlaps = 0;
        LeaveZone();
    }

    private void BindLadderTop()
    {
        // Unbinding first keeps the handler from being added twice across enable cycles.
        UnbindLadderTop();

        if (ladderTop == null)
        {
            return;
        }

        _ladderTopPoint = ladderTop.GetComponent<LadderTopPoint>();

        if (_ladderTopPoint == null)
        {
            _ladderTopPoint = ladderTop.GetComponentInChildren<LadderTopPoint>(true);
        }

        if (_ladderTopPoint != null)
        {
            _ladderTopPoint.PlayerEntered += OnLadderTopEntered;
        }
    }

    private void UnbindLadderTop()
    {
        if (_ladderTopPoint == null)
        {
            return;
        }

        _ladderTopPoint.PlayerEntered -= OnLadderTopEntered;
        _ladderTopPoint = null;
    }

    private void OnLadderTopEntered(FPSInputs player)
    {
        if (player != null)
        {
            player.RestoreLadderClimbSpeed();
        }

        _appliedLadderSpeed = false;

        if (_zoneCollider != null)
        {
            // Disabling the collider stops further enter events, so reaching the top ends this
            // zone's effect. A disabled trigger sends no exit, so the zone is left here.
            _zoneCollider.enabled = false;
        }

        if (_overlaps > 0)
        {
            _overlaps = 0;
            LeaveZone();
        }
    }

    private void Play(AudioClip clip, ref float savedTime)
    {
        if (clip == null)
        {
            return;
        }

        if (_activeClip == clip)
        {
            AudioManager.Instance.PlayAmbient(clip, savedTime);
            return;
        }

        // On a clip change, the outgoing clip's position is saved before the new clip starts from
        // its own saved time.
        RememberActiveTime();
        _activeClip = clip;
        AudioManager.Instance.PlayAmbient(clip, savedTime);
    }

    private void Pause()
    {
        if (_activeClip == null || AudioManager.Instance == null)
        {
            return;
        }

        RememberActiveTime();
        AudioManager.Instance.PauseAmbient();
    }

    private void RememberActiveTime()
    {
        if (AudioManager.Instance == null)
        {
            return;
        }

        // Times are kept per clip, so switching between up and down resumes each where it stopped.
        if (_activeClip == upClip)
        {
            _upTime = AudioManager.Instance.AmbientTime;
            return;
        }

        if (_activeClip == downClip)
        {
            _downTime = AudioManager.Instance.AmbientTime;
        }
    }

    private void LeaveZone()
    {
        if (_appliedLadderSpeed && _player != null)
        {
            _player.RestoreLadderClimbSpeed();
        }

        _appliedLadderSpeed = false;
        _player = null;
        _activeClip = null;
        _upTime = 0f;
        _downTime = 0f;
        _hasLastPlayerY = false;

        // The shared count drops once per zone left. Only the last zone restores the volume and
        // cross-fades back to the level's main ambient.
        _occupiedZones = Mathf.Max(0, _occupiedZones - 1);

        if (_occupiedZones > 0 || AudioManager.Instance == null || LevelManager.Instance == null)
        {
            return;
        }

        AudioManager.Instance.RestoreAmbientVolume();
        AudioManager.Instance.CrossFadeAmbient(
            LevelManager.Instance.GetMainAmbient(),
            -1f);
    }

    private static bool TryGetPlayer(Collider other, out FPSInputs player)
    {
        player = null;

        if (other == null)
        {
            return false;
        }

        // Any collider under an FPSInputs object counts as the player.
        player = other.GetComponentInParent<FPSInputs>();
        return player != null;
    }
}
