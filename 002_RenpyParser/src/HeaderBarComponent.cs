/*
 * Inspector references to the breadcrumb list and the back and close buttons.
 */
using UnityEngine;
using UnityEngine.UI;

public class HeaderBarComponent : MonoBehaviour
{
    public FilePathList FolderBreadcrumbs;
    public Button BackButton;
    public Button CloseButton;
}
