/*
 * Shows and hides groups of objects for a Toggle. OnToggleChanged activates the enabled or
 * disabled group to match isOn. Update turns on the highlight group when this object is selected,
 * judged by focus for non-mouse input and by hover for mouse input.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

// If the Toggle machinery carries too much scope, it may be possible to write a mini one if you need to 
[RequireComponent(typeof(Toggle))]
public class PlaylistToggle : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Toggle Toggle;
    public GameObject[] ToggleEnabledObjects;
    public GameObject[] ToggleDisabledObjects;
    public GameObject[] ToggleHighlightObjects;

    /// <summary>
    /// Set by pointer enter and exit; only read in mouse modality.
    /// </summary>
    private bool m_PointerEntered = false;


    void Start() {
        Toggle.onValueChanged.AddListener(OnToggleChanged);
        // Applies the starting state, since the listener only fires on later changes.
        OnToggleChanged(Toggle.isOn);
    }

    void OnToggleChanged(bool enable) {
        for(int i = 0; i < ToggleDisabledObjects.Length; ++i) {
            ToggleDisabledObjects[i].SetActive(!enable);
        }

        for (int i = 0; i < ToggleEnabledObjects.Length; ++i) {
            ToggleEnabledObjects[i].SetActive(enable);
        }
    }

    void Update() {
        bool shouldShow = ShouldShowSelected();

        for (int i = 0; i < ToggleHighlightObjects.Length; ++i) {
            ToggleHighlightObjects[i].SetActive(shouldShow);
        }
    }

    bool ShouldShowSelected() {
        if(RenpyInputManager.Instance.CurrentInputModality != RenpyInputModality.Mouse) {
            return EventSystem.current.currentSelectedGameObject == gameObject;
        } else {
            return m_PointerEntered;
        }
    }

    public void OnPointerEnter(PointerEventData eventData) {
        m_PointerEntered = true;
    }

    public void OnPointerExit(PointerEventData eventData) {
        m_PointerEntered = false;
    }
}
