/*
 * Shows a timed BIOS-style text screen when the launcher opens this app, printing lines from a
 * text asset one by one with delays while a buzz loop plays. OnAppStart turns on bloom
 * post-processing and starts two coroutines. Sequence sets a flag when the text is done, and
 * OnAppUpdate reads that flag or the skip flag set by the button to choose the next app.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.PostProcessing;

namespace RenpyLauncher
{
	public class BiosApp : LauncherApp
	{
		/// <summary>
		/// Static, so it stays true once any BIOS screen has started.
		/// </summary>
		public static bool shownAtLeastOnce;

		public TextMeshProUGUI label;

		private bool m_SequenceFinished;
		public TextAsset lines;
		private StringReader m_StringReader;
		public AudioClip BuzzClip;
		public Button SkipButton;
		public PostProcessVolume globalPostProcessVolume;
		public PostProcessLayer cameraPostProcessLayer;

		private bool m_Skip;

		[Header("Localization")]
		public TextMeshProUGUI SkipIntroText;

		public void Awake()
		{
			// The reader is created once here and consumed by Sequence, so its lines are read once
			// per instance.
			m_StringReader = new StringReader(lines.text);

			if(LauncherMain.IsMobileVersion())
			{
				SkipButton.transform.GetComponent<RectTransform>().localScale = new Vector3(1.4f, 1.4f);
				RectTransform labelRectTransform = label.gameObject.transform as RectTransform;
				labelRectTransform.offsetMin = new Vector2(100f, 20f);
				labelRectTransform.offsetMax = new Vector2(-100f, -20f);
			}

			SetupLocalization();
			Renpy.LauncherMain.LoadPreferences();
		}

		private void SetupLocalization()
		{
			SkipIntroText.text = Renpy.Text.GetLocalisedString("Skip Intro", RenpyParser.LocalisedStringPostProcessing.None);
		}

		public override void OnAppStart()
		{
			shownAtLeastOnce = true;

			cameraPostProcessLayer.enabled = true;
			globalPostProcessVolume.enabled = true;
			// These overrides change the shared profile, so every volume using that profile gets
			// the stronger bloom.
			globalPostProcessVolume.sharedProfile.GetSetting<Bloom>().enabled.Override(true);
			globalPostProcessVolume.sharedProfile.GetSetting<Bloom>().intensity.Override(4.0f);
			globalPostProcessVolume.sharedProfile.GetSetting<Bloom>().threshold.Override(0.65f);
			globalPostProcessVolume.sharedProfile.GetSetting<Bloom>().diffusion.Override(4.0f);
			globalPostProcessVolume.sharedProfile.GetSetting<Bloom>().fastMode.Override(true);
			globalPostProcessVolume.sharedProfile.GetSetting<Blur>().enabled.Override(false);

			StartCoroutine(Sequence());
			StartCoroutine(PlayBackgroundAudio());
			// StartCoroutine runs Sequence up to its first yield immediately, but Sequence cannot
			// finish before yielding, so resetting the flag here still happens before it could be
			// set.
			m_SequenceFinished = false;

			if (LauncherMain.s_IntroSkipButtonEnabled)
			{
				SkipButton.gameObject.SetActive(true);
				EventSystem.current.SetSelectedGameObject(SkipButton.gameObject);
			}
			else
			{
				SkipButton.gameObject.SetActive(false);
			}
		}

		public void OnSkipButton()
		{
			m_Skip = true;
		}

		IEnumerator PlayBackgroundAudio()
		{
			LauncherMain.soundSource.PlayGUILoop(BuzzClip);
			yield return new WaitForSeconds(0.4f);
			LauncherMain.soundSource.SetGUILoopVolume(0.4f);
		}

		IEnumerator Sequence()
		{
			label.text = "";

			while (true)
			{
				var line = m_StringReader.ReadLine();
				if (line == null)
					break;

				double t = 0;
				// Each line starts with a bracketed delay, as in [0.5]Memory test, which gives t =
				// 0.5 and the text Memory test. A delay that fails to parse leaves t at 0, so no
				// wait follows.
				double.TryParse((line.Substring(1, line.IndexOf(']') - 1)), NumberStyles.Float, CultureInfo.InvariantCulture, out t);
				line = line.Substring(line.IndexOf(']') + 1);
				// The [HIT_DEL] marker pushes the prompt down with blank lines and never waits,
				// whatever the delay.
				if (line.IndexOf("[HIT_DEL]") >= 0)
				{
					label.text += "\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n\n" + Renpy.Text.GetLocalisedString("Press HELP key to enter SETUP", RenpyParser.LocalisedStringPostProcessing.None) + "\n";
				}
				else if (line.Trim().Length > 0)
				{
					string localizedText = "";

					// These two exact lines are shown as written instead of being looked up for
					// localisation.
					if (line == "8:33" || line == "3,4,4")
					{
						localizedText = line;
					}
					else
					{
						localizedText = Renpy.Text.GetLocalisedString(line, RenpyParser.LocalisedStringPostProcessing.None);
					}

					label.text += localizedText + "\n";

					// The delay runs after the line is shown; a delay-only line with no text adds
					// nothing and does not wait.
					if (t > 0)
					{
						yield return new WaitForSeconds((float)t);
					}
				}
			}

			yield return new WaitForSeconds(2.0f);

			m_SequenceFinished = true;

			yield return null;
		}

		public override LauncherAppId OnAppUpdate()
		{
			// Skip is checked first and jumps straight to Login, bypassing BootUp.
			if (m_Skip)
				return LauncherAppId.Login;
			else if (m_SequenceFinished)
				return LauncherAppId.BootUp;
			return LauncherAppId.None;
		}

		public override bool SupportsMiniPlayer()
		{
			return false;
		}

		public override void OnAppClose()
		{

		}

		public override GameObject DefaultSelectedObject()
		{
			if (LauncherMain.s_IntroSkipButtonEnabled) return SkipButton.gameObject;
			return null;
		}
	}
}
