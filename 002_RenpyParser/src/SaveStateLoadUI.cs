using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// The save and load screens (screenID SaveScreen or LoadScreen): one entry a slot, listed through Renpy.Saves.
/// </summary>
public class SaveStateLoadUI : RenpyScreenBehaviour
{
    [SerializeField]
    private SaveStateUIElement _saveStateUIElementPrefab;

    [SerializeField]
    private Transform _buttonHolder;

    [SerializeField]
    private TextMeshProUGUI _workingText;

    [SerializeField]
    private Button _closeButton;

    private readonly List<SaveStateUIElement> _elements = new List<SaveStateUIElement>();

    private bool IsSaving { get { return screenID == RenpyScreenID.SaveScreen; } }

    public override void OnInitializeStyle()
    {
        _closeButton.onClick.AddListener(Return);
    }

    // Beside the navigation, as the other game menu screens. Up and down move through the slots (wrapping, as the
    // choice menu's buttons), from the first.
    public override async void OnShow()
    {
        m_ScreenManager.RequestShowScreen(RenpyScreenID.NavigationScreen);
        _workingText.gameObject.SetActive(false);
        foreach (var element in _elements)
            Destroy(element.gameObject);
        _elements.Clear();
        for (int slot = IsSaving ? 1 : 0; slot < Renpy.Saves.MaxSaveSlot; ++slot)
        {
            SaveStateUIElement element = Instantiate(_saveStateUIElementPrefab, _buttonHolder);
            element.gameObject.SetActive(true);
            _elements.Add(element);
            await SetSlot(element, slot);
        }
        for (int i = 0; i < _elements.Count; ++i)
            RenpyNavigationUI.SetNavigation(_elements[i].Button, Navigation.Mode.Explicit,
                _elements[(i + _elements.Count - 1) % _elements.Count].Button, _elements[(i + 1) % _elements.Count].Button, null, null, true);
        EventSystem.current.SetSelectedGameObject(GetDefaultSelectable().gameObject);
    }

    private async Task SetSlot(SaveStateUIElement element, int slot)
    {
        string time = await Renpy.Saves.Exists(slot) ? Renpy.Saves.GetSlotTime(slot).ToString("g") : "-";
        element.SetData(string.Format("{0}: {1}", slot, time), () => OnSlotSelected(slot));
    }

    private async void OnSlotSelected(int slot)
    {
        _workingText.gameObject.SetActive(true);
        if (IsSaving)
        {
            await Renpy.Saves.Save(slot);
            await SetSlot(_elements[slot - 1], slot); // the list of the save screen starts at slot 1
        }
        else if (await Renpy.Saves.Exists(slot))
        {
            RequestHide();
            if (await Renpy.Saves.Load(slot))
            {
                // Out of the menus into the loaded game, as RenpyMainBase does after its own load.
                m_ScreenManager.InMainMenu = false;
                m_ScreenManager.RequestHideScreen(RenpyScreenID.MainMenu);
                m_ScreenManager.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen).OnMenuClose();
                Renpy.ContextControl.GameLoaded();
            }
        }
        _workingText.gameObject.SetActive(false);
    }

    // Cancel goes to this screen's entry of the navigation, and from there leaves, as the history does.
    private void Update()
    {
        if (Renpy.Input.CancelInputDetected && !m_ScreenManager.AnyModalScreensActive())
        {
            RenpyNavigationUI navigation = m_ScreenManager.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen);
            if (navigation.NavigationMenuCurrentlySelected())
                Return();
            else
                EventSystem.current.SetSelectedGameObject((IsSaving ? navigation.GetSaveButton() : navigation.GetLoadButton()).gameObject);
        }
    }

    public override void OnHide()
    {
        m_ScreenManager.RequestHideScreen(RenpyScreenID.NavigationScreen);
    }

    public override void Return()
    {
        RequestHide();
        if (m_ScreenManager.InMainMenu)
            m_ScreenManager.RequestShowScreen(RenpyScreenID.MainMenu);
        else
            m_ScreenManager.GetScreen<RenpyNavigationUI>(RenpyScreenID.NavigationScreen).OnMenuClose();
    }

    public override Selectable GetDefaultSelectable()
    {
        return _elements.Count > 0 ? _elements[0].Button : _closeButton;
    }
}
