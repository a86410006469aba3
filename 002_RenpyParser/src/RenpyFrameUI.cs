using UnityEngine;
using UnityEngine.UI;

// A styled box (name box, dialog frames): StyleHelper.ApplyFrameStyle fills its layout and image.
public class RenpyFrameUI : MonoBehaviour
{
    public HorizontalOrVerticalLayoutGroup frameLayout;
    public Image image;
}
