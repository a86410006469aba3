/*
 * Removes the debug save/load panel as soon as it wakes: its navigation-group entry leaves the
 * preferences menu's list, then the object is destroyed.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DebugSaveLoadPanel : MonoBehaviour
{
    [SerializeField] private Button _loadButton;
    [SerializeField] private Button _saveButton;

    [SerializeField] private RenpyPreferencesMenuUI _preferencesMenuUI;
    [SerializeField] private TMP_InputField _saveNameInputField;


    private void Awake()
    {
        RemoveDebugSaveLoadPanel();
    }

    public void ShowInputField(bool show)
    {
    }

    private void RemoveDebugSaveLoadPanel()
    {
        RenpyNavigationGroupButtonUI navGroup = GetComponent<RenpyNavigationGroupButtonUI>();

        // Removing the entry before Destroy keeps the menu's navigation list from holding the
        // destroyed panel.
        _preferencesMenuUI.NavigationGroupButtons.Remove(navGroup);
        Destroy(gameObject);
    }
}
