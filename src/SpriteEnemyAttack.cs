using UnityEngine;

/// <summary>
/// Ближняя атака Sprite-моба без взрыва. Урон идет только через SpriteEnemy.DeliverAttack.
/// </summary>
public class SpriteEnemyAttack : MonoBehaviour
{
    private SpriteEnemy _owner;

    public void Bind(SpriteEnemy owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// Trigger contacts before Bind are dropped; damage goes only through the owner.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        if (_owner != null) _owner.DeliverAttack(other);
    }
}
