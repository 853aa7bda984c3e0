/*
 * Makes a target guard stop and drink from a glass when it walks into this trigger, once per
 * visit. Enter and exit events are counted per guard, so several colliders count as one visit, and
 * the guard can drink again only after all of them have left. DrinkRoutine stops the agent, faces
 * the glass, hands it to a TargetGlassHands on the animator and plays the drink or poison state. A
 * poisoned guard stays stopped; otherwise the glass is returned and patrol resumes. _busy blocks
 * new drinks and is cleared only when a non-poisoned routine finishes.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

[RequireComponent(typeof(Collider))]
public class TargetGlassDrink : MonoBehaviour
{
    [SerializeField] private GlassPoison glass;
    [SerializeField] private Transform lookTarget;
    [SerializeField] private Transform itemPosition;
    [SerializeField] private float resumeDelay = 0.4f;
    [SerializeField] private string drinkState = "Target-Drink";
    [SerializeField] private string poisonState = "Target-DrinkPoison";
    [SerializeField] private string moveState = "Blend Tree";

    private readonly Dictionary<GuardAI, int> _inside = new Dictionary<GuardAI, int>();
    private readonly HashSet<GuardAI> _played = new HashSet<GuardAI>();
    private bool _busy;

    private void Awake()
    {
        Collider trigger = GetComponent<Collider>();

        if (trigger != null)
        {
            trigger.isTrigger = true;
        }

        // Missing references are looked up beside this trigger: the glass anywhere under the
        // parent, and itemPosition as a direct child of the parent.
        if (glass == null && transform.parent != null)
        {
            glass = transform.parent.GetComponentInChildren<GlassPoison>(true);
        }

        if (lookTarget == null && glass != null)
        {
            lookTarget = glass.transform;
        }

        if (itemPosition == null && transform.parent != null)
        {
            itemPosition = transform.parent.Find("itemPosition");
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        // Vision colliders are ignored, so only a guard's body counts.
        if (_busy || glass == null || IsViewField(other))
        {
            return;
        }

        GuardAI guard = other.GetComponentInParent<GuardAI>();

        if (guard == null || !guard.IsTarget)
        {
            return;
        }

        _inside.TryGetValue(guard, out int count);
        _inside[guard] = count + 1;

        // Only the first collider of a visit can start the drink, and a guard that already drank
        // must leave fully first.
        if (count > 0 || _played.Contains(guard))
        {
            return;
        }

        HandleEnemyLifeDeath life = guard.GetComponent<HandleEnemyLifeDeath>();

        if (life != null && life._isDead)
        {
            return;
        }

        // Marked before the coroutine starts, so later enters in the same visit are ignored.
        _played.Add(guard);
        _busy = true;

        StartCoroutine(DrinkRoutine(guard));
    }

    private void OnTriggerExit(Collider other)
    {
        if (IsViewField(other))
        {
            return;
        }

        GuardAI guard = other.GetComponentInParent<GuardAI>();

        if (guard == null || !_inside.TryGetValue(guard, out int count))
        {
            return;
        }

        count--;

        if (count > 0)
        {
            _inside[guard] = count;
            return;
        }

        _inside.Remove(guard);
        // Forgetting the guard on its last exit lets it drink again on a later visit.
        _played.Remove(guard);
    }

    private IEnumerator DrinkRoutine(GuardAI guard)
    {
        NavMeshAgent agent = guard.agent;

        guard.HoldPatrol = true;

        if (agent != null && agent.enabled)
        {
            agent.isStopped = true;
            agent.updateRotation = false;
            agent.velocity = Vector3.zero;
        }

        Face(
            guard.transform,
            lookTarget != null ? lookTarget : glass.transform
        );

        Animator animator = guard.GetComponentInChildren<Animator>();

        TargetGlassHands hands = animator != null
            ? animator.GetComponent<TargetGlassHands>()
            : null;

        if (hands == null && animator != null)
        {
            hands = animator.gameObject.AddComponent<TargetGlassHands>();
        }

        if (hands != null)
        {
            hands.Begin(glass, itemPosition);
        }

        bool poisoned = glass.IsPoisoned;
        string state = poisoned ? poisonState : drinkState;

        if (animator != null && !string.IsNullOrEmpty(state))
        {
            animator.Play(state, 0, 0f);
        }

        // Waiting one frame lets the animator enter the new state before its length is read.
        yield return null;

        // Fallback used when there is no animator or the state reports a near-zero length.
        float wait = 1.3f;

        if (animator != null)
        {
            AnimatorStateInfo info = animator.GetCurrentAnimatorStateInfo(0);

            if (info.length > 0.05f)
            {
                wait = info.length;
            }
        }

        // после отравления ИИ больше не вернётся к обходу
        if (poisoned)
        {
            yield break;
        }

        // Example: a 2 s clip with resumeDelay 0.4 keeps the guard still for 2.4 s after that
        // frame.
        yield return new WaitForSeconds(wait + resumeDelay);

        if (hands != null)
        {
            hands.ReturnGlass();
        }

        if (animator != null && !string.IsNullOrEmpty(moveState))
        {
            animator.CrossFadeInFixedTime(moveState, 0.2f);
        }

        guard.HoldPatrol = false;

        if (agent != null && agent.enabled)
        {
            agent.updateRotation = true;
            agent.isStopped = false;
        }

        _busy = false;
    }

    private static bool IsViewField(Collider other)
    {
        if (other == null)
        {
            return false;
        }

        if (other.GetComponent<FieldOfViewReaction>() != null)
        {
            return true;
        }

        // A collider named ViewField also counts, even without a FieldOfViewReaction.
        return other.name == "ViewField";
    }

    private static void Face(Transform body, Transform target)
    {
        if (body == null || target == null)
        {
            return;
        }

        Vector3 dir = target.position - body.position;
        // Flattened so the guard turns only around the vertical axis. A target almost on top of
        // the guard leaves its rotation unchanged.
        dir.y = 0f;

        if (dir.sqrMagnitude < 0.0001f)
        {
            return;
        }

        body.rotation = Quaternion.LookRotation(dir);
    }
}
