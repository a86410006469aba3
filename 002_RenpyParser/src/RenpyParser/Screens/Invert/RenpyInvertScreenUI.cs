/*
 * Runs a timed invert effect. Setup stores delay and length, and OnShow starts a coroutine that
 * captures the current frame, waits the delay, pauses music and plays a glitch sound, waits the
 * length, then asks the screen manager to hide this screen. Update counts time once showing and
 * arms the inverted draw after the delay. PostRender then draws the captured frame through the
 * invert material over the whole screen, and OnHide resumes music and stops the sound.
 */
using System.Collections;
using UnityEngine;
using UnityPS;

namespace RenPyParser.Screens.Invert
{
	public class RenpyInvertScreenUI : RenpyScreenBehaviour
	{
		private Rect m_ScreenRect;
		private bool m_Showing = false;
		private bool m_ShowingInvert = false;
		private float m_Length;
		private float m_Delay;
		private float m_TotalEffectTime;

		public Material material;

		public RenpyInvertScreenUI()
		{
			screenID = RenpyScreenID.InvertScreen;
			screenName = "invert";
		}

		public override void OnInitializeStyle()
		{
		}

		public override void OnShow()
		{
			CoroutineManager.StartCoroutine(RunCoroutine, CoroutineFlags.DoNotCheckExtractAssetsRunning);
		}

		public override void OnHide()
		{
			// Audio is only undone if the coroutine got past the capture; hiding earlier leaves
			// audio untouched.
			if(m_Showing)
			{
				m_Showing = false;
				Renpy.ContextControl.ResumeAudio(RenpyParser.Channel.Music);
				Renpy.ContextControl.StopAudio(RenpyParser.Channel.Sound, fadeout:0f);
			}
		}

		private IEnumerator RunCoroutine(CoroutineID id)
		{
			// The frame must be captured before m_Showing lets PostRender draw it.
			yield return Renpy.OffscreenRenderer.RenderBefore();

			m_Showing = true;

			yield return new WaitForSecondsAndPause(m_Delay);

			Renpy.ContextControl.PauseAudio(RenpyParser.Channel.Music);
			Renpy.ContextControl.PlayAudio(RenpyParser.RenpyAudioData.CreateAudioData("sfx/glitch1.ogg"),
										   RenpyParser.Channel.Sound,
										   fadein:0);

			yield return new WaitForSecondsAndPause(m_Length);

			CoroutineManager.UnregisterCoroutine(id);

			RenpyScreenManager.Instance.RequestHideScreen(RenpyScreenID.InvertScreen);
		}

		private void Update()
		{
			if(m_Showing)
			{
				m_TotalEffectTime += Time.deltaTime;
				// Mirrors the coroutine's delay wait, so the inverted image appears about when the
				// sound starts.
				if(m_TotalEffectTime > m_Delay)
				{
					m_ShowingInvert = true;
				}
			}
		}

		public void SetDependencies()
		{
			// PostRender draws into this rect, so it must be set before the effect shows.
			m_ScreenRect = new Rect(0, 0, Screen.width, Screen.height);
		}

		public void Setup(float length, float delay)
		{
			m_Length = length;
			m_Delay = delay;
			// Resets the timer and both flags so the screen can be shown again.
			m_TotalEffectTime = 0f;
			m_Showing = false;
			m_ShowingInvert = false;
		}

		public void PostRender(bool showingNavigation)
		{
			if(showingNavigation) return;

			if(m_Showing && m_ShowingInvert)
			{
				GL.PushMatrix();

				// Pixel space with a top-left origin and y growing downward, matching
				// m_ScreenRect.
				GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0);

				Graphics.DrawTexture(m_ScreenRect, Renpy.OffscreenRenderer.Before, Renpy.Materials.Invert);

				GL.PopMatrix();
			}
		}
	}
}
