// Which line of controller hints RenpyInputManager shows.
public enum RenpyInputTooltipContext
{
    Hidden,
    MenuNavigation,
    NavigationButtons,
    InnerNavigation,
}
