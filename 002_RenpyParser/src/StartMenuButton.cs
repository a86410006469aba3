/*
 * Button subclass that exposes an icon, its highlight and a label.
 */
using UnityEngine.UI;
using TMPro;

public class StartMenuButton : Button {
	public Image Icon;
	public Image IconHighlight;
	public TextMeshProUGUI Text;
}
