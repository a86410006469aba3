using UnityEngine;
using UnityEngine.UI;

/*
 * Collects all the LTC element for the main menu side story buttons.  
 * The side story encapsulates two buttons of assorted content.
 */
public class SideStoryInfoComponent : MonoBehaviour {
	public string UnlockName1;
	public string RenpyLabel1;

	public Sprite UnlockedImage1;
	public Image ButtonImage1;
	public Button Button1;

	public string UnlockName2;
	public string RenpyLabel2;
	public Sprite LockedImage2;
	public Sprite UnlockedImage2;
	public Image ButtonImage2;
	public Button Button2;
}
