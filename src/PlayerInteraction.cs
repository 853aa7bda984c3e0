/*
 * Decides which interactable the player is aiming at, keeps the E prompt in step with it, and runs
 * the interaction on the key press. Each frame, Update first checks pause, puzzle lock and
 * dialogue. A key press then either places a carried crate or interacts with the chosen target,
 * and plays an empty-interact sound if there is none. Targets come from a sphere of radius
 * distanceToInteract around the player, filtered by IsUsable. GetLookedAtInteractable prefers the
 * one a camera ray hits, otherwise one whose collider contains the camera or player.
 */
using System.Collections.Generic;
using UnityEngine;

public class PlayerInteraction : MonoBehaviour
{
    [SerializeField] private float distanceToInteract;
    [SerializeField] private KeyCode keyToInteract;
    [SerializeField] private GameObject interactUI; // UI кнопки E
    [SerializeField] private Camera lookCamera; // смотрящая камера; если пусто — Camera.main
    private bool _promptLocked;
    private CrateCarrier _crateCarrier;
    private FPSInputs _fpsInputs;

    /// <summary>
    /// Reused buffer; CollectNearbyInteractables clears it first, so it holds only the latest
    /// result.
    /// </summary>
    private readonly List<Iinteractable> _nearbyInteractables = new List<Iinteractable>();
    /// <summary>
    /// Stays -1 if no layer is named Player, and the ray mask is then left unchanged.
    /// </summary>
    private int _playerLayer = -1;

    void Awake()
    {
        if (interactUI == null)
        {
            Debug.Log("UI interact button not connected to Player");
        }
        _crateCarrier = GetComponent<CrateCarrier>();
        _fpsInputs = GetComponent<FPSInputs>();
        if (_fpsInputs == null)
        {
            _fpsInputs = GetComponentInParent<FPSInputs>();
        }
        _playerLayer = LayerMask.NameToLayer("Player");
        ResolveLookCamera();
    }

    private void OnEnable()
    {
        PuzzleManager.OnPuzzleStateChanged += OnPuzzleStateChanged;
        // Applies the current puzzle state at once, so a puzzle already running when this
        // component is enabled still locks and hides the prompt.
        OnPuzzleStateChanged(PuzzleManager.IsAnyPuzzleActive);
    }

    private void OnDisable()
    {
        PuzzleManager.OnPuzzleStateChanged -= OnPuzzleStateChanged;
    }

    private void OnPuzzleStateChanged(bool isPuzzleActive)
    {
        _promptLocked = isPuzzleActive;
        if (isPuzzleActive)
        {
            Hide();
        }
    }

    void Update()
    {
        if (LevelManager.Instance != null && LevelManager.Instance.IsPaused)
        {
            Hide();
            return;
        }

        if (_promptLocked || IsDialogueBlocking())
        {
            // A puzzle lock already hid the prompt in its handler, so only dialogue needs hiding
            // here; no key press is handled in either case.
            if (IsDialogueBlocking()) Hide();
            return;
        }

        if (Input.GetKeyDown(keyToInteract))
        {
            // While carrying, the key always places the crate and no interactable is looked up.
            if (_crateCarrier != null && _crateCarrier.IsCarrying)
            {
                _crateCarrier.TryPlace();
                return;
            }
            else
            {
                Iinteractable interactable = GetInteractableObjects();
                if (interactable != null)
                {
                    TryPlayInteractSound(interactable);
                    interactable.Interact();
                }
                else if (AudioManager.Instance != null)
                {
                    AudioManager.Instance.PlayEmptyInteract();
                }
            }
        }

        if (_promptLocked)
        {
            return;
        }

        if (_crateCarrier != null && _crateCarrier.IsCarrying)
        {
            Hide();
            return;
        }

        // On a frame with a key press, the target search runs a second time here.
        Iinteractable found = GetInteractableObjects();

        if (found != null)
        {
            Show();
        }
        else
        {
            Hide();
        }
    }

    public Iinteractable GetInteractableObjects()
    {
        CollectNearbyInteractables(_nearbyInteractables);
        return GetLookedAtInteractable(_nearbyInteractables);
    }

    private void CollectNearbyInteractables(List<Iinteractable> results)
    {
        results.Clear();

        // ~0 covers every layer and triggers are included, so trigger-only interactables are found
        // too.
        Collider[] hits = Physics.OverlapSphere(transform.position, distanceToInteract, ~0, QueryTriggerInteraction.Collide);
        for (int i = 0; i < hits.Length; i++)
        {
            Collider c = hits[i];
            if (IsViewField(c)) continue;

            Iinteractable candidate = ResolveInteractable(c);
            if (!IsUsable(candidate)) continue;
            // An object with several colliders resolves to the same interactable, which is kept
            // only once.
            if (results.Contains(candidate)) continue;
            results.Add(candidate);
        }
    }

    private Iinteractable GetLookedAtInteractable(List<Iinteractable> nearby)
    {
        if (nearby.Count == 0)
        {
            return null;
        }

        ResolveLookCamera();
        if (lookCamera == null)
        {
            return null;
        }

        Vector3 rayOrigin = lookCamera.transform.position;
        Vector3 rayDir = lookCamera.transform.forward;
        Ray ray = new Ray(rayOrigin, rayDir);

        int mask = Physics.DefaultRaycastLayers;
        if (_playerLayer >= 0)
        {
            // Clearing the Player layer bit keeps the ray from stopping on the player's own
            // colliders; for layer 8 this removes bit 256.
            mask &= ~(1 << _playerLayer);
        }

        if (Physics.Raycast(ray, out RaycastHit hit, distanceToInteract, mask, QueryTriggerInteraction.Collide))
        {
            Collider hitCol = hit.collider;
            // The root check also skips anything inside this player's hierarchy that sits on
            // another layer.
            if (!IsViewField(hitCol) && hitCol.transform.root != transform.root)
            {
                Iinteractable directHit = ResolveInteractable(hitCol);
                // The hit must also be in the nearby list, so a target the camera ray reaches but
                // that lies outside the sphere around the player is rejected.
                if (IsUsable(directHit) && nearby.Contains(directHit))
                {
                    return directHit;
                }
            }
        }

        return GetInteractableContainingLook(nearby, ray.origin, ray.direction);
    }

    private Iinteractable GetInteractableContainingLook(
        List<Iinteractable> nearby, Vector3 origin, Vector3 lookDir)
    {
        Iinteractable best = null;
        float bestDot = float.NegativeInfinity;

        for (int i = 0; i < nearby.Count; i++)
        {
            Iinteractable interactable = nearby[i];
            if (!IsUsable(interactable))
            {
                continue;
            }

            Component host = interactable as Component;
            if (host == null)
            {
                continue;
            }

            // Only targets that enclose the camera or the player are considered, since a ray that
            // starts inside a collider does not report that collider.
            if (!IsPointInsideInteractable(host, origin) &&
                !IsPointInsideInteractable(host, transform.position))
            {
                continue;
            }

            Vector3 toRoot = host.transform.position - origin;
            // The most forward-facing candidate wins: a dot of 0.9 beats 0.3, and anything behind
            // the camera (below 0) is skipped. A host whose position coincides with the camera
            // counts as 1.
            float dot = toRoot.sqrMagnitude < 0.0001f ? 1f :
                Vector3.Dot(lookDir.normalized, toRoot.normalized);
            if (dot < 0f)
            {
                continue;
            }

            if (dot > bestDot)
            {
                bestDot = dot;
                best = interactable;
            }
        }

        return best;
    }

    private static bool IsPointInsideInteractable(Component host, Vector3 point)
    {
        Collider[] colliders = host.GetComponentsInChildren<Collider>();
        for (int i = 0; i < colliders.Length; i++)
        {
            Collider col = colliders[i];
            if (col == null || !col.enabled || IsViewField(col)) continue;

            // ClosestPoint returns the point itself when it lies inside the collider, so a
            // near-zero distance means the point is inside or on the surface.
            float sqrDist = (col.ClosestPoint(point) - point).sqrMagnitude;
            if (sqrDist < 0.0001f)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsUsable(Iinteractable interactable)
    {
        if (interactable == null) return false;

        if (interactable is NPCDialogue npc && !npc.CanTalk())
        {
            return false;
        }

        if (interactable is ItemPickable pickable)
        {
            // Ammo refills are usable only when a weapon can be refilled. Other pickups are usable
            // only when the inventory accepts the item, or when there is no inventory instance.
            if (pickable.RefillsWeaponAmmo)
            {
                if (!pickable.CanRefillWeapons()) return false;
            }
            else
            {
                PlayerInventory inventory = PlayerInventory.Instance;
                if (inventory != null && !inventory.CanAcceptItem(pickable.item))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private void ResolveLookCamera()
    {
        if (lookCamera != null)
        {
            return;
        }

        lookCamera = Camera.main;
        if (lookCamera == null)
        {
            // The true argument includes inactive child cameras.
            lookCamera = GetComponentInChildren<Camera>(true);
        }
    }

    private static bool IsViewField(Collider collider)
    {
        if (collider == null)
        {
            return false;
        }
        if (collider.GetComponent<FieldOfViewReaction>() != null)
        {
            return true;
        }
        return collider.name == "ViewField";
    }

    private static Iinteractable ResolveInteractable(Collider collider)
    {
        if (collider == null)
        {
            return null;
        }

        Iinteractable interactable = collider.GetComponent<Iinteractable>();
        if (interactable == null)
        {
            interactable = collider.GetComponentInParent<Iinteractable>();
        }

        return interactable;
    }

    private static void TryPlayInteractSound(Iinteractable interactable)
    {
        Component component = interactable as Component;
        if (component == null) return;

        // The sound is looked up on the interactable itself, then its parents, then its children,
        // and the first one found is played.
        InteractSound sound = component.GetComponent<InteractSound>();
        if (sound == null)
        {
            sound = component.GetComponentInParent<InteractSound>();
        }

        if (sound == null)
        {
            sound = component.GetComponentInChildren<InteractSound>();
        }

        if (sound != null)
        {
            sound.Play();
        }
    }

    public void Show()
    {
        // Show honours the puzzle lock while Hide does not, so the prompt can always be cleared.
        if (_promptLocked)
        {
            return;
        }

        if (interactUI != null)
        {
            interactUI.SetActive(true);
        }
    }

    public void Hide()
    {
        if (interactUI != null)
        {
            interactUI.SetActive(false);
        }
    }

    private bool IsDialogueBlocking()
    {
        return _fpsInputs != null && _fpsInputs.BlocksWorldInteract;
    }
}
