/*
 * Hides the linked UnlockToast's canvas when AnimationComplete is called.
 */
using UnityEngine;

public class UnlockToastAnimationRx : MonoBehaviour
{
    public UnlockToast UnlockToast;

    public void AnimationComplete()
    {
        UnlockToast.DisableToast();
    }
}
