/*
 * A weapon that never fires. Its charge starts at maxAmmo and drains by _drainPerSecond every
 * frame, with currentAmmo and the ammo text tracking it. At zero the weapon is flagged empty and
 * the camera-feed renderer is turned off. Putting the weapon away through ToggleVisuals(false)
 * refills the charge, and showing it re-syncs the feed.
 */
using TMPro;
using UnityEngine;

/// <summary>
/// Оружие без стрельбы: заряд убывает со временем, экран камеры гаснет при нуле.
/// При убирании оружия заряд восстанавливается.
/// </summary>
public class TargetWatch : BaseWeapon
{
    [Header("Экран")]
    [SerializeField] private Renderer _cameraFeedRenderer;

    [Header("Заряд")]
    [SerializeField] private float _drainPerSecond = 1f;

    private float _charge;

    /// <summary>
    /// Regeneration is turned off because the charge is driven entirely by this class.
    /// </summary>
    protected override bool RegeneratesAmmo => false;

    protected override void Awake()
    {
        base.Awake();

        if (_cameraFeedRenderer == null)
        {
            // When no renderer is assigned, a direct child named "Cube" is used as the screen.
            Transform child = transform.Find("Cube");
            if (child != null)
            {
                _cameraFeedRenderer = child.GetComponent<Renderer>();
            }
        }

        RestoreCharge();
    }

    public override void TryShoot()
    {
        // Стрельбы нет — заряд тратится пассивно.
    }

    protected override void PerformShootLogic()
    {
    }

    public override void ToggleVisuals(bool state)
    {
        if (!state)
        {
            RestoreCharge();
        }

        base.ToggleVisuals(state);

        if (state)
        {
            UpdateFeed();
        }
    }

    private void Update()
    {
        // Once the charge is empty, draining stops and it stays at zero until RestoreCharge runs.
        if (_charge <= 0f)
        {
            return;
        }

        _charge = Mathf.Max(0f, _charge - _drainPerSecond * Time.deltaTime);
        // Rounding up means a charge of 0.3 still shows 1, so the counter only reads 0 when the
        // charge is fully spent.
        currentAmmo = Mathf.CeilToInt(_charge);

        if (_ammoUI != null)
        {
            _ammoUI.text = currentAmmo.ToString();
        }

        if (_charge <= 0f)
        {
            currentAmmo = 0;
            isEmpty = true;
            UpdateFeed();
        }
    }

    private void RestoreCharge()
    {
        _charge = maxAmmo;
        currentAmmo = maxAmmo;
        isEmpty = false;
        if (_ammoUI != null)
        {
            _ammoUI.text = currentAmmo.ToString();
        }

        UpdateFeed();
    }

    private void UpdateFeed()
    {
        if (_cameraFeedRenderer != null)
        {
            _cameraFeedRenderer.enabled = _charge > 0f;
        }
    }
}
