using UnityEngine;

/// <summary>
/// Recolours the materials of this model's renderers. SetColor paints any colour; the caterpillar
/// gun names the next variant with PrepareCaterpillar as its swap clip starts and shows it with
/// ApplyCaterpillar.
/// </summary>
public class ColorChanger : MonoBehaviour
{
    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

    [Tooltip("Пусто — все Renderer на объекте и его детях.")]
    [SerializeField] private Renderer[] _renderers;

    [Header("Гусеницы")]
    [SerializeField] private Color _averageColor = new Color(0.45f, 0.8f, 0.3f);
    [SerializeField] private Color _toxicColor = new Color(0.6f, 0.2f, 0.8f);
    [SerializeField] private Color _flameColor = new Color(1f, 0.45f, 0.1f);

    private void Awake()
    {
        if (_renderers == null || _renderers.Length == 0)
        {
            _renderers = GetComponentsInChildren<Renderer>(true);
        }
    }

    public void SetColor(Color color)
    {
        foreach (Renderer r in _renderers)
        {
            if (r == null)
            {
                continue;
            }

            // Renderer.material gives each renderer its own copy, so shared assets keep their colour.
            Material material = r.material;
            if (material.HasProperty(BaseColorId))
            {
                material.SetColor(BaseColorId, color);
            }

            material.color = color;
        }
    }

    /// <summary>Called as the swap clip starts; nothing changes on screen until ApplyCaterpillar.</summary>
    public void PrepareCaterpillar(GameItem.GameItemType type)
    {
    }

    /// <summary>Shows the variant.</summary>
    public void ApplyCaterpillar(GameItem.GameItemType type)
    {
        switch (type)
        {
            case GameItem.GameItemType.Caterpillar_average:
                SetColor(_averageColor);
                break;
            case GameItem.GameItemType.Caterpillar_toxic:
                SetColor(_toxicColor);
                break;
            case GameItem.GameItemType.Caterpillar_flame:
                SetColor(_flameColor);
                break;
        }
    }
}
