using UnityEngine;

/// <summary>
/// The player's input and movement. Horizontal and Vertical set the Rigidbody's velocity along the
/// orientation's yaw, at moveSpeed times any enemy slow; Space jumps when grounded. Inside a ladder
/// trigger the vertical input climbs instead, with MovePosition. Escape asks LevelManager to pause,
/// except during dialogue or with the inventory open. Input and look are locked separately by
/// dialogue, the inventory, pause and death. It runs before scripts of the default order, so a
/// puzzle has not yet left on the same Escape when the pause is asked for.
/// </summary>
[DefaultExecutionOrder(-1)]
[RequireComponent(typeof(Rigidbody))]
public class FPSInputs : MonoBehaviour
{
    [Header("Movement")]
    [SerializeField] private float moveSpeed = 5f;
    [SerializeField] private float jumpSpeed = 5f;
    [SerializeField] private Transform orientation;
    public float playerHeight = 2f;
    [SerializeField] private LayerMask groundMask = ~0;
    [Tooltip("Склоны круче этого угла не считаются проходимыми.")]
    [SerializeField] private float maxSlopeAngle = 45f;

    [Header("Лестница")]
    [SerializeField] private float ladderClimbSpeed = 3f;

    [Header("Прицел")]
    [SerializeField] private GameObject scope;

    public bool playerInDialogue;
    public bool playerOnLadder;

    private Rigidbody _rb;
    private bool _inputLocked;
    private bool _lookLocked;
    private float _horizontal;
    private float _vertical;
    private bool _jumpRequested;
    private Ladder _ladder;
    private bool _nearLadderTop;
    private float _defaultClimbSpeed;
    private float _slowMultiplier = 1f;
    private float _slowUntil;

    public bool IsInputLocked => _inputLocked;
    public bool IsLookLocked => _lookLocked;

    /// <summary>Dialogue blocks using things in the world.</summary>
    public bool BlocksWorldInteract => playerInDialogue;

    public bool IsTryingToMove => !_inputLocked && (_horizontal != 0f || _vertical != 0f);

    /// <summary>Climbing speed on a ladder: positive up, negative down, zero off a ladder.</summary>
    public float LadderVerticalSpeed => playerOnLadder && !_inputLocked ? _vertical * ladderClimbSpeed : 0f;

    /// <summary>The vertical part of walking along a walkable slope this step.</summary>
    public float ClimbableSlopeVerticalSpeed { get; private set; }

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        _defaultClimbSpeed = ladderClimbSpeed;

        if (orientation == null)
        {
            orientation = transform;
        }
    }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape) && !playerInDialogue && LevelManager.Instance != null)
        {
            InventoryManager inventory = FindObjectOfType<InventoryManager>();

            if (inventory == null || !inventory.IsOpen)
            {
                LevelManager.Instance.TogglePause();
            }
        }

        if (_inputLocked)
        {
            _horizontal = 0f;
            _vertical = 0f;
            _jumpRequested = false;
            return;
        }

        _horizontal = Input.GetAxisRaw("Horizontal");
        _vertical = Input.GetAxisRaw("Vertical");

        if (Input.GetKeyDown(KeyCode.Space) && !playerOnLadder && IsGrounded(out _))
        {
            _jumpRequested = true;
        }
    }

    private void FixedUpdate()
    {
        if (_rb == null || _rb.isKinematic)
        {
            return;
        }

        float speed = moveSpeed * (Time.time < _slowUntil ? _slowMultiplier : 1f);
        Vector3 move = orientation.forward * _vertical + orientation.right * _horizontal;
        move.y = 0f;
        move = Vector3.ClampMagnitude(move, 1f);
        ClimbableSlopeVerticalSpeed = 0f;

        if (playerOnLadder)
        {
            // On a ladder only up and down; near the top forward input also steps off it.
            Vector3 climb = Vector3.up * _vertical * ladderClimbSpeed;
            if (_nearLadderTop)
            {
                climb += move * speed;
            }

            _rb.velocity = Vector3.zero;
            _rb.MovePosition(_rb.position + climb * Time.fixedDeltaTime);
            return;
        }

        if (IsGrounded(out RaycastHit ground) && move != Vector3.zero)
        {
            float slope = Vector3.Angle(Vector3.up, ground.normal);

            if (slope > 0.1f && slope <= maxSlopeAngle)
            {
                move = Vector3.ProjectOnPlane(move, ground.normal).normalized * move.magnitude;
                ClimbableSlopeVerticalSpeed = move.y * speed;
            }
        }

        // Walking sets the body's velocity, so what reads it (footstep noise, guards) sees the
        // player move. Gravity keeps the vertical part, except along a walkable slope.
        Vector3 velocity = move * speed;
        if (ClimbableSlopeVerticalSpeed == 0f)
        {
            velocity.y = _rb.velocity.y;
        }

        if (_jumpRequested)
        {
            _jumpRequested = false;
            velocity.y = jumpSpeed;
        }

        _rb.velocity = velocity;
    }

    private bool IsGrounded(out RaycastHit hit)
    {
        return Physics.Raycast(transform.position, Vector3.down, out hit, playerHeight * 0.5f + 0.2f, groundMask, QueryTriggerInteraction.Ignore);
    }

    public void LockInput()
    {
        _inputLocked = true;
    }

    public void UnlockInput()
    {
        _inputLocked = false;
    }

    public void LockFPSLook()
    {
        _lookLocked = true;
    }

    public void UnlockFPSLook()
    {
        _lookLocked = false;
    }

    public void ScopeHide()
    {
        if (scope != null)
        {
            scope.SetActive(false);
        }
    }

    public void ScopeShow()
    {
        if (scope != null)
        {
            scope.SetActive(true);
        }
    }

    public void SetClimbable(Ladder ladder, bool climbable)
    {
        if (climbable)
        {
            _ladder = ladder;
        }
        else if (_ladder == ladder)
        {
            _ladder = null;
            _nearLadderTop = false;
        }

        playerOnLadder = _ladder != null;

        if (_rb != null)
        {
            _rb.useGravity = !playerOnLadder;
        }
    }

    public void SetNearLadderTop(bool nearTop)
    {
        _nearLadderTop = nearTop;
    }

    public void SetLadderClimbSpeed(float speed)
    {
        ladderClimbSpeed = speed;
    }

    public void RestoreLadderClimbSpeed()
    {
        ladderClimbSpeed = _defaultClimbSpeed;
    }

    /// <summary>
    /// Slows movement for a while. Overlapping slows keep the stronger multiplier and the later end.
    /// </summary>
    public void ApplyEnemySlow(float speedMultiplier, float duration)
    {
        _slowMultiplier = Time.time < _slowUntil ? Mathf.Min(_slowMultiplier, speedMultiplier) : speedMultiplier;
        _slowUntil = Mathf.Max(_slowUntil, Time.time + duration);
    }
}
