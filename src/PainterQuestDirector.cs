/*
 * Runs the painter quest's item drop. Once the quest is started, it hands the item prefab to a
 * random living brawler carrier. Later it makes sure the item gets spawned, with _assigned and
 * _dropped keeping each step one-shot. Carriers call EnsureItemDropped when they die.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Квест художника: предмет выпадает у случайного NPC_Brawler.
/// </summary>
public class PainterQuestDirector : MonoBehaviour
{
    public string questID = "004";
    public GameObject itemDropPrefab;

    private bool _assigned;
    private bool _dropped;

    private void Update()
    {
        // This is polled each frame until an assignment succeeds, so if no brawler is alive the
        // next frame tries again.
        if (_assigned || itemDropPrefab == null || QuestManager.Instance == null)
        {
            return;
        }

        if (QuestManager.Instance.GetQuestStatus(questID) != QuestStatus.Started)
        {
            return;
        }

        AssignToRandomBrawler();
    }

    /// <summary>
    /// Если предмет ещё не назначен — отдаёт его случайному живому NPC_Brawler, затем гарантирует выпадение.
    /// </summary>
    public void ForceDropFromCarrier()
    {
        if (!_assigned)
        {
            AssignToRandomBrawler();
        }

        EnsureItemDropped();
    }

    /// <summary>
    /// Гарантирует, что предмет выпал: у носителя, в указанной точке или у первого найденного NPC_Brawler.
    /// </summary>
    public void EnsureItemDropped(Vector3? dropPosition = null)
    {
        if (_dropped || itemDropPrefab == null)
        {
            return;
        }

        // Three cases are checked in order: a carrier already dropped the item, a carrier still
        // holds it and drops it now, or a fresh copy is spawned here. Because any dying carrier
        // calls this, a non-carrier's death also makes the carrier drop.
        BrawlerQuestCarrier[] brawlers = FindObjectsOfType<BrawlerQuestCarrier>();
        foreach (BrawlerQuestCarrier brawler in brawlers)
        {
            if (brawler.HasDropped)
            {
                _dropped = true;
                _assigned = true;
                return;
            }
        }

        foreach (BrawlerQuestCarrier brawler in brawlers)
        {
            if (brawler.HasItem)
            {
                brawler.DropCarriedItem();
                _dropped = true;
                _assigned = true;
                return;
            }
        }

        // With no position given, the first brawler found is used before the director's own
        // position; with no brawlers at all, the item appears above the director.
        Vector3 pos = dropPosition ?? transform.position;
        if (dropPosition == null && brawlers.Length > 0)
        {
            pos = brawlers[0].transform.position;
        }

        Instantiate(itemDropPrefab, pos + Vector3.up * 0.6f, Quaternion.identity);
        _dropped = true;
        _assigned = true;
    }

    private void AssignToRandomBrawler()
    {
        if (_assigned || itemDropPrefab == null)
        {
            return;
        }

        BrawlerQuestCarrier[] all = FindObjectsOfType<BrawlerQuestCarrier>();
        List<BrawlerQuestCarrier> alive = new List<BrawlerQuestCarrier>();
        foreach (BrawlerQuestCarrier brawler in all)
        {
            if (!brawler.IsDead)
            {
                alive.Add(brawler);
            }
        }

        if (alive.Count == 0)
        {
            Debug.LogWarning("Квест художника: живых NPC_Brawler нет.");
            return;
        }

        // Random.Range with int arguments excludes the max, so with 3 living brawlers the index is
        // 0, 1 or 2.
        BrawlerQuestCarrier chosen = alive[Random.Range(0, alive.Count)];
        chosen.CarryItem(itemDropPrefab);
        _assigned = true;
    }
}
