/*
 * Feeds trigger-volume sightings to the linked GuardAI. A collider whose tag is in enemyTags
 * triggers a line-of-sight check on enter and on every stay frame. On enter, only a GuardAI that
 * also carries AllyUnit takes that collider as its target. When the current target's collider
 * leaves the volume, the guard loses sight at the target's last position.
 */
using System.Collections.Generic;
using UnityEngine;


public class FieldOfViewReaction : MonoBehaviour
{
    [SerializeField]private GuardAI _patrolBehaviour;
    
    [Header ("Кого мы ненавидим?")]
    public List<string> enemyTags = new List<string> {"Player", "Ally" }; 
    [Header ("Кто союзник?")]
    public List<string> allyTags = new List<string> {"Guard", "Target" }; 

    private void OnTriggerEnter(Collider other)
   
    {
        if (IsEnemy(other.tag)) 
        {
            if (!AllyChoosesTarget())
            {
                // Using the rigidbody's transform makes a multi-collider character resolve to its
                // body rather than a limb.
                var otherRoot = other.attachedRigidbody != null
                    ? other.attachedRigidbody.transform
                    : other.transform;
                _patrolBehaviour.SetCurrentTarget(otherRoot);
                _patrolBehaviour._playerNoticedInArea = true;
            }

            _patrolBehaviour.CheckLineOfSight();
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!IsEnemy(other.tag))
            return;

        Transform otherRoot = other.attachedRigidbody != null
            ? other.attachedRigidbody.transform
            : other.transform;

        // Exits by enemies other than the current target are ignored.
        if (!IsCurrentTarget(otherRoot))
            return;

        _patrolBehaviour.LoseSight(_patrolBehaviour.currentTarget.position);
    }

    private void OnTriggerStay(Collider other)
    {
        if (IsEnemy(other.tag))
            _patrolBehaviour.CheckLineOfSight();
    }

    private bool IsCurrentTarget(Transform otherRoot)
    {
        Transform target = _patrolBehaviour.currentTarget;
        if (target == null || otherRoot == null)
            return false;

        // Matching in either direction of the hierarchy lets a child collider, or a parent of the
        // target, count as the target.
        return otherRoot == target || otherRoot.IsChildOf(target) || target.IsChildOf(otherRoot);
    }

    /// <summary>Только союзник выбирает цель из FOV. Гвардия и прочие враги — только нейтрал/патруль.</summary>
    private bool AllyChoosesTarget()
    {
        if (_patrolBehaviour == null)
            return false;

        return _patrolBehaviour.GetComponent<AllyUnit>() != null;
    }

    private bool IsEnemy(string tag)
    {
        return enemyTags.Contains(tag);
    }
    private bool IsAlly(string tag)
    {
        return allyTags.Contains(tag);
    }
}
