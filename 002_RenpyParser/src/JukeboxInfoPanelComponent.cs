/*
 * Reports when any of the info panel's four controls gains focus or hover. Awake adds an
 * EventTrigger to the skip back, skip forward, play/pause and loop controls, and each one routes
 * Select and PointerEnter to InfoButtonSelected.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class JukeboxInfoPanelComponent : MonoBehaviour
{
    public TextMeshProUGUI CurrentTrackTitle;
    public TextMeshProUGUI CurrentTrackProgress;
    public TextMeshProUGUI CurrentTrackLength;
    public Slider CurrentTrackProgressBar;
    public Button SkipBack;
    public Button SkipForward;
    public Button PlayPause;
    public Toggle Loop;
    public Image NormalSprite;
    public Image HighlightedSprite;

    public Action InfoButtonSelected;

    void Awake() {
        // Adds a new EventTrigger component each time Awake runs; the public listener fields below
        // keep references to them.
        skipBackListener = SkipBack.gameObject.AddComponent<EventTrigger>();
        skipForwardListener = SkipForward.gameObject.AddComponent<EventTrigger>();
        playPauseListener = PlayPause.gameObject.AddComponent<EventTrigger>();
        loopListener = Loop.gameObject.AddComponent<EventTrigger>();
        AddEntriesForTarget(skipBackListener);
        AddEntriesForTarget(skipForwardListener);
        AddEntriesForTarget(playPauseListener);
        AddEntriesForTarget(loopListener);
    }

    private void AddEntriesForTarget(EventTrigger target) {
        AddEventTriggerListener(target, EventTriggerType.Select, OnEventTrigger);
        AddEventTriggerListener(target, EventTriggerType.PointerEnter, OnEventTrigger);
    }

    /// <summary>
    /// Wraps callback.Invoke in a new entry for eventType and appends it, so a single trigger can
    /// hold several entries.
    /// </summary>
    public static void AddEventTriggerListener(EventTrigger trigger, EventTriggerType eventType, Action<BaseEventData> callback) {
        EventTrigger.Entry entry = new EventTrigger.Entry();
        entry.eventID = eventType;
        entry.callback.AddListener(callback.Invoke);
        trigger.triggers.Add(entry);
    }

    private void OnEventTrigger(BaseEventData eventData) {
        // Nothing happens when no handler is assigned.
        if (InfoButtonSelected != null) {
            InfoButtonSelected();
        }
    }

    /// <summary>
    /// These are built at runtime in Awake, so they are excluded from serialization.
    /// </summary>
    [NonSerialized]
    public EventTrigger skipBackListener;
    [NonSerialized]
    public EventTrigger skipForwardListener;
    [NonSerialized]
    public EventTrigger playPauseListener;
    [NonSerialized]
    public EventTrigger loopListener;
}
