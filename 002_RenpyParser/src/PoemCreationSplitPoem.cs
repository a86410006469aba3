/*
 * Optionally cuts a TextMeshPro text down to one half of a poem that is split at a blank CRLF
 * line.
 */
using TMPro;
using UnityEngine;

public class PoemCreationSplitPoem : MonoBehaviour
{
	public int index;
	public bool split;
	TextMeshProUGUI _text;

	public void Awake()
	{
		_text = GetComponent<TextMeshProUGUI>();
	}
	
	public void SplitIfActive()
	{
		if (!split)
		{
			return;
		}
		// The split is applied only when there are exactly two parts, and index then picks which
		// half remains.
		string[] str = _text.text.Split(new []{ "\r\n\r\n" }, System.StringSplitOptions.None);
		if (str.Length == 2)
		{
			_text.text = str[index];
		}
	}
}
