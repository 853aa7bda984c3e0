using UnityEngine;

/// <summary>
/// Центральный совет под сердечком при критическом ритме.
/// </summary>
public class HeartbeatTipUI : MonoBehaviour
{
    [SerializeField] private UiPulseScale _pulseScale;
    [SerializeField] private CanvasGroup _canvasGroup;

    private PulseRhythm _pulse;

    private void Awake()
    {
        EnsurePulseScale();
        EnsureCanvasGroup();
        HideImmediate();
        BindPulse();
    }

    private void OnDestroy()
    {
        UnbindPulse();
    }

    private void Update()
    {
        // Retries every frame until a PulseRhythm can be bound, since EnsureExists may return
        // null.
        if (_pulse == null)
        {
            BindPulse();
        }
    }

    private void BindPulse()
    {
        // Skipping the already bound instance keeps handlers from being added twice.
        PulseRhythm pulse = PulseRhythm.Instance != null ? PulseRhythm.Instance : PulseRhythm.EnsureExists();
        if (pulse == null || pulse == _pulse) return;

        // Drops the handlers from any previously bound instance first.
        UnbindPulse();
        _pulse = pulse;
        _pulse.Flatlined += ShowTip;
        _pulse.Overloaded += ShowTip;
        _pulse.CrisisCleared += HideTip;

        // The events fire only on change, so a crisis already under way at bind time is shown
        // here. A pulse found before its Awake is not yet the Instance and holds no rhythm yet
        // (its zero amplitude reads as flatlined), so it is not read.
        if (_pulse == PulseRhythm.Instance && (_pulse.IsFlatlined || _pulse.IsOverloaded || _pulse.IsCrisisLocked))
        {
            ShowTip();
        }
    }

    private void UnbindPulse()
    {
        if (_pulse == null) return;
        _pulse.Flatlined -= ShowTip;
        _pulse.Overloaded -= ShowTip;
        _pulse.CrisisCleared -= HideTip;
        _pulse = null;
    }

    private void ShowTip()
    {
        EnsureCanvasGroup();
        EnsurePulseScale();

        _canvasGroup.alpha = 1f;
        // The tip never blocks raycasts or takes input, shown or hidden.
        _canvasGroup.blocksRaycasts = false;
        _canvasGroup.interactable = false;

        if (_pulseScale != null)
        {
            _pulseScale.enabled = true;
        }
    }

    private void HideTip()
    {
        HideImmediate();
    }

    private void HideImmediate()
    {
        EnsureCanvasGroup();
        _canvasGroup.alpha = 0f;
        _canvasGroup.blocksRaycasts = false;
        _canvasGroup.interactable = false;

        if (_pulseScale != null)
        {
            _pulseScale.enabled = false;
        }
    }

    private void EnsurePulseScale()
    {
        if (_pulseScale == null)
        {
            // Adds the component when missing, so it is not null after this.
            _pulseScale = GetComponent<UiPulseScale>();
        }

        if (_pulseScale == null)
        {
            _pulseScale = gameObject.AddComponent<UiPulseScale>();
        }
    }

    private void EnsureCanvasGroup()
    {
        if (_canvasGroup == null)
        {
            _canvasGroup = GetComponent<CanvasGroup>();
        }

        if (_canvasGroup == null)
        {
            _canvasGroup = gameObject.AddComponent<CanvasGroup>();
        }
    }
}
