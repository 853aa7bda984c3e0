/*
 * Keeps an NPC turned on the horizontal plane with its forward axis pointing away from the player.
 * It relays a single summon request to a bound trap and then destroys its own GameObject.
 */
using UnityEngine;

public class GrannyQuestDialogue : MonoBehaviour
{
    private PuzzleTrapController _trap;
    private Transform _player;
    private bool _summoned;

    private void Start()
    {
        GameObject player = GameObject.FindGameObjectWithTag("Player");
        if (player != null) _player = player.transform;
    }

    private void LateUpdate()
    {
        if (_player == null) return;
        Vector3 toPlayer = _player.position - transform.position;
        toPlayer.y = 0f;
        if (toPlayer.sqrMagnitude < 0.0001f) return;
        transform.rotation = Quaternion.LookRotation(-toPlayer);
    }

    public void Bind(PuzzleTrapController trap)
    {
        _trap = trap;
    }

    public void SummonTarget()
    {
        // Does nothing until Bind has supplied a trap, and fires only once.
        if (_summoned || _trap == null) return;

        _summoned = true;
        _trap.SummonTarget();
        Destroy(gameObject);
    }
}
