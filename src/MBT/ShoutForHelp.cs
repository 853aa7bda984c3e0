/*
 * Behaviour-tree leaf that makes the guard shout for help at once and succeeds, failing only when
 * no GuardAI was found on the object.
 */
using UnityEngine;

namespace MBT
{
    [AddComponentMenu(""), MBTNode("Guard/Action/Shout for help")]
    public class ShoutForHelp : Leaf
    {
        private GuardAI guard;

        void Awake()
        {
            guard = GetComponent<GuardAI>();
        }

        public override NodeResult Execute()
        {
            if (guard == null)
                return NodeResult.failure;

            guard.ShoutForHelpNow();
            return NodeResult.success;
        }
    }
}
