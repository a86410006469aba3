/*
 * Holds inspector-assigned references to the file browser's bottom-bar context menu, buttons and
 * fake menu.
 */
using RenpyLauncher;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


public class FileBrowserBottomBarComponent : MonoBehaviour
{
    public GameObject ContextMenu;
    public Button DeleteButton;
    public Button OpenButton;
    public GameObject FakeMenu;
    public Button FakeDeleteButton;
}
