/*
 * Owns the render textures used by transitions and screenshots. Four targets at the 16:9 target
 * size hold the frame before a transition, the frame after it, a one-off render of a transformed
 * image, and a stash. A separate texture at the scaled 16:9 size feeds save screenshots. The
 * Render coroutines wait one frame and then render a camera into a target, and RenderFromTransform
 * first builds its image on the scratch layer. ResizeRenderTargetsIfRequired and
 * UpdateScreenshotRT rebuild textures after size changes, and Release destroys them all.
 */
using RenPyParser.Sprites;
using RenPyParser.Transforms;
using UnityEngine;
using UnityPS;

namespace RenPyParser.Transforms
{
	public class TransitionOffScreenTargetRenderer
	{
		private Camera m_MainCamera;
		private Camera m_OffscreenCamera;
		private Camera m_StashCamera;
		/// <summary>
		/// Looks up an active image by layer name; used here to fetch the scratch layer.
		/// </summary>
		private System.Func<string, Images.ActiveImage> m_OnFetchImage;

		private RenderTexture m_ScreenShotRT;
		private RenderTexture m_Stash;
		private RenderTexture m_After;
		private RenderTexture m_Before;
		private RenderTexture m_Transform;

		/// <summary>
		/// The size the four targets were created at, compared with the current target size to
		/// detect a resize.
		/// </summary>
		private int m_LastOffScreenWidth;
		private int m_LastOffScreenHeight;

		public Camera MainCamera => m_MainCamera;
		public RenderTexture Before => m_Before;
		public RenderTexture After => m_After;
		public RenderTexture Stash => m_Stash;
		public RenderTexture TransformRender => m_Transform;
		public Texture2D SaveScreenshot { get; private set; }

		public static int OffScreenWidth => ScreenHelper.TargetWidth16_9();
		public static int OffScreenHeight => ScreenHelper.TargetHeight16_9();

		public TransitionOffScreenTargetRenderer(Camera mainMainCamera, Camera offscreenCamera, Camera stashCamera, System.Func<string, Images.ActiveImage> fetchImage)
		{
			m_MainCamera = mainMainCamera;
			m_OffscreenCamera = offscreenCamera;
			m_StashCamera = stashCamera;
			m_OnFetchImage = fetchImage;
			m_LastOffScreenWidth = OffScreenWidth;
			m_LastOffScreenHeight = OffScreenHeight;
			CreateRenderTargets();
			var res = GetResolution();
			m_ScreenShotRT = new RenderTexture(res.x, res.y, 24);
			SaveScreenshot = new Texture2D(res.x, res.y, TextureFormat.RGB24, false);
			SaveScreenshot.name = "offscreen_render_scene_save_screenshot";
		}

		public void UpdateScreenshotRT()
		{
			//create new screen RenderTexture if it changed size
			var res = GetResolution();
			// Compared with the scaled 16:9 size, not the target size used by the four transition
			// targets.
			if (m_ScreenShotRT.width != res.x || m_ScreenShotRT.height != res.y)
			{
				Object.Destroy(m_ScreenShotRT);
				m_ScreenShotRT = new RenderTexture(res.x, res.y, 24);
			}
		}

		public void ResetSaveScreenshotResolution()
		{
			var res = GetResolution();
			// Keeps SaveScreenshot matching the screenshot render texture, since
			// OffScreenRenderScene_16_9 reads pixels over the whole texture.
			SaveScreenshot.Resize(res.x, res.y);
		}

		private Vector2Int GetResolution()
		{
			return new Vector2Int(ScreenHelper.ScaledWidth16_9(), ScreenHelper.ScaledHeight16_9());
		}

		private void CreateRenderTargets()
		{
			m_After = new RenderTexture(m_LastOffScreenWidth, m_LastOffScreenHeight, 24);
			m_After.name = "offscreen_render_scene_after";
			m_Before = new RenderTexture(m_LastOffScreenWidth, m_LastOffScreenHeight, 24);
			m_Before.name = "offscreen_render_scene_before";
			m_Transform = new RenderTexture(m_LastOffScreenWidth, m_LastOffScreenHeight, 24);
			m_Transform.name = "offscreen_render_scene_transform";
			m_Stash = new RenderTexture(m_LastOffScreenWidth, m_LastOffScreenHeight, 24);
			m_Stash.name = "offscreen_render_stash";
		}

		public void ResizeRenderTargetsIfRequired()
		{
			var w = OffScreenWidth;
			var h = OffScreenHeight;

			if (w != m_LastOffScreenWidth || h != m_LastOffScreenHeight)
			{
				m_LastOffScreenWidth = w;
				m_LastOffScreenHeight = h;

				// The old targets are released and destroyed before a new set is created at the
				// new size.
				m_After.Release();
				m_Before.Release();
				m_Transform.Release();
				m_Stash.Release();
				Object.Destroy(m_After);
				Object.Destroy(m_Before);
				Object.Destroy(m_Transform);
				Object.Destroy(m_Stash);
				
				CreateRenderTargets();
			}
		}

		public void Release()
		{
			Object.Destroy(m_ScreenShotRT);
			Object.Destroy(m_After);
			Object.Destroy(m_Before);
			Object.Destroy(m_Transform);
			Object.Destroy(m_Stash);
			Object.Destroy(SaveScreenshot);
			m_ScreenShotRT = null;
			m_After = null;
			m_Before = null;
			m_Transform = null;
			m_Stash = null;
			SaveScreenshot = null;
		}

		public System.Collections.IEnumerator RenderBefore()
		{
			// Callers that yield on this resume only after the render, a frame later, with the
			// texture filled.
			yield return null;
			RenderSceneToTexture(m_MainCamera, m_Before);
		}

		public System.Collections.IEnumerator RenderAfter()
		{
			yield return null;
			RenderSceneToTexture(m_OffscreenCamera, m_After);
		}

		public System.Collections.IEnumerator RenderFromTransform(ITransform transform)
		{
			// Scratch is emptied and hidden, the transform builds its content immediately, and the
			// layer is shown only for this render.
			var scratch = GetAndClearScratch();
			transform.Immediate(scratch.Object, scratch.Transform);
			scratch.Object.SetActive(true);

			yield return null;
			RenderSceneToTexture(m_OffscreenCamera, m_Transform);
			
			// Afterwards the scratch layer is emptied and hidden again.
			scratch.Object.DestroyChildren();
			scratch.Object.SetActive(false);
		}

		public void RenderStash()
		{
			// Unlike RenderSceneToTexture, the camera keeps the stash as its target after
			// rendering; the assignment is skipped when already set.
			m_Stash.DiscardContents();
			if(m_StashCamera.targetTexture != m_Stash)
				m_StashCamera.targetTexture = m_Stash;
			m_StashCamera.Render();
		}

		public void RenderOffscreenToAfter()
		{
			m_After.DiscardContents();
			if(m_OffscreenCamera.targetTexture != m_After)
				m_OffscreenCamera.targetTexture = m_After;
			m_OffscreenCamera.Render();
		}

		public void RenderSceneToTexture(Camera camera, RenderTexture target)
		{
			target.DiscardContents();
			// The camera is detached afterwards, so it goes back to rendering to the screen.
			camera.targetTexture = target;
			camera.Render();
			UnityEngine.RenderTexture.active = target;
			camera.targetTexture = null;
			UnityEngine.RenderTexture.active = null;
		}

		public void OffScreenRenderScene_16_9(Camera camera, Texture2D texture)
		{
			camera.targetTexture = m_ScreenShotRT;
			camera.Render();
			UnityEngine.RenderTexture.active = m_ScreenShotRT;
			// Copies from the active render texture starting at the origin; the texture must not
			// be larger than m_ScreenShotRT.
			texture.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
			texture.Apply();
			m_ScreenShotRT.DiscardContents();
			camera.targetTexture = null;
			UnityEngine.RenderTexture.active = null;
		}

		private Images.ActiveImage GetAndClearScratch()
		{
			// The name matches Layer.Scratch.
			var scratch = m_OnFetchImage("scratch");
			scratch.Transform.Initialize(null);
			scratch.Object.SetActive(false);
			scratch.Object.DestroyChildren();
			return scratch;
		}
	}
}
