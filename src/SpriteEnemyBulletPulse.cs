/*
 * Makes a bullet apply its owner's debuff once, on the first collision with a player's collider
 * hierarchy. Bind must be called first, or collisions do nothing.
 */
using UnityEngine;

public class SpriteEnemyBulletPulse : MonoBehaviour
{
    private SpriteEnemy _owner;
    private bool _applied;

    public void Bind(SpriteEnemy owner)
    {
        _owner = owner;
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (_applied || _owner == null || collision.collider == null) return;

        PlayerHandleHealth player = collision.collider.GetComponentInParent<PlayerHandleHealth>();
        if (player == null) return;

        _applied = true;
        _owner.ApplyDebuff(player.GetComponent<FPSInputs>());
    }
}
