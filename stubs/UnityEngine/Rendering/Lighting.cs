// Stand-in for the Unity engine (see README.md): Light, RenderSettings, DynamicGI, ReflectionProbe and Gizmos; they hold what is set, nothing is lit or drawn.
namespace UnityEngine
{
    public enum LightType
    {
        Spot = 0,
        Directional = 1,
        Point = 2,
        Area = 3
    }

    public enum LightShadows
    {
        None = 0,
        Hard = 1,
        Soft = 2
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public float intensity { get; set; } = 1f;

        public Color color { get; set; } = Color.white;

        public float range { get; set; } = 10f;

        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public static class RenderSettings
    {
        /// <summary>The directional light that stands for the sun in the sky and ambient lighting.</summary>
        public static Light sun { get; set; }

        public static Material skybox { get; set; }

        internal static void Reset()
        {
            sun = null;
            skybox = null;
        }
    }

    public static class DynamicGI
    {
        /// <summary>Would rebuild the ambient lighting from the skybox; there is no lighting to rebuild here.</summary>
        public static void UpdateEnvironment()
        {
        }
    }

    public sealed class ReflectionProbe : Behaviour
    {
    }

    /// <summary>Editor drawing: nothing is drawn, the colour is held.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;

        public static void DrawLine(Vector3 from, Vector3 to)
        {
        }

        public static void DrawSphere(Vector3 center, float radius)
        {
        }

        public static void DrawWireSphere(Vector3 center, float radius)
        {
        }
    }
}
