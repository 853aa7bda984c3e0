/*
 * Turns a hit into a brief flash of HUD corner images. ShowHit reduces an impact force to one of
 * five directions with ResolveDirection, and Show maps that direction to the corner mask set in
 * the inspector. Pulse then arms a per-corner countdown that Update spends: it holds full alpha,
 * fades, and disables the image. Corners and timers live in two parallel arrays that Awake builds
 * in the order left-top, right-top, left-bottom, right-bottom. The indices in Show rely on that
 * order, and Show does nothing until Awake has run.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Какие уголки показывать для конкретного направления удара.
/// </summary>
[System.Serializable]
public struct HitCornerMask
{
    [InspectorName("Левый верхний")]
    public bool leftTop;
    [InspectorName("Правый верхний")]
    public bool rightTop;
    [InspectorName("Левый нижний")]
    public bool leftBottom;
    [InspectorName("Правый нижний")]
    public bool rightBottom;

    public static HitCornerMask All => new HitCornerMask
    {
        leftTop = true,
        rightTop = true,
        leftBottom = true,
        rightBottom = true,
    };

    /// <summary>Сверху спереди.</summary>
    public static HitCornerMask Top => new HitCornerMask
    {
        leftTop = true,
        rightTop = true,
    };

    /// <summary>Справа от игрока.</summary>
    public static HitCornerMask RightSide => new HitCornerMask
    {
        rightTop = true,
        rightBottom = true,
    };

    /// <summary>Слева от игрока.</summary>
    public static HitCornerMask LeftSide => new HitCornerMask
    {
        leftTop = true,
        leftBottom = true,
    };

    /// <summary>Сверху сзади.</summary>
    public static HitCornerMask Bottom => new HitCornerMask
    {
        leftBottom = true,
        rightBottom = true,
    };
}

/// <summary>
/// Вспышка уголков HUD при ударе от enemy.
///
/// На уголках интерфейса настройте, куда «смотрит» каждый спрайт,
/// а код подсвечивает только нужную пару:
/// • Спереди — L_T + R_T (Top)
/// • Справа — R_T + R_B (RightSide)
/// • Слева — L_T + L_B (LeftSide)
/// • Сзади — L_B + R_B (Bottom)
/// • Вокруг (падение, кислота) — все четыре (All)
/// </summary>
public class AngleHitsUI : MonoBehaviour
{
    [Header("Уголки")]
    [InspectorName("Левый верхний")]
    [SerializeField] private Image leftTopCorner;
    [InspectorName("Правый верхний")]
    [SerializeField] private Image rightTopCorner;
    [InspectorName("Левый нижний")]
    [SerializeField] private Image leftBottomCorner;
    [InspectorName("Правый нижний")]
    [SerializeField] private Image rightBottomCorner;

    [Header("Показ")]
    [Tooltip("Сколько секунд уголки горят в полную силу. Пока урон идёт непрерывно, таймер обновляется и уголки не гаснут.")]
    [SerializeField] private float holdDuration = 0.25f;
    [Tooltip("Сколько секунд уголки гаснут после последнего удара.")]
    [SerializeField] private float fadeDuration = 0.45f;

    [Header("Какие уголки показывать")]
    [InspectorName("Отовсюду (падение, кислота)")]
    [SerializeField] private HitCornerMask allAround = HitCornerMask.All;
    [InspectorName("Спереди")]
    [SerializeField] private HitCornerMask fromFront = HitCornerMask.Top;
    [InspectorName("Справа")]
    [SerializeField] private HitCornerMask fromRight = HitCornerMask.RightSide;
    [InspectorName("Слева")]
    [SerializeField] private HitCornerMask fromLeft = HitCornerMask.LeftSide;
    [InspectorName("Сзади")]
    [SerializeField] private HitCornerMask fromBack = HitCornerMask.Bottom;

    /// <summary>
    /// Indexes 0 to 3 follow the order leftTop, rightTop, leftBottom, rightBottom, and any slot may
    /// be null.
    /// </summary>
    private Image[] _corners;
    /// <summary>
    /// Seconds left for each corner's flash, parallel to _corners; zero or less means the corner is
    /// off.
    /// </summary>
    private float[] _timeLeft;

    private void Reset()
    {
        // Runs when the component is added or reset in the editor: it fills empty corner slots
        // from child names and puts the masks back to their defaults.
        AssignCornersByName();
        allAround = HitCornerMask.All;
        fromFront = HitCornerMask.Top;
        fromRight = HitCornerMask.RightSide;
        fromLeft = HitCornerMask.LeftSide;
        fromBack = HitCornerMask.Bottom;
    }

    private void Awake()
    {
        AssignCornersByName();
        _corners = new[] { leftTopCorner, rightTopCorner, leftBottomCorner, rightBottomCorner };
        _timeLeft = new float[_corners.Length];

        for (int i = 0; i < _corners.Length; i++)
        {
            if (_corners[i] == null) continue;
            // Corners are taken out of UI raycasts and start hidden, with zero alpha and the Image
            // disabled.
            _corners[i].raycastTarget = false;
            SetAlpha(_corners[i], 0f);
            _corners[i].enabled = false;
        }
    }

    /// <summary>Удар по направлению от источника к игроку (по impactForce).</summary>
    public void ShowHit(Vector3 impactForce, Transform facing)
    {
        PlayerDamageDirection direction = ResolveDirection(impactForce, facing);
        Show(direction);
    }

    public void Show(PlayerDamageDirection direction)
    {
        if (_corners == null) return;

        HitCornerMask mask = MaskFor(direction);
        if (mask.leftTop) Pulse(0);
        if (mask.rightTop) Pulse(1);
        if (mask.leftBottom) Pulse(2);
        if (mask.rightBottom) Pulse(3);
    }

    /// <summary>
    /// impactForce — куда уносит игрока (от источника). Противоположность — откуда пришёл урон.
    /// </summary>
    public static PlayerDamageDirection ResolveDirection(Vector3 impactForce, Transform facing)
    {
        Vector3 flat = impactForce;
        flat.y = 0f;
        // Only the horizontal part of the force counts. A force with no horizontal push, or a
        // missing facing transform, cannot be placed and lights all corners.
        if (flat.sqrMagnitude < 0.0001f || facing == null)
        {
            return PlayerDamageDirection.AllAround;
        }

        // impactForce points away from the source, so it is negated to point back toward where the
        // damage came from.
        Vector3 source = -flat.normalized;
        Vector3 forward = facing.forward;
        forward.y = 0f;
        Vector3 right = facing.right;
        right.y = 0f;
        if (forward.sqrMagnitude < 0.0001f)
        {
            return PlayerDamageDirection.AllAround;
        }

        forward.Normalize();
        // If facing.right has no horizontal part, the right axis is rebuilt from forward: with
        // forward (0,0,1), Cross(up, forward) gives (1,0,0).
        right = right.sqrMagnitude < 0.0001f ? Vector3.Cross(Vector3.up, forward) : right.normalized;

        // Atan2 of the right and forward components gives the source bearing in degrees, 0
        // straight ahead and positive to the right. Example: facing +z, an impactForce of (1,0,0)
        // pushes the player to +x, so source is (-1,0,0). The right dot is -1 and the forward dot
        // 0, so the angle is -90, which lands in Left.
        float angle = Mathf.Atan2(Vector3.Dot(source, right), Vector3.Dot(source, forward)) * Mathf.Rad2Deg;

        // Sectors are 90 degrees wide with the lower bound inclusive: exactly 45 is Right, -45 is
        // Front and -135 is Left. Angles from 135 up to 180, or below -135, fall through to Back.
        if (angle >= -45f && angle < 45f) return PlayerDamageDirection.Front;
        if (angle >= 45f && angle < 135f) return PlayerDamageDirection.Right;
        if (angle >= -135f && angle < -45f) return PlayerDamageDirection.Left;
        return PlayerDamageDirection.Back;
    }

    private void Update()
    {
        if (_corners == null) return;

        for (int i = 0; i < _corners.Length; i++)
        {
            Image corner = _corners[i];
            if (corner == null) continue;

            // An expired corner is switched off once; the enabled check keeps later frames from
            // touching it again.
            if (_timeLeft[i] <= 0f)
            {
                if (corner.enabled)
                {
                    SetAlpha(corner, 0f);
                    corner.enabled = false;
                }
                continue;
            }

            _timeLeft[i] -= Time.deltaTime;

            float alpha = 1f;
            // Alpha stays 1 until the remaining time drops below fadeDuration, then falls
            // linearly. With the defaults a pulse starts at 0.7 s and stays full for 0.25 s; at
            // 0.225 s left it shows alpha 0.5. Once the countdown goes negative, the clamp gives 0
            // and the image is disabled.
            if (fadeDuration > 0f && _timeLeft[i] < fadeDuration)
            {
                alpha = Mathf.Clamp01(_timeLeft[i] / fadeDuration);
            }

            corner.enabled = alpha > 0.001f;
            SetAlpha(corner, alpha);
        }
    }

    private HitCornerMask MaskFor(PlayerDamageDirection direction)
    {
        switch (direction)
        {
            case PlayerDamageDirection.Front: return fromFront;
            case PlayerDamageDirection.Right: return fromRight;
            case PlayerDamageDirection.Left: return fromLeft;
            case PlayerDamageDirection.Back: return fromBack;
            default: return allAround;
        }
    }

    private void Pulse(int index)
    {
        if (index < 0 || index >= _timeLeft.Length || _corners[index] == null) return;

        // A new hit restarts the full hold-plus-fade time rather than adding to what is left.
        // Negative inspector values count as zero, so two zeros give a countdown of 0, and Update
        // turns the corner off on the next frame.
        _timeLeft[index] = Mathf.Max(0f, holdDuration) + Mathf.Max(0f, fadeDuration);
        _corners[index].enabled = true;
        SetAlpha(_corners[index], 1f);
    }

    private void AssignCornersByName()
    {
        if (leftTopCorner == null) leftTopCorner = FindCorner("L_T_Corner");
        if (rightTopCorner == null) rightTopCorner = FindCorner("R_T_Corner");
        if (leftBottomCorner == null) leftBottomCorner = FindCorner("L_B_Corner");
        if (rightBottomCorner == null) rightBottomCorner = FindCorner("R_B_Corner");
    }

    private Image FindCorner(string childName)
    {
        Transform child = transform.Find(childName);
        return child != null ? child.GetComponent<Image>() : null;
    }

    private static void SetAlpha(Image image, float alpha)
    {
        // Color is a struct, so it is copied, changed and assigned back; assigning to
        // image.color.a directly would not compile.
        Color color = image.color;
        color.a = alpha;
        image.color = color;
    }
}
