/*
 * Binds one gallery entry to a thumbnail button. It checks the entry's unlock progress to decide
 * whether it is locked, shows the sprite and the new marker only when unlocked, and passes clicks
 * to the callback that GallerySection assigns before calling SetEntryInfo.
 */
using System.Linq;
using UnityEngine;
using TMPro;
using UnityPS;
using UnityEngine.UI;
using UnityEngine.Events;

public class SceneThumbnail : MonoBehaviour
{
	public System.Action<GalleryConfiguration.GalleryEntry> OnThumbnailSelected;
	public GalleryConfiguration.GalleryEntry EntryInfo;
	
	public GameObject IsNewObject;
	public Image ThumbNailImage;
	public ButtonSelectionState Button;

	private bool m_Locked;

	[System.NonSerialized] public GallerySection gallerySection;

	[System.NonSerialized] public int sectionIndex;

	[System.NonSerialized] public int elementIndex;

	public void Start()
	{
		this.Button.ButtonSelectionStateChanged.AddListener(OnSelectionStateChanged);
	}

	void OnSelectionStateChanged(ButtonSelectionState.ButtonSelectionStateEnum state) {
		if(state == ButtonSelectionState.ButtonSelectionStateEnum.Selected)
		{
			Button.Select();
		}
	}
	public void SetEntryInfo(GalleryConfiguration.GalleryEntry galleryEntry, Sprite thumbNailSprite, long lastViewedTime, GallerySection gallerySection, int sectionIndex, int elementIndex, bool skipUnlockChecks = false)
	{
		this.EntryInfo = galleryEntry;
		m_Locked = false;
		long completionTime = 0;

		//If no unlock ID, assume it's in the gallery because it's been unlocked (e.g. for first time player in story scenes)
		if (!string.IsNullOrEmpty(galleryEntry.UnlockId))
		{
			var unlockProgress = UnlockSystem.Instance.GetUnlockProgress(this.EntryInfo.UnlockId);
			if (unlockProgress == null)
			{
				Debug.LogError($"Gallery Error - could not find unlock {galleryEntry.UnlockId}");
			}
			// A missing unlock record is only logged and leaves the entry unlocked with completion
			// time 0, so an unknown id still shows its thumbnail.
			m_Locked = unlockProgress != null && !unlockProgress.Completed;
			completionTime = (unlockProgress == null) ? 0 : unlockProgress.CompletionTime;
		}

		// Locked thumbnails keep whatever image and marker state the prefab had.
		if (!m_Locked)
		{
			this.ThumbNailImage.sprite = thumbNailSprite;
			// The marker shows when the unlock happened after the last gallery visit, for example
			// completion 500 against last viewed 400.
			this.IsNewObject.SetActive(completionTime > lastViewedTime);
		}

		this.gallerySection = gallerySection;
		this.sectionIndex = sectionIndex;
		this.elementIndex = elementIndex;
	}

	public void OnSelected()
	{
		// Clicks on locked entries do nothing, so the callback never sees them.
		if (this.m_Locked)
			return;

		// Once opened, the entry is no longer marked as new on this thumbnail.
		this.IsNewObject.SetActive(false);
		OnThumbnailSelected.Invoke(this.EntryInfo);
	}
}
