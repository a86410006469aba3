/*
 * Drives one row of the mail list. Set fills in the sender, the localised subject and the date,
 * stores the mail and app, and builds the highlight fade flows; it must run before any other
 * member is used. Select and Deselect toggle the highlight and then restyle through SetRead.
 * Pointer enter and exit reach the app only under touch or no input modality, while event-system
 * selection always does.
 */
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RenpyLauncher
{
	public class MailItemComponent : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler
	{
		public Image HighlightImage;
		public Image UnreadIcon;
		public TextMeshProUGUI FromText;
		public TextMeshProUGUI SubjectText;
		public TextMeshProUGUI DateTimeText;
		public Button ButtonComponent;

		public MailEntries.Mail Mail;
		public static Color unreadColor = new Color(0.5137255f, 0.1019608f, 0.5607843f);

		private Color m_WhiteNoAlpha = new Color(1, 1, 1, 0);
		private Color m_WhitePartAlpha = new Color(1, 1, 1, 0.4f);
		private static Color s_ReadColor = Color.black;
		private MailApp m_App;

		private GoTweenFlow TweenSelectFlow;
		private GoTweenFlow TweenDeselectFlow;

		public void Set(MailEntries.Mail m, MailApp app)
		{
			UnreadIcon.enabled = m.Read == false;

			// Shows only the text before '<', keeping any trailing space.
			if (m.From.IndexOf('<') >= 0) {
				FromText.text = m.From.Substring(0, m.From.IndexOf('<'));
			} else {
				FromText.text = m.From;
			}

			SubjectText.text = Renpy.Text.GetLocalisedString(m.Subject, RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
			CultureInfo culture = Renpy.GetCurrentCultureInfo();
			System.DateTime fileTime = System.DateTime.FromFileTimeUtc(m.TimeStamp);

			// Mails from the current UTC day show only the time; older ones show only the
			// culture's short date.
			if (fileTime.Date == System.DateTime.UtcNow.Date) {
				DateTimeText.text = fileTime.ToString(culture.DateTimeFormat.ShortTimePattern, culture);
			} else {
				DateTimeText.text = System.DateTime.FromFileTimeUtc(m.TimeStamp).ToString(culture.DateTimeFormat.ShortDatePattern, culture);
			}

			// Select flow fades the highlight from transparent to 40% white over 0.15 s; its begin
			// handler first resets it to transparent.
			TweenSelectFlow = new GoTweenFlow(new GoTweenCollectionConfig());
			TweenSelectFlow.insert(0.0f, new GoTween(HighlightImage, 0.15f, new GoTweenConfig().colorProp("color", m_WhitePartAlpha)));
			TweenSelectFlow.setOnBeginHandler((AbstractGoTween _) => {
				HighlightImage.color = m_WhiteNoAlpha;
				HighlightImage.enabled = true;
			});

			TweenDeselectFlow = new GoTweenFlow(new GoTweenCollectionConfig());
			TweenDeselectFlow.insert(0.0f, new GoTween(HighlightImage, 0.15f, new GoTweenConfig().colorProp("color", m_WhiteNoAlpha)));
			TweenDeselectFlow.setOnCompleteHandler((AbstractGoTween _) => {
				HighlightImage.enabled = false;
				SetRead(Mail.Read);
			});

			HighlightImage.enabled = false;
			m_App = app;
			Mail = m;
		}

		public void Select()
		{
			// The highlight is enabled before SetRead runs, so the text turns white.
			HighlightImage.enabled = true;
			TweenSelectFlow.restart(true);
			SetRead(Mail.Read);
		}

		public void Deselect()
		{
			HighlightImage.enabled = false;
			SetRead(Mail.Read);
		}

		/// <summary>
		/// Read rows get normal black text and no icon; unread rows get bold text in unreadColor
		/// and the icon. An enabled highlight then overrides the colour with white but keeps the
		/// weight.
		/// </summary>
		public void SetRead(bool read)
		{
			if (read == true) {
				FromText.fontStyle = FontStyles.Normal;
				SubjectText.fontStyle = FontStyles.Normal;
				DateTimeText.fontStyle = FontStyles.Normal;
				FromText.color = s_ReadColor;
				SubjectText.color = s_ReadColor;
				DateTimeText.color = s_ReadColor;
				UnreadIcon.enabled = false;
			} else {
				FromText.fontStyle = FontStyles.Bold;
				SubjectText.fontStyle = FontStyles.Bold;
				DateTimeText.fontStyle = FontStyles.Bold;
				FromText.color = unreadColor;
				SubjectText.color = unreadColor;
				DateTimeText.color = unreadColor;
				UnreadIcon.enabled = true;
			}

			if (HighlightImage.enabled == true) {
				FromText.color = Color.white;
				SubjectText.color = Color.white;
				DateTimeText.color = Color.white;
			}
		}

		public void OnButtonClicked() {
			m_App.OnMailOpenClicked(this);
		}

		public void OnPointerEnter(PointerEventData eventData) {
			RenpyInputModality mod = Renpy.Input.CurrentInputModality;
			// Hover selects only under mouse or touch, leaving keyboard and gamepad
			// selection to OnSelect.
			if (mod == RenpyInputModality.Touch || mod == RenpyInputModality.Mouse) {
				m_App.OnItemSelected(this);
			}
		}

		public void OnPointerExit(PointerEventData eventData) {
			RenpyInputModality mod = Renpy.Input.CurrentInputModality;
			if (mod == RenpyInputModality.Touch || mod == RenpyInputModality.Mouse) {
				m_App.OnItemPointerExit(this);
			}
		}
		
		/// <summary>
		/// Fires when the event system selects this row, for example through the explicit up/down
		/// navigation set in MailApp.
		/// </summary>
		public void OnSelect(BaseEventData eventData) {
			m_App.OnItemSelected(this);
		}
	}
}
