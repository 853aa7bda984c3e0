/*
 * Provides one persistent full-screen black overlay whose alpha is animated by a single coroutine
 * at a time. Each new fade stops the running one first, so the latest call wins. FadeOutAndLoad
 * fades to black, optionally holds, sets a flag and loads a scene. The sceneLoaded handler sees
 * that flag and fades back in. All timing uses unscaled time, so fades run even while
 * Time.timeScale is 0.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Глобальный чёрный экран для затемнения: одиночный объект, переживающий смену сцен.
/// Создаётся автоматически при обращении к Ensure() (например, из
/// LevelManager.Awake), так что не нужно расставлять его по уровням вручную.
/// 
/// Оверлей скрыт по умолчанию (Canvas.enabled = false, Image.enabled = false)
/// и показывается только на время затемнения. После загрузки сцены через
/// FadeOutAndLoad экран плавно проясняется (FadeIn).
/// </summary>
public class ScreenFade : MonoBehaviour
{
    public static ScreenFade Instance { get; private set; }

    private const float DefaultDuration = 1.25f;

    private Canvas _canvas;
    private Image _image;
    private Coroutine _fadeRoutine;

    /// <summary>
    /// Set just before LoadScene in FadeOutAndLoadRoutine and consumed by the next sceneLoaded,
    /// which then starts FadeIn.
    /// </summary>
    private bool _fadeInAfterLoad;
    
    public float Alpha => _image != null ? _image.color.a : 0f;

    /// <summary>
    /// Clears the static at play start so an instance from a previous play session is not returned
    /// when domain reload is skipped.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Instance = null;
    }

    /// <summary>
    /// Возвращает единственный экземпляр, создавая его, если ещё нет.
    /// </summary>
    public static ScreenFade Ensure()
    {
        if (Instance != null)
        {
            return Instance;
        }

        // AddComponent runs Awake immediately, which assigns Instance and builds the overlay
        // before the component is returned.
        GameObject go = new GameObject("ScreenFade");
        DontDestroyOnLoad(go);
        return go.AddComponent<ScreenFade>();
    }

    private void Awake()
    {
        // A second ScreenFade destroys itself, so Instance keeps pointing at the first.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        BuildOverlay();
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;

        if (Instance == this)
        {
            Instance = null;
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!_fadeInAfterLoad)
        {
            return;
        }

        // The flag is cleared first so later loads that were not started by FadeOutAndLoad do not
        // fade in.
        _fadeInAfterLoad = false;
        FadeIn();
    }

    public void SnapToBlack()
    {
        StopFadeRoutine();
        SetAlpha(1f);
        SetOverlayVisible(true);
    }

    public void SnapClear()
    {
        StopFadeRoutine();
        SetAlpha(0f);
        SetOverlayVisible(false);
    }

    public Coroutine FadeIn(float duration = DefaultDuration)
    {
        // Always starts from fully black, not from the current alpha, and hides the overlay when
        // finished.
        return StartFade(1f, 0f, duration, hideWhenDone: true);
    }

    public Coroutine FadeOut(float duration = DefaultDuration)
    {
        // Starts from the current alpha, so a half-faded screen continues smoothly to black and
        // stays visible.
        return StartFade(Alpha, 1f, duration, hideWhenDone: false);
    }

    public void FadeOutAndLoad(string sceneName, float fadeDuration = DefaultDuration,
        float holdBlack = 0.35f)
    {
        StopFadeRoutine();
        _fadeRoutine = StartCoroutine(
            FadeOutAndLoadRoutine(sceneName, fadeDuration, holdBlack));
    }

    private IEnumerator FadeOutAndLoadRoutine(string sceneName, float fadeDuration,
        float holdBlack)
    {
        // Continues from the current alpha; from 0.3 only the remaining 0.7 is faded over
        // fadeDuration.
        yield return FadeRoutine(Alpha, 1f, fadeDuration);

        if (holdBlack > 0f)
        {
            // Real-time wait, so the hold still elapses when the game is frozen at timeScale 0.
            yield return new WaitForSecondsRealtime(holdBlack);
        }

        _fadeInAfterLoad = true;

        // With an empty name nothing loads, the overlay stays black and _fadeInAfterLoad remains
        // set for whatever scene loads next.
        if (!string.IsNullOrEmpty(sceneName))
        {
            SceneManager.LoadScene(sceneName);
        }

        _fadeRoutine = null;
    }

    private Coroutine StartFade(float from, float to, float duration, bool hideWhenDone)
    {
        StopFadeRoutine();
        _fadeRoutine = StartCoroutine(
            FadeThenFinish(from, to, duration, hideWhenDone));
        return _fadeRoutine;
    }

    private IEnumerator FadeThenFinish(float from, float to, float duration, bool hideWhenDone)
    {
        yield return FadeRoutine(from, to, duration);

        // Hides the overlay only if the fade actually ended near zero, so a fade toward black
        // keeps it visible.
        if (hideWhenDone && Alpha <= 0.001f)
        {
            SetOverlayVisible(false);
        }

        _fadeRoutine = null;
    }

    private IEnumerator FadeRoutine(float from, float to, float duration)
    {
        SetOverlayVisible(true);
        SetAlpha(from);

        // A zero or negative duration jumps straight to the target without yielding.
        if (duration <= 0f)
        {
            SetAlpha(to);
            yield break;
        }

        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            // Worked case: from 0.4 to 1 over 1.5 s, after 0.75 s of real time t is 0.5 and alpha
            // is 0.7. The final SetAlpha lands exactly on the target despite frame overshoot.
            float t = Mathf.Clamp01(elapsed / duration);
            SetAlpha(Mathf.Lerp(from, to, t));
            yield return null;
        }

        SetAlpha(to);
    }

    private void StopFadeRoutine()
    {
        if (_fadeRoutine == null)
        {
            return;
        }

        StopCoroutine(_fadeRoutine);
        _fadeRoutine = null;
    }

    private void BuildOverlay()
    {
        _canvas = gameObject.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A high sorting order draws the overlay above screen-space canvases with lower orders.
        _canvas.sortingOrder = 5000;

        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);

        GraphicRaycaster raycaster = gameObject.AddComponent<GraphicRaycaster>();
        // The raycaster is disabled and the image is not a raycast target, so the black screen
        // never blocks UI clicks.
        raycaster.enabled = false;

        GameObject imageObj = new GameObject("Fade",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        imageObj.transform.SetParent(transform, false);

        RectTransform rect = imageObj.GetComponent<RectTransform>();
        // Anchors span the whole parent with zero offsets, so the image always covers the full
        // screen.
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;

        _image = imageObj.GetComponent<Image>();
        _image.color = new Color(0f, 0f, 0f, 0f);
        _image.raycastTarget = false;

        SetOverlayVisible(false);
    }

    private void SetAlpha(float alpha)
    {
        if (_image == null)
        {
            return;
        }

        Color c = _image.color;
        // Clamped so callers may pass values outside 0–1.
        c.a = Mathf.Clamp01(alpha);
        _image.color = c;
    }

    private void SetOverlayVisible(bool visible)
    {
        // The canvas and the image are toggled together, so the overlay draws nothing while
        // hidden.
        if (_canvas != null)
        {
            _canvas.enabled = visible;
        }

        if (_image != null)
        {
            _image.enabled = visible;
        }
    }
}
