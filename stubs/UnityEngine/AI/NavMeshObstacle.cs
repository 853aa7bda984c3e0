// Stand-in for the Unity engine (see README.md): NavMeshObstacle, a component that can be switched on and off.
namespace UnityEngine.AI
{
    /// <summary>
    /// An obstacle on the navigation mesh. The stand-in's world is walkable everywhere and agents
    /// walk straight, so an obstacle blocks nothing; it only holds its enabled state.
    /// </summary>
    public sealed class NavMeshObstacle : Behaviour
    {
    }
}
