// Stand-in for the Unity engine (see README.md): NavMeshLink of the AI Navigation package, holding its data.
namespace Unity.AI.Navigation
{
    /// <summary>
    /// A link between two points of the navigation mesh (in the link's local space). Agents of the
    /// stand-in walk straight and never need a link, so it only holds what the scene gives it; the
    /// game reads its ends to pick places to go.
    /// </summary>
    public class NavMeshLink : UnityEngine.MonoBehaviour
    {
        public UnityEngine.Vector3 startPoint { get; set; } = new UnityEngine.Vector3(0f, 0f, -2.5f);
        public UnityEngine.Vector3 endPoint { get; set; } = new UnityEngine.Vector3(0f, 0f, 2.5f);
        public bool bidirectional { get; set; } = true;
        public int agentTypeID { get; set; }
        public float width { get; set; }

        /// <summary>Replaces the link with a new one from the current settings; there is nothing to rebuild here.</summary>
        public void UpdateLink()
        {
        }
    }
}
