// The kind of device the player last used; set by RenpyInputManager.
public enum RenpyInputModality
{
    Keyboard,
    Mouse,
    Controller,
    Touch,
}
