// Stand-in for the Unity engine (see README.md): the UnityEngine.UIElements namespace, which src names but uses nothing from.
namespace UnityEngine.UIElements
{
    internal static class UIElementsNamespace
    {
    }
}
