/*
 * Shatters a prop once enough items have been picked up. It counts Picked events from ItemPickable
 * components on the holder objects. When the count reaches the target, the pieces become
 * non-kinematic, receive an explosion impulse from this object's center, and a sound plays.
 */
using System.Collections.Generic;
using UnityEngine;

public class BreakStella : MonoBehaviour
{
    [Header("Настройки разлета")]
    [SerializeField] private float explosionForce = 5f;
    [SerializeField] private float explosionRadius = 2f;
    [SerializeField] private float upwardsModifier = 0.5f;
    [Header("Объекты")]
    [SerializeField] private List<Rigidbody> breakPieces = new List<Rigidbody>();
    public AudioClip _destroyClip;
    public AudioSource _clipSource;
    [Header("Условие активации")]
    [SerializeField] private List<GameObject> holdingObjects;
    /// <summary>
    /// Each Picked event adds one to this count.
    /// </summary>
    [SerializeField] private int itemsCollected = 0;
    [SerializeField] private int neededItemCount;

    private readonly List<ItemPickable> _subscribedPickables = new List<ItemPickable>();

    public void Update()
    {
        // The check runs every frame, so if neededItemCount is zero or below, the break happens on
        // the first Update.
        if (itemsCollected >= neededItemCount)
        {
            BreakApart();
        }
    }

    // Эта функция отвечает за полный разлет
    [ContextMenu("Развалить немедленно")]
    public void BreakApart()
    {
        foreach (var piece in breakPieces)
        {
            // Pieces farther than explosionRadius from the center get no push and just fall.
            if (piece == null) continue;

            // 1. Включаем физику
            piece.isKinematic = false; 

            // 2. Добавляем эффект взрыва для естественного разлета
            piece.AddExplosionForce(
                explosionForce, 
                transform.position, 
                explosionRadius, 
                upwardsModifier, 
                ForceMode.Impulse
            );
        }

        // 3. Воспроизводим звук
        if (_clipSource != null && _destroyClip != null)
        {
            _clipSource.PlayOneShot(_destroyClip);
        }
        Debug.Log("Физика активирована, объект развалился!");

        // 4. Отключаем скрипт, чтобы он больше не проверял условия в Update
        enabled = false;
    }

    private void OnEnable()
    {
        SubscribeToHolders();
    }
    private void PickedItem()
    {
        itemsCollected++;
    }
    /// <summary>
    /// This also runs when BreakApart sets enabled to false, so pickups after the break no longer
    /// change the count.
    /// </summary>
    private void OnDisable()
    {
        UnsubscribeFromHolders();
    }
    private void SubscribeToHolders()
    {
        // Clearing first keeps a repeated OnEnable from subscribing the same handler twice.
        UnsubscribeFromHolders();
        if (holdingObjects == null) return;

        foreach (GameObject holder in holdingObjects)
        {
            if (holder == null) continue;
            ItemPickable pickable = holder.GetComponent<ItemPickable>();
            // If the holder itself has no pickable, this falls back to its children, inactive ones
            // included.
            if (pickable == null) pickable = holder.GetComponentInChildren<ItemPickable>(true);
            if (pickable == null) continue;

            pickable.Picked += PickedItem;
            _subscribedPickables.Add(pickable);
        }
    }

    private void UnsubscribeFromHolders()
    {
        foreach (ItemPickable pickable in _subscribedPickables)
        {
            if (pickable != null) pickable.Picked -= PickedItem;
        }
        _subscribedPickables.Clear();
    }
}
