/*
 * Renders one breadcrumb segment of the file browser path: its folder label, icon and background.
 * Current versus previous folder state is shown by swapping the sprite and toggling the
 * background.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class FilePathEntry : MonoBehaviour
{
    public Sprite CurrentFolder;
    public Sprite PreviousFolder;
    public Image FolderImage;
    public TextMeshProUGUI FolderName;
    public Image Background;

    public void SetFolderName(string name)
    {
        // special case for save slots
        if (int.TryParse(name, out _))
        {
            FolderName.SetText(name.Replace('\\', '/'));
        }
        else
        {
            FolderName.SetText(Renpy.Text.GetLocalisedString(name, RenpyParser.LocalisedStringPostProcessing.None, "persistent", false).Replace('\\', '/'));
        }

        LayoutRebuilder.ForceRebuildLayoutImmediate(FolderName.transform as RectTransform);
        LayoutRebuilder.ForceRebuildLayoutImmediate(transform as RectTransform);
    }

    public void SetCurrentFolder(bool current)
    {
        FolderImage.sprite = current ? CurrentFolder : PreviousFolder;
        Background.enabled = current;
    }
}
