/*
 * Shows a white image that fades from opaque to clear over 0.75 seconds with ease-out after each
 * enable, then deactivates itself.
 */
using System;
using RenPyParser.Transforms;
using UnityEngine;
using UnityEngine.UI;

public class MainMenuFadeImage : Image
{
	private void Update()
	{
		// DateTime.Now is used rather than Unity time, so the fade ignores the time scale.
		float progress = (float)(DateTime.Now - this.m_StartTime).TotalSeconds;
		progress = RenpyEasedTransform.EaseOut(Mathf.Clamp01(progress / m_Duration));
		float alpha = Mathf.Lerp(1f, 0f, progress);
		this.color = new Color(1f, 1f, 1f, alpha);
		if (alpha <= 0f)
		{
			base.gameObject.SetActive(false);
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		this.m_StartTime = DateTime.Now;
		this.color = new Color(1f, 1f, 1f, 1f);
	}

	private const float m_Duration = 0.75f;

	private DateTime m_StartTime;
}
