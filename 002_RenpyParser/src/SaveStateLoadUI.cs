using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SaveStateLoadUI : MonoBehaviour
{
    /// <summary>
    /// Serialized fields set in the inspector, with no behaviour defined yet.
    /// </summary>
    [SerializeField]
    private SaveStateUIElement _saveStateUIElementPrefab;

    [SerializeField]
    private Transform _buttonHolder;

    [SerializeField]
    private TextMeshProUGUI _workingText;

    [SerializeField]
    private Button _closeButton;

}
