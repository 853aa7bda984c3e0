using UnityEngine;

// Вешается на каждый дочерний колайдер зоны вместе с isTrigger.
// Только передаёт вход в родительский OutOfBoundsReset.
public class OutOfBoundsZone : MonoBehaviour
{
    private OutOfBoundsReset _owner;

    public void Bind(OutOfBoundsReset owner)
    {
        _owner = owner;
    }

    private void OnTriggerEnter(Collider other)
    {
        // Entries before Bind are ignored.
        if (_owner == null)
            return;

        if (!IsPlayer(other))
            return;

        _owner.HandlePlayerHit();
    }

    private static bool IsPlayer(Collider other)
    {
        if (other == null)
            return false;

        // A collider counts as the player by tag, or by an FPSInputs on it or a parent.
        if (other.CompareTag("Player"))
            return true;

        return other.GetComponentInParent<FPSInputs>() != null;
    }
}
