/*
 * Holds the text fields that display a mail's subject, sender, recipient, date and body.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ReadingPanelComponent : MonoBehaviour {

	public TextMeshProUGUI SubjectText;
	public TextMeshProUGUI FromText;
	public TextMeshProUGUI ToText;
	public TextMeshProUGUI DateTimeText;
	public TextMeshProUGUI BodyText;

}
