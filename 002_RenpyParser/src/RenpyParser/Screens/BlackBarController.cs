/*
 * Draws letterbox or pillarbox bars around a 16:9 view and keeps them in step with the window's
 * aspect ratio. Update polls the ratio and calls RefreshBlackBars. That shows the top and bottom
 * bars when the screen is narrower than 16:9, or the left and right bars when it is wider, sizes
 * them, and sets the canvas scalers' width/height match. The bars are plain colour by default.
 * SetImages stores one asset name per edge and tiles sprites onto the bars in use, and colour and
 * names persist through Save and Load in a fixed order.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using RenPyParser;
using UnityEngine;
using UnityEngine.UI;

namespace RenPyParser.Screens
{
	public class BlackBarController : MonoBehaviour
	{
		/// <summary>
		/// Order of edges, used as indices into m_AssetNames and as the order in which Save and
		/// Load write the names; Count is the array length.
		/// </summary>
		public enum BlackBarEdge
		{
			Top,
			Left,
			Bottom,
			Right,
			Count
		}

		public GameObject TopBar;
		public GameObject BottomBar;
		public GameObject LeftBar;
		public GameObject RightBar;
		[Space]
		public CanvasScaler[] canvasScalers;

		/// <summary>
		/// One asset name per edge, kept even while no bars show so they can be applied once bars
		/// appear.
		/// </summary>
		private string[] m_AssetNames = new string[(int) BlackBarEdge.Count];
		private bool m_Narrow;
		private bool m_Wide;

		public Color Color = Color.black;

		/// <summary>
		/// Starts at 0, so the first Update sees a different ratio and refreshes the bars.
		/// </summary>
		private float lastCheckedRatio;

		/// <summary>
		/// True when any bars are on screen; image and colour changes only touch the bar objects
		/// while this holds.
		/// </summary>
		private bool Active => m_Narrow || m_Wide;

		/// <summary>
		/// Sprites loaded through SetImage; emptied when the bars are cleared in ClearImages.
		/// </summary>
		private List<Sprite> m_LoadedImages = new List<Sprite>((int) BlackBarEdge.Count);

		private void Start()
		{
			// Both flags are still false here, so this only blanks the stored names.
			ClearImages();
		}

		public void Update()
		{
			// Approximately absorbs float noise so a steady window does not refresh every frame.
			if (!Mathf.Approximately(lastCheckedRatio, ScreenHelper.GetAspectRatio()))
			{
				int width;
				int height;
				RefreshBlackBars(out width, out height, true);
			}
		}

		public void RefreshBlackBars(out int screenWidth, out int screenHeight, bool setCanvasScalerRatio)
		{
			// All bars are hidden and both flags reset first, so only the branch matching the
			// current ratio turns its pair back on.
			m_Narrow = false;
			m_Wide = false;

			TopBar.SetActive(false);
			BottomBar.SetActive(false);
			LeftBar.SetActive(false);
			RightBar.SetActive(false);

			//remember old
			var oldWide = m_Wide;
			var oldNarrow = m_Narrow;

			float matchScale = 0;
			if (ScreenHelper.IsNarrower16_9())
			{
				// Bar thickness is the helper's excess height divided by RatioTo1920; only the y
				// of sizeDelta changes, so each bar keeps its width.
				float height = ScreenHelper.OverHeight16_9() / ScreenHelper.RatioTo1920;
				TopBar.SetActive(true);
				BottomBar.SetActive(true);
				var TopRT = TopBar.GetComponent<RectTransform>();
				var size = TopRT.sizeDelta;
				size.y = height;
				TopRT.sizeDelta = size;
				var BottomRT = BottomBar.GetComponent<RectTransform>();
				size = BottomRT.sizeDelta;
				size.y = height;
				BottomRT.sizeDelta = size;

				m_Narrow = true;
				// 0 makes the CanvasScaler scale by width; the wide branch below sets 1 to scale
				// by height.
				matchScale = 0.0f;
			}

			if (ScreenHelper.IsWider16_9())
			{
				float width = ScreenHelper.OverWidth16_9() / ScreenHelper.RatioTo1080;
				LeftBar.SetActive(true);
				RightBar.SetActive(true);
				var LeftRT = LeftBar.GetComponent<RectTransform>();
				var size = LeftRT.sizeDelta;
				size.x = width;
				LeftRT.sizeDelta = size;
				var RightRT = RightBar.GetComponent<RectTransform>();
				size = RightRT.sizeDelta;
				size.x = width;
				RightRT.sizeDelta = size;

				m_Wide = true;
				matchScale = 1.0f;
			}

			screenWidth = Screen.width;
			screenHeight = Screen.height;
			//reset images if needed
			if (m_Narrow != oldNarrow || m_Wide != oldWide)
			{
				SetImages(m_AssetNames[0], m_AssetNames[1], m_AssetNames[2], m_AssetNames[3]);
			}

			//hack to make aspect ratio change work
			if (setCanvasScalerRatio)
			{
				// With no scalers assigned, this falls back to a CanvasScaler on this object, if
				// there is one.
				if (canvasScalers.Length > 0)
				{
					foreach (var canvasScaler in canvasScalers)
					{
						canvasScaler.matchWidthOrHeight = matchScale;
					}
				}
				else
				{
					var canvasScaler = GetComponent<CanvasScaler>();
					if (canvasScaler != null)
					{
						canvasScaler.matchWidthOrHeight = matchScale;
					}
				}
			}

			// Stored so Update can tell when the ratio next changes.
			lastCheckedRatio = ScreenHelper.GetAspectRatio();
		}

		public void SetColor(Color color)
		{
			Color = color;
			// With no bars showing, the colour is only stored; ClearImage applies it to the bars
			// later.
			if(!Active)
			{
				return;
			}
			// Clearing also drops the stored asset names, so a colour change replaces any images
			// with the plain colour.
			ClearImages();
		}

		public void SetImages(string topAssetName, string leftAssetName, string bottomAssetName, string rightAssetName)
		{
			m_AssetNames[(int) BlackBarEdge.Top] = topAssetName;
			m_AssetNames[(int) BlackBarEdge.Left] = leftAssetName;
			m_AssetNames[(int) BlackBarEdge.Bottom] = bottomAssetName;
			m_AssetNames[(int) BlackBarEdge.Right] = rightAssetName;
			
			if(!Active)
			{
				return;
			}
							
			// False keeps the names just stored; every bar is reset to plain colour before the
			// sprites for the active pair are set.
			ClearImages(false);
			if (m_Narrow)
			{
				if (!string.IsNullOrEmpty(topAssetName))
				{
					SetImage(TopBar, topAssetName);
				}

				if (!string.IsNullOrEmpty(bottomAssetName))
				{
					SetImage(BottomBar, bottomAssetName);
				}

				// Narrow wins: left and right names stay stored but unused while the top and
				// bottom bars show.
				return;
			}

			if (m_Wide)
			{
				if (!string.IsNullOrEmpty(leftAssetName))
				{
					SetImage(LeftBar, leftAssetName);
				}

				if (!string.IsNullOrEmpty(rightAssetName))
				{
					SetImage(RightBar, rightAssetName);
				}
			}
		}

		private void SetImage(GameObject go, string assetName)
		{
			if (!Active)
			{
				return;
			}

			var sprite = Renpy.Resources.Load<Sprite>(assetName, true);
			m_LoadedImages.Add(sprite);
			var img = go.GetComponent<Image>();
			img.sprite = sprite;
			// White tint leaves the sprite's own colours unchanged, and Tiled repeats it along the
			// bar.
			img.color = Color.white;
			img.type = Image.Type.Tiled;
		}

		private void ClearImage(GameObject go)
		{
			if (!Active)
			{
				return;
			}

			var img = go.GetComponent<Image>();
			img.sprite = null;
			img.color = Color;
		}

		private void ClearImages(bool clearAssetNames = true)
		{
			if (clearAssetNames)
			{
				for (int i = 0; i < (int) BlackBarEdge.Count; i++)
				{
					m_AssetNames[i] = string.Empty;
				}
			}

			if(!Active)
			{
				return;
			}
			ClearImage(TopBar);
			ClearImage(BottomBar);
			ClearImage(LeftBar);
			ClearImage(RightBar);
			m_LoadedImages.Clear();
		}

		public void Save(Stream stream, IFormatter formatter)
		{
			// Only RGB is written, so alpha is lost; for example, pure red is saved as "#FF0000".
			var colorString = "#" + ColorUtility.ToHtmlStringRGB(Color);
			formatter.Serialize(stream, colorString);
			for (int i = 0; i < (int) BlackBarEdge.Count; i++)
			{
				formatter.Serialize(stream, m_AssetNames[i]);
			}
		}

		public void Load(Stream stream, IFormatter formatter)
		{
			// Reads in the same order Save writes: the colour string, then four names as Top,
			// Left, Bottom, Right. TryParseHtmlString writes straight into the Color field.
			ColorUtility.TryParseHtmlString((string)formatter.Deserialize(stream), out Color);
			for (int i = 0; i < (int) BlackBarEdge.Count; i++)
			{
				m_AssetNames[i] = (string) formatter.Deserialize(stream);
			}

			// Reapplies the loaded names to whichever bars are currently active.
			SetImages(m_AssetNames[(int) BlackBarEdge.Top], m_AssetNames[(int) BlackBarEdge.Left], m_AssetNames[(int) BlackBarEdge.Bottom], m_AssetNames[(int) BlackBarEdge.Right]);
		}
	}
}
