/*
 * Plays a scripted boot log, then hides its visuals, plays a boot sound and hands over to the
 * login app. Awake localises the static labels and prepares a reader over the line asset.
 * OnAppStart shows the objects in HideOnComplete and starts Sequence, which prints lines with
 * delays, handles two special markers and finally sets m_SequenceFinished. OnAppUpdate returns
 * Login once that flag or the skip flag is set.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace RenpyLauncher
{
	public class BootupApp : LauncherApp
	{
		public RectTransform ChildCanvas;
		public TextMeshProUGUI label;

		private bool m_SequenceFinished;
		public TextAsset linesAsset;
		private StringReader m_StringReader;

		public Button SkipButton;
		private bool m_Skip;
		int k_NumLines = 28;
		private const int k_LineLength = 93;
		public GameObject[] HideOnComplete;
		public AudioClip BootAudioClip;

		[Header("Localization")]
		public TextMeshProUGUI DDLCText;
		public TextMeshProUGUI checkSystemText;
		public TextMeshProUGUI biosText;
		public TextMeshProUGUI skipIntroText;

		/// <summary>
		/// Screens narrower than 16:9 (aspect below 1.777777) get 38 lines instead of 28; a 4:3
		/// display, aspect about 1.33, takes the 38-line value.
		/// </summary>
		private void HandleResolution()
		{
			if (Camera.main.aspect < 1.777777)
			{
				k_NumLines = 38;
			}

		}

		/// <summary>
		/// Fills the static labels from localisation keys: DDLCText and biosText are cleared, and
		/// the system information block is built as one string with a blank line after its title.
		/// </summary>
		public void SetLocalization()
		{
			DDLCText.text = "";
			string checkSystemLinesText = Renpy.Text.GetLocalisedString("Commander Legacy BIOS v2d rev4", RenpyParser.LocalisedStringPostProcessing.None) + "\n \n";
			checkSystemLinesText += Renpy.Text.GetLocalisedString("Type: Binary Thin Client", RenpyParser.LocalisedStringPostProcessing.None) + "\n";
			checkSystemLinesText += Renpy.Text.GetLocalisedString("68030 @40MHz", RenpyParser.LocalisedStringPostProcessing.None) + "\n";
			checkSystemLinesText += Renpy.Text.GetLocalisedString("Chip RAM: 2MB", RenpyParser.LocalisedStringPostProcessing.None) + "\n";
			checkSystemLinesText += Renpy.Text.GetLocalisedString("Fast RAM: 8MB", RenpyParser.LocalisedStringPostProcessing.None) + "\n";
			checkSystemLinesText += Renpy.Text.GetLocalisedString("Extended RAM: 4194304MB", RenpyParser.LocalisedStringPostProcessing.None);
			checkSystemText.text = checkSystemLinesText;

			biosText.text = "";

			skipIntroText.text = Renpy.Text.GetLocalisedString("Skip Intro", RenpyParser.LocalisedStringPostProcessing.None);
		}

		public void Awake()
		{
			SetLocalization();
			HandleResolution();
			// The reader is consumed by Sequence, so its lines are read once per instance.
			m_StringReader = new StringReader(linesAsset.text);

			if (LauncherMain.IsMobileVersion())
			{
				SkipButton.transform.GetComponent<RectTransform>().localScale = new Vector3(1.4f, 1.4f);
				RectTransform rectTransform = ChildCanvas;
				// On mobile the whole child canvas is inset 100 units at the sides and 20 at top
				// and bottom.
				rectTransform.offsetMin = new Vector2(100f, 20f);
				rectTransform.offsetMax = new Vector2(-100f, -20f);
			}
		}

		public override void OnAppStart()
		{
			// Show elements
			foreach (GameObject go in HideOnComplete)
			{
				// These objects are re-shown here because Sequence hides them when it finishes;
				// null entries are skipped.
				if (go != null)
				{
					go.SetActive(true);
				}
			}

			StartCoroutine(Sequence());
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

		private IEnumerator Sequence()
		{
			label.text = "";

			while (true)
			{
				var line = m_StringReader.ReadLine();
				if (line == null)
					break;

				double t = 0;
				// Same line format as the BIOS screen: a bracketed delay, then the text; a failed
				// parse leaves t at 0.
				double.TryParse((line.Substring(1, line.IndexOf(']') - 1)), NumberStyles.Float, CultureInfo.InvariantCulture, out t);
				line = line.Substring(line.IndexOf(']') + 1);

				int HitDelLocation = line.IndexOf("[HIT_DEL]");
				int SpinnerLocation = line.IndexOf("[SPINNER]");
				System.String prev;

				// The prompt shows for one second, then is replaced by WAIT... by rebuilding from
				// the saved earlier text instead of appending; the line's own delay is not used.
				if (HitDelLocation >= 0)
				{
					prev = label.text;
					label.text = prev + Renpy.Text.GetLocalisedString("Press HELP key to enter SETUP", RenpyParser.LocalisedStringPostProcessing.None) + "\n";
					yield return new WaitForSeconds(1f);
					label.text = prev + Renpy.Text.GetLocalisedString("WAIT...", RenpyParser.LocalisedStringPostProcessing.None) + "\n";
				}
				else if (SpinnerLocation >= 0)
				{
					// Spinner: three rounds of eight frames at 0.05 seconds each, about 1.2
					// seconds in all, with a dot added after each round, so the text ends as LINK:
					// ...Connection Established after the earlier lines.
					System.String localisedText = label.text + Renpy.Text.GetLocalisedString("LINK", RenpyParser.LocalisedStringPostProcessing.None) + ": ";
					prev = localisedText;
					int count = 0;
					char[] chars = {'\\', '|', '/', '-'};
					for (int j = 0; j < 3; j++)
					{
						for (long i = 0; i < 8; i++)
						{
							// i % 4 makes each round of eight frames cycle through the four
							// characters twice.
							label.text = prev + chars[i % chars.Length];
							count++;
							yield return new WaitForSeconds(0.05f);
						}
						prev += ".";
					}
					localisedText = prev;

					label.text = localisedText + Renpy.Text.GetLocalisedString("Connection Established", RenpyParser.LocalisedStringPostProcessing.None);
				}
				else if (line.Trim().Length > 0)
				{
					label.text += Renpy.Text.GetLocalisedString(line, RenpyParser.LocalisedStringPostProcessing.None) + "\n";

					if (t > 0)
					{
						yield return new WaitForSeconds((float)t);
					}
				}
			}

			// After the last line the visuals are hidden, looping audio is stopped and the boot
			// clip gets 1.75 seconds before the flag lets OnAppUpdate move on.
			yield return new WaitForSeconds(0.1f);

			// hide ag, logo, bg image
			foreach (GameObject go in HideOnComplete)
			{
				if (go != null)
				{
					go.SetActive(false);
				}
			}

			LauncherMain.soundSource.StopLoopingAudio();
			LauncherMain.soundSource.PlayGUI(BootAudioClip);
			yield return new WaitForSeconds(1.75f);

			m_SequenceFinished = true;

			yield return null;
		}

		public override LauncherAppId OnAppUpdate()
		{
			// Skipping and finishing both lead to Login.
			if (m_Skip)
				return LauncherAppId.Login;
			if (m_SequenceFinished)
				return LauncherAppId.Login;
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
			return SkipButton.gameObject;
		}
	}
}
