// What the launcher's message dialog is asking; None (the default) means no dialog, or "any kind" when asked.
public enum LauncherMessageType
{
    None,
    Confirm
}
