/*
 * Holds one slot entry: SetData shows the given label and rebinds the button to one callback.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SaveStateUIElement : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _textElement;

    [SerializeField]
    private Button _loadButton;

    private string _currentSave = "";

    public Button Button { get { return _loadButton; } }

    public void SetData(string save, UnityEngine.Events.UnityAction onSelected)
    {
        _currentSave = save;
        _textElement.text = _currentSave;
        // Clearing first means a refreshed slot runs only its newest callback.
        _loadButton.onClick.RemoveAllListeners();
        _loadButton.onClick.AddListener(onSelected);
    }
}
