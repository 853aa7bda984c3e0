/*
 * Repeatedly fades the object's material alpha out and back in, waiting a random time at each end.
 * Start picks whichever colour property the shader exposes. A single coroutine then alternates
 * waits and fades forever.
 */
using System.Collections;
using UnityEngine;

public class PlaneFadeLoop : MonoBehaviour
{
    [Header("Fade")]
    [SerializeField] private float fadeDuration = 1f;

    [Header("Visible Delay")]
    [SerializeField] private float visibleWaitMin = 2f;
    [SerializeField] private float visibleWaitMax = 5f;

    [Header("Invisible Delay")]
    [SerializeField] private float invisibleWaitMin = 1f;
    [SerializeField] private float invisibleWaitMax = 4f;

    [Header("Alpha")]
    [SerializeField] private float visibleAlpha = 1f;
    [SerializeField] private float invisibleAlpha;

    private Material material;
    private string colorProperty;

    void Start()
    {
        Renderer planeRenderer = GetComponent<Renderer>();
        // Renderer.material gives this renderer its own material instance, so other objects using
        // the same asset are not faded.
        material = planeRenderer.material;

        if (material.HasProperty("_BaseColor"))
        {
            colorProperty = "_BaseColor";
        }
        else if (material.HasProperty("_Color"))
        {
            colorProperty = "_Color";
        }
        else
        {
            Debug.LogError("Материал не имеет подходящего Color параметра.");
            // Without a colour property the loop never starts, and the plane keeps its look.
            return;
        }

        SetAlpha(visibleAlpha);
        StartCoroutine(FadeLoop());
    }

    IEnumerator FadeLoop()
    {
        while (true)
        {
            float visibleWait = Random.Range(visibleWaitMin, visibleWaitMax);
            yield return new WaitForSeconds(visibleWait);
            yield return Fade(visibleAlpha, invisibleAlpha);

            float invisibleWait = Random.Range(invisibleWaitMin, invisibleWaitMax);
            yield return new WaitForSeconds(invisibleWait);
            yield return Fade(invisibleAlpha, visibleAlpha);
        }
    }

    IEnumerator Fade(float from, float to)
    {
        float time = 0f;
        while (time < fadeDuration)
        {
            time += Time.deltaTime;
            // SmoothStep eases the ends: with fadeDuration 1, after 0.25 seconds the blend is
            // 0.156 rather than 0.25.
            float t = Mathf.SmoothStep(0f, 1f, time / fadeDuration);
            SetAlpha(Mathf.Lerp(from, to, t));
            yield return null;
        }

        // This sets the exact target, since the last frame's time usually overshoots fadeDuration.
        // A zero or negative duration skips the loop and jumps straight here.
        SetAlpha(to);
    }

    void SetAlpha(float alpha)
    {
        Color color = material.GetColor(colorProperty);
        color.a = alpha;
        material.SetColor(colorProperty, color);
    }
}
