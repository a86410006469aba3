/*
 * Shows unlock notifications one at a time through an Animator and a Canvas. A request that
 * arrives while a toast is playing goes into a queue, and Update shows the next queued toast as
 * soon as the ShowUnlock layer is back in its Wait state with no pending trigger. The canvas is
 * enabled when a toast starts and is disabled on Start and through DisableToast.
 */
using System.Collections.Generic;
using RenpyParser;
using TMPro;
using UnityEngine;

public class UnlockToast : MonoBehaviour
{
    public TextMeshProUGUI ToastText;
    public float DisplayTime;
    public Animator AnimatorComponent;

    private readonly int ShowUnlockTrigger = Animator.StringToHash("ShowUnlock");
    private readonly int WaitState = Animator.StringToHash("Wait");
    private readonly int DisplayTimeVariable = Animator.StringToHash("DisplayTime");

    private int ShowUnlockLayer;

    private readonly Queue<ToastInfo> QueuedToasts = new Queue<ToastInfo>();

    private void Start()
    {
        ShowUnlockLayer = AnimatorComponent.GetLayerIndex("ShowUnlock");
        // The animator gets the reciprocal of DisplayTime, so a DisplayTime of 4 gives 0.25.
        AnimatorComponent.SetFloat(DisplayTimeVariable, 1.0f / DisplayTime);

        DisableToast();
    }

    private bool IsShowingToast()
    {
        var currentState = AnimatorComponent.GetCurrentAnimatorStateInfo(ShowUnlockLayer);
        var showUnlockTrigger = AnimatorComponent.GetBool(ShowUnlockTrigger);

        // A toast counts as busy while the layer is in any state other than Wait, and also while
        // the trigger is set but not yet consumed. This stops two toasts from starting in the same
        // frame.
        return currentState.shortNameHash != WaitState || showUnlockTrigger;
    }

    public void ShowUnlock(UnlockInfo unlockInfo)
    {
        // Unlocks with ShowNotification off produce no toast and are not queued.
        if (!unlockInfo.ShowNotification) { return; }

        var localisedName = Renpy.Text.GetLocalisedString(unlockInfo.DisplayName, LocalisedStringPostProcessing.None, "persistent", false);

        ShowToast(new ToastInfo { ToastText = localisedName });
    }

    public void ShowToast(ToastInfo toastInfo)
    {
        if (IsShowingToast())
        {
            // Queued toasts keep their arrival order.
            QueuedToasts.Enqueue(toastInfo);
            return;
        }

        ToastText.text = toastInfo.ToastText;

        EnableToast();

        AnimatorComponent.SetTrigger(ShowUnlockTrigger);
    }

    private void Update()
    {
        // At most one queued toast is shown per frame, and only once the previous one has
        // finished.
        if (QueuedToasts.Count > 0 && !IsShowingToast())
        {
            var toastInfo = QueuedToasts.Dequeue();
            ShowToast(toastInfo);
        }
    }

    public struct ToastInfo
    {
        public string ToastText;
    }

    public void EnableToast()
    {
        gameObject.GetComponent<Canvas>().enabled = true;
    }

    public void DisableToast()
    {
        gameObject.GetComponent<Canvas>().enabled = false;
    }
}
