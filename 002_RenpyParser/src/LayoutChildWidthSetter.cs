/*
 * Keeps this object's RectTransform width equal to a target RectTransform's width plus
 * widthOffset, and leaves its height alone. When updateAutonomously is set, it resizes on enable
 * and again at the end of the frame after each language change, once the new text has been laid
 * out.
 */
using System;
using System.Collections;
using UnityEngine;

[ExecuteInEditMode]
public class LayoutChildWidthSetter : MonoBehaviour
{
	private void Awake()
	{
		this.rectTransform = base.GetComponent<RectTransform>();
		if (this.rectTransform == null)
		{
			// With no RectTransform there is nothing to size, so the object switches itself off.
			base.gameObject.SetActive(false);
		}
	}

	private void OnEnable()
	{
		if (this.updateAutonomously)
		{
			Renpy.CurrentLanguageSet += new Action<ExtendedSystemLanguage>(this.OnCurrentLanguageSet);
			this.RefreshSize();
		}
	}

	private void OnDisable()
	{
		if (this.updateAutonomously)
		{
			Renpy.CurrentLanguageSet -= new Action<ExtendedSystemLanguage>(this.OnCurrentLanguageSet);
		}
	}

	private void OnCurrentLanguageSet(ExtendedSystemLanguage language)
	{
		base.StartCoroutine(this.RefreshSizeDelayed(new WaitForEndOfFrame()));
	}

	public void RefreshSizeNextFrame()
	{
		base.StartCoroutine(this.RefreshSizeDelayed(null));
	}

	public IEnumerator RefreshSizeDelayed(YieldInstruction yieldType)
	{
		// A null yield, as passed by RefreshSizeNextFrame, resumes on the next frame.
		yield return yieldType;
		this.RefreshSize();
		yield break;
	}

	public void RefreshSize()
	{
		if (this.targetRectTransform == null)
		{
			return;
		}
		// Example: a target width of 300 and a widthOffset of 20 give a width of 320.
		this.rectTransform.sizeDelta = new Vector2(this.targetRectTransform.sizeDelta.x + this.widthOffset, this.rectTransform.sizeDelta.y);
	}

	public bool updateInEditor = true;

	public bool updateAutonomously = true;

	private RectTransform rectTransform;

	public RectTransform targetRectTransform;

	public float widthOffset;
}
