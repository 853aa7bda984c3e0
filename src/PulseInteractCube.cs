/*
 * Cubes are armed with a heart transform, and each armed cube can be linked once through Interact.
 * On linking, the cube checks all active PulseInteractCube objects in the scene. If no armed cube
 * is still unlinked, the shared PulseRhythm instance is told to recover and every cube is
 * disarmed. Otherwise a bolt object is created on demand and pointed from this cube to the heart.
 * Arming and disarming toggle the cube's trigger collider and its LightProbe object. The bolt
 * prefab can be borrowed from another cube through a static cache.
 */
using DigitalRuby.LightningBolt;
using UnityEngine;

/// <summary>
/// A cube that can be linked to a heart once it is armed. Interacting with it draws a lightning
/// bolt from the cube to the heart; linking the last armed cube instead ends the crisis
/// (PulseRhythm.RecoverFromFlatline) and disarms every cube, hiding their bolts.
/// </summary>
public class PulseInteractCube : MonoBehaviour, Iinteractable
{
    [SerializeField] private Collider interactTrigger;
    [SerializeField] private GameObject lightProbe;
    [SerializeField] private GameObject lightningPrefab;

    private Transform _heart;
    private GameObject _boltInstance;
    private LightningBoltScript _bolt;
    /// <summary>
    /// Static cache of the first prefab found on any cube, shared by all instances so cubes without
    /// their own prefab can still draw a bolt.
    /// </summary>
    private static GameObject _sharedLightningPrefab;

    public bool IsArmed { get; private set; }
    public bool IsLinked { get; private set; }

    private void Awake()
    {
        ResolveRefs();
        DisableLegacyLine();
        // A cube armed before its Awake stays interactable.
        SetActiveState(IsArmed);
    }

    private void OnDestroy()
    {
        // The bolt is created without a parent, so it is not destroyed along with the cube and has
        // to be removed here.
        if (_boltInstance != null)
        {
            Destroy(_boltInstance);
        }
    }

    public void Arm(Transform heart)
    {
        // References are resolved here as well, since Arm may run before this cube's Awake.
        ResolveRefs();
        _heart = heart;
        // Re-arming clears any earlier link and hides the old bolt, so the cube can take part in a
        // new round.
        IsLinked = false;
        SetBoltVisible(false);
        SetActiveState(true);
        IsArmed = true;
    }

    public void Disarm()
    {
        IsArmed = false;
        IsLinked = false;
        SetBoltVisible(false);
        SetActiveState(false);
    }

    public void Interact()
    {
        if (!IsArmed || IsLinked || _heart == null)
        {
            return;
        }

        IsLinked = true;

        // The last armed cube to be linked ends the crisis, and every cube is disarmed.
        PulseInteractCube[] cubes = FindObjectsOfType<PulseInteractCube>();
        // This cube is already marked linked, so it passes the test. Example: three armed cubes
        // with two linked; linking the third makes every cube unarmed-or-linked and the crisis
        // ends.
        if (System.Array.TrueForAll(cubes, cube => !cube.IsArmed || cube.IsLinked))
        {
            if (PulseRhythm.Instance != null)
            {
                PulseRhythm.Instance.RecoverFromFlatline();
            }

            // Disarm hides the bolts drawn by earlier links, and the final link returns before
            // drawing its own.
            foreach (PulseInteractCube cube in cubes)
            {
                cube.Disarm();
            }

            return;
        }

        EnsureBolt();

        if (_bolt == null)
        {
            return;
        }

        // With both objects set, the zero positions add no offset, so the bolt runs between the
        // two objects.
        _bolt.StartObject = gameObject;
        _bolt.EndObject = _heart.gameObject;
        _bolt.StartPosition = Vector3.zero;
        _bolt.EndPosition = Vector3.zero;
        SetBoltVisible(true);
        _bolt.Trigger();
    }

    public Transform GetTransform()
    {
        return transform;
    }

    private void SetActiveState(bool active)
    {
        if (interactTrigger != null)
        {
            interactTrigger.enabled = active;
        }

        // activeSelf is compared first so SetActive is only called on a real change.
        if (lightProbe != null && lightProbe.activeSelf != active)
        {
            lightProbe.SetActive(active);
        }
    }

    private void SetBoltVisible(bool visible)
    {
        if (_boltInstance == null)
        {
            return;
        }

        if (_boltInstance.activeSelf != visible)
        {
            _boltInstance.SetActive(visible);
        }

        if (!visible && _bolt != null)
        {
            // Clearing the line's points leaves no segment from the last strike on the hidden
            // bolt.
            LineRenderer line = _bolt.GetComponent<LineRenderer>();
            if (line != null)
            {
                line.positionCount = 0;
            }
        }
    }

    private void EnsureBolt()
    {
        if (_boltInstance != null)
        {
            return;
        }

        GameObject prefab = ResolveLightningPrefab();
        if (prefab == null)
        {
            return;
        }

        _boltInstance = Instantiate(prefab);
        _boltInstance.name = $"LinkLightning_{name}";
        // The bolt is kept at the scene root with its world pose, independent of the cube's
        // transform.
        _boltInstance.transform.SetParent(null, true);
        _bolt = _boltInstance.GetComponent<LightningBoltScript>();
        if (_bolt == null)
        {
            // Prefabs whose LightningBoltScript sits on a child object are accepted too.
            _bolt = _boltInstance.GetComponentInChildren<LightningBoltScript>();
        }

        SetBoltVisible(false);
    }

    private GameObject ResolveLightningPrefab()
    {
        if (lightningPrefab != null)
        {
            return lightningPrefab;
        }

        if (_sharedLightningPrefab != null)
        {
            return _sharedLightningPrefab;
        }

        // Inactive cubes are included, so a prefab assigned on a disabled cube is still found. The
        // result is cached statically and also on this cube.
        PulseInteractCube[] cubes = FindObjectsOfType<PulseInteractCube>(true);
        for (int i = 0; i < cubes.Length; i++)
        {
            if (cubes[i] != null && cubes[i].lightningPrefab != null)
            {
                _sharedLightningPrefab = cubes[i].lightningPrefab;
                lightningPrefab = _sharedLightningPrefab;
                return _sharedLightningPrefab;
            }
        }

        return null;
    }

    private void ResolveRefs()
    {
        if (interactTrigger == null)
        {
            // The first trigger collider on this object becomes the interact trigger; non-trigger
            // colliders are left alone.
            Collider[] colliders = GetComponents<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null && colliders[i].isTrigger)
                {
                    interactTrigger = colliders[i];
                    break;
                }
            }
        }

        if (lightProbe == null)
        {
            // LightProbe is looked for first as a sibling under the parent, then as a child of
            // this cube.
            Transform parent = transform.parent;
            if (parent != null)
            {
                Transform sibling = parent.Find("LightProbe");
                if (sibling != null)
                {
                    lightProbe = sibling.gameObject;
                }
            }

            if (lightProbe == null)
            {
                Transform child = transform.Find("LightProbe");
                if (child != null)
                {
                    lightProbe = child.gameObject;
                }
            }
        }
    }

    private void DisableLegacyLine()
    {
        // A LineRenderer on the cube itself is switched off, leaving drawing to the bolt instance.
        LineRenderer line = GetComponent<LineRenderer>();
        if (line != null)
        {
            line.enabled = false;
        }
    }
}
