/*
 * Behaviour-tree condition that is false for an empty target or one whose HandleEnemyLifeDeath
 * marks it dead; a target without that component counts as alive.
 */
using UnityEngine;
using MBT;

[MBTNode("Ally Logic/Is Target Alive")]
[AddComponentMenu("")]
public class IsTargetAlive : Condition
{
    public MBT.TransformReference targetTransform;

    public override bool Check()
    {
        if (targetTransform.Value == null) return false;

        HandleEnemyLifeDeath life = targetTransform.Value.GetComponent<HandleEnemyLifeDeath>();
        

        if (life != null)
        {
            return !life._isDead;
        }

        return true;
    }
}
