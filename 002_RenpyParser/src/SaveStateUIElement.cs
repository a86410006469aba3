using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SaveStateUIElement : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI _textElement;

    [SerializeField]
    private Button _loadButton;

    /// <summary>
    /// Starts empty, not null.
    /// </summary>
    private string _currentSave = "";

}
