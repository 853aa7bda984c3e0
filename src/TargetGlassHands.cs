/*
 * Lets a target take a GlassPoison into its hand, put it back at a rest transform given through
 * Begin, and die from poison through the HandleEnemyLifeDeath component above it. Begin must be
 * called first; until then the glass calls do nothing.
 */
using UnityEngine;

public class TargetGlassHands : MonoBehaviour
{
    [SerializeField] float handOffsetY = -0.7f;

    GlassPoison _glass;
    Transform _rest;

    public void Begin(GlassPoison glass, Transform rest)
    {
        _glass = glass;
        _rest = rest;
    }

    public void TakeGlass()
    {
        if (_glass == null) return;
        _glass.AttachTo(FindHand(), handOffsetY);
    }

    public void ReturnGlass()
    {
        if (_glass == null) return;
        _glass.ReturnHome(_rest);
    }

    public void DieFromPoison()
    {
        HandleEnemyLifeDeath handle = GetComponentInParent<HandleEnemyLifeDeath>();
        if (handle != null) handle.DieFromPoison();
    }

    Transform FindHand()
    {
        // Searches the whole hierarchy from the root, inactive objects included; null reaches
        // AttachTo when no child named ItemPlacing exists.
        Transform[] all = transform.root.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < all.Length; i++)
            if (all[i].name == "ItemPlacing") return all[i];
        return null;
    }
}
