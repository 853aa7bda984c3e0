using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Отладочный телепорт: по нажатию клавиши ставит игрока на точку и выдаёт набор предметов.
/// </summary>
public class DebugTeleportLoadout : MonoBehaviour
{
    [SerializeField] private Transform point;
    [SerializeField] private KeyCode key = KeyCode.Q;
    [SerializeField] private List<GameItem.GameItemType> items = new List<GameItem.GameItemType>();

    private void Update()
    {
        if (!Input.GetKeyDown(key)) return;

        TeleportPlayer();
        GiveItems();
    }

    private void TeleportPlayer()
    {
        if (point == null) return;
        var player = FindObjectOfType<FPSInputs>();
        if (player == null) return;

        // FPSInputs двигает игрока через Rigidbody.MovePosition, поэтому ему нужно задать
        // позицию именно там — иначе память rb.position со старта перебьёт трансформ обратно.
        var body = player.GetComponent<Rigidbody>();
        if (body != null)
        {
            // Velocities are zeroed so momentum from before the jump does not carry the player off
            // the point.
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.position = point.position;
            body.rotation = point.rotation;
        }
        else
        {
            player.transform.SetPositionAndRotation(point.position, point.rotation);
        }

        // SyncTransforms pushes the new pose into the physics scene now, so triggers and raycasts
        // before the next simulation step see the player at the point rather than the old spot.
        Physics.SyncTransforms();
    }

    private void GiveItems()
    {
        if (PlayerInventory.Instance == null) return;

        for (int i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // None entries are skipped; every other entry adds one unit, so listing a type twice
            // gives two.
            if (item == GameItem.GameItemType.None) continue;
            PlayerInventory.Instance.AddItemMergeAmount(new GameItem { itemType = item, amount = 1 });
        }
    }
}
