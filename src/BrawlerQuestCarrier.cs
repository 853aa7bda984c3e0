/*
 * Lets an enemy hold one quest item prefab and spawn it once, either on request or when its life
 * component reports death. After dying it also asks the scene's PainterQuestDirector to make sure
 * the item exists.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(HandleEnemyLifeDeath))]
public class BrawlerQuestCarrier : MonoBehaviour
{
    private GameObject _dropPrefab;
    private bool _dropped;
    private HandleEnemyLifeDeath _life;

    public bool IsDead => _life != null && _life._isDead;

    private void Awake()
    {
        _life = GetComponent<HandleEnemyLifeDeath>();
        if (_life != null)
        {
            _life.OnDeath += OnDied;
        }
    }

    private void OnDestroy()
    {
        if (_life != null)
        {
            _life.OnDeath -= OnDied;
        }
    }

    public bool HasItem => _dropPrefab != null && !_dropped;
    public bool HasDropped => _dropped;

    public void CarryItem(GameObject dropPrefab)
    {
        _dropPrefab = dropPrefab;
    }

    public void DropCarriedItem()
    {
        DropItem();
    }

    private void OnDied(DamageType damageType)
    {
        DropItem();

        // This runs after DropItem, so if this enemy carried the item the director finds it
        // dropped and spawns nothing more.
        PainterQuestDirector director = FindObjectOfType<PainterQuestDirector>();
        if (director != null)
        {
            director.EnsureItemDropped(transform.position);
        }
    }

    private void DropItem()
    {
        // Nothing spawns when no prefab was handed over, and any call after the first drop is
        // ignored.
        if (_dropped || _dropPrefab == null)
        {
            return;
        }

        _dropped = true;
        Instantiate(_dropPrefab, transform.position + Vector3.up * 0.6f, Quaternion.identity);
    }
}
