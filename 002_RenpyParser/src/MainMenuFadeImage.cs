using System;
using RenPyParser.Transforms;
using UnityEngine;
using UnityEngine.UI;

public class MainMenuFadeImage : Image
{
	private void Update()
	{
		float num = (float)(DateTime.Now - this.m_StartTime).TotalSeconds;
		num = RenpyEasedTransform.EaseOut(Mathf.Clamp01(num / m_Duration));
		float num2 = Mathf.Lerp(1f, 0f, num);
		this.color = new Color(1f, 1f, 1f, num2);
		if (num2 <= 0f)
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
