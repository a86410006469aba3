/*
 * Runs the launcher's login screen. On start it keeps the login prompt's glyph in step with
 * input-modality changes, seeds bloom and blur settings on the shared post-processing profile and
 * starts the Sequence coroutine. Sequence fades in from black while ramping bloom down, waits for
 * the overlay canvas fade, then waits for a submit or a click. After that it asks LauncherMain to
 * load the launcher and preferences, shows a spinner and clears blur, and holds while a save or
 * load is still processing. When Sequence ends it sets m_SequenceFinished, which makes OnAppUpdate
 * return Desktop; OnAppClose removes the modality handler.
 */
using GDX.Utilities;
using System;
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.UI;
using UnityPS;

namespace RenpyLauncher
{
	public class LoginApp : LauncherApp
	{
		/// <summary>
		/// Set only at the end of Sequence; OnAppUpdate polls it to switch to the desktop.
		/// </summary>
		private bool m_SequenceFinished = false;

		public Image BackgroundLogo = null;

		public Image Spinner = null;

		public Image FadeFromBlack;

		public Canvas NoEffectsCanvas = null;

		public PostProcessVolume globalPostProcessVolume;

		public PostProcessLayer cameraPostProcessLayer;

		[Header("Localization")]
		public TextMeshProUGUI label;

		/// <summary>
		/// Handshake between FadeNoEffectsCanvas and Sequence: the fade sets it to true when done,
		/// and Sequence waits on it.
		/// </summary>
		private bool fadeInComplete;

		private int m_Hour = 0;

		private int m_Minute = 0;

		public void SetupLocalization(string glyph)
		{

			//the mobile version does not include the button icon.
			if (LauncherMain.IsMobileVersion())
			{
				label.text = Renpy.Text.GetLocalisedString("Login");
			}
			else
			{
				// Three line breaks go before the prompt, and the [SELECT] token is replaced with
				// the glyph string; Replace acts on the whole string, so the token is also
				// replaced if it appears in the localized text.
				label.text = ("\n\n\n[SELECT] " + Renpy.Text.GetLocalisedString("Login")).Replace("[SELECT]", glyph);
			}
		}

		/// <summary>
		/// Ignores the new modality and asks the input manager for the current login glyph, so the
		/// prompt follows a switch between input devices.
		/// </summary>
		private void RefreshLoginText(RenpyInputModality newModality)
		{
			SetupLocalization(RenpyInputManager.Instance.GetControllerGlyph(RenpyInputManager.GlyphType.Login));
		}

		public override void OnAppStart()
		{
			LauncherMain.LoadDDLCScene = true;
			// Removed again in OnAppClose.
			RenpyInputManager.Instance.ModalityChangedEvent += this.RefreshLoginText;
			// Gives the label the same sprite asset as the tooltip text, for drawing the glyph.
			label.spriteAsset = Renpy.Input.TooltipTextObject.spriteAsset;
			RefreshLoginText(RenpyInputManager.Instance.CurrentInputModality);

			Spinner.gameObject.SetActive(false);

			cameraPostProcessLayer.enabled = false;
			globalPostProcessVolume.enabled = false;
			// These values are written to sharedProfile, the profile asset itself, and are the
			// starting values that Sequence reads and ramps down: intensity 8, threshold 0.8,
			// diffusion 7.
			Bloom bloom = globalPostProcessVolume.sharedProfile.GetSetting<Bloom>();
			bloom.enabled.Override(true);
			bloom.intensity.Override(8.0f);
			bloom.threshold.Override(0.8f);
			bloom.diffusion.Override(7.0f);
			bloom.fastMode.Override(true);

			Blur blur = globalPostProcessVolume.sharedProfile.GetSetting<Blur>();
			blur.enabled.Override(true);
			blur.downsample.Override(2);
			blur.blurSize.Override(5.0f);
			blur.blurIterations.Override(3);

			// StartCoroutine runs Sequence up to its first yield before returning; the canvas
			// alpha of 0 and opaque black set below match what that first frame already set.
			StartCoroutine(Sequence());

			m_SequenceFinished = false;

			// The canvas that is composited via an overlay
			NoEffectsCanvas.enabled = true;

			// We fade in to this
			NoEffectsCanvas.GetComponent<CanvasGroup>().alpha = 0.0f;

			// This starts it off completely black
			FadeFromBlack.color = new Color(0.0f, 0.0f, 0.0f, 1.0f);
		}

		/// <summary>
		/// With fadeIn true it waits 0.25 s, then raises alpha from 0 to 1 over one second. Lerp(1,
		/// 0, time/1) gives 0 at time 1, 0.5 at time 0.5 and 1 once time reaches 0, because Lerp
		/// clamps its ratio. With fadeIn false the alpha runs from 1 down to 0.
		/// </summary>
		private IEnumerator FadeNoEffectsCanvas(bool fadeIn)
		{
			CanvasGroup cg = NoEffectsCanvas.GetComponent<CanvasGroup>();
			cg.alpha = 0.0f;

			if (fadeIn)
			{
				yield return new WaitForSeconds(0.25f);
			}

			float startTime = 1.0f;
			float time = startTime;

			while (time > 0)
			{
				time -= Time.deltaTime;

				if (fadeIn)
				{
					cg.alpha = Mathf.Lerp(1.0f, 0.0f, time / startTime);
				}
				else
				{
					cg.alpha = Mathf.Lerp(0.0f, 1.0f, time / startTime);
				}

				yield return null;
			}

			fadeInComplete = true;
		}

		private IEnumerator Sequence()
		{
			StartCoroutine(FadeNoEffectsCanvas(true));

			Bloom bloom = globalPostProcessVolume.sharedProfile.GetSetting<Bloom>();

			float intensity = bloom.intensity.value;
			float threshold = bloom.threshold.value;
			float diffusion = bloom.diffusion.value;
			// Over 0.8 s the ratio time/startTime falls from 1 to 0. This takes bloom intensity
			// from 8 to 0, threshold from 0.8 to 1 and diffusion from 7 to 0, and takes the black
			// overlay's alpha from 1 to 0 along a smoothstep curve.
			float startTime = 0.8f;
			float time = startTime;

			while (time > 0)
			{
				bloom.intensity.Override(Mathf.Lerp(0.0f, intensity, time / startTime));
				bloom.threshold.Override(Mathf.Lerp(1.0f, threshold, time / startTime));
				bloom.diffusion.Override(Mathf.Lerp(0.0f, diffusion, time / startTime));

				FadeFromBlack.color = new Color(0.0f, 0.0f, 0.0f, Mathf.SmoothStep(0.0f, 1.0f, time / startTime));

				time -= Time.deltaTime; yield return null;
			}

			// Ensure that the screen is completely faded to no-black
			FadeFromBlack.color = new Color(0.0f, 0.0f, 0.0f, 0.0f);

			// Reset
			fadeInComplete = false;

			// Turn off Bloom effect
			bloom.enabled.Override(false);

			yield return null;

			// Waits for FadeNoEffectsCanvas to set the flag; that fade takes about 1.25 s (0.25 s
			// delay plus 1 s), so this usually holds about 0.45 s past the 0.8 s bloom ramp.
			while (fadeInComplete == false)
			{
				yield return null;
			}

			// Pauses until a submit input is detected or the left mouse button is released.
			yield return new UnityPS.WaitForInputAndPause(delegate
			{
				return Renpy.Input.SubmitInputDetected || UnityEngine.Input.GetMouseButtonUp(0); // Fix for clicking out of interaction not registering
			});

			// Load the launcher save
			Renpy.LauncherMain.LoadLauncher();
			// Neither call is awaited here; the spinner loop below keeps running while
			// SaveLoadProcessing reports work in progress.
			Renpy.LauncherMain.LoadPreferences();

			fadeInComplete = true;

			label.text = "root\n\n\n" + Renpy.Text.GetLocalisedString("Logging in...");

			Spinner.gameObject.SetActive(true);

			while (fadeInComplete == false)
			{
				yield return null;
			}

			Blur blur = globalPostProcessVolume.sharedProfile.GetSetting<Blur>();
			float blurSize = blur.blurSize.value;
			// Blur size falls from its start value of 5 to 0 over 1.5 s. Time is clamped at 0, so
			// if saving or loading is still processing, blur stays at 0 while the spinner keeps
			// turning at 720 degrees per second.
			startTime = 1.5f;
			time = startTime;
			while (time > 0 || Renpy.LauncherMain.SaveLoadProcessing)
			{
				Spinner.transform.Rotate(Vector3.forward, -720.0f * Time.deltaTime);

				blur.blurSize.Override(Mathf.Lerp(0.0f, blurSize, time / startTime));

				time -= Time.deltaTime;

				if (time < 0.0f)
				{
					time = 0.0f;
				}

				yield return null;
			}

			blur.blurSize.Override(0.0f);

			yield return null;

			// From the next OnAppUpdate on, the app reports Desktop.
			m_SequenceFinished = true;

			LauncherMain.PlayLoginComplete();

			Renpy.LauncherMain.CheckForWallpaperChange();

			blur.enabled.Override(false);

			// The effects are switched off only after the sequence is marked finished and the
			// login-complete and wallpaper calls have run.
			NoEffectsCanvas.enabled = false;
			globalPostProcessVolume.enabled = false;
			cameraPostProcessLayer.enabled = false;

			Renpy.LauncherMain.OnLauncherLoaded();

			yield return null;
		}

		public override LauncherAppId OnAppUpdate()
		{
			if (m_SequenceFinished == true)
			{
				return LauncherAppId.Desktop;
			}

			return LauncherAppId.None;
		}

		public override bool SupportsMiniPlayer()
		{
			return false;
		}

		public override void OnAppClose()
		{
			// Pairs with the subscription in OnAppStart, so the input manager stops calling this
			// app's handler once it closes.
			RenpyInputManager.Instance.ModalityChangedEvent -= this.RefreshLoginText;
		}
	}
}
