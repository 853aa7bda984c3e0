/*
 * Shows and hides on-screen input hints in response to static game events. A held item shows the
 * crate hints, a puzzle state shows both the Esc and E hints, and each gun's active flag shows its
 * own mouse hint. Start hides every hint; handlers are attached in OnEnable and removed in
 * OnDisable.
 */
using UnityEngine;

public class HintsUI : MonoBehaviour
{
    [SerializeField] private GameObject crateHintsUI;
    [SerializeField] private GameObject escHint;
    [SerializeField] private GameObject puzzleEHint;
    [SerializeField] private GameObject mouseHint;

    [SerializeField] private GameObject mouseRBHint;

    private void Start()
    {
        crateHintsUI.SetActive(false);
        escHint.SetActive(false);
        mouseHint.SetActive(false);
        puzzleEHint.SetActive(false);
        mouseRBHint.SetActive(false);
    }

    private void ChangeUIOnHeldItemChanged(bool obj)
    {
        if (obj)
        {
            crateHintsUI.SetActive(true);
            return;
        }

        crateHintsUI.SetActive(false);
    }

    private void PuzzleInteractionState(bool obj)
    {
        escHint.SetActive(obj);
        puzzleEHint.SetActive(obj);
    }

    private void CaterpillarGunInhand(bool obj) {
        mouseHint.SetActive(obj);

    }

    private void RifleGunInHand(bool obj) {
        mouseRBHint.SetActive(obj);

    }

    private void OnEnable()
    {
        HudStatusEvents.OnHeldItemChanged += ChangeUIOnHeldItemChanged;
        PuzzleManager.OnPuzzleStateChanged += PuzzleInteractionState;

        CatterpillarGun.CaterpillarGunIsActive += CaterpillarGunInhand;
        BarrelGun.RifleGunIsActive += RifleGunInHand;
    }

    private void OnDisable()
    {
        // The events are static and outlive this object, so removing the handlers stops them from
        // calling into a disabled or destroyed component.
        HudStatusEvents.OnHeldItemChanged -= ChangeUIOnHeldItemChanged;
        PuzzleManager.OnPuzzleStateChanged -= PuzzleInteractionState;

        CatterpillarGun.CaterpillarGunIsActive -= CaterpillarGunInhand;
        BarrelGun.RifleGunIsActive -= RifleGunInHand;
    }

}
