/*
 * Reacts once to a solved puzzle: it turns off a NavMeshObstacle, starts dissolving the listed
 * objects and spawns a ghost prefab. The ghost gets a GrannyQuestDialogue bound back to this
 * controller. SummonTarget is a separate public step: it teleports the target GuardAI to a point
 * on the navmesh and then sends it toward trapDestination through ActivateLure.
 */
using System.Collections.Generic;
using UnityEngine;

public class PuzzleTrapController : MonoBehaviour
{
    [Header("Settings")]
    public GuardAI targetGuard;
    public Transform trapDestination;
    public UnityEngine.AI.NavMeshObstacle blocker;

    [Header("Растворение")]
    [SerializeField] private List<GameObject> _dissolveObjects = new List<GameObject>();

    [Header("Ghost Granny")]
    public GameObject ghostGrannyPrefab;
    public Transform grannySpawnPoint;
    [Tooltip("Куда телепортировать NPC_Target перед тем, как он пойдёт в дом")]
    public Transform targetTeleportPoint;
    [SerializeField] private Shader _skinnedDissolveShader;

    private bool _solved;

    public void OnPuzzleSolved()
    {
        if (_solved)
        {
            return;
        }

        // The flag is set before any work, so a repeated call does nothing.
        _solved = true;

        if (blocker != null)
        {
            // Disabling the obstacle stops it from blocking agents on the navmesh.
            blocker.enabled = false;
        }

        DissolveListedObjects();
        SpawnGranny();
    }

    private void DissolveListedObjects()
    {
        if (_dissolveObjects == null)
        {
            return;
        }

        foreach (GameObject target in _dissolveObjects)
        {
            if (target == null)
            {
                continue;
            }

            SkinnedMeshDissolve[] dissolvers = target.GetComponentsInChildren<SkinnedMeshDissolve>(true);
            // When no dissolver exists yet, one is added to each skinned renderer. Otherwise only
            // the existing dissolvers are used, and renderers without one are left as they are.
            if (dissolvers.Length == 0)
            {
                SkinnedMeshRenderer[] renderers = target.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                foreach (SkinnedMeshRenderer renderer in renderers)
                {
                    SkinnedMeshDissolve dissolve = renderer.GetComponent<SkinnedMeshDissolve>();
                    if (dissolve == null)
                    {
                        dissolve = renderer.gameObject.AddComponent<SkinnedMeshDissolve>();
                    }

                    BeginDissolve(dissolve, renderer.gameObject);
                }
            }
            else
            {
                foreach (SkinnedMeshDissolve dissolve in dissolvers)
                {
                    BeginDissolve(dissolve, dissolve.gameObject);
                }
            }
        }
    }

    private void BeginDissolve(SkinnedMeshDissolve dissolve, GameObject root)
    {
        // The root and shader are set before Dissolve starts, so the effect runs with them in
        // place.
        dissolve.BindDestroyRoot(root);
        dissolve.SetDissolveShader(_skinnedDissolveShader);
        dissolve.Dissolve();
    }

    public void SummonTarget()
    {
        if (targetGuard == null)
        {
            Debug.LogError("PuzzleTrapController: NPC_Target не назначен.");
            return;
        }

        // The teleport comes before the lure, so the guard walks from the teleport point. If no
        // trapDestination is set, it is only moved.
        TeleportTarget();

        if (trapDestination != null)
        {
            Debug.Log("GhostGranny призывает внука. NPC_Target идёт в дом.");
            targetGuard.ActivateLure(trapDestination.position);
        }
    }

    private void SpawnGranny()
    {
        if (ghostGrannyPrefab == null)
        {
            Debug.LogError("PuzzleTrapController: префаб GhostGranny не назначен.");
            return;
        }

        // Falls back to this object's transform when no spawn point is set.
        Transform spawnTransform = grannySpawnPoint != null ? grannySpawnPoint : transform;
        GameObject granny = Instantiate(ghostGrannyPrefab, spawnTransform.position, spawnTransform.rotation);

        GrannyQuestDialogue dialogue = granny.GetComponent<GrannyQuestDialogue>();
        if (dialogue == null)
        {
            // A prefab without the dialogue component gets one added, so Bind always has a target.
            dialogue = granny.AddComponent<GrannyQuestDialogue>();
        }

        dialogue.Bind(this);
    }

    private void TeleportTarget()
    {
        if (targetTeleportPoint == null)
        {
            Debug.LogWarning("PuzzleTrapController: точка телепорта не назначена.");
            return;
        }

        Vector3 position = targetTeleportPoint.position;
        // Snaps the point to the nearest navmesh position within 12 units; if none is found, the
        // raw point is used.
        if (UnityEngine.AI.NavMesh.SamplePosition(position, out UnityEngine.AI.NavMeshHit hit, 12f, UnityEngine.AI.NavMesh.AllAreas))
        {
            position = hit.position;
        }

        UnityEngine.AI.NavMeshAgent agent = targetGuard.agent;
        if (agent == null)
        {
            agent = targetGuard.GetComponent<UnityEngine.AI.NavMeshAgent>();
        }

        if (agent == null)
        {
            targetGuard.transform.SetPositionAndRotation(position, targetTeleportPoint.rotation);
            return;
        }

        // The agent is disabled while the transform is moved, since an enabled NavMeshAgent
        // controls the object's position. It is then re-enabled at the new spot.
        agent.enabled = false;
        targetGuard.transform.SetPositionAndRotation(position, targetTeleportPoint.rotation);
        agent.enabled = true;

        targetGuard.EnsureAgentOnNavMesh(12f);
    }
}
