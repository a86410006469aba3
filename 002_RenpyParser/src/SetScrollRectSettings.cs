/*
 * Applies ScrollRect settings from a ScrollRectSettings asset for the current input modality when
 * enabled, and again whenever the modality changes while enabled.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(ScrollRect))]
public class SetScrollRectSettings : MonoBehaviour 
{
    [Header("If not defined for a platform, the default scroll sensitivity will be used")]
    public ScrollRectSettings scrollRectSettings;

    private ScrollRect scrollRect;

    void Awake()
    {
        scrollRect = GetComponent<ScrollRect>();
    }

    void OnEnable()
    {
        RefreshScrollRectSettings(Renpy.Input.CurrentInputModality);
        // Subscribed only while enabled; OnDisable removes the handler.
        Renpy.Input.ModalityChangedEvent += OnModalityChanged;
    }

    void OnDisable()
    {
        Renpy.Input.ModalityChangedEvent -= OnModalityChanged;
    }

    private void OnModalityChanged(RenpyInputModality newModality)
    {
        RefreshScrollRectSettings(newModality);
    }

    public void RefreshScrollRectSettings(RenpyInputModality modality)
    {
    	if (scrollRectSettings == null)
    	{
    		return;
    	}

    	// Every matching entry is applied in order, so the last match wins; with no match or no
    	// asset, the ScrollRect keeps its current values.
    	for (int iSetting = 0; iSetting < scrollRectSettings.entries.Count; ++iSetting)
    	{
    		ScrollRectSettings.SettingEntry entry = scrollRectSettings.entries[iSetting];
    		if (modality == entry.inputModality)
    		{
    			// An entry without requirePlatformMatch applies on any platform.
    			if (!entry.requirePlatformMatch || entry.RuntimePlatformMatch(Application.platform))
    			{
    				scrollRect.movementType = entry.movementType;
    				scrollRect.elasticity = entry.elasticity;
    				scrollRect.inertia = entry.inertia;
    				scrollRect.decelerationRate = entry.decelerationRate;
    				scrollRect.scrollSensitivity = entry.scrollSensitivity;
    			}
    		}
    	}
    }
}
