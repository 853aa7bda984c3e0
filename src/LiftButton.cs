/*
 * Animates a button press when interacted with. The coroutine sinks the button by pressDepth, asks
 * the lift to move once it is fully down, then rises back. Presses are ignored while the animation
 * runs, while the lift is missing and while it is moving. Depth and speed are in world units and
 * are converted through the parent's Y scale.
 */
using System.Collections;
using UnityEngine;

public class LiftButton : MonoBehaviour, Iinteractable
{
    [Header("Нажатие")]
    [SerializeField] private float pressDepth = 0.03f;
    [SerializeField] private float pressSpeed = 0.25f;

    [SerializeField] private Lift _lift;

    private Vector3 _restLocalPosition;
    private bool _pressing;

    public Transform GetTransform() => transform;

    private void Awake()
    {
        _restLocalPosition = transform.localPosition;
    }

    public void Interact()
    {
        if (_pressing || _lift == null || _lift.IsMoving) return;
        StartCoroutine(Press());
    }

    private IEnumerator Press()
    {
        _pressing = true;

        // Offset from the rest pose stored in Awake, so repeated presses do not drift.
        Vector3 down = _restLocalPosition + Vector3.down * WorldToLocalY(pressDepth);

        yield return MoveLocal(down);
        _lift.RequestMove();
        yield return MoveLocal(_restLocalPosition);

        _pressing = false;
    }

    private IEnumerator MoveLocal(Vector3 targetLocalPosition)
    {
        while (Vector3.Distance(transform.localPosition, targetLocalPosition) > 0.0001f)
        {
            // Recomputed each frame, so a change in the parent's scale applies at once.
            float step = WorldToLocalY(pressSpeed) * Time.deltaTime;
            transform.localPosition = Vector3.MoveTowards(transform.localPosition, targetLocalPosition, step);
            yield return null;
        }

        transform.localPosition = targetLocalPosition;
    }

    private float WorldToLocalY(float worldDistance)
    {
        // With a parent Y scale of 0.5, a depth of 0.03 becomes 0.06 locally. A near-zero scale is
        // treated as 1.
        float parentScale = transform.parent != null ? Mathf.Abs(transform.parent.lossyScale.y) : 1f;
        if (parentScale < 0.0001f) parentScale = 1f;
        return worldDistance / parentScale;
    }
}
