using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class UIHighlight : MonoBehaviour {

	public GameObject activeGameObject;
	public Image image;

	// Update is called once per frame
	public void Update () {
		image.enabled = (EventSystem.current.currentSelectedGameObject == activeGameObject);
	}
}
