/*
 * Interacting toggles puzzle mode on a PuzzleManager. It falls back to one on the same object when
 * none is assigned and does nothing if neither exists.
 */
using UnityEngine;

public class PuzzleActivator : MonoBehaviour, Iinteractable
{
    [SerializeField] private PuzzleManager _puzzleManager;

    public Transform GetTransform()
    {
        return transform;
    }

    public void Interact()
    {
        if (_puzzleManager == null)
        {
            _puzzleManager = GetComponent<PuzzleManager>();
        }

        if (_puzzleManager == null)
        {
            return;
        }

        _puzzleManager.TogglePuzzleMode();
    }
}
