/*
 * Connects the email button's click to an action supplied by the caller in Setup.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

public class BottomBarComponent : MonoBehaviour {
    public Button OpenEmailButton;

    public void Setup(UnityAction OpenEmailAction)
    {
        OpenEmailButton.onClick.AddListener(OpenEmailAction);
    }
}
