using UnityEngine;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using RenpyParser;
using EventSystem = UnityEngine.EventSystems.EventSystem;

public class TrackListingEntry : MonoBehaviour, 
	ISelectHandler, IPointerEnterHandler, IPointerExitHandler // required interface when using the OnSelect method.
{
	// Make everything public for you guys to have easier time updating properties
	public Image HighlightBackground;
	public TextMeshProUGUI TrackNumber;
	public TextMeshProUGUI TrackName;
	public TextMeshProUGUI TrackLength;
	public GameObject BottomDivider;
	public Toggle AddToPlaylistButton;
	public Toggle RemoveFromPlaylistButton;

	public Image HighlightPlay;
	public GameObject PlayingObject;
	public Image PlayingImage;
	public Sprite[] PlayingSprites;
	public Sprite PlayingHighlighted;
	public Sprite PlayingNormal;

	public Color PlayingColour;
	public Color HighlightColour;
	public Color NormalColour;

	public TextMeshProUGUI addToPlaylistButton;
	public TextMeshProUGUI removeFromPlaylistButton;

	public JukeBoxTrackListInfo.TrackInfo TrackInfo => m_TrackInfo;
	public JukeboxPlayer.Playlist Playlist => m_Playlist;
	public JukeboxApp JukeboxApp { get; set; }

	private Selectable m_Selectable;
	private readonly Color k_Transparent = new Color(1f, 1f, 1f, 0f);
	private readonly Color k_HighlightColor = new Color(1f, 1f, 1f, 0.176f);
	private const float k_HighlightAnimTime = 0.12f;
	private const float k_PlayingAnimTime = 0.08f;
	private const float k_IconScale = 0.5f;

	private GoTweenFlow m_ShowPlayingAnim;
	private GoTweenFlow m_ShowHighlight;

	private JukeBoxTrackListInfo.TrackInfo m_TrackInfo;
	private JukeboxPlayer.Playlist m_Playlist;

	private bool m_IsPlaying = false;

	private void Awake()
	{
		SetupAnimations();
	}

	private void Start()
	{
		// get the selectable UI element (used for changing button colors when highlighted etc.)
		this.m_Selectable = this.gameObject.GetComponent<Selectable>();
	}

	private void SetupAnimations()
	{
		m_ShowPlayingAnim = new GoTweenFlow(new GoTweenCollectionConfig());

		GoTweenChain background = new GoTweenChain(new GoTweenCollectionConfig());
		background.append(Go.to(HighlightBackground, k_PlayingAnimTime, new GoTweenConfig().colorProp("color", Color.white)));
		background.append(Go.to(HighlightBackground, k_PlayingAnimTime, new GoTweenConfig().colorProp("color", k_HighlightColor)));

		m_ShowPlayingAnim.insert(0, background);

		m_ShowPlayingAnim.insert(0, Go.to(HighlightPlay, 0.04f, new GoTweenConfig().colorProp("color", k_Transparent).scale(k_IconScale)));
		m_ShowPlayingAnim.insert(0, Go.to(HighlightPlay.transform, 0.04f, new GoTweenConfig().scale(k_IconScale)));

		m_ShowPlayingAnim.insert(0.04f, Go.to(PlayingImage, 0.04f, new GoTweenConfig().colorProp("color", Color.white).scale(1f)));
		m_ShowPlayingAnim.insert(0.04f, Go.to(PlayingImage.transform, 0.04f, new GoTweenConfig().scale(1f)));

		m_ShowHighlight = new GoTweenFlow(new GoTweenCollectionConfig());

		m_ShowHighlight.insert(0, Go.to(HighlightBackground, k_HighlightAnimTime, new GoTweenConfig().colorProp("color", k_HighlightColor)));
		m_ShowHighlight.insert(0, Go.to(TrackName, k_HighlightAnimTime, new GoTweenConfig().colorProp("color", HighlightColour)));
		m_ShowHighlight.insert(0, Go.to(TrackLength, k_HighlightAnimTime, new GoTweenConfig().colorProp("color", HighlightColour)));
	}

	public void SetTrackInfoAndPlaylist(JukeBoxTrackListInfo.TrackInfo trackInfo, int trackNumber, JukeboxPlayer.Playlist playlist)
	{
		m_TrackInfo = trackInfo;

		TrackName.text = trackInfo.TrackName;

		SetTrackNumber(trackNumber);

		m_Playlist = playlist;

		var t = (int)Math.Floor(trackInfo.Length / 60f);
		var t2 = (int)Math.Floor(trackInfo.Length - t * 60f);
		var s = $"{t}:{t2:D2}";
		TrackLength.text = s;

		// Don't bother running if the references are null
		if (addToPlaylistButton != null)
		{
			// We have to use this because TTS wont work from the code
			addToPlaylistButton.text = Renpy.Text.GetLocalisedString("Add to Playlist", RenpyParser.LocalisedStringPostProcessing.None, "persistent");
		}

		if (removeFromPlaylistButton != null)
		{
			// We have to use this because TTS wont work from the code
			removeFromPlaylistButton.text = Renpy.Text.GetLocalisedString("Remove", RenpyParser.LocalisedStringPostProcessing.None, "persistent");
		}
	}

	public void SetTrackNumber(int number)
	{
		this.TrackNumber.SetText(number.ToString());
	}

		/// <summary>
		/// Sets this list entry as selected in the UI.
		/// </summary>
	public void SetSelected()
	{
		// Set this track as selected in the EventSystem
		if (this.m_Selectable != null)
		{
			this.m_Selectable.Select();
		}
	}

	public void SetHighlighted(bool highlighted)
	{
		// Check if this is already what we need to do.
		if (highlighted == this.IsHighlighted())
		{
			return;
		}

		// Update our contents
		TrackNumber.gameObject.SetActive(!m_IsPlaying && !highlighted);
		HighlightPlay.gameObject.SetActive(highlighted && !m_IsPlaying);

		PlayingImage.sprite = highlighted ? PlayingHighlighted : PlayingNormal;

		if (highlighted)
		{
			HighlightPlay.color = Color.white;
			HighlightPlay.transform.localScale = Vector3.one;

			HighlightBackground.color = k_Transparent;
			HighlightBackground.gameObject.SetActive(true);

			m_ShowHighlight.restart();
		}
		else if (m_ShowHighlight.state == GoTweenState.Running)
		{
			m_ShowHighlight.pause();

			HighlightBackground.color = k_Transparent;
			this.HighlightBackground.gameObject.SetActive(false);
			this.UpdateTextColour(false, m_IsPlaying);
		}
		else
		{
			HighlightBackground.color = k_Transparent;
			this.HighlightBackground.gameObject.SetActive(false);
			this.UpdateTextColour(false, m_IsPlaying);
		}
	}


	private bool IsHighlighted()
	{
		return this.HighlightBackground.gameObject.activeInHierarchy;
	}

	private void UpdateTextColour(bool highlighted, bool isPlaying)
	{
		var colour = this.HighlightColour;

		if (!highlighted)
		{
			colour = isPlaying ? this.PlayingColour : this.NormalColour;
		}

		this.TrackName.color = colour;
		this.TrackLength.color = colour;
	}

	public void SetPlaying(bool playing)
	{
		m_IsPlaying = playing;
		PlayingObject.SetActive(m_IsPlaying);

		TrackNumber.gameObject.SetActive(!m_IsPlaying && !this.IsHighlighted());

		this.UpdateTextColour(this.IsHighlighted(), m_IsPlaying);

		if (playing)
		{
			PlayingImage.color = k_Transparent;
			PlayingImage.transform.localScale = new Vector3(0.5f, 0.5f, 1f);
			this.m_ShowPlayingAnim.restart();
		}
		else
		{
			this.HighlightPlay.gameObject.SetActive(!playing && this.IsHighlighted());
		}
	}

	#region Events

	public void OnSelect(BaseEventData eventData)
	{
		this.JukeboxApp.SetHighlightedTrack(this);
	}

	/// <summary>
	/// Listener to the OnMouseEnter triggered by the
	/// EventSystem.PointerSystem. NOTE: this MUST have its
	/// first parameter as PointerEventData type, otherwise
	/// it won't accept.
	/// </summary>
	/// <param name="eventData">Event data.</param>
	public void OnPointerEnter(PointerEventData eventData)
	{
		this.SetSelected();
	}

	/// <summary>
	/// Listener to the OnMouseExit triggered by the
	/// EventSystem.PointerSystem. NOTE: this MUST have its
	/// first parameter as PointerEventData type, otherwise
	/// it won't accept.
	/// </summary>
	/// <param name="eventData">Event data.</param>
	public void OnPointerExit(PointerEventData eventData)
	{
		if (EventSystem.current.currentSelectedGameObject == null)
		{
			this.JukeboxApp.SetHighlightedTrack(null);
		}
	}

	public void OnClicked()
	{
		if (this.IsHighlighted())
		{
			// Play this track if nothing's active, or if the user selected the playing track (restart)
			if (m_IsPlaying)
			{
				this.JukeboxApp.Play();
			}
			else
			{
				this.JukeboxApp.Play(this, m_Playlist);
			}
		}
	}

	public void OnAddRemoveToPlaylistPressed()
	{
		if (m_Playlist == JukeboxPlayer.Playlist.AllTracks)
		{
			this.JukeboxApp.AddToCustomPlaylist(this);
		}
		else
		{
			this.JukeboxApp.RemoveFromCustomPlaylist(this);
		}
	}
	#endregion
}
