/*
 * Behaviour-tree condition that passes while the guard sees its target and is not neutral; with an
 * abort mode set, visibility changes trigger re-evaluation instead of per-frame polling.
 */
using UnityEngine;

namespace MBT
{
    [AddComponentMenu("")]
    [MBTNode("Guard/Condition/Is Player Visible")]
    public class IsPlayerVisible : Condition
    {
        public Abort abort = Abort.None;
        private GuardAI guard;

        void Awake()
        {
            guard = GetComponent<GuardAI>();
        }

        public override bool Check()
        {
            // Если нейтрал, условие валится всегда
            return guard != null && guard.isTargetVisible && !guard.IsNeutral;
        }

        public override void OnAllowInterrupt()
        {
            // Subscribing and unsubscribing share this abort test, so every subscription made here
            // is removed when interrupts are disallowed.
            if(abort != Abort.None) {
                ObtainTreeSnapshot();
                
                // Подписываемся на событие вместо Update()!
                guard.OnVisibilityChanged += OnVisibilityChangedListener;
            }
        }

        public override void OnDisallowInterrupt()
        {
            if(abort != Abort.None) {
                // Отписываемся, чтобы не было утечек памяти
                guard.OnVisibilityChanged -= OnVisibilityChangedListener;
            }
        }

        // Локальный слушатель событий
        private void OnVisibilityChangedListener(bool isVisible)
        {
            // The isVisible argument is unused; Check reads the guard directly, so neutrality
            // still counts.
            EvaluateConditionAndTryAbort(abort);
        }
    }
}
