/*
 * Builds a level, attaches the HUD status icons, hints and hand under the canvas, then drives game
 * events and checks what each element shows after each one. Add takes pairs of a serialized field
 * name and its value, so each icon is wired to a field by name. All steps run in one test, so each
 * part first undoes the state it set, such as a held crate, a guard still spotting or a flatlined
 * heart, before the next part's checks depend on it. The test ends by requiring that the host
 * recorded no exceptions.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>The HUD's status icons, hints, heartbeat tip and hand (H1).</summary>
public class HudTests : GameTest
{
    /// <summary>
    /// Creates one Image child of the canvas per name, in the given order. Callers index the result
    /// by that order, so reordering the names changes which icon each index means.
    /// </summary>
    private static GameObject[] Icons(Transform canvas, params string[] names)
    {
        return names.Select(n => GameScene.Ui(n, canvas, typeof(Image))).ToArray();
    }

    [Fact]
    public void IconsHintsTipAndHandFollowWhatThePlayerDoes()
    {
        // The heartbeat tip wakes before the heart it binds to, which Unity does not rule out.
        GameObject tip = null;
        PulseRhythm pulse = null;
        // Both objects are created inside the start callback, so they are in the scene before the
        // level runs. The later alpha checks on the tip depend on it having bound to this pulse.
        StartLevel(() =>
        {
            tip = GameScene.Ui("HeartbeatTip", GameObject.Find("CanvasUI").transform, typeof(CanvasGroup), typeof(UiPulseScale), typeof(HeartbeatTipUI));
            pulse = Spawn<PulseRhythm>();
        });
        // One second of game time passes before the player and canvas are looked up and the HUD
        // parts are added.
        EngineHost.Run(1f);
        GameObject player = GameObject.FindWithTag("Player");
        Transform canvas = GameObject.Find("CanvasUI").transform;

        GameObject[] icons = Icons(canvas, "PickedUp", "Spotted", "QuestItem", "Acid");
        // Index 0 is the pickup icon, 1 the spotted icon, 2 the quest icon and 3 the acid icon.
        // Every later check uses these indices.
        Add<StatusIconsUI>(GameScene.Ui("StatusIcons", canvas),
            "_pickedUpItemUI", icons[0], "_spottedByEnemyUI", icons[1], "_questOrImportantItemUI", icons[2], "_acidPlayerStateUI", icons[3]);
        GameObject[] hints = Icons(canvas, "CrateHints", "EscHint", "PuzzleEHint", "MouseHint", "MouseRBHint");
        Add<HintsUI>(GameScene.Ui("Hints", canvas),
            "crateHintsUI", hints[0], "escHint", hints[1], "puzzleEHint", hints[2], "mouseHint", hints[3], "mouseRBHint", hints[4]);
        Sprite idle = GameScene.BlankSprite();
        Sprite dragging = GameScene.BlankSprite();
        Image hand = GameScene.Ui("RightHand", canvas, typeof(Image)).GetComponent<Image>();
        hand.sprite = idle;
        // Only the drag sprite is wired. The idle sprite is just what the Image already shows, and
        // the last checks expect that same object to come back.
        Add<RightHandUI>(hand.gameObject, "_dragSprite", dragging);
        // After the components' first step, every icon and hint must be hidden and the tip fully
        // transparent.
        EngineHost.Step();
        Assert.All(icons.Concat(hints), icon => Assert.False(icon.activeSelf));
        Assert.Equal(0f, tip.GetComponent<CanvasGroup>().alpha);

        // A bottle picked up by walking into it blinks the pickup icon for two seconds.
        System.Action dropBottle = () =>
        {
            // A trigger placed on the player's own position is picked up through the physics
            // contact in the step below, with no input.
            var bottle = new GameObject("Bottle");
            bottle.transform.position = player.transform.position;
            bottle.AddComponent<SphereCollider>().isTrigger = true;
            bottle.AddComponent<ItemPickable>().item = new GameItem { itemType = GameItem.GameItemType.Bottle, amount = 1 };
            EngineHost.Step();
        };
        dropBottle();
        Assert.True(icons[0].activeSelf);
        // At 0.3 s the icon is in an off phase, which shows it blinks rather than staying on.
        // After 2 more seconds it is still off, so the blink has ended with the icon hidden.
        EngineHost.Run(0.3f);
        Assert.False(icons[0].activeSelf);
        EngineHost.Run(2f);
        Assert.False(icons[0].activeSelf);

        // Starting quest "003" lights the quest icon. A poison medkit lights the acid icon, and a
        // super medkit clears it.
        QuestManager.Instance.SetQuestStatus("003", QuestStatus.Started);
        Assert.True(icons[2].activeSelf);
        PlayerHandleHealth health = player.GetComponent<PlayerHandleHealth>();
        health.TryHeal(GameItem.GameItemType.MedKit_poison);
        Assert.True(icons[3].activeSelf);
        health.TryHeal(GameItem.GameItemType.Medkit_super);
        Assert.False(icons[3].activeSelf);

        // Taking up a crate mid-blink keeps the pickup icon on, with the crate hints.
        dropBottle();
        EngineHost.Run(0.3f);
        // Holding starts 0.3 s into a new blink. By 2.5 s the blink alone would be over, so the
        // icon still being on here comes from the held state, which also shows the crate hints.
        HudStatusEvents.SetHeldItem(true);
        EngineHost.Run(2.2f);
        Assert.True(icons[0].activeSelf && hints[0].activeSelf);
        // The quest icon lit earlier is hidden while something is held.
        Assert.False(icons[2].activeSelf);
        HudStatusEvents.SetHeldItem(false);
        // Releasing the hold hides both without a step in between.
        Assert.False(icons[0].activeSelf || hints[0].activeSelf);

        // The player stays spotted while any guard still sees them.
        object guardA = new object();
        object guardB = new object();
        // Spotting is kept per source object, with plain objects as keys. After guard A clears, B
        // still counts, so the icon stays on until B clears too.
        HudStatusEvents.SetEnemySpottingPlayer(guardA, true);
        HudStatusEvents.SetEnemySpottingPlayer(guardB, true);
        HudStatusEvents.SetEnemySpottingPlayer(guardA, false);
        Assert.True(icons[1].activeSelf);
        HudStatusEvents.SetEnemySpottingPlayer(guardB, false);
        Assert.False(icons[1].activeSelf);

        // Entering puzzle mode shows the Esc and E hints, and leaving hides them, with no step in
        // between.
        PuzzleManager puzzle = Spawn<PuzzleManager>();
        puzzle.EnterPuzzleMode();
        Assert.True(hints[1].activeSelf && hints[2].activeSelf);
        puzzle.ExitPuzzleMode();
        Assert.False(hints[1].activeSelf || hints[2].activeSelf);
        // Spawning the two guns shows both mouse hints, and deactivating the gun objects hides
        // them again.
        GameObject rifle = Spawn<BarrelGun>("Rifle").gameObject;
        GameObject caterpillarGun = Spawn<CatterpillarGun>("CaterpillarGun").gameObject;
        Assert.True(hints[3].activeSelf && hints[4].activeSelf);
        rifle.SetActive(false);
        caterpillarGun.SetActive(false);
        Assert.False(hints[3].activeSelf || hints[4].activeSelf);

        // After this call the tip must be fully opaque and its pulse scaling enabled.
        pulse.ReduceRhythm(0f, 1f, 0f);
        Assert.Equal(1f, tip.GetComponent<CanvasGroup>().alpha);
        Assert.True(tip.GetComponent<UiPulseScale>().enabled);
        // A tip that wakes while the heart is already flatlined shows at once.
        GameObject lateTip = GameScene.Ui("LateTip", canvas, typeof(CanvasGroup), typeof(UiPulseScale));
        // The late tip is added with no step after it, so it must take the heart's current
        // flatlined state as it is added.
        Add<HeartbeatTipUI>(lateTip);
        Assert.Equal(1f, lateTip.GetComponent<CanvasGroup>().alpha);
        // Recovery hides both tips at once and turns the first tip's pulse scaling off.
        pulse.RecoverFromFlatline();
        Assert.Equal(0f, tip.GetComponent<CanvasGroup>().alpha);
        Assert.Equal(0f, lateTip.GetComponent<CanvasGroup>().alpha);
        Assert.False(tip.GetComponent<UiPulseScale>().enabled);

        // An inventory icon taken up shows the grabbing hand; closing the inventory drops it.
        UI_ItemDrag.Instance.Show(PlayerInventory.Instance.GetItemList()[0]);
        Assert.Same(dragging, hand.sprite);
        // Cancelling the active drag must restore the exact idle sprite object, checked with
        // Assert.Same.
        UI_Item.CancelActiveDrag();
        Assert.Same(idle, hand.sprite);
        Assert.Empty(EngineHost.Exceptions);
    }
}
