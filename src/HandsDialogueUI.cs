/*
 * Runs a dialogue panel of two hands. The NPC hand slides down and the player hand slides up into
 * their authored positions. The NPC line is split into segments, one per NPC finger, each shown
 * with a flip animation. Each player finger either carries a clickable answer or is drawn bent and
 * disabled. ShowDialogue opens or refreshes the panel, a click passes the answer's index to the
 * current NPCDialogue, and CloseDialogue slides the hands away. Awake must read the authored
 * layout before anything moves the hands or fingers, and during a LevelManager pause the
 * CanvasGroup stops input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class HandsDialogueUI : MonoBehaviour
{
    [Header("Hand Panels (RectTransforms)")]
    public RectTransform npcHand;
    public RectTransform playerHand;

    [Header("NPC Finger")]
    public RectTransform npcFingerTransform;
    public TextMeshProUGUI npcLineText;

    /// <summary>
    /// When this list is empty, the single npcFingerTransform and npcLineText pair is used instead.
    /// </summary>
    [SerializeField] private List<NpcFinger> npcFingers;

    [Header("Player Fingers Setup")]
    public Sprite straightFingerSprite;
    public Sprite bentFingerSprite;
    public List<PlayerFinger> playerFingers;

    [Header("Animation Settings")]
    public float slideDuration = 0.4f;
    public AnimationCurve slideCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    public float bentFingerScale = 1.2f;
    public float bentFingerZRotation = -10f;

    /// <summary>
    /// Holds every running text flip, so a new ShowDialogue can stop them before an old one writes
    /// stale text.
    /// </summary>
    private readonly List<Coroutine> _textAnims = new List<Coroutine>();

    /// <summary>
    /// Holds the authored layout of one player finger, captured in Awake and used to undo the bent
    /// reshaping.
    /// </summary>
    private struct FingerLayout
    {
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta;
        public Vector2 pivot;
        public Vector3 localScale;
        public Sprite straightSprite;
    }

    private Vector2 _npcOnScreenPos;
    private Vector2 _npcOffScreenPos;
    private Vector2 _playerOnScreenPos;
    private Vector2 _playerOffScreenPos;

    private Coroutine _animationCoroutine;
    private FPSInputs _fpsInput;
    private NPCDialogue currentNPC;

    private CanvasGroup _canvasGroup;
    private bool _isDialogueActive;

    private FingerLayout[] _fingerLayouts;

    private void Awake()
    {
        ResolveFps();
        CacheFingerLayouts();
        EnsureCanvasGroup();

        _npcOnScreenPos = npcHand.anchoredPosition;
        _playerOnScreenPos = playerHand.anchoredPosition;
        // Off-screen is 600 units above for the NPC and 600 below for the player, so an NPC hand
        // authored at (0, 200) hides at (0, 800).
        _npcOffScreenPos = new Vector2(_npcOnScreenPos.x, _npcOnScreenPos.y + 600f);
        _playerOffScreenPos = new Vector2(_playerOnScreenPos.x, _playerOnScreenPos.y - 600f);

        npcHand.anchoredPosition = _npcOffScreenPos;
        playerHand.anchoredPosition = _playerOffScreenPos;

        npcHand.gameObject.SetActive(false);
        playerHand.gameObject.SetActive(false);

        ApplyPauseBlock();
    }

    private void OnEnable()
    {
        LevelManager.HudChanged += ApplyPauseBlock;
        // Also applied at once, since the pause state may have changed while the handler was
        // unsubscribed.
        ApplyPauseBlock();
    }

    private void OnDisable()
    {
        LevelManager.HudChanged -= ApplyPauseBlock;
    }

    private void EnsureCanvasGroup()
    {
        if (_canvasGroup != null)
            return;

        _canvasGroup = GetComponent<CanvasGroup>();
        if (_canvasGroup == null)
            _canvasGroup = gameObject.AddComponent<CanvasGroup>();
    }

    /// <summary>Блокировка только на время паузы — диалоги дальше работают.</summary>
    private void ApplyPauseBlock()
    {
        EnsureCanvasGroup();
        bool paused = LevelManager.Instance != null && LevelManager.Instance.IsPaused;
        _canvasGroup.interactable = !paused;
        // Raycasts are blocked only while a dialogue is open and the game runs, so a closed or
        // closing panel stops catching clicks at once.
        _canvasGroup.blocksRaycasts = !paused && _isDialogueActive;
    }

    private static bool IsGamePaused()
    {
        return LevelManager.Instance != null && LevelManager.Instance.IsPaused;
    }

    private void ResolveFps()
    {
        if (_fpsInput == null)
            _fpsInput = FindObjectOfType<FPSInputs>(true);
    }

    /// <summary>
    /// May be called again while open to replace the lines; the hands then stay where they are, and
    /// only the texts and fingers change.
    /// </summary>
    public void ShowDialogue(string npcLine, List<string> playerLines, NPCDialogue npc)
    {
        if (!gameObject.activeSelf)
            gameObject.SetActive(true);

        ResolveFps();
        // Stopped before new flips start, so no earlier flip swaps old text in afterwards.
        StopTextAnims();

        currentNPC = npc;

        // Руки не сбрасываем при уже открытой панели — продолжаем с того же места
        if (!_isDialogueActive)
        {
            _isDialogueActive = true;
            npcHand.gameObject.SetActive(true);
            playerHand.gameObject.SetActive(true);

            // Any running slide, such as a slide-out after a close, is stopped so two slides don't
            // fight over the hand positions.
            if (_animationCoroutine != null)
                StopCoroutine(_animationCoroutine);
            _animationCoroutine = StartCoroutine(SlideHands(true));
        }

        ApplyPauseBlock();
        _fpsInput.LockInput();
        _fpsInput.LockFPSLook();

        ShowNpcLine(npcLine);

        // Finger i gets answer i, and spare fingers are bent and disabled. With 4 fingers and 2
        // answers, fingers 0 and 1 are live and fingers 2 and 3 are bent; answers beyond the
        // finger count are not shown.
        for (int i = 0; i < playerFingers.Count; i++)
        {
            PlayerFinger finger = playerFingers[i];
            RectTransform fingerRect = finger.button.GetComponent<RectTransform>();

            if (i < playerLines.Count)
            {
                finger.button.interactable = true;
                // The straight sprite and authored layout are restored because an earlier call may
                // have bent this finger.
                finger.fingerImage.sprite = GetStraightSprite(i);
                finger.fingerImage.preserveAspect = false;
                RestoreFingerLayout(fingerRect, i);

                finger.textComp.gameObject.SetActive(true);
                PlayTextAnim(fingerRect, finger.textComp, playerLines[i]);

                // A per-iteration copy is needed because the lambda would otherwise capture the
                // shared for-loop variable, and every button would report its final value.
                int optionIndex = i;
                // Clears old handlers so repeated calls don't stack several answers on one button.
                finger.button.onClick.RemoveAllListeners();
                finger.button.onClick.AddListener(() => OnPlayerAnswerClicked(optionIndex));
            }
            else
            {
                finger.button.interactable = false;
                finger.textComp.gameObject.SetActive(false);
                finger.fingerImage.sprite = bentFingerSprite;
                FitBentFingerToLeft(fingerRect, finger.fingerImage, i);
            }
        }
    }

    public void CloseDialogue()
    {
        ResolveFps();

        _isDialogueActive = false;
        ApplyPauseBlock();

        if (_animationCoroutine != null)
            StopCoroutine(_animationCoroutine);
        _animationCoroutine = StartCoroutine(SlideHands(false));

        _fpsInput.UnlockFPSLook();
        _fpsInput.UnlockInput();
    }

    private void OnPlayerAnswerClicked(int optionIndex)
    {
        // Ignored while paused. The EventSystem selection is cleared so the clicked button does
        // not stay selected.
        if (IsGamePaused())
            return;

        if (EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(null);

        if (currentNPC != null)
            currentNPC.OnOptionSelected(optionIndex);
    }

    /// <summary>
    /// Each finger's own sprite at Awake is kept as its straight sprite, so per-finger art survives
    /// bending; a missing Image stores null.
    /// </summary>
    private void CacheFingerLayouts()
    {
        _fingerLayouts = new FingerLayout[playerFingers.Count];
        for (int i = 0; i < playerFingers.Count; i++)
        {
            RectTransform rect = playerFingers[i].button.GetComponent<RectTransform>();
            Image image = playerFingers[i].fingerImage;
            _fingerLayouts[i] = new FingerLayout
            {
                anchoredPosition = rect.anchoredPosition,
                sizeDelta = rect.sizeDelta,
                pivot = rect.pivot,
                localScale = rect.localScale,
                straightSprite = image != null ? image.sprite : null
            };
        }
    }

    private Sprite GetStraightSprite(int index)
    {
        // Falls back to the shared straightFingerSprite when the index is out of range or no
        // sprite was cached.
        if (index >= 0 && index < _fingerLayouts.Length && _fingerLayouts[index].straightSprite != null)
            return _fingerLayouts[index].straightSprite;
        return straightFingerSprite;
    }

    private void RestoreFingerLayout(RectTransform rect, int index)
    {
        FingerLayout layout = _fingerLayouts[index];
        rect.localScale = layout.localScale;
        // Rotation goes to zero rather than to a cached value, which clears both the bent tilt and
        // any angle left by a stopped flip.
        rect.localEulerAngles = Vector3.zero;
        rect.pivot = layout.pivot;
        rect.anchoredPosition = layout.anchoredPosition;
        rect.sizeDelta = layout.sizeDelta;
    }

    /// <summary>Сжатый палец: укладываем бок к боку, выравниваем кончики по левому краю.</summary>
    private void FitBentFingerToLeft(RectTransform rect, Image image, int index)
    {
        if (bentFingerSprite == null)
            return;

        FingerLayout layout = _fingerLayouts[index];
        image.preserveAspect = true;

        float targetHeight = layout.sizeDelta.y;
        Rect spriteRect = bentFingerSprite.rect;
        // Width follows the sprite's aspect at the authored height, so height 100 with a 50×200
        // sprite gives width 25; a zero-height sprite counts as square.
        float spriteAspect = spriteRect.height > 0f ? spriteRect.width / spriteRect.height : 1f;
        float targetWidth = targetHeight * spriteAspect;

        // Authored left edge: x 40, width 60 and pivot 0.5 give 10. With the pivot moved to x 0,
        // anchoredPosition.x is this edge, so bent fingers line up on the left.
        float leftEdgeLocal = layout.anchoredPosition.x - layout.sizeDelta.x * layout.pivot.x;

        // Пивот на левом краю, чтобы поворот/масштаб не увели кончик вправо
        rect.pivot = new Vector2(0f, layout.pivot.y);
        rect.sizeDelta = new Vector2(targetWidth, targetHeight);
        rect.anchoredPosition = new Vector2(leftEdgeLocal, layout.anchoredPosition.y);
        rect.localScale = new Vector3(bentFingerScale, bentFingerScale, layout.localScale.z);
        rect.localEulerAngles = new Vector3(0f, 0f, bentFingerZRotation);
    }

    private IEnumerator SlideHands(bool moveOnScreen)
    {
        float elapsed = 0f;
        // Sliding in always restarts from off-screen; sliding out starts from wherever the hands
        // are, so closing mid slide-in stays smooth.
        Vector2 npcStart = moveOnScreen ? _npcOffScreenPos : npcHand.anchoredPosition;
        Vector2 npcEnd = moveOnScreen ? _npcOnScreenPos : _npcOffScreenPos;
        Vector2 playerStart = moveOnScreen ? _playerOffScreenPos : playerHand.anchoredPosition;
        Vector2 playerEnd = moveOnScreen ? _playerOnScreenPos : _playerOffScreenPos;

        while (elapsed < slideDuration)
        {
            // Uses scaled Time.deltaTime, so with a time scale of 0 the slide halts. The last step
            // can overshoot slideDuration, which the exact end assignment below corrects, and a
            // duration of 0 or less jumps straight there.
            elapsed += Time.deltaTime;
            float t = slideCurve.Evaluate(elapsed / slideDuration);
            npcHand.anchoredPosition = Vector2.Lerp(npcStart, npcEnd, t);
            playerHand.anchoredPosition = Vector2.Lerp(playerStart, playerEnd, t);
            yield return null;
        }

        npcHand.anchoredPosition = npcEnd;
        playerHand.anchoredPosition = playerEnd;

        // Hands are hidden only once the slide-out completes, so they stay visible while moving.
        if (!moveOnScreen)
        {
            npcHand.gameObject.SetActive(false);
            playerHand.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Segment i goes to NPC finger i, and fingers with no segment hide their text. Surplus
    /// segments join the last finger, so with 3 fingers and segments A to E the last shows "C D E".
    /// </summary>
    private void ShowNpcLine(string npcLine)
    {
        List<NpcFinger> fingers = ResolveNpcFingers();
        List<string> words = SplitNpcLine(npcLine);

        for (int i = 0; i < fingers.Count; i++)
        {
            NpcFinger finger = fingers[i];
            if (finger.textComp == null)
                continue;

            bool hasText = i < words.Count;
            finger.textComp.gameObject.SetActive(hasText);
            if (!hasText)
                continue;

            string wordText = words[i];
            // Лишние слова — в крайний слот
            if (i == fingers.Count - 1 && words.Count > fingers.Count)
                wordText = string.Join(" ", words.GetRange(i, words.Count - i));

            RectTransform rect = finger.fingerTransform != null ? finger.fingerTransform : finger.textComp.rectTransform;
            PlayTextAnim(rect, finger.textComp, wordText);
        }
    }

    private List<NpcFinger> ResolveNpcFingers()
    {
        if (npcFingers != null && npcFingers.Count > 0)
            return npcFingers;

        var fallback = new List<NpcFinger>();
        fallback.Add(new NpcFinger { fingerTransform = npcFingerTransform, textComp = npcLineText });
        return fallback;
    }

    /// <summary>
    /// Splits on real newlines and on the literal sequences backslash-n and /n, trims each piece
    /// and drops empty ones, so "Hi/n/nThere" gives ["Hi", "There"]. At least one entry, possibly
    /// empty, is always returned.
    /// </summary>
    private static List<string> SplitNpcLine(string npcLine)
    {
        var result = new List<string>();
        if (string.IsNullOrEmpty(npcLine))
        {
            result.Add("");
            return result;
        }

        foreach (string part in npcLine.Replace("\\n", "\n").Replace("/n", "\n").Split('\n'))
        {
            string trimmed = part.Trim();
            if (trimmed.Length > 0)
                result.Add(trimmed);
        }

        if (result.Count == 0)
            result.Add("");

        return result;
    }

    private void PlayTextAnim(RectTransform rect, TextMeshProUGUI textComp, string newText)
    {
        _textAnims.Add(StartCoroutine(RotateAndChangeText(rect, textComp, newText)));
    }

    private void StopTextAnims()
    {
        foreach (var anim in _textAnims)
        {
            if (anim != null)
                StopCoroutine(anim);
        }
        _textAnims.Clear();
    }

    /// <summary>
    /// Turns the rect about X to 90°, edge-on, swaps the text there so the change is hidden, then
    /// turns back. Each half takes 0.18 s, and the rect ends at exactly zero.
    /// </summary>
    private IEnumerator RotateAndChangeText(RectTransform rect, TextMeshProUGUI textComp, string newText)
    {
        float duration = 0.18f;
        float elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float angle = Mathf.Lerp(0f, 90f, elapsed / duration);
            rect.localEulerAngles = new Vector3(angle, 0f, 0f);
            yield return null;
        }

        textComp.text = newText;
        elapsed = 0f;

        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float angle = Mathf.Lerp(90f, 0f, elapsed / duration);
            rect.localEulerAngles = new Vector3(angle, 0f, 0f);
            yield return null;
        }

        rect.localEulerAngles = Vector3.zero;
    }

    [Serializable]
    public struct NpcFinger
    {
        public RectTransform fingerTransform;
        public TextMeshProUGUI textComp;
    }

    /// <summary>
    /// The button's RectTransform is what gets laid out and bent, and fingerImage is whose sprite
    /// is swapped.
    /// </summary>
    [Serializable]
    public struct PlayerFinger
    {
        public Button button;
        public Image fingerImage;
        public TextMeshProUGUI textComp;
    }
}
