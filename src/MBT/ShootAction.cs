/*
 * Behaviour-tree leaf that fires once when the guard allows it: it resets the fire cooldown, then
 * triggers the shoot animation, and fails without doing either if the guard or animator is missing
 * or CanShoot is false.
 */
using UnityEngine;
using UnityEngine.AI;

namespace MBT
{
    [AddComponentMenu(""), MBTNode("Guard/Action/Shoot")]
    public class ShootAction : Leaf
    {
        private GuardAI guard;
        private NPCAnimator npcAnimator; // Объявляем переменную

        void Awake()
        {
            guard = GetComponent<GuardAI>();
            // Ищем аниматор, в том числе в дочерних объектах
            npcAnimator = GetComponentInChildren<NPCAnimator>(); 
        }

        public override NodeResult Execute()
        {
            if (guard == null || npcAnimator == null) return NodeResult.failure;

            if (!guard.CanShoot())
            {
                return NodeResult.failure;
            }

            guard.ResetFireCooldown();
            npcAnimator.TriggerShoot(); // Запускаем анимацию
            
            return NodeResult.success;
        }
    }
}
