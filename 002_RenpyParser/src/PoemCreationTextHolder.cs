/*
 * Applies one text style to groups of TextMeshPro title and body fields at once. Setters write to
 * every element of one array or of both, titles first. Getters read only the first body field and
 * return black, null or zero when there are no body fields.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PoemCreationTextHolder : MonoBehaviour
{
	public TextMeshProUGUI[] titleText;
	public TextMeshProUGUI[] bodyText;

	/// <summary>
	/// Title and body setters touch only their own array, while the style setters below reach both
	/// arrays through ForAllText.
	/// </summary>
	public void SetTitleText(string text) => ForEachText(titleText, t => t.text = text);

	public void SetBodyText(string text) => ForEachText(bodyText, t => t.text = text);

	public Color GetFontColor() => bodyText.Length == 0 ? Color.black : bodyText[0].color;
    
	public void SetFontColor(Color color) => ForAllText(t => t.color = color);
	
    public TMP_FontAsset GetFont() => bodyText.Length == 0 ? null : bodyText[0].font;
    
    public void SetFont(TMP_FontAsset font) => ForAllText(t => t.font = font);
    
    public float GetFontSize() => bodyText.Length == 0 ? 0 : bodyText[0].fontSize;
    
    public void SetBodyFontSize(float fontSize) => ForEachText(bodyText, t => t.fontSize = fontSize);

    public void SetTitleFontSize(float fontSize) => ForEachText(titleText, t => t.fontSize = fontSize);

    public void SetAllFontSize(float fontSize) => ForAllText(t => t.fontSize = fontSize);
    
    public float GetLineSpacing() => bodyText.Length == 0 ? 0 : bodyText[0].lineSpacing;

    public void SetLineSpacing(float lineSpacing) => ForAllText(t => t.lineSpacing = lineSpacing);

    public float GetWordSpacing() => bodyText.Length == 0 ? 0 : bodyText[0].wordSpacing;

    public void SetWordSpacing(float spacing) => ForAllText(t => t.wordSpacing = spacing);

    public float GetCharacterSpacing() => bodyText.Length == 0 ? 0 : bodyText[0].characterSpacing;
    
    public void SetCharacterSpacing(float spacing) => ForAllText(t => t.characterSpacing = spacing);
    
    public float GetParagraphSpacing() => bodyText.Length == 0 ? 0 : bodyText[0].paragraphSpacing;
    
    public void SetParagraphSpacing(float paragraphSpacing) =>
	    ForAllText(t => t.paragraphSpacing = paragraphSpacing);

    private void ForAllText(Action<TextMeshProUGUI> action)
    {
	    ForEachText(titleText, action);
	    ForEachText(bodyText, action);
    }

    /// <summary>
    /// Array.ForEach runs the action on each element in order; an empty array does nothing.
    /// </summary>
    private void ForEachText(TextMeshProUGUI[] texts, Action<TextMeshProUGUI> action) => Array.ForEach(texts, action);
}
