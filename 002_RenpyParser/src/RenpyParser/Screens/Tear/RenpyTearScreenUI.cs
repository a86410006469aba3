/*
 * Shows a tear glitch: the frame captured when the screen is shown is drawn again in horizontal
 * strips, each shifted sideways for part of its own cycle. Setup picks random strip boundaries and
 * timings. OnShow starts a coroutine that captures the frame, starts the effect and toggles layers
 * offscreen. Update flips each strip between no offset and a random offset, and PostRender draws
 * the full image and then every strip. SetDependencies must run first so the base image has its
 * target rect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RenPyParser.Transforms;
using UnityEngine;
using UnityPS;

namespace RenPyParser.Screens.Tear
{
	public class RenpyTearScreenUI : RenpyScreenBehaviour
	{
		private const int k_MaximumPieces = 40;

		/// <summary>
		/// One strip between two boundary rows, with how long it stays in place, how long it is
		/// shifted, and its current shift in pixels.
		/// </summary>
		private struct TearPiece
		{
			public int startY;
			public int endY;
			public float offTime;
			public float onTime;
			public int offset;
		}

		private List<TearPiece> m_Pieces = new List<TearPiece>(k_MaximumPieces);
		/// <summary>
		/// Sorted boundary rows; each consecutive pair becomes one piece.
		/// </summary>
		private List<int> m_ScratchY = new List<int>(k_MaximumPieces);
		private Rect m_ScreenRect;

		private bool m_Showing = false;
		private int m_Number;
		private int m_OffsetMin;
		private int m_OffsetMax;
		private float m_TotalEffectTime;

		private Rect m_ScratchTextureSubsetNormalisedRect;
		private Rect m_ScratchBlitScreenCoordinatesRect;

		public RenpyTearScreenUI()
		{
			screenID = RenpyScreenID.TearScreen;
			screenName = "tear";
		}

		public void SetDependencies()
		{
			m_ScreenRect = new Rect(ScreenHelper.XOffset16_9(),
									ScreenHelper.YOffset16_9(),
									ScreenHelper.ScaledWidth16_9(),
									ScreenHelper.ScaledHeight16_9());
		}

		public override void OnInitializeStyle()
		{
		}

		public override void OnShow()
		{
			CoroutineManager.StartCoroutine(RunCoroutine, CoroutineFlags.DoNotCheckExtractAssetsRunning);
		}

		public void Setup(int number, float offtimeMult, float ontimeMult, int offsetMin, int offsetMax)
		{
			m_TotalEffectTime = 0f;
			m_Showing = false;
			m_Pieces.Clear();
			m_ScratchY.Clear();

			m_OffsetMin = offsetMin;
			m_OffsetMax = offsetMax;
			m_Number = number;

			for(int i = 0; i < m_Number; ++i)
			{
				// Rows stay at least 10 away from the top and bottom; duplicates can occur and
				// give zero-height pieces.
				m_ScratchY.Add(Mathf.FloorToInt(UnityEngine.Random.Range(10, Transforms.ApplyTransformData.k_Screen.y - 10)));
			}

			m_ScratchY.Sort();

			// n boundaries give n-1 pieces, so a number of 0 or 1 gives no pieces.
			for(int i = 0; i < m_Number-1; ++i)
			{
				TearPiece piece;
				piece.startY = m_ScratchY[i];
				piece.endY = m_ScratchY[i+1];
				// Each time is 0.2 to 0.4 seconds before it is scaled by its multiplier.
				piece.offTime = (UnityEngine.Random.value * 0.2f + 0.2f) * offtimeMult;
				piece.onTime = (UnityEngine.Random.value * 0.2f + 0.2f) * ontimeMult;
				piece.offset = 0;
				m_Pieces.Add(piece);
			}
		}

		private void Update()
		{
			if(m_Showing)
			{
				m_TotalEffectTime += Time.deltaTime;

				for(int i = 0, count = m_Pieces.Count; i < count; ++i)
				{
					TearPiece piece = m_Pieces[i];
					
					// Position within this piece's cycle. For example, with offTime 0.3 and onTime
					// 0.25, at 0.4 s mod is 0.4, so a shift is rolled once; at 0.6 s mod is 0.05
					// and the piece snaps back. The offset checks make each change happen once per
					// phase.
					float mod = m_TotalEffectTime % (piece.offTime + piece.onTime);
					if(mod > piece.offTime && piece.offset == 0)
					{
						piece.offset = Mathf.FloorToInt(UnityEngine.Random.Range(m_OffsetMin, m_OffsetMax));
						// TearPiece is a struct, so the modified copy must be written back into
						// the list.
						m_Pieces[i] = piece;
					}
					else if(mod <= piece.offTime && piece.offset != 0)
					{
						piece.offset = 0;
						m_Pieces[i] = piece;
					}
				}
			}
		}

		public override void OnHide()
		{
			if(m_Showing)
			{
				m_Showing = false;
				// Pairs with the toggle made when the effect started.
				Renpy.Images.ToggleLayersOffscreen(null);
			}
		}

		private IEnumerator RunCoroutine(CoroutineID id)
		{
			yield return Renpy.OffscreenRenderer.RenderBefore();

			m_Showing = true;
			Renpy.Images.ToggleLayersOffscreen(null);

			CoroutineManager.UnregisterCoroutine(id);
		}

		public void PostRender(bool showingNavigation)
		{
			if(showingNavigation) return;

			if(m_Showing)
			{
				GL.PushMatrix();

				GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0);

				Graphics.DrawTexture(m_ScreenRect, Renpy.OffscreenRenderer.Before);

				foreach(var piece in m_Pieces)
				{
					// Negative heights are clamped to zero.
					int height = Mathf.Max(0, piece.endY - piece.startY);
					float y = Mathf.Max(0, piece.startY - 1);

					m_ScratchTextureSubsetNormalisedRect.x = 0;
					m_ScratchTextureSubsetNormalisedRect.width = 1f;
					m_ScratchTextureSubsetNormalisedRect.height = (float)height / Screen.height;
					// Texture rows count from the bottom, so the strip's top row is flipped and
					// then moved down by its height. For example, startY 100, height 50 and screen
					// height 1080 give (1080-99)/1080 - 50/1080 = 931/1080.
					m_ScratchTextureSubsetNormalisedRect.y = (Screen.height - y) / Screen.height;
					m_ScratchTextureSubsetNormalisedRect.y -= m_ScratchTextureSubsetNormalisedRect.height;

					m_ScratchBlitScreenCoordinatesRect.x = ScreenHelper.XOffset16_9() + piece.offset;
					m_ScratchBlitScreenCoordinatesRect.y = piece.startY;
					m_ScratchBlitScreenCoordinatesRect.width = ScreenHelper.ScaledWidth16_9();
					m_ScratchBlitScreenCoordinatesRect.height = height;

					if(ScreenHelper.IsNarrower16_9())
					{
						// On screens narrower than 16:9 the strip starts left of the screen and is
						// widened by the fudged bar height plus the offset on each side.
						m_ScratchBlitScreenCoordinatesRect.x = -(ScreenHelper.FudgedBlackBarHeight() + piece.offset);
						m_ScratchBlitScreenCoordinatesRect.width += (ScreenHelper.FudgedBlackBarHeight() + piece.offset) * 2;
					}
					
					// Zero borders draw the source region as a plain stretched rectangle.
					Graphics.DrawTexture(m_ScratchBlitScreenCoordinatesRect,
										 Renpy.OffscreenRenderer.Before,
										 m_ScratchTextureSubsetNormalisedRect,
										 0, 0, 0, 0);
				}

				GL.PopMatrix();
			}
		}
	}
}
