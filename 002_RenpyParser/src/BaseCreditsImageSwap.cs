/*
 * Shows either an unlock or a lock sprite each time the object is enabled. With a main base
 * assigned, the choice comes from a persistent "clear" flag array indexed by imageIndex and a
 * global "clearall" flag. Without one, even indices show locked and odd ones unlocked.
 */
using UnityEngine;
using UnityEngine.UI;

public class BaseCreditsImageSwap : MonoBehaviour
{
    [HideInInspector]
    public RenpyMainBase mainBase;

    [Space]
    public int imageIndex;

    public Sprite unlockImage;
    public Sprite lockImage;

    public Image image;

    public void OnEnable()
    {
        image.enabled = true;
        image.sprite = unlockImage;

        // The sprite starts as unlocked and is only replaced when the check fails.
        if (mainBase != null)
        {
            if (!IsUnlocked())
            {
                image.sprite = lockImage;
            }
        }
        else if (imageIndex % 2 == 0)
        {
            image.sprite = lockImage;
        }
    }

    public void DisableImage()
    {
        image.enabled = false;
    }

    bool IsUnlocked()
    {
        float[] clearReadOnly = mainBase.GetExecutionContext().GetFromPersistent<float[]>("clear");
        float clear = mainBase.GetExecutionContext().GetFloatFromPersistent("clearall");

        // An index outside the array falls back to the global flag alone, so "clearall" unlocks
        // every image.
        if(imageIndex >= 0 && imageIndex < clearReadOnly.Length)
        {
            return IsFloatTrue(clearReadOnly[imageIndex]) || IsFloatTrue(clear);
        }

        return IsFloatTrue(clear);
    }

    bool IsFloatTrue(float value)
    {
        // Any value not approximately zero counts as set, so 0.5 and -1 both unlock.
        return !Mathf.Approximately(value, 0);
    }
}
