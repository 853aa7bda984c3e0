// Stand-in for the Unity engine (see README.md): Canvas, CanvasGroup and CanvasRenderer, which hold their settings; nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2
    }

    /// <summary>The root of a UI: its render mode, camera and sorting. A disabled canvas shows nothing and takes no pointer events.</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public Camera worldCamera { get; set; }

        public bool overrideSorting { get; set; }

        public int sortingOrder { get; set; }
    }

    /// <summary>Alpha, interactability and raycast blocking for an object and its children.</summary>
    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>What a UI graphic would draw through; here it only marks the object as drawn by a canvas.</summary>
    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
    }
}
