/*
 * Trigger volume that starts a dialogue with the NPC named speakerName when the player enters,
 * pacifying the listed brawlers first. If the speaker is missing or cannot talk, or a brawler dies
 * before the dialogue starts, it asks PainterQuestDirector to drop the item and deactivates
 * itself. Static Threaten and Aggro let other code pacify or aggro every brawler at once.
 */
using System.Collections.Generic;
using UnityEngine;

public class BrawlersEncounter : MonoBehaviour
{
    [SerializeField] string speakerName;
    [SerializeField] List<BrawlerMelee> brawlerMelees;

    bool _started;
    NPCDialogue _speaker;

    void Start()
    {
        foreach (BrawlerMelee brawler in brawlerMelees)
        {
            brawler.Pacify();

        }
    }

    void OnTriggerEnter(Collider other)
    {
        if (_started || !IsPlayer(other)) return;

        _speaker = FindSpeaker();
        if (_speaker == null || !_speaker.CanTalk())
        {
            CancelDialogueAndDropItem();
            return;
        }

        foreach (BrawlerMelee brawler in brawlerMelees)
        {
            brawler.Pacify();
        }

        _started = true;
        _speaker.StartDialogue();
    }

    public static void NotifyBrawlerDied()
    {
        // FindObjectOfType skips inactive objects, so once this trigger has deactivated itself the
        // call finds nothing and the director is not asked again from here.
        BrawlersEncounter encounter = FindObjectOfType<BrawlersEncounter>();
        if (encounter != null)
            encounter.CancelDialogueAndDropItem();
    }

    void CancelDialogueAndDropItem()
    {
        // The director is asked to drop the item even when the dialogue is already running; only
        // the self-deactivation is skipped.
        PainterQuestDirector director = FindObjectOfType<PainterQuestDirector>();
        if (director != null)
            director.EnsureItemDropped();

        if (_started) return;          // диалог уже идёт — тут ничего не делаем

        _started = true;
        gameObject.SetActive(false);   // trigger больше не сработает → диалог не стартует
    }

    public static void Threaten()
    {
        PainterQuestDirector director = FindObjectOfType<PainterQuestDirector>();
        if (director != null)
            director.ForceDropFromCarrier();   // предмет роняется сейчас

        BrawlerMelee.PacifyAll();
    }

    public static void Aggro()
    {
        // Найти игрока (текущая схема — по тегу "Player")
        GameObject playerGo = GameObject.FindGameObjectWithTag("Player");
        if (playerGo == null) return;

        BrawlerMelee.AggroAll(playerGo.transform);
    }

    NPCDialogue FindSpeaker()
    {
        // Matches by GameObject name and returns the first hit from FindObjectsOfType, whose order
        // is not defined if several speakers share the name.
        NPCDialogue[] speakers = FindObjectsOfType<NPCDialogue>();
        for (int i = 0; i < speakers.Length; i++)
        {
            if (speakers[i].gameObject.name == speakerName)
                return speakers[i];
        }
        return null;
    }

    static bool IsPlayer(Collider other)
    {
        // Also checks the root object, so a child collider of the player counts as the player.
        return other.CompareTag("Player") || (other.transform.root != null && other.transform.root.CompareTag("Player"));
    }
}
