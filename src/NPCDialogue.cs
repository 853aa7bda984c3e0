/*
 * Runs a branching conversation for one NPC whose lines, options, follow-up stages and option
 * commands are all looked up in DialogueManager by keys built from npcKey and the stage number.
 * StartDialogue checks that the NPC is alive and not hostile, locks player input, picks a start
 * stage from quest status or the default, and shows it. The UI then calls OnOptionSelected, which
 * raises events, runs any command text bound to that option, and either shows the target stage or
 * ends. EndDialogue restores input and the cursor, and rerolls the default stage from
 * laterStageIds. The open flag is the shared guard: beginning is refused while it is set, and
 * ending does nothing while it is clear.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

public class NPCDialogue : MonoBehaviour, Iinteractable
{
    public event Action OnDialogueEnded;
    /// <summary>
    /// Arguments are the stage id and the 1-based option number, so the first option arrives as 1.
    /// </summary>
    public event Action<int, int> OptionChosen;
    /// <summary>
    /// Raised with the stage id after the UI and mind map have been given that stage.
    /// </summary>
    public event Action<int> StageShown;
    /// <summary>
    /// Carries the raw command text of the chosen option before any built-in handling of it runs.
    /// </summary>
    public event Action<string> DialogueAction;

    public int CurrentStageId => _currentStageId;
    public bool IsDialogueOpen => _isDialogueOpen;

    [Serializable]
    public struct DialogueEntry
    {
        /// <summary>
        /// An empty questID makes DetermineStartStage skip this entry.
        /// </summary>
        public string questID;
        public QuestStatus requiredStatus;
        /// <summary>
        /// Entries are checked in list order, and the first one whose quest status matches supplies
        /// the start stage.
        /// </summary>
        public int startStageID;
    }

    [Header("Quest Settings")]
    public List<DialogueEntry> dialogueEntries;
    /// <summary>
    /// Pool drawn from in Awake and after each dialogue ends to replace defaultStageID; a null or
    /// empty array leaves the default as set.
    /// </summary>
    [SerializeField] private int[] laterStageIds;

    [Header("Refs")]
    public string npcKey;
    public HandsDialogueUI handDialogueUI;
    private GuardAI _guardAI;

    /// <summary>
    /// Start stage used when no quest entry matches; it is overwritten at runtime whenever
    /// laterStageIds has entries.
    /// </summary>
    public int defaultStageID = 1;

    public AudioSource npcAudioSource;
    public AudioClip[] npcTalkAudioClips;

    private int _currentStageId;
    /// <summary>
    /// Holds defaultStageID as it was before the first reroll, so ResetToStart can return to the
    /// authored stage.
    /// </summary>
    private int _initialStageId;
    /// <summary>
    /// Returned by DetermineNextStageId when an option has no usable target, which makes
    /// OnOptionSelected end the dialogue.
    /// </summary>
    private const int END_DIALOGUE_STAGE_ID = -1;

    private FPSInputs _fpsInputs;
    private PlayerInteraction _plrInteract;
    private LevelManager _levelManager;

    private bool _isDialogueOpen;

    public AmbientShootSound shootSoundsLure;
    
    public void Awake()
    {
        ResolveRefs();
        // This must be captured before ApplyRandomLaterStage runs, or the reset stage would be a
        // random later stage.
        _initialStageId = defaultStageID;
        // Passing false accepts any pick, even one equal to the current default.
        ApplyRandomLaterStage(false);
    }
    private void Start()
    {
        // Repeats the lookups for any reference still null after Awake; fields that are already
        // set are not searched again.
        ResolveRefs();
    }

    /// <summary>
    /// Each search runs only while its field is null, so a handDialogueUI assigned in the inspector
    /// is kept; passing true also finds inactive objects.
    /// </summary>
    private void ResolveRefs()
    {
        if (_fpsInputs == null)
        {
            _fpsInputs = FindObjectOfType<FPSInputs>(true);
        }
        if (_plrInteract == null)
        {
            _plrInteract = FindObjectOfType<PlayerInteraction>(true);
        }
        if (handDialogueUI == null)
        {
            handDialogueUI = FindObjectOfType<HandsDialogueUI>(true);
        }
        if (_levelManager == null)
        {
            _levelManager = FindObjectOfType<LevelManager>(true);
        }

        if (handDialogueUI == null)
        {
            Debug.LogError("DialogueUI and HandsDialogueUI were not found in the scene.");
        }
    }

    /// <summary>
    /// Checks run in order: a dead NPC cannot talk, a brawler decides alone, an enabled guard must
    /// be neutral and not running to an alarm, and a hostile turret blocks.
    /// </summary>
    public bool CanTalk()
    {
        if (!IsAliveForTalk())
        {
            return false;
        }

        BrawlerMelee brawler = GetComponentInParent<BrawlerMelee>();
        if (brawler != null)
            return !brawler.IsAggro;

        GuardAI guardAI = GetComponentInParent<GuardAI>();
        if (guardAI != null && guardAI.enabled)
        {
            TargetAlarmRunner runner = guardAI.GetComponent<TargetAlarmRunner>();
            if (runner != null && runner.IsRunningToAlarm)
            {
                return false;
            }

            if (!guardAI.IsNeutral)
            {
                return false;
            }
        }

        TurretPathGuard turret = GetComponent<TurretPathGuard>();
        if (turret == null)
        {
            turret = GetComponentInParent<TurretPathGuard>();
        }

        if (turret != null && turret.IsHostile)
        {
            return false;
        }

        return true;
    }

    private bool IsAliveForTalk()
    {
        HandleEnemyLifeDeath health = GetComponentInParent<HandleEnemyLifeDeath>();
        if (health == null)
        {
            health = GetComponentInChildren<HandleEnemyLifeDeath>();
        }

        // An NPC with no health component, on its parents or children, counts as alive.
        return health == null || !health._isDead;
    }

    public void StartDialogue()
    {
        BeginDialogue(false);
    }

    /// <summary>
    /// Skips the hostility checks in CanTalk but still needs the NPC alive, the game unpaused, this
    /// dialogue closed and the player not already in dialogue; returns whether it opened.
    /// </summary>
    public bool ForceStartDialogue()
    {
        return BeginDialogue(true);
    }

    private bool BeginDialogue(bool force)
    {
        if (_isDialogueOpen)
        {
            return false;
        }

        if (LevelManager.Instance != null && LevelManager.Instance.IsPaused)
        {
            return false;
        }

        if (force)
        {
            if (!IsAliveForTalk())
            {
                return false;
            }
        }
        else if (!CanTalk())
        {
            return false;
        }

        ResolveRefs();

        // The player is already in a dialogue, possibly with another NPC, so a second one is
        // refused.
        if (_fpsInputs != null && _fpsInputs.playerInDialogue)
        {
            return false;
        }

        // Cached so that EndDialogue releases the look on the same guard that started it.
        _guardAI = GetComponentInParent<GuardAI>();

        if (_plrInteract != null)
        {
            _plrInteract.Hide();
        }

        if (_fpsInputs != null)
        {
            _fpsInputs.ScopeHide();
        }

        if (_guardAI != null && _guardAI.enabled && _guardAI.IsNeutral)
        {
            _guardAI.BeginConversationLook();
        }

        if (npcAudioSource != null && npcTalkAudioClips != null && npcTalkAudioClips.Length > 0)
        {
            // The integer Random.Range excludes its maximum, so the index falls between 0 and
            // Length - 1.
            AudioClip clip = npcTalkAudioClips[UnityEngine.Random.Range(0, npcTalkAudioClips.Length)];
            if (clip != null)
            {
                npcAudioSource.PlayOneShot(clip);
            }
        }

        _currentStageId = DetermineStartStage();

        // The flag is set before ShowStage because ShowStage calls EndDialogue when the NPC line
        // is missing, and EndDialogue restores input only while the dialogue is open.
        _isDialogueOpen = true;
        CursorManager.Instance.RequestUnlockCursor();

        if (_fpsInputs)
        {
            _fpsInputs.playerInDialogue = true;
            _fpsInputs.LockInput();
            _fpsInputs.LockFPSLook();
        }

        NPCStartAnimation npcStart = GetComponentInParent<NPCStartAnimation>();
        if (npcStart == null)
        {
            npcStart = GetComponentInChildren<NPCStartAnimation>(true);
        }

        npcStart?.InterruptForDialogue();

        GetComponentInChildren<NPCAnimator>()?.SetTalking(true);

        ShowStage(_currentStageId);

        // Only for this one npcKey does opening the dialogue silence the lure's battle sound.
        if (npcKey == "NPC2" && shootSoundsLure != null)
        {
            shootSoundsLure.StopBattleSound();
        }

        return true;
    }

    /// <summary>
    /// Example: with entries [A needs Started → 5, B needs Completed → 9] and quest A Started, this
    /// returns 5; if nothing matches, it returns defaultStageID.
    /// </summary>
    private int DetermineStartStage()
    {
        foreach (var entry in dialogueEntries)
        {
            if (!string.IsNullOrEmpty(entry.questID))
            {
                QuestStatus status = QuestManager.Instance.GetQuestStatus(entry.questID);

                if (status == entry.requiredStatus)
                {
                    Debug.Log($"Condition Met: Quest {entry.questID} is {status}. Jumping to stage {entry.startStageID}");
                    return entry.startStageID;
                }
            }
        }
        
        return defaultStageID;
    }

    public void ShowStage(int stageId)
    {
        // The mind map jumps here too, so the options that follow belong to this stage.
        _currentStageId = stageId;
        // For npcKey "Guard" and stage 3, the keys are "Guard_Stage3_Line" and
        // "Player_Guard_Stage3_Keywords".
        string npcLineKey = $"{npcKey}_Stage{stageId}_Line";
        string npcLine = DialogueManager.Instance.GetText(npcLineKey);
        string lineKeyPlayer = $"Player_{npcKey}_Stage{stageId}_Keywords";
        string playerLine = DialogueManager.Instance.GetText(lineKeyPlayer);

        // A stage without an NPC line closes the dialogue instead of showing an empty panel.
        if (IsNotFound(npcLine, npcLineKey))
        {
            EndDialogue();
            return;
        }

        TurretPathGuard turret = GetComponent<TurretPathGuard>();
        if (turret == null)
        {
            turret = GetComponentInParent<TurretPathGuard>();
        }

        if (turret != null)
        {
            // A turret on this object or a parent may rewrite the NPC line for this stage.
            npcLine = turret.ApplyAnswersToLine(stageId, npcLine);
        }

        // Option texts keep key order, so a UI index i maps back to Option(i+1).
        List<string> currentOptions = FindPlayerOptionKeysForStage(npcKey, stageId);
        List<string> dialogueOptions = new List<string>();
        foreach (var key in currentOptions)
        {
            dialogueOptions.Add(DialogueManager.Instance.GetText(key));
        }

        if (handDialogueUI != null)
        {
            handDialogueUI.ShowDialogue(npcLine, dialogueOptions, this);
        }
        else
        {
            Debug.LogError("handDialogueUI was not found in the scene.");
        }

        // A stage with keywords opens the mind map on them.
        if (!IsNotFound(playerLine, lineKeyPlayer))
        {
            // Only the presence of keyword text matters; the mind map receives the stage id as a
            // string.
            FindObjectOfType<MindMapController>(true)?.StartMindMap(this, stageId.ToString());
        }

        StageShown?.Invoke(stageId);
    }

    /// <summary>
    /// optionIndex comes from the UI and starts at 0; it becomes the 1-based number used in keys,
    /// so index 0 reads Option1.
    /// </summary>
    public void OnOptionSelected(int optionIndex)
    {
        if (LevelManager.Instance != null && LevelManager.Instance.IsPaused)
        {
            return;
        }

        int optionNum = optionIndex + 1;
        OptionChosen?.Invoke(_currentStageId, optionNum);
        // CheckForEvents reads the same event key and handles commands written exactly as
        // "command:id" before the prefix checks below.
        CheckForEvents(_currentStageId, optionNum);

        string actionKey = $"Player_{npcKey}_Stage{_currentStageId}_Option{optionNum}_Event";
        string actionLine = DialogueManager.Instance.GetText(actionKey);

        if (!IsNotFound(actionLine, actionKey))
        {
            DialogueAction?.Invoke(actionLine);

            if (actionLine.StartsWith("TryDeliver"))
            {
                // Delivery is attempted only when the text has a part after a colon; a bare
                // "TryDeliver" falls through to the normal next-stage lookup.
                if (actionLine.Split(':').Length > 1)
                {
                    QuestDeliveryNPC delivery = GetComponent<QuestDeliveryNPC>();
                    if (delivery != null && !delivery.TryDeliverQuest())
                    {
                        Debug.Log("Условия не выполнены. Завершаем диалог.");
                        // A failed delivery jumps two stages past the current one, for example
                        // from stage 4 to stage 6, and skips the target-stage lookup.
                        _currentStageId += 2;
                        ShowStage(_currentStageId);
                        return;
                    }
                }
            }
            else if (actionLine.StartsWith("StartQuest"))
            {
                string[] parts = actionLine.Split(':');
                if (parts.Length > 1)
                {
                    QuestManager.Instance.SetQuestStatus(parts[1], QuestStatus.Started);
                }
            }
            else if (actionLine.StartsWith("CompleteQuest"))
            {
                string[] parts = actionLine.Split(':');
                if (parts.Length > 1)
                {
                    QuestManager.Instance.SetQuestStatus(parts[1], QuestStatus.Completed);
                }
            }
            else if (actionLine == "SummonTarget")
            {
                GrannyQuestDialogue granny = GetComponent<GrannyQuestDialogue>();
                granny?.SummonTarget();
            }
            else if (actionLine == "BrawlerThreaten")
            {
                BrawlersEncounter.Threaten();
            }
            else if (actionLine == "BrawlerAggro")
            {
                BrawlersEncounter.Aggro();
            }
            else if (actionLine == "EndLevel")
            {
                // Closing first restores input and the cursor before the level is won.
                EndDialogue();
                _levelManager.WinGame();
                return;
            }
            else if (actionLine == "EndSpeakWithTarget")
            {
                EndDialogue();

                // The runner is looked up on the parent chain first, then in children including
                // inactive ones.
                TargetAlarmRunner runner = GetComponentInParent<TargetAlarmRunner>();
                if (runner == null)
                {
                    runner = GetComponentInChildren<TargetAlarmRunner>(true);
                }

                runner?.RunToAlarm();
                return;
            }
        }

        // A command above may already have closed the dialogue, and continuing would make
        // ShowStage draw a stage while the dialogue is closed.
        if (!_isDialogueOpen) return;

        // A missing or non-numeric target stage ends the dialogue.
        int nextStage = DetermineNextStageId(_currentStageId, optionNum);
        if (nextStage != END_DIALOGUE_STAGE_ID)
        {
            _currentStageId = nextStage;
            ShowStage(_currentStageId);
        }
        else
        {
            EndDialogue();
        }
    }

    private void CheckForEvents(int stageId, int optionNum)
    {
        string eventKey = $"Player_{npcKey}_Stage{stageId}_Option{optionNum}_Event";
        string eventLine = DialogueManager.Instance.GetText(eventKey);

        if (!IsNotFound(eventLine, eventKey))
        {
            string[] parts = eventLine.Split(':');
            // Exactly two parts are needed, so "StartQuest:a:b" is ignored here.
            if (parts.Length == 2)
            {
                string command = parts[0];
                string questID = parts[1];

                if (command == "StartQuest") QuestManager.Instance.SetQuestStatus(questID, QuestStatus.Started);
                else if (command == "CompleteQuest") QuestManager.Instance.SetQuestStatus(questID, QuestStatus.Completed);
                else if (command == "EndDialogue") EndDialogue();
            }
        }
    }

    private List<string> FindPlayerOptionKeysForStage(string npcK, int stgId)
    {
        List<string> ops = new List<string>();
        // Probes Option1, Option2 and so on, and stops at the first missing key; if a stage
        // defines options 1, 2 and 4, only 1 and 2 are returned.
        for (int i = 1; ; i++)
        {
            string key = $"Player_{npcK}_Stage{stgId}_Option{i}";
            string val = DialogueManager.Instance.GetText(key);
            if (IsNotFound(val, key)) break;
            ops.Add(key);
        }
        return ops;
    }

    private int DetermineNextStageId(int currStgId, int optNum)
    {
        string targetKey = $"Player_{npcKey}_Stage{currStgId}_Option{optNum}_TargetStage";
        string val = DialogueManager.Instance.GetText(targetKey);
        if (IsNotFound(val, targetKey)) return END_DIALOGUE_STAGE_ID;
        // A value of "7" leads to stage 7, and text such as "abc" ends the dialogue.
        if (int.TryParse(val, out int nextStage)) return nextStage;
        return END_DIALOGUE_STAGE_ID;
    }

    public void EndDialogue()
    {
        if (!_isDialogueOpen)
        {
            return;
        }

        // Clearing the flag first makes any nested EndDialogue call return at the guard above.
        _isDialogueOpen = false;

        ResolveRefs();

        if (_plrInteract != null)
        {
            _plrInteract.Show();
        }

        if (_fpsInputs != null)
        {
            _fpsInputs.ScopeShow();
        }

        if (_fpsInputs != null)
        {
            _fpsInputs.playerInDialogue = false;
            _fpsInputs.UnlockInput();
            _fpsInputs.UnlockFPSLook();
        }

        if (handDialogueUI != null)
        {
            handDialogueUI.CloseDialogue();
        }
        CursorManager.Instance.RequestLockCursor();

        Debug.Log("Диалог завершен.");

        if (_guardAI != null && _guardAI.enabled)
        {
            _guardAI.EndConversationLook();
        }

        GetComponentInChildren<NPCAnimator>()?.SetTalking(false);

        // Rerolled after every conversation, so the next start picks up the new default when no
        // quest entry matches.
        ApplyRandomLaterStage(true);

        // Raised last, once input, UI and the animation state are restored.
        OnDialogueEnded?.Invoke();
    }

    private void ApplyRandomLaterStage(bool avoidCurrent)
    {
        if (laterStageIds == null || laterStageIds.Length == 0)
        {
            return;
        }

        int stageId = laterStageIds[Random.Range(0, laterStageIds.Length)];
        if (avoidCurrent && laterStageIds.Length > 1)
        {
            // Retries at most 8 times while the pick equals the current default. With [2, 3] and
            // default 2, it usually moves to 3 but can stay at 2. With a single entry, no retry
            // happens.
            for (int attempts = 0; stageId == defaultStageID && attempts < 8; attempts++)
            {
                stageId = laterStageIds[Random.Range(0, laterStageIds.Length)];
            }
        }

        defaultStageID = stageId;
    }
    
    public bool IsNotFound(string textValue, string originalKey)
    {
        // Missing text is recognised by the two marker forms built from the key, for example
        // "#Guard_Stage3_Line_NOT_FOUND#".
        return textValue == $"#{originalKey}_NOT_FOUND#" || textValue == $"#{originalKey}_NO_LANG_LOADED#";
    }

    public void ResetToStart()
    {
        if (_isDialogueOpen)
        {
            EndDialogue();
        }
        
        // Sets only the current stage; defaultStageID keeps its latest rerolled value.
        _currentStageId = _initialStageId;
    }

    public void Interact()
    {
        StartDialogue();
    }

    public Transform GetTransform()
    {
        return transform;
    }
}
