using UnityEngine;
using TMPro;

/*
 * SideStoryTitlePositioner dynamically changes how the sidestory text field is displayed based on the length of the titles of the sidestories. For short titles, the Title will be centered around the icon. For longer titles, the text will be left justified and will go from directly below the icon to the far side.
 */
[ExecuteInEditMode]
public class SideStoryTitlePositioner : MonoBehaviour {

	private RectTransform m_rectTransform;
	public RectTransform rectTransform {
		get {
			if (m_rectTransform == null)
				m_rectTransform = GetComponent<RectTransform>();
			return m_rectTransform;
		}
	}

	private TextMeshProUGUI m_textMeshPro;
	private TextMeshProUGUI textMeshPro {
		get {
			if (m_textMeshPro == null)
				m_textMeshPro = GetComponent<TextMeshProUGUI>();
			return m_textMeshPro;
		}
	}

	public int expandCharCount = 10;

	public Vector2 shortAnchoredPosition;
	public Vector2 shortSizeDelta;
	public TextAlignmentOptions shortAlignment;

	public Vector2 expandedAnchoredPosition;
	public Vector2 expandedSizeDelta;
	public TextAlignmentOptions expandedAlignment;

	public bool updateInEditMode = false;

	public void RefreshText() {
		RefreshText( textMeshPro.text.Length >= expandCharCount );
	}

	public void RefreshText(bool expanded) {
		rectTransform.anchoredPosition = expanded ? expandedAnchoredPosition : shortAnchoredPosition;
		rectTransform.sizeDelta = expanded ? expandedSizeDelta : shortSizeDelta;
		if ( textMeshPro != null )
			textMeshPro.alignment = expanded ? expandedAlignment : shortAlignment;
	}
}
