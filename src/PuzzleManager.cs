/*
 * Runs a node puzzle that the player enters and leaves through a mode toggled from outside. On
 * Awake it gathers PuzzleNode components under two part transforms and finds a lamp. While the
 * mode is active, a click or E casts a ray from the main camera and toggles the nearest registered
 * node, and then the pressed counts of both parts are checked. Solving colors the lamp, notifies
 * the trap controller and leaves the mode a second later. Entering and leaving the mode are
 * broadcast through a static event and a static flag.
 */
using System.Collections.Generic;
using UnityEngine;

public class PuzzleManager : MonoBehaviour
{
    [Header("Settings")]
    public LayerMask nodeLayer;
    public float interactionDistance = 10f;

    [Header("Puzzle Logic")]
    [SerializeField] private Transform _part01;
    [SerializeField] private Transform _part02;
    [SerializeField] private int _requiredPressedPart01;
    [SerializeField] private int _requiredPressedPart02;

    [Header("Лампа")]
    [SerializeField] private Renderer _lightHands;
    [SerializeField] private Light _lampLight;
    [SerializeField] private Color _solvedLampColor = new Color(0.2f, 1f, 0.35f);

    [Header("Target Controller")]
    public PuzzleTrapController trapController;

    /// <summary>
    /// Raised with true on entry and false on exit by any PuzzleManager in the scene.
    /// </summary>
    public static event System.Action<bool> OnPuzzleStateChanged;
    public static bool IsAnyPuzzleActive { get; private set; }
    [Header("Events")]
    private bool isPuzzleActive;
    private bool _solved;

    private readonly List<PuzzleNode> _part01Nodes = new List<PuzzleNode>();
    private readonly List<PuzzleNode> _part02Nodes = new List<PuzzleNode>();
    private readonly HashSet<PuzzleNode> _validNodes = new HashSet<PuzzleNode>();

    private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    private void Awake()
    {
        CollectNodes();
        CacheLamp();
    }

    public bool IsPuzzleActive => isPuzzleActive;

    public void TogglePuzzleMode()
    {
        if (isPuzzleActive)
        {
            ExitPuzzleMode();
            return;
        }

        EnterPuzzleMode();
    }

    public void EnterPuzzleMode(GameObject activator = null)
    {
        // Entry is refused once solved, so a solved puzzle cannot be reopened.
        if (isPuzzleActive || _solved)
        {
            return;
        }

        isPuzzleActive = true;
        IsAnyPuzzleActive = true;
        OnPuzzleStateChanged?.Invoke(true);
    }

    public void ExitPuzzleMode()
    {
        // Leaving before solving clears every node, so progress is not kept between attempts; a
        // solved puzzle keeps its pressed nodes.
        if (!_solved)
        {
            ResetPuzzle();
        }

        isPuzzleActive = false;
        IsAnyPuzzleActive = false;
        OnPuzzleStateChanged?.Invoke(false);
    }

    public void ResetPuzzle()
    {
        foreach (PuzzleNode node in _validNodes)
        {
            node.SetSelected(false);
        }
    }

    private void Update()
    {
        if (!isPuzzleActive)
        {
            return;
        }

        // Mouse and E both count as a click. Escape is checked afterwards, so a click and Escape
        // in the same frame still toggle a node before leaving.
        if (Input.GetMouseButtonDown(0) || Input.GetKeyDown(KeyCode.E))
        {
            HandleClick();
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            ExitPuzzleMode();
        }
    }

    private void HandleClick()
    {
        if (_solved || Camera.main == null)
        {
            return;
        }

        Ray ray = new Ray(Camera.main.transform.position, Camera.main.transform.forward);
        // A mask of 0 is treated as all layers, so an unset nodeLayer still reaches the nodes.
        int layerMask = nodeLayer.value == 0 ? ~0 : nodeLayer.value;
        // Trigger colliders are ignored, and RaycastAll returns hits in no set order, hence the
        // nearest search below.
        RaycastHit[] hits = Physics.RaycastAll(ray, interactionDistance, layerMask, QueryTriggerInteraction.Ignore);

        PuzzleNode nearestNode = null;
        float nearestDistance = float.MaxValue;

        foreach (RaycastHit hit in hits)
        {
            PuzzleNode node = hit.collider.GetComponent<PuzzleNode>();
            if (node == null)
            {
                // Colliders on child objects resolve to the node on a parent.
                node = hit.collider.GetComponentInParent<PuzzleNode>();
            }

            // Nodes outside both parts are skipped, as is any hit no closer than the current
            // nearest.
            if (node == null || !_validNodes.Contains(node) || hit.distance >= nearestDistance)
            {
                continue;
            }

            nearestDistance = hit.distance;
            nearestNode = node;
        }

        if (nearestNode == null)
        {
            return;
        }

        nearestNode.Toggle();
        CheckVictory();
    }

    private void CheckVictory()
    {
        if (_solved)
        {
            return;
        }

        if (!IsPartComplete(_part01Nodes, _requiredPressedPart01))
        {
            return;
        }

        if (!IsPartComplete(_part02Nodes, _requiredPressedPart02))
        {
            return;
        }

        _solved = true;
        Debug.Log("ЗАГАДКА РЕШЕНА!");

        ApplyLampColor();

        if (trapController != null)
        {
            trapController.OnPuzzleSolved();
        }

        // Puzzle mode stays on for one second after solving. Because _solved is already set, that
        // exit does not reset the nodes.
        Invoke(nameof(ExitPuzzleMode), 1f);
    }

    private static bool IsPartComplete(List<PuzzleNode> nodes, int required)
    {
        // An empty part places no demand, so a puzzle with only one part is judged by that part
        // alone.
        if (nodes.Count == 0)
        {
            return true;
        }

        int pressedCount = 0;
        foreach (PuzzleNode node in nodes)
        {
            if (node.IsPressed)
            {
                pressedCount++;
            }
        }

        // A required value of 0 or less means every node in the part. The count must match
        // exactly, so extra presses fail. Example: with 5 nodes and required 3, three pressed
        // passes but four does not.
        int requiredCount = required > 0 ? required : nodes.Count;
        return pressedCount == requiredCount;
    }

    private void CollectNodes()
    {
        if (_part01 == null)
        {
            _part01 = FindChildByName("Part01");
        }

        if (_part02 == null)
        {
            _part02 = FindChildByName("Part02");
        }

        FillPart(_part01, _part01Nodes);
        FillPart(_part02, _part02Nodes);
    }

    private void FillPart(Transform part, List<PuzzleNode> list)
    {
        list.Clear();

        if (part == null)
        {
            return;
        }

        // Inactive nodes are included, and each node also enters the shared set that HandleClick
        // accepts.
        PuzzleNode[] nodesInPart = part.GetComponentsInChildren<PuzzleNode>(true);
        foreach (PuzzleNode node in nodesInPart)
        {
            list.Add(node);
            _validNodes.Add(node);
        }
    }

    private Transform FindChildByName(string childName)
    {
        // Searches this object and all descendants, inactive ones too, and returns the first match
        // in hierarchy order.
        Transform[] transforms = GetComponentsInChildren<Transform>(true);
        foreach (Transform transform in transforms)
        {
            if (transform.name == childName)
            {
                return transform;
            }
        }

        return null;
    }

    private void CacheLamp()
    {
        // Assigned lamp references win, and the name lookup only fills missing ones. Any Light
        // under this object is the last resort.
        Transform lightHandsTransform = FindChildByName("lightHands");
        if (_lightHands == null && lightHandsTransform != null)
        {
            _lightHands = lightHandsTransform.GetComponent<Renderer>();
        }

        if (_lampLight == null && lightHandsTransform != null)
        {
            _lampLight = lightHandsTransform.GetComponentInChildren<Light>(true);
        }

        if (_lampLight == null)
        {
            _lampLight = GetComponentInChildren<Light>(true);
        }
    }

    private void ApplyLampColor()
    {
        // Lookup runs again here so references still missing after Awake get another chance.
        CacheLamp();

        if (_lampLight != null)
        {
            _lampLight.color = _solvedLampColor;
        }

        if (_lightHands == null)
        {
            return;
        }

        // A ColorChanger, if found, is given the color, and the material is still set directly
        // below.
        ColorChanger colorChanger = _lightHands.GetComponent<ColorChanger>();
        if (colorChanger == null)
        {
            colorChanger = _lightHands.GetComponentInParent<ColorChanger>();
        }

        if (colorChanger != null)
        {
            colorChanger.SetColor(_solvedLampColor);
        }

        // Renderer.material gives this renderer its own material instance, so other objects
        // sharing the material are not recolored.
        Material material = _lightHands.material;
        if (material.HasProperty(BaseColorId))
        {
            material.SetColor(BaseColorId, _solvedLampColor);
        }

        if (material.HasProperty(ColorId))
        {
            material.SetColor(ColorId, _solvedLampColor);
        }

        if (material.HasProperty(EmissionColorId))
        {
            // The emission keyword has to be enabled for the emission color to take effect.
            material.EnableKeyword("_EMISSION");
            material.SetColor(EmissionColorId, _solvedLampColor);
        }
    }
}
