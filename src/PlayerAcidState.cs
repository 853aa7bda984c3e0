/*
 * Tracks whether the player is in the acid state and announces each change through the static
 * AcidChanged event. The state turns on when PlayerHandleHealth raises OnPlayerPoisoned, or after
 * unbroken contact with HazardSurfaces for the exposure time, and HealAcid turns it off.
 */
using UnityEngine;

/// <summary>
/// Состояние кислоты: яд / HazardSurfaces на 5 с. Лечится только супер-аптечкой.
/// </summary>
public class PlayerAcidState : MonoBehaviour
{
    public static PlayerAcidState Instance { get; private set; }

    [Header("HazardSurfaces")]
    [SerializeField] private float _exposureSeconds = 5f;
    [SerializeField] private float _overlapRadius = 0.7f;
    [SerializeField] private float _groundCheckDistance = 1.4f;

    private int _hazardLayer = -1;
    private int _hazardMask;
    private float _exposure;
    private FPSInputs _fps;

    public static event System.Action<bool> AcidChanged;

    public bool IsAcid { get; private set; }

    private void Awake()
    {
        Instance = this;
        _hazardLayer = LayerMask.NameToLayer("HazardSurfaces");
        // Without a HazardSurfaces layer the mask is 0, and Update skips the hazard checks.
        _hazardMask = _hazardLayer >= 0 ? 1 << _hazardLayer : 0;
        _fps = GetComponent<FPSInputs>();
        if (_fps == null)
            _fps = GetComponentInParent<FPSInputs>();
    }

    private void OnEnable()
    {
        // Set here as well, since OnDisable clears it and Awake does not run again.
        Instance = this;
        // Subscribed here and removed in OnDisable, so a disabled component ignores poison events.
        PlayerHandleHealth.OnPlayerPoisoned += ApplyAcid;
    }

    private void OnDisable()
    {
        PlayerHandleHealth.OnPlayerPoisoned -= ApplyAcid;
        if (Instance == this)
            Instance = null;
    }

    private void Update()
    {
        // No exposure builds up while the state is already on.
        if (IsAcid || _hazardMask == 0)
            return;

        if (IsTouchingHazard())
        {
            // Contact must be unbroken: with the default 5 s, 4 s of contact followed by one frame
            // off resets the count to 0.
            _exposure += Time.deltaTime;
            if (_exposure >= _exposureSeconds)
                ApplyAcid();
        }
        else
        {
            _exposure = 0f;
        }
    }

    public void ApplyAcid()
    {
        if (IsAcid)
            return;

        IsAcid = true;
        AcidChanged?.Invoke(true);
    }

    public void HealAcid()
    {
        if (!IsAcid)
            return;

        IsAcid = false;
        // The exposure kept from before is dropped, so a hazard takes the full time again.
        _exposure = 0f;
        AcidChanged?.Invoke(false);
    }

    private bool IsTouchingHazard()
    {
        Vector3 center = transform.position;
        if (Physics.CheckSphere(center, _overlapRadius, _hazardMask, QueryTriggerInteraction.Ignore))
            return true;

        // The sphere catches hazards around the body, and the downward ray catches the floor
        // beneath. The ray is half the player height plus 0.2, so a height of 2 gives 1.2; the
        // fixed distance is used only without FPSInputs.
        float rayDist = _groundCheckDistance;
        if (_fps != null)
            rayDist = _fps.playerHeight * 0.5f + 0.2f;

        return Physics.Raycast(center, Vector3.down, rayDist, _hazardMask, QueryTriggerInteraction.Ignore);
    }
}
