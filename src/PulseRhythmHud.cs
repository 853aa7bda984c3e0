/*
 * Draws a procedural rhythm monitor for a PulseRhythm. Awake fills missing Image references by
 * child name, builds a ring texture once and a wave texture, and hides the canvas. Each
 * LateUpdate, if pulse and canvas exist, it shows or hides the canvas from LevelManager state and
 * then updates the HUD. That covers the good zone, the amplitude caps, the panel tint, the beat
 * line, both rings and the wave, which is cleared and redrawn from PulseRhythm.SampleShape every
 * visible frame. OnShotGraded stores a grade and a short unscaled-time deadline, which the beat
 * line and the beat ring both read.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Монитор такта — полностью процедурный: волна и кольцо-спрайт генерируются
/// в рантайме, префабы не нужны.
///
/// Форма (ритм), дистанция до такта, окна допуска и состояние тревоги
/// берутся из PulseRhythm.
/// </summary>
public class PulseRhythmHud : MonoBehaviour
{
    /// <summary>
    /// Any reference left empty in the Inspector is filled by ResolveRefs. It searches under the
    /// canvas for a child with a fixed object name.
    /// </summary>
    [Header("Ссылки UI")]
    [SerializeField] private PulseRhythm pulse;
    [SerializeField] private Canvas canvas;
    [SerializeField] private Image panel;
    [SerializeField] private Image goodZone;
    [SerializeField] private Image beatLine;
    [SerializeField] private Image capTop;
    [SerializeField] private Image capBottom;
    [SerializeField] private Image wave;
    [SerializeField] private Image pinkRing;
    [SerializeField] private Image beatRing;

    [Header("Размеры")]
    [SerializeField] private float monitorWidth = 500f;
    [SerializeField] private float monitorHeight = 128f;
    /// <summary>
    /// RadiusAt maps a phase distance of 0 to 0.5 linearly onto this radius range.
    /// </summary>
    [SerializeField] private float ringMinRadius = 10f;
    [SerializeField] private float ringMaxRadius = 190f;

    /// <summary>
    /// These textures and sprites are created at runtime and destroyed in OnDestroy.
    /// HideAndDontSave keeps them out of the hierarchy and out of saving.
    /// </summary>
    private Texture2D _waveTexture;
    private Texture2D _ringTexture;
    private Sprite _waveSprite;
    private Sprite _ringSprite;
    /// <summary>
    /// CPU pixel buffer of WaveWidth*WaveHeight entries. It is reused every frame and uploaded with
    /// SetPixels32.
    /// </summary>
    private Color32[] _wavePixels;

    /// <summary>
    /// Unscaled time until which the last shot grade overrides the beat line and beat ring colours.
    /// OnShotGraded sets it to now plus 0.14 s.
    /// </summary>
    private float _flashUntil;
    private PulseHitGrade _flashGrade;

    /// <summary>
    /// WaveY hard-codes 255 and 79 as WaveWidth-1 and WaveHeight-1. Those literals must change
    /// together with these sizes.
    /// </summary>
    private const int WaveWidth = 256;
    private const int WaveHeight = 80;
    /// <summary>
    /// The ring band is 10 texture pixels thick at this size. On screen its thickness therefore
    /// scales with the ring diameter.
    /// </summary>
    private const int RingTexSize = 128;

    private static readonly Color PanelColor = new Color(0.64f, 0.84f, 0.7f, 0.94f);
    private static readonly Color PanelFlatColor = new Color(0.45f, 0.52f, 0.48f, 0.9f);
    private static readonly Color PanelHotColor = new Color(0.86f, 0.42f, 0.40f, 0.95f);
    private static readonly Color BeatColor = new Color(0.86f, 0.16f, 0.13f, 1f);

    private static readonly Color RingIdle = new Color(0.96f, 0.84f, 0.18f, 1f);
    private static readonly Color RingGood = new Color(0.95f, 0.45f, 0.68f, 0.95f);
    private static readonly Color RingPerfect = new Color(1f, 0.93f, 0.55f, 1f);
    private static readonly Color PinkRingColor = new Color(0.93f, 0.47f, 0.69f, 0.95f);

    public PulseRhythm Pulse => pulse;

    /// <summary>
    /// Order matters: the sprite builders assign sprites to the Images that ResolveRefs finds. The
    /// canvas starts disabled until LateUpdate decides it is visible.
    /// </summary>
    private void Awake()
    {
        ResolveRefs();
        CreateWaveSprite();
        CreateRingSprite();

        if (canvas != null) canvas.enabled = false;
    }

    private void OnEnable()
    {
        // pulse may come from ResolveRefs, since Awake runs before OnEnable. If it is still null,
        // no grade flashes arrive.
        if (pulse != null) pulse.ShotGraded += OnShotGraded;
    }

    private void OnDisable()
    {
        if (pulse != null) pulse.ShotGraded -= OnShotGraded;
    }

    private void OnDestroy()
    {
        if (_waveSprite != null) Destroy(_waveSprite);
        if (_ringSprite != null) Destroy(_ringSprite);
        if (_waveTexture != null) Destroy(_waveTexture);
        if (_ringTexture != null) Destroy(_ringTexture);
    }

    private void LateUpdate()
    {
        // Without pulse or canvas nothing is updated, not even visibility.
        if (pulse == null || canvas == null) return;

        bool visible = !ShouldHide();
        // enabled is written only when the wanted state differs from the current one.
        if (canvas.enabled != visible) canvas.enabled = visible;
        if (!visible) return;

        if (goodZone != null)
        {
            // Ширину окна задаёт его доля длины такта на экране.
            float window = Mathf.Clamp(
                pulse.GoodWindow * 2f / (pulse.CyclesOnScreen * pulse.LineFrequency),
                0.035f, 0.92f);
            goodZone.rectTransform.sizeDelta = new Vector2((monitorWidth - 16f) * window, monitorHeight - 18f);
        }

        // Cap height grows from 8 at amplitude 0 to 30 at amplitude 1. Each cap sits outside the
        // monitor edge, offset by 35% of its own height.
        float cap = 8f + 22f * pulse.Amplitude01;
        if (capTop != null)
        {
            capTop.rectTransform.sizeDelta = new Vector2(7f, cap);
            capTop.rectTransform.anchoredPosition = new Vector2(0f, monitorHeight * 0.5f + cap * 0.35f);
        }
        if (capBottom != null)
        {
            capBottom.rectTransform.sizeDelta = new Vector2(7f, cap);
            capBottom.rectTransform.anchoredPosition = new Vector2(0f, -monitorHeight * 0.5f - cap * 0.35f);
        }

        if (panel != null)
        {
            // Flatline or overload forces the full hot colour, with no blending.
            if (pulse.IsFlatlined || pulse.IsOverloaded)
            {
                panel.color = PanelHotColor;
            }
            else
            {
                // Фон краснеет, когда амплитуда подходит к нижней или верхней границе.
                float stress = 1f - Mathf.InverseLerp(
                    0.05f, 0.28f, pulse.Amplitude01);
                float over = Mathf.InverseLerp(0.72f, 0.95f, pulse.Amplitude01);
                // Example: amplitude 0.1 gives stress 1 - 0.05/0.23 ≈ 0.78 and over 0, so the
                // panel is about 78% of the way to hot. Amplitudes from 0.28 to 0.72 keep the base
                // colour.
                float hot = Mathf.Max(stress, over);
                panel.color = Color.Lerp(PanelColor, PanelHotColor, hot);
            }
        }

        if (beatLine != null)
        {
            if (Time.unscaledTime < _flashUntil)
            {
                // Any grade other than Perfect or Good flashes dark red.
                beatLine.color = _flashGrade == PulseHitGrade.Perfect
                    ? RingPerfect
                    : (_flashGrade == PulseHitGrade.Good
                        ? RingGood
                        : new Color(0.35f, 0.12f, 0.12f, 1f));
            }
            else
            {
                beatLine.color = BeatColor;
            }
        }

        UpdateRings();
        DrawWave();
    }

    private void ResolveRefs()
    {
        // The fallbacks are a PulseRhythm on this GameObject and the first Canvas among the
        // children, inactive ones included.
        if (pulse == null) pulse = GetComponent<PulseRhythm>();
        if (canvas == null) canvas = GetComponentInChildren<Canvas>(true);

        // Names are searched under the canvas if one was found, otherwise under this object.
        Transform root = canvas != null ? canvas.transform : transform;
        if (wave == null) wave = FindImage(root, "Wave");
        if (pinkRing == null) pinkRing = FindImage(root, "PinkZone");
        if (beatRing == null) beatRing = FindImage(root, "BeatRing");
        if (panel == null) panel = FindImage(root, "Background");
        if (goodZone == null) goodZone = FindImage(root, "GoodZone");
        if (beatLine == null) beatLine = FindImage(root, "PerfectLine");
        if (capTop == null) capTop = FindImage(root, "CapTop");
        if (capBottom == null) capBottom = FindImage(root, "CapBottom");
    }

    private static Image FindImage(Transform root, string objectName)
    {
        if (root == null) return null;
        // Takes the first transform in hierarchy order, root and inactive objects included, whose
        // name matches exactly. If that object has no Image, the result is null and later matches
        // are not checked.
        Transform[] all = root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
        {
            if (all[i].name != objectName) continue;
            return all[i].GetComponent<Image>();
        }
        return null;
    }

    private void OnShotGraded(PulseHitGrade grade)
    {
        _flashGrade = grade;
        // Only state is stored here. The next LateUpdate applies it to the beat line, and
        // CurrentRingColor applies it to the beat ring.
        _flashUntil = Time.unscaledTime + 0.14f;
    }

    /// <summary>Кольцо растёт от ringMinRadius до ringMaxRadius,
    /// пока дистанция до такта растёт до половины фазы.</summary>
    private float RadiusAt(float phaseDistance)
    {
        // Example with the default radii: a distance of 0.25 gives t = 0.5 and radius 100.
        // Distances of 0.5 or more give 190, and negative ones give 10.
        float t = Mathf.Clamp01(phaseDistance / 0.5f);
        return Mathf.Lerp(ringMinRadius, ringMaxRadius, t);
    }

    private Color CurrentRingColor()
    {
        // Priority: with no pulse the colour is idle, an active flash comes next, then the perfect
        // window, then the good window. Each window test uses <=, so a distance equal to
        // PerfectWindow is perfect.
        if (pulse == null) return RingIdle;
        if (Time.unscaledTime < _flashUntil)
        {
            if (_flashGrade == PulseHitGrade.Perfect) return RingPerfect;
            if (_flashGrade == PulseHitGrade.Good) return RingGood;
            return new Color(0.45f, 0.16f, 0.14f, 0.85f);
        }

        if (pulse.BeatDistance <= pulse.PerfectWindow) return RingPerfect;
        if (pulse.BeatDistance <= pulse.GoodWindow) return RingGood;
        return RingIdle;
    }

    private void UpdateRings()
    {
        // Both rings use the same mapping. The beat ring is exactly the pink ring's size when
        // BeatDistance equals GoodWindow, and smaller inside the window.
        float pinkRadius = RadiusAt(pulse.GoodWindow);
        // Остановка: такта нет — кольцо остаётся на максимальном радиусе.
        float beatRadius = pulse.IsFlatlined ? ringMaxRadius : RadiusAt(pulse.BeatDistance);

        if (pinkRing != null)
        {
            float d = pinkRadius * 2f;
            pinkRing.rectTransform.sizeDelta = new Vector2(d, d);
            pinkRing.color = PinkRingColor;
            pinkRing.enabled = true; // кольцо видно всегда
        }

        if (beatRing != null)
        {
            float d = beatRadius * 2f;
            beatRing.rectTransform.sizeDelta = new Vector2(d, d);
            Color c = CurrentRingColor();
            if (pulse.IsFlatlined) c.a *= 0.35f; // нет такта — кольцо почти исчезает
            beatRing.color = c;
            beatRing.enabled = true;
        }
    }

    /// <summary>Монитор скрыт при паузе, открытом выборе, конце игры
    /// и выходе с уровня.</summary>
    private static bool ShouldHide()
    {
        LevelManager lm = LevelManager.Instance;
        // With no LevelManager instance the monitor is always shown.
        return lm != null && (lm.IsPaused || lm.IsChooseOpen || lm.IsGameOver || lm.IsSuccessExit || lm.IsFailedExit);
    }

    /// <summary>Волна рисуется в пиксельный спрайт, который перерисовывается каждый кадр.</summary>
    private void CreateWaveSprite()
    {
        // Without a wave Image no texture is made. DrawWave then returns early on every call.
        if (wave == null) return;

        _waveTexture = new Texture2D(WaveWidth, WaveHeight, TextureFormat.RGBA32, false);
        _waveTexture.name = "PulseWave";
        _waveTexture.wrapMode = TextureWrapMode.Clamp;
        _waveTexture.filterMode = FilterMode.Bilinear;
        _waveTexture.hideFlags = HideFlags.HideAndDontSave;
        _wavePixels = new Color32[WaveWidth * WaveHeight];

        // The Image uses Simple type without preserveAspect, so the sprite is stretched to the
        // rect whatever its pixel size.
        _waveSprite = Sprite.Create(
            _waveTexture,
            new Rect(0f, 0f, WaveWidth, WaveHeight),
            new Vector2(0.5f, 0.5f),
            100f);
        _waveSprite.name = "PulseWaveSprite";
        _waveSprite.hideFlags = HideFlags.HideAndDontSave;

        wave.sprite = _waveSprite;
        wave.type = Image.Type.Simple;
        wave.preserveAspect = false;
        wave.color = Color.white;
        // Initial draw, so the wave is not blank before LateUpdate. It is skipped if pulse is
        // still null.
        DrawWave();
    }

    /// <summary>Кольцо — круглая маска
    /// в текстуре: спрайт масштабируется в rect под нужный диаметр, само не перерисовывается.</summary>
    private void CreateRingSprite()
    {
        // The ring texture is built even when neither ring Image exists.
        _ringTexture = new Texture2D(RingTexSize, RingTexSize, TextureFormat.RGBA32, false);
        _ringTexture.name = "PulseRing";
        _ringTexture.wrapMode = TextureWrapMode.Clamp;
        _ringTexture.filterMode = FilterMode.Bilinear;
        _ringTexture.hideFlags = HideFlags.HideAndDontSave;

        var pixels = new Color32[RingTexSize * RingTexSize];
        // For 128 pixels: center 63.5, outer radius 62.5 (1 px margin), inner radius 52.5.
        float center = (RingTexSize - 1) / 2f;
        float outer = center - 1f;
        float inner = outer - 10f;
        for (int y = 0; y < RingTexSize; y++)
        {
            float dy = y - center;
            for (int x = 0; x < RingTexSize; x++)
            {
                float dx = x - center;
                float dist = Mathf.Sqrt(dx * dx + dy * dy);
                byte alpha = 0;
                if (dist <= outer && dist >= inner)
                {
                    // Мягкая обводка ~1.5px.
                    float edge = Mathf.Min(outer - dist, dist - inner);
                    // Example: at distance 62 the edge is min(0.5, 9.5) = 0.5, so alpha = 0.33*255
                    // = 85. Pixels at least 1.5 from both edges get 255.
                    alpha = (byte)(Mathf.Clamp01(edge / 1.5f) * 255f);
                }
                pixels[y * RingTexSize + x] = new Color32(255, 255, 255, alpha);
            }
        }
        _ringTexture.SetPixels32(pixels);
        // Apply uploads the pixels to the GPU. false skips mipmap generation, and the texture was
        // created without mips.
        _ringTexture.Apply(false);

        _ringSprite = Sprite.Create(
            _ringTexture,
            new Rect(0f, 0f, RingTexSize, RingTexSize),
            new Vector2(0.5f, 0.5f),
            100f);
        _ringSprite.name = "PulseRingSprite";
        _ringSprite.hideFlags = HideFlags.HideAndDontSave;

        if (pinkRing != null)
        {
            pinkRing.sprite = _ringSprite;
            pinkRing.type = Image.Type.Simple;
            pinkRing.preserveAspect = true;
            pinkRing.raycastTarget = false;
            pinkRing.color = PinkRingColor;
            // A fixed distance of 0.16 gives radius 10 + 180*0.32 = 67.6 with the default radii.
            // The first UpdateRings replaces it with the GoodWindow size.
            float d = RadiusAt(0.16f) * 2f;
            pinkRing.rectTransform.sizeDelta = new Vector2(d, d);
        }

        if (beatRing != null)
        {
            beatRing.sprite = _ringSprite;
            beatRing.type = Image.Type.Simple;
            beatRing.preserveAspect = true;
            beatRing.raycastTarget = false;
            beatRing.color = RingIdle;
            float d = ringMaxRadius * 2f;
            beatRing.rectTransform.sizeDelta = new Vector2(d, d);
        }
    }

    /// <summary>Заполняет буфер и переносит его в текстуру. Каждая колонка
    /// берёт форму из PulseRhythm.SampleShape по фазе, сдвинутой на её позицию.</summary>
    private void DrawWave()
    {
        if (_waveTexture == null || pulse == null) return;

        var clear = new Color32(0, 0, 0, 0);
        // The whole buffer is cleared first, because the line moves every frame.
        for (int i = 0; i < _wavePixels.Length; i++) _wavePixels[i] = clear;

        bool flat = pulse.IsFlatlined;
        // Amplitude 0 still draws at 0.18 scale and amplitude 1 at 1.15. A flatline uses 0 and
        // draws only the baseline.
        float visual = flat ? 0f : Mathf.Lerp(0.18f, 1.15f, pulse.Amplitude01);
        Color32 line = pulse.IsOverloaded
            ? new Color32(242, 64, 40, 255)
            : new Color32(242, 198, 40, 255);
        Color32 shadow = new Color32(196, 156, 48, 90);

        // Изолиния волны.
        int centerY = Mathf.RoundToInt(0.42f * WaveHeight);
        for (int x = 0; x < WaveWidth; x++)
            Stamp(x, centerY, shadow);

        if (!flat)
        {
            int px = 0;
            int py = WaveY(0, visual);
            Stamp(px, py, line);
            // Each column is joined to the previous one with a line, so steep slopes leave no
            // vertical gaps.
            for (int x = 1; x < WaveWidth; x++)
            {
                int y = WaveY(x, visual);
                Stroke(px, py, x, y, line);
                px = x;
                py = y;
            }
        }
        _waveTexture.SetPixels32(_wavePixels);
        _waveTexture.Apply(false);
    }

    /// <summary>Ордината линии в текстуре.</summary>
    private int WaveY(int x, float visual)
    {
        float p = x / 255f;
        float shape = Mathf.Clamp(
            PulseRhythm.SampleShape((pulse.Phase - (p - 0.5f) * pulse.CyclesOnScreen) * pulse.LineFrequency),
            -1.2f, 1.3f);
        // Example: shape 1 and visual 1 give (0.42 + 0.48)*79 = 71.1, so row 71. The clamp to
        // 2..77 keeps the shape's centre pixel at least 2 rows from the texture edge.
        return Mathf.Clamp(Mathf.RoundToInt((0.42f + shape * visual * 0.48f) * 79f), 2, 77);
    }

    /// <summary>Линия Брезенхема.</summary>
    private void Stroke(int x0, int y0, int x1, int y1, Color32 color)
    {
        int dx = Mathf.Abs(x1 - x0);
        int dy = Mathf.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1;
        int sy = y0 < y1 ? 1 : -1;
        // err holds the running difference. Each step moves in x, y or both until the end point,
        // stamping every pixel, both ends included.
        int err = dx - dy;
        while (true)
        {
            Stamp(x0, y0, color);
            if (x0 == x1 && y0 == y1) break;
            int e2 = err * 2;
            if (e2 > -dy) { err -= dy; x0 += sx; }
            if (e2 < dx) { err += dx; y0 += sy; }
        }
    }

    /// <summary>Крестик из пяти пикселей — даёт толщину линии.</summary>
    private void Stamp(int x, int y, Color32 color)
    {
        // Plus shape three pixels wide and tall, which gives the line its thickness.
        Plot(x, y, color);
        Plot(x - 1, y, color);
        Plot(x + 1, y, color);
        Plot(x, y - 1, color);
        Plot(x, y + 1, color);
    }

    private void Plot(int x, int y, Color32 color)
    {
        // Out-of-range pixels are dropped, so stamps at the texture edges only draw their inner
        // part.
        if (x < 0 || y < 0 || x >= WaveWidth || y >= WaveHeight) return;
        _wavePixels[y * WaveWidth + x] = color;
    }
}
