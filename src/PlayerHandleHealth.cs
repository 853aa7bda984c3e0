/*
 * Holds the player's health, applies damage and medkit heals, and handles death. playerHealth acts
 * as the current ceiling and _currentHealth as the live value. A poison medkit lowers the ceiling
 * by _poisonCap, sets health to the new ceiling and raises OnPlayerPoisoned for PlayerAcidState. A
 * super medkit restores the full ceiling if poisoned and heals up to it. Damage updates the
 * on-screen number, shakes the camera and shows a hit indicator relative to the view, and health
 * at or below zero calls Die.
 */
using System;
using TMPro;
using UnityEngine;
public class PlayerHandleHealth : MonoBehaviour, IDamageable
{
    [SerializeField]
    GameObject healthUI;

    TextMeshProUGUI healthUIset;

    [SerializeField]
    float playerMaxHealth;
    [SerializeField]
    float playerHealth;

    [SerializeField]
    float _poisonCap;

    [SerializeField]
    private UnityEngine.Rendering.Volume _poisonVolume;

    private bool _hadPoison;

    public static event Action OnPlayerDeath;
    public static event Action OnPlayerHeal;
    public static event Action OnPlayerPoisoned;

    private float _currentHealth;
    private PlayerCamera _playerCamera;
    private AngleHitsUI _angleHits;
    private bool _isDead;

    private void Start()
    {
        // The serialized playerHealth is overwritten, so both the ceiling and the live value start
        // at the maximum.
        playerHealth = playerMaxHealth;
        _currentHealth = playerHealth;
        healthUIset = healthUI.GetComponent<TextMeshProUGUI>();
        healthUIset.text = playerHealth.ToString();
        _playerCamera = FindObjectOfType<PlayerCamera>();
        _angleHits = FindObjectOfType<AngleHitsUI>();
    }

    private void Die()
    {
        // _isDead limits the death sequence and OnPlayerDeath to one run; TakeDamage also returns
        // early once it is set.
        if (_isDead)
            return;

        _isDead = true;
        Debug.Log("Player Died!");

        // Прячем оружие в руках и отключаем стрельбу.
        WeaponArmory armory = GetComponent<WeaponArmory>();
        if (armory != null)
            armory.HideAllWeapons();

        // Listeners hear OnPlayerDeath after weapons are hidden but before input, look and the
        // collider are disabled.
        OnPlayerDeath?.Invoke();

        // Блокируем ввод и обзор камеры.
        FPSInputs fpsInputs = GetComponent<FPSInputs>();
        if (fpsInputs != null)
        {
            fpsInputs.LockInput();
            fpsInputs.LockFPSLook();
        }

        // Игрок падает как мёртвый силуэт.
        Collider col = GetComponentInChildren<Collider>();
        if (col != null)
            col.enabled = false;

        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            rb.isKinematic = true;
            rb.useGravity = true;
        }
    }

    public void TakeDamage(float damage, Vector3 impactForce, Vector3 hitPoint, DamageType typeOfDamage)////used for guns shooting us
    {
        if (_isDead)
            return;

        Debug.Log("Player gets "+ damage.ToString());

        // Damage isn't clamped: 30 damage at 20 health leaves -10, which is shown as -10 and calls
        // Die.
        _currentHealth -= damage;
        if (AudioManager.Instance != null)
            AudioManager.Instance.PlayPlayerHit();

        if (_playerCamera != null)
            _playerCamera.StartShake();

        ShowDamageCorners(impactForce);
        healthUIset.text = _currentHealth.ToString("F0");

        if (_currentHealth <= 0f)
            Die();
    }

    public bool TryHeal(GameItem.GameItemType item)
    {
        // A super medkit is refused only at full health with no poison to cure; every other call
        // heals and returns true, including a poison medkit.
        if (item == GameItem.GameItemType.Medkit_super
            && _currentHealth >= playerMaxHealth
            && !_hadPoison)
        {
            return false;
        }

        Heal(item);
        return true;
    }

    public void Heal(GameItem.GameItemType item)
    {
        switch (item)
        {
            case GameItem.GameItemType.MedKit_poison:
                _hadPoison = true;
                // With a ceiling of 100 and a cap of 30, both health and ceiling become 70; a
                // second poison medkit drops both to 40.
                _currentHealth = playerHealth - _poisonCap;
                OnPlayerHeal?.Invoke();
                OnPlayerPoisoned?.Invoke();
                playerHealth -= _poisonCap;

                if (healthUIset != null)
                    healthUIset.text = _currentHealth.ToString("F0");

                // A ceiling at or below the cap leaves no health, which is death as in TakeDamage.
                if (_currentHealth <= 0f)
                    Die();
                break;

            case GameItem.GameItemType.Medkit_super:
                // After poison the ceiling returns to the maximum before healing; without poison
                // it heals only up to the current ceiling.
                if (_hadPoison)
                {
                    _hadPoison = false; playerHealth = playerMaxHealth;
                }
                _currentHealth = playerHealth;
                // GetComponent means this needs a PlayerAcidState on the same GameObject.
                GetComponent<PlayerAcidState>().HealAcid();

                if (healthUIset != null)
                    healthUIset.text = _currentHealth.ToString("F0");
                break;
        }
    }

    private void ShowDamageCorners(Vector3 impactForce)
    {
        // The indicator is looked up again if Start found none.
        if (_angleHits == null)
            _angleHits = FindObjectOfType<AngleHitsUI>();

        if (_angleHits == null)
            return;

        Transform referenceFrame = transform;
        if (_playerCamera != null)
        {
            // Hits are shown relative to the camera's orientation transform when it is set,
            // otherwise the camera itself, and the player's transform when there is no camera.
            referenceFrame = _playerCamera.orientation != null
                ? _playerCamera.orientation
                : _playerCamera.transform;
        }

        _angleHits.ShowHit(impactForce, referenceFrame);
    }
}
