// Stand-in for the Unity engine (see README.md): the render pipeline's Volume and DecalProjector; they hold what is set, nothing is drawn.
namespace UnityEngine.Rendering
{
    /// <summary>The overrides (vignette, colour adjustments...) a Volume blends in; the game reads none of them.</summary>
    public class VolumeProfile : ScriptableObject
    {
    }

    public class Volume : MonoBehaviour
    {
        /// <summary>How much of the profile is blended in, 0..1.</summary>
        public float weight = 1f;

        public VolumeProfile profile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class DecalProjector : MonoBehaviour
    {
        private float _fadeFactor = 1f;

        public Material material { get; set; }

        /// <summary>Width, height and projection depth of the box the decal is projected in.</summary>
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        public Vector3 pivot { get; set; } = new Vector3(0f, 0f, 0.5f);

        public Vector2 uvScale { get; set; } = new Vector2(1f, 1f);

        public Vector2 uvBias { get; set; }

        /// <summary>The decal's opacity, 0..1.</summary>
        public float fadeFactor
        {
            get { return _fadeFactor; }
            set { _fadeFactor = Mathf.Clamp01(value); }
        }
    }
}
