/*
 * Behaviour-tree leaf that walks the guard to a lure position read from a Blackboard reference.
 * OnEnter snaps the point to the NavMesh, writes it back and starts lure steering; Execute ticks
 * the approach each frame, succeeds on arrival, and fails when the path stays invalid or partial
 * for more than half a second.
 */
using UnityEngine;
using UnityEngine.AI;

namespace MBT
{
    [AddComponentMenu(""), MBTNode("Guard/Action/Move To Lure")]
    public class MoveToLure : Leaf
    {
        // Позиция, куда мы будем идти. VarRefMode.DisableConstant заставляет
        // узел подключаться к Blackboard через стрелочку на ноде.
        public Vector3Reference targetPosition = new Vector3Reference(VarRefMode.DisableConstant);

        // Дистанция, при которой считаем, что мы дошли до цели
        public float stopDistance = 1f;

        private GuardAI guard;
        /// <summary>
        /// Seconds of Execute time since entry, used only for the path-status grace period.
        /// </summary>
        private float _pathFindTimer;

        // Ищем GuardAI заранее, до OnEnter
        public override bool IsValid()
        {
            // Looks up GuardAI itself because it may run before guard is assigned; the field is
            // not set here.
            GuardAI g = guard;
            if (g == null) g = GetComponent<GuardAI>();

            if (g == null)
            {
                Debug.LogError("[MoveToLure.IsValid] GuardAI не найден!");
                return false;
            }
            if (g.agent == null)
            {
                Debug.LogError("[MoveToLure.IsValid] NavMeshAgent не привязан в GuardAI!");
                return false;
            }
            if (targetPosition.isInvalid)
            {
                Debug.LogError("[MoveToLure.IsValid] Variable 'lurePosition' is invalid!");
                return false;
            }
            return true;
        }

        public override void OnAllowInterrupt()
        {
            guard = GetComponent<GuardAI>();
        }

        public override void OnEnter()
        {
            // Failed checks here only log and return without setting a result; Execute decides the
            // outcome.
            if (guard == null)
                guard = GetComponent<GuardAI>();

            Debug.Log("[MoveToLure] --- ON ENTER ---");
            if (guard == null)
            {
                Debug.LogError("[MoveToLure] Ошибка: GuardAI не найден на объекте!");
                return;
            }

            Debug.Log("[MoveToLure] --- ON ENTER СРАБОТАЛ! ---");

            if (guard == null || guard.agent == null)
            {
                Debug.LogError("[MoveToLure] ОШИБКА: GuardAI или NavMeshAgent = NULL. Возвращаю Failure.");
                return;
            }
            if (targetPosition.isInvalid)
            {
                Debug.LogError("[MoveToLure] ОШИБКА: Target Position не привязана к Blackboard (lurePosition)! Возвращаю Failure.");
                return;
            }

            // Reset on each entry so the 0.5 second grace for path computation applies every time.
            _pathFindTimer = 0f;

            Vector3 destination = guard.SnapToNavMesh(targetPosition.Value, 4f);
            targetPosition.Value = destination;   // записываем точку обратно на доску

            guard.BeginLureSteering(destination);
            Debug.Log($"[MoveToLure] Start. Target: {destination}.");
        }

        public override NodeResult Execute()
        {
            if (guard == null)
                return NodeResult.failure;

            _pathFindTimer += Time.deltaTime;
            guard.TickLureApproach(6f, 2.5f);

            if (guard.HasReachedLure(stopDistance))
                return NodeResult.success;

            // Arrival is checked first, so reaching the lure wins over a bad status; e.g. a path
            // still invalid or partial at 0.6 s fails, at 0.3 s keeps running.
            if (guard.agent.pathStatus == NavMeshPathStatus.PathInvalid)
            {
                if (_pathFindTimer > 0.5f)
                {
                    Debug.LogError($"[MoveToLure] FAILURE: Путь недоступен (Invalid)! Target: {targetPosition.Value}");
                    return NodeResult.failure;
                }
            }
            else if (guard.agent.pathStatus == NavMeshPathStatus.PathPartial)
            {
                if (_pathFindTimer > 0.5f)
                {
                    Debug.LogWarning("[MoveToLure] FAILURE: Путь частичный (Partial)! Что-то блокирует дорогу.");
                    return NodeResult.failure;
                }
            }

            return NodeResult.running;
        }
    }
}
