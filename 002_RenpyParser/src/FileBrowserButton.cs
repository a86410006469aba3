/*
 * Implements one row of the mock file browser as a Button that displays a file's name, size, type,
 * date and icon. It reports single clicks, double clicks, selection and hover changes to
 * FileBrowserApp. Hover and selection state lives in m_State, which Update turns into highlight
 * opacity and text colour every frame. Double clicks are detected with a click counter and a timer
 * that Update advances and resets.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RenpyLauncher;
using TMPro;

public class FileBrowserButton : Button
{
    /// <summary>
    /// Seconds after a first click during which a second click counts as a double click.
    /// </summary>
    public float timeForDoubleClick;

    public FileBrowserApp FileBrowserApp;
    public Sprite FileFolderSprite;
    public Sprite FileImageSprite;
    public Sprite FileAudioSprite;
    public Sprite FileDocumentSprite;
    public Sprite FileNoneSprite;

    public Image FileTypeImage;
    public TextMeshProUGUI TextFileNameComponent;
    public TextMeshProUGUI TextFileSizeComponent;
    public TextMeshProUGUI TextFileTypeComponent;
    public TextMeshProUGUI TextFileDateComponent;
    public Image SelectedHighlight;

    public Color TextColour;
    public Color TextHighlightColor;

    public int Index;
    public string UserData;

    /// <summary>
    /// Changed here only by the hover handlers; other code sets it through CurrentlySelected.
    /// </summary>
    State m_State;

    readonly float k_HighlightedAlpha = 0.34901960784313725490196078431373f;
    readonly float k_SelectedAlpha = 1f;

    public string FileName
    {
        get { return TextFileNameComponent.text; }
        set { TextFileNameComponent.text = value; }
    }

    /// <summary>
    /// "KB" is tested before "B" because "KB" contains "B". Only one unit is replaced, so "12 KB"
    /// becomes "12 " plus the localised KB. In the last branch, every B in the string is replaced.
    /// </summary>
    public string FileSize
    {
        set
        {
            // Replace tags with localized text, this is so if the player changes language on the spot
            // The language will change whenever the button is set again.
            if (value.Contains("KB"))
                value = value.Replace("KB", Renpy.Text.GetLocalisedString("KB", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false));
            else if(value.Contains("MB"))
                value = value.Replace("MB", Renpy.Text.GetLocalisedString("MB", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false));
            else
                value = value.Replace("B", Renpy.Text.GetLocalisedString("B", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false));

            TextFileSizeComponent.text = value;
        }
    }

    public FileBrowserEntries.FileBrowserEntry.Type FileType
    {
        set { SetFileType(value); }
    }

    public string FileDate
    {
        set { TextFileDateComponent.text = value; }
    }

    public State CurrentlySelected
    {
        get { return m_State; }
        set { m_State = value; }
    }

    public enum State
    {
        None,
        Highlight,
        Selected
    }

    void SetFileType(FileBrowserEntries.FileBrowserEntry.Type type)
    {
        // None and any type without a case keep the generic "File" label and the FileNoneSprite
        // icon.
        string localizedType = Renpy.Text.GetLocalisedString("File", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);

        Sprite icon = FileNoneSprite;

        switch (type)
        {
            case FileBrowserEntries.FileBrowserEntry.Type.Audio:
                localizedType = Renpy.Text.GetLocalisedString("Audio File", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
                icon = FileAudioSprite;
                break;

            case FileBrowserEntries.FileBrowserEntry.Type.Image:
                localizedType = Renpy.Text.GetLocalisedString("Image", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
                icon = FileImageSprite;
                break;

            case FileBrowserEntries.FileBrowserEntry.Type.Directory:
                localizedType = Renpy.Text.GetLocalisedString("File folder", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
                icon = FileFolderSprite;
                break;

            case FileBrowserEntries.FileBrowserEntry.Type.Text:
                localizedType = Renpy.Text.GetLocalisedString("Text document", RenpyParser.LocalisedStringPostProcessing.None, "persistent", false);
                icon = FileDocumentSprite;
                break;
        }

        TextFileTypeComponent.text = localizedType;
        FileTypeImage.sprite = icon;
    }

    protected override void OnEnable()
    {
        base.OnEnable();

        // Clears click tracking so a click made before the row was disabled cannot pair with one
        // made after.
        clickCount = 0;
        doubleClickTimer = 0.0f;
    }

    int clickCount;
    float doubleClickTimer;

    public void Update()
    {
        doubleClickTimer += Time.deltaTime;

        // Once the window expires the count returns to 0, so the next click is treated as a first
        // click again.
        if (doubleClickTimer > timeForDoubleClick)
            clickCount = 0;

        bool isActive = CurrentlySelected != State.None;

        SelectedHighlight.gameObject.SetActive(isActive);
        var alpha = CurrentlySelected == State.Selected ? k_SelectedAlpha : k_HighlightedAlpha;
        SelectedHighlight.color = new Color(1, 1, 1, alpha);

        var textColor = isActive ? TextHighlightColor : TextColour;

        TextFileNameComponent.color = textColor;
        TextFileSizeComponent.color = textColor;
        TextFileTypeComponent.color = textColor;
        TextFileDateComponent.color = textColor;
    }

    void OnClicked()
    {
        // Example with a 0.3 s window: clicks at 0 s and 0.2 s report a single click and then a
        // double click. A third click inside the window reaches 3 and reports nothing.
        clickCount++;
        if (clickCount == 1)
        {
            FileBrowserApp.OnFileEntryClicked(this);

            doubleClickTimer = 0;
        }

        if (clickCount == 2)
        {
            FileBrowserApp.OnFileEntryDoubleClicked(this);
        }
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);

        // This only notifies the app; m_State is left for the app to set.
        FileBrowserApp.ButtonStateChanged(this, State.Selected);
    }

    public override void OnPointerEnter(PointerEventData eventData)
    {
        base.OnPointerEnter(eventData);

        var modality = Renpy.Input.CurrentInputModality;

        // Hover highlighting applies only for mouse or touch input. It promotes None to
        // Highlight, so a selected row keeps its stronger state.
        if (modality == RenpyInputModality.Mouse ||
            modality == RenpyInputModality.Touch)
        {
            if (CurrentlySelected == State.None)
            {
                CurrentlySelected = State.Highlight;
                FileBrowserApp.ButtonStateChanged(this, State.Highlight);
            }
        }
    }

    public override void OnPointerExit(PointerEventData eventData)
    {
        base.OnPointerExit(eventData);

        var modality = Renpy.Input.CurrentInputModality;

        if (modality == RenpyInputModality.Mouse ||
            modality == RenpyInputModality.Touch)
        {
            // Only a hover highlight is cleared on exit; a selected row stays selected.
            if (CurrentlySelected == State.Highlight)
            {
                CurrentlySelected = State.None;
                FileBrowserApp.ButtonStateChanged(this, State.None);
            }
        }
    }
}
