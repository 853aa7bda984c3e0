using UnityEngine;

/// <summary>
/// Кислотный проход через красиво оформленную стену.
/// Пока охранник враждебен, стена окрашивается красным. Кислотный игрок или союзник, вошедший в зону,
/// открывает стену — она больше не перекрывает тропу к следующей зоне, а охранник выключается целиком.
/// Без кислоты — стена просто стоит тихо и безобидно.
/// </summary>
public class AcidPassWall : MonoBehaviour
{
    [Header("Проход")]
    [SerializeField] private Collider _wallCollider;
    [SerializeField] private PlayerTriggerZone _triggerZone;
    [SerializeField] private TurretPathGuard _turret;
    [SerializeField] private NPCDialogue _turretDialogue;
    [SerializeField] private GameObject _turretHead;

    [Header("Спрайт стены")]
    [SerializeField] private SpriteRenderer _wallSprite;
    [SerializeField] private Color _hostileColor = Color.red;

    private bool _opened;
    private Color _restColor;

    private void Awake()
    {
        if (_triggerZone == null) _triggerZone = GetComponent<PlayerTriggerZone>();
        if (_triggerZone == null) _triggerZone = GetComponentInChildren<PlayerTriggerZone>(true);
        if (_wallCollider == null) _wallCollider = GetComponent<Collider>();
        if (_wallSprite == null) _wallSprite = GetComponent<SpriteRenderer>();

        // The rest colour is captured once here; every reset returns to it, and the hostile tint
        // borrows its alpha.
        if (_wallSprite != null) _restColor = _wallSprite.color;
    }

    private void OnEnable()
    {
        if (_triggerZone != null)
        {
            _triggerZone.OnPlayerEnter += OnPlayerEnterZone;
            _triggerZone.OnPlayerExit += OnPlayerExitZone;
            _triggerZone.OnAllyEnter += OnAllyEnterZone;
        }

        if (_turret != null) _turret.HostileChanged += OnTurretHostileChanged;
    }

    private void OnDisable()
    {
        if (_triggerZone != null)
        {
            _triggerZone.OnPlayerEnter -= OnPlayerEnterZone;
            _triggerZone.OnPlayerExit -= OnPlayerExitZone;
            _triggerZone.OnAllyEnter -= OnAllyEnterZone;
        }

        if (_turret != null) _turret.HostileChanged -= OnTurretHostileChanged;
    }

    private void OnPlayerEnterZone()
    {
        if (_opened) return;

        var acid = PlayerAcidState.Instance;
        if (acid == null || !acid.IsAcid) return;
        OpenPath();
    }

    private void OnPlayerExitZone()
    {
        // Leaving the zone always drops the red tint, even while the guard stays hostile; the next
        // HostileChanged event paints it again.
        ResetWallColor();
    }

    private void OnAllyEnterZone()
    {
        // An ally opens the path with no acid check.
        OpenPath();
    }

    private void OnTurretHostileChanged(bool hostile)
    {
        // Once the path is open, hostility changes no longer recolour the wall.
        if (_opened) return;
        if (hostile) SetWallColor(GetHostileColor());
        else ResetWallColor();
    }

    public void OpenPath()
    {
        if (_opened) return;
        // The flag is set first, so later entries by the player or an ally do nothing after the
        // first opening.
        _opened = true;

        ResetWallColor();
        // Путь должен быть доступен даже после выхода игрока из зоны, а стена больше не блокирует переход.
        if (_wallCollider != null)
        {
            // The collider is made a trigger and disabled, so the wall neither blocks nor reports
            // contacts; nothing here turns it back on.
            _wallCollider.isTrigger = true;
            _wallCollider.enabled = false;
        }

        // Отключаем охранника целиком (гашение, добивание и обычный бой).
        // Фоллбэк без компонента — прежнее поведение: гасим только взгляд и диалог.
        if (_turret != null) _turret.DisablePermanently();
        else DisableTurretHead();
    }

    private void DisableTurretHead()
    {
        // Head look and dialogue are each switched off only if assigned; either may be missing.
        var look = _turretHead != null ? _turretHead.GetComponent<LookAtPlayerBone>() : null;
        if (look != null)
        {
            look.SnapToRest();
            look.enabled = false;
        }

        // Гасим его диалог
        if (_turretDialogue != null)
        {
            // An open dialogue is closed before the reset and disable so it does not stay on
            // screen.
            if (_turretDialogue.IsDialogueOpen) _turretDialogue.EndDialogue();
            _turretDialogue.ResetToStart();
            _turretDialogue.enabled = false;
        }
    }

    private void ResetWallColor()
    {
        SetWallColor(_restColor);
    }

    private void SetWallColor(Color color)
    {
        if (_wallSprite != null) _wallSprite.color = color;
    }

    private Color GetHostileColor()
    {
        Color color = _hostileColor;
        // Example: red (1,0,0,1) over a rest colour with alpha 0.5 gives (1,0,0,0.5).
        color.a = _restColor.a;
        return color;
    }
}
